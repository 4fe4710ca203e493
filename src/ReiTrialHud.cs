/*
 * Builds and drives an on-screen trial panel for a Rei, parented to the HUD whose target is that
 * Rei's body. Ensure finds the matching HUD, and if no panel named ReiTrialHud exists under its
 * main container, Build creates the plate, label, clock, time bar, gain popup, bearing chevron,
 * distance text, pips and a separate crystal marker. Build then attaches this component to hold
 * references to those pieces. Each frame, Update reads the ReiRemnantRush state (phase, timer,
 * last result, last gain, points) to fade the panel and restyle every element, while UpdateMarker
 * and UpdateFlurry handle the marker and a lazily created charge counter. Once the rush object is
 * gone, Update destroys the panel, the marker and the counter.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EvriNia.Survivors.Rei {
    public class ReiTrialHud : MonoBehaviour
    {
        private static readonly Color Cyan = new Color(0.30f, 0.95f, 1.00f);
        private static readonly Color Red = new Color(1.00f, 0.15f, 0.25f);
        private static readonly Color Gold = new Color(1.00f, 0.80f, 0.35f);
        /// <summary>
        /// Translucent backing colour shared by the plate, the bar back and the hollow pip centres.
        /// </summary>
        private static readonly Color Dark = new Color(0.02f, 0.03f, 0.07f, 0.72f);

        private ReiRemnantRush rush;
        private CanvasGroup group;
        private TextMeshProUGUI timeText, labelText, gainText;
        private RectTransform barFill;
        private Image barImg, barGlow, plate;
        private Image[] pipOuter, pipInner;
        private RectTransform arrow;
        private Image[] arrowBars;
        private TextMeshProUGUI distText;
        /// <summary>
        /// Current panel opacity, eased toward 0 or 1 in Update and copied to the CanvasGroup.
        /// </summary>
        private float alpha;
        private HUD hud;
        private RectTransform markerRoot, markerParent;
        private Image markerCore, markerEdge;
        private TextMeshProUGUI flurryText;
        private TMP_FontAsset font;
        private ReiKills kills;

        /// <summary>
        /// Full width of the time bar in pixels. The fill is BarW times the timer fraction, and the
        /// label box, bar back, glow and end caps are sized or placed from it.
        /// </summary>
        private const float BarW = 400f;

        // One trial timer per local Rei: the screen is shared, the instances stack.
        public static void Ensure(ReiRemnantRush r)
        {
            // Only a HUD targeting this rush's object qualifies, and the first match ends the
            // search whether or not it built anything.
            foreach (HUD h in HUD.readOnlyInstanceList)
            {
                if (!h || h.targetBodyObject != r.gameObject || !h.mainContainer) continue;
                Transform parent = h.mainContainer.transform;
                // The name lookup stops repeated calls from stacking a second panel on the same
                // HUD.
                if (parent.Find("ReiTrialHud")) return;
                Build(parent, r, h);
                return;
            }
        }

        /// <summary>
        /// Adds a centre-anchored Image with raycastTarget off, so no panel piece catches pointer
        /// input.
        /// </summary>
        private static Image Rect(Transform parent, string name, Color c, Vector2 size, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            var img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        private static TextMeshProUGUI Text(Transform parent, string name, TMP_FontAsset font,
            float size, Vector2 pos, Vector2 box)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = box;
            rt.anchoredPosition = pos;
            var t = go.AddComponent<TextMeshProUGUI>();
            // A null font leaves TextMeshPro's default font in place.
            if (font) t.font = font;
            t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            t.color = Color.white;
            return t;
        }

        // The plate is three slabs, a dark core panel with angled wings either side,
        // with the label above, the clock on it and the time bar underneath.
        private static void Build(Transform parent, ReiRemnantRush r, HUD hud)
        {
            TMP_FontAsset font = null;
            // Borrows the first font found on the HUD's texts, inactive ones included, so the
            // panel matches the HUD; it stays null if none has a font.
            foreach (var t in hud.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t && t.font) { font = t.font; break; }

            var go = new GameObject("ReiTrialHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var root = (RectTransform)go.transform;
            // Anchored and pivoted at the top centre, so the panel hangs 150 pixels below the top
            // edge of the container.
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.sizeDelta = new Vector2(460, 130);
            root.anchoredPosition = new Vector2(0, -150);

            var self = go.AddComponent<ReiTrialHud>();
            self.rush = r;
            self.group = go.AddComponent<CanvasGroup>();
            // Starts invisible; Update fades it in once a trial is running.
            self.group.alpha = 0;
            self.group.interactable = false;
            self.group.blocksRaycasts = false;

            self.plate = Rect(go.transform, "Plate", Dark, new Vector2(300, 64), new Vector2(0, 10));
            self.plate.transform.localRotation = Quaternion.identity;
            Rect(go.transform, "PlateL", Dark, new Vector2(34, 64), new Vector2(-160, 10)).transform.localRotation = Quaternion.Euler(0, 0, -18);
            Rect(go.transform, "PlateR", Dark, new Vector2(34, 64), new Vector2(160, 10)).transform.localRotation = Quaternion.Euler(0, 0, 18);

            self.labelText = Text(go.transform, "Label", font, 17, new Vector2(0, 54), new Vector2(BarW, 24));
            self.labelText.characterSpacing = 12f;
            self.timeText = Text(go.transform, "Time", font, 50, new Vector2(0, 10), new Vector2(300, 60));
            self.gainText = Text(go.transform, "Gain", font, 28, new Vector2(205, 14), new Vector2(120, 40));
            // The gain popup starts fully transparent and only gains alpha right after a bank.
            self.gainText.color = new Color(Cyan.r, Cyan.g, Cyan.b, 0);

            Rect(go.transform, "BarBack", Dark, new Vector2(BarW + 8, 12), new Vector2(0, -30));
            self.barGlow = Rect(go.transform, "BarGlow", new Color(Cyan.r, Cyan.g, Cyan.b, 0.25f), new Vector2(BarW + 24, 22), new Vector2(0, -30));
            self.barImg = Rect(go.transform, "BarFill", Cyan, new Vector2(BarW, 6), new Vector2(0, -30));
            self.barFill = (RectTransform)self.barImg.transform;
            // With BarW at 400, the caps sit at x = -212 and 212, just outside the bar back.
            foreach (float cx in new[] { -BarW * 0.5f - 12, BarW * 0.5f + 12 }) // corner pips bracketing the time bar
                Rect(go.transform, "Cap", new Color(0.85f, 0.97f, 1f, 0.85f), new Vector2(10, 10), new Vector2(cx, -30)).transform.localRotation = Quaternion.Euler(0, 0, 45);

            // Guidance: a chevron below the plate that turns toward the active crystal,
            // with the distance to it underneath.
            var arrowGo = new GameObject("Arrow", typeof(RectTransform));
            arrowGo.transform.SetParent(go.transform, false);
            self.arrow = (RectTransform)arrowGo.transform;
            self.arrow.anchorMin = self.arrow.anchorMax = new Vector2(0.5f, 0.5f);
            self.arrow.sizeDelta = new Vector2(40, 40);
            self.arrow.anchoredPosition = new Vector2(0, -92);
            self.arrowBars = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                // Two slim bars offset by ±6 and tilted by ∓38 degrees form the chevron.
                var bar = Rect(self.arrow, "Bar" + i, Cyan, new Vector2(5, 22), new Vector2(i == 0 ? -6 : 6, 0));
                bar.transform.localRotation = Quaternion.Euler(0, 0, i == 0 ? -38 : 38);
                self.arrowBars[i] = bar;
            }
            self.distText = Text(go.transform, "Dist", font, 18, new Vector2(0, -118), new Vector2(120, 24));
            self.hud = hud;
            self.font = font;

            // Floating diamond over the active crystal's centre.
            var markerGo = new GameObject("ReiTrialMarker", typeof(RectTransform));
            // Parented to the container, not the panel, so the marker is placed in container space
            // and isn't faded by the panel's CanvasGroup.
            markerGo.transform.SetParent(parent, false);
            self.markerRoot = (RectTransform)markerGo.transform;
            self.markerParent = (RectTransform)parent;
            // Anchoring at the parent's pivot makes anchoredPosition match the local point that
            // ScreenPointToLocalPointInRectangle returns.
            self.markerRoot.anchorMin = self.markerRoot.anchorMax = self.markerParent.pivot;
            self.markerRoot.sizeDelta = new Vector2(30, 30);
            self.markerEdge = Rect(markerGo.transform, "Edge", new Color(0.02f, 0.05f, 0.10f, 0.75f), new Vector2(22, 22), Vector2.zero);
            self.markerEdge.transform.localRotation = Quaternion.Euler(0, 0, 45);
            self.markerCore = Rect(markerGo.transform, "Core", Color.white, new Vector2(14, 14), Vector2.zero);
            self.markerCore.transform.localRotation = Quaternion.Euler(0, 0, 45);
            markerGo.SetActive(false);

            const int pips = 4;
            self.pipOuter = new Image[pips];
            self.pipInner = new Image[pips];
            for (int i = 0; i < pips; i++)
            {
                // Initial spacing for four pips gives x = -45, -15, 15 and 45; Update re-centres
                // them for the count it shows.
                var pos = new Vector2((i - (pips - 1) * 0.5f) * 30f, -56f);
                self.pipOuter[i] = Rect(go.transform, "Pip" + i, Cyan, new Vector2(15, 15), pos);
                self.pipOuter[i].transform.localRotation = Quaternion.Euler(0, 0, 45);
                self.pipInner[i] = Rect(go.transform, "PipIn" + i, Dark, new Vector2(8, 8), pos);
                self.pipInner[i].transform.localRotation = Quaternion.Euler(0, 0, 45);
            }
        }

        // Flurry (or else echo) charge counter above the fourth skill icon.
        private void UpdateFlurry()
        {
            // ReiKills is looked up lazily, once the rush has a body.
            if (!kills && rush.Body) kills = rush.Body.GetComponent<ReiKills>();
            int f = kills ? kills.flurryCharges : 0;
            int e = kills ? kills.echoCharges : 0;
            // Flurry charges take precedence, and echo charges are shown only when there are no
            // flurry charges.
            int n = f > 0 ? f : e;
            if (!flurryText)
            {
                // The counter is created only when there is a count to show and the HUD has a
                // fourth skill icon.
                if (n <= 0 || !hud || hud.skillIcons == null || hud.skillIcons.Length < 4 || !hud.skillIcons[3]) return;
                flurryText = Text(hud.skillIcons[3].transform, "ReiFlurryCharges", font, 18, Vector2.zero, new Vector2(140, 24));
                flurryText.characterSpacing = 4f;
                var rtxt = flurryText.rectTransform;
                // Anchored at the icon's top centre with a bottom pivot, so the text sits 4 pixels
                // above the icon.
                rtxt.anchorMin = rtxt.anchorMax = new Vector2(0.5f, 1f);
                rtxt.pivot = new Vector2(0.5f, 0f);
                rtxt.anchoredPosition = new Vector2(0f, 4f);
            }
            flurryText.gameObject.SetActive(n > 0);
            if (n <= 0) return;
            flurryText.text = (f > 0 ? "FLURRY x" : "ECHO x") + n;
            // p swings between 0 and 1, tinting the magenta text up to 30% toward white.
            float p = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            flurryText.color = Color.Lerp(new Color(1f, 0.3f, 0.8f), Color.white, 0.3f * p);
        }

        // Projects the active crystal's centre onto the HUD; the marker pulses and
        // shrinks and fades slightly with distance.
        private void UpdateMarker()
        {
            if (!markerRoot) return;
            // The marker shows only during the Trial phase.
            var c = rush.phase == ReiRemnantRush.Phase.Trial ? rush.Current : null;
            var cam = hud && hud.cameraRigController ? hud.cameraRigController.sceneCam : Camera.main;
            bool show = c && cam;
            Vector3 screen = Vector3.zero;
            if (show)
            {
                screen = cam.WorldToScreenPoint(c.Center + Vector3.up * 0.3f);
                // A point behind the camera has z ≤ 0 and would project mirrored, so the marker is
                // hidden instead.
                show = screen.z > 0f;
            }
            if (markerRoot.gameObject.activeSelf != show) markerRoot.gameObject.SetActive(show);
            if (!show) return;
            Canvas cv = markerParent.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the conversion; other render
            // modes use the canvas's world camera.
            Camera uiCam = cv && cv.renderMode != RenderMode.ScreenSpaceOverlay ? cv.worldCamera : null;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(markerParent, screen, uiCam, out var lp))
                markerRoot.anchoredPosition = lp;
            // Without a body, a distance of 20 m is assumed.
            float dist = rush.Body ? Vector3.Distance(rush.Body.corePosition, c.Center) : 20f;
            float pulse = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f);
            // Size runs from 1.1 at 10 m or closer to 0.7 at 60 m or farther. At 35 m, InverseLerp
            // gives 0.5 and the size is 0.9, multiplied by a pulse between 0.85 and 1.15.
            markerRoot.localScale = Vector3.one * pulse * Mathf.Lerp(1.1f, 0.7f, Mathf.InverseLerp(10f, 60f, dist));
            // Near-opaque core at every distance.
            float a = Mathf.Lerp(0.95f, 0.75f, Mathf.InverseLerp(10f, 60f, dist));
            markerCore.color = new Color(1f, 1f, 1f, a);
        }

        private void Update()
        {
            // The marker and counter aren't children of this object, so each is destroyed
            // explicitly before the panel itself.
            if (!rush)
            {
                if (markerRoot) Destroy(markerRoot.gameObject);
                if (flurryText) Destroy(flurryText.gameObject);
                Destroy(gameObject);
                return;
            }

            UpdateMarker();
            UpdateFlurry();

            bool trial = rush.phase == ReiRemnantRush.Phase.Trial;
            bool ready = rush.phase == ReiRemnantRush.Phase.Ready;
            float sinceEnd = Time.time - rush.lastResult;
            // A result stays on screen for 1.4 seconds after the phase leaves Trial or Ready.
            bool resultOnScreen = !trial && !ready && sinceEnd < 1.4f;

            float target = trial || ready || resultOnScreen ? 1f : 0f;
            // Fades in at 6 per second (about 0.17 s) and out at 2.5 per second (0.4 s), on
            // unscaled time.
            alpha = Mathf.MoveTowards(alpha, target, Time.unscaledDeltaTime * (target > 0 ? 6f : 2.5f));
            group.alpha = alpha;
            // Nothing else is updated while the panel is fully hidden.
            if (alpha <= 0f) return;

            // Everything below reads as urgency: the clock's palette, the remaining
            // time beating down, and the last seconds throbbing.
            float left = Mathf.Max(0f, rush.timer);
            // Urgent covers only the last 3 seconds of the Trial phase, and it speeds the beat
            // from 6 to 14.
            bool urgent = trial && left <= 3f;
            float beat = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (urgent ? 14f : 6f));
            // Ready pulses between 35% and 70% of the way from gold to red, urgent pulses red up
            // to 25% toward white, and otherwise the colour is cyan.
            Color urgency = ready ? Color.Lerp(Gold, Red, 0.35f + 0.35f * beat)
                : urgent ? Color.Lerp(Red, Color.white, 0.25f * beat) : Cyan;

            if (resultOnScreen)
            {
                // A cleared result leaves the label empty and shows "CLEAR" on the clock.
                labelText.text = rush.lastFailed ? "TIME UP" : "";
                timeText.text = rush.lastFailed ? "00.00" : "CLEAR";
                urgency = rush.lastFailed ? Red : Gold;
            }
            else
            {
                labelText.text = ready ? "FINAL STRIKE" : "REMNANT TRIAL";
                timeText.text = left.ToString("00.00");
            }
            labelText.color = new Color(urgency.r, urgency.g, urgency.b, 0.9f);
            timeText.color = Color.Lerp(Color.white, urgency, ready || urgent || resultOnScreen ? 0.6f : 0.15f);

            // The clock punches on every bank and throbs while urgent.
            float pop = 1f + 0.18f * Mathf.Clamp01(1f - (Time.time - rush.lastGain) / 0.25f);
            timeText.transform.localScale = Vector3.one * pop * (urgent ? 1f + 0.05f * beat : 1f);
            // During a result the bar is empty for a failure and full for a clear.
            float frac = resultOnScreen ? (rush.lastFailed ? 0f : 1f) : rush.TimerFraction;
            barFill.sizeDelta = new Vector2(BarW * frac, 6);
            barImg.color = urgency;
            barGlow.color = new Color(urgency.r, urgency.g, urgency.b, 0.15f + 0.2f * beat);
            barGlow.rectTransform.sizeDelta = new Vector2(BarW * frac + 24f, 22);

            // "+0.5" rises to vanish above the clock on each bank.
            float gi = Mathf.Clamp01(1f - (Time.time - rush.lastGain) / 0.9f);
            gainText.text = "+" + rush.perPoint.ToString("0.0");
            // The popup is visible only while a trial or final strike is active.
            gainText.color = new Color(Cyan.r, Cyan.g, Cyan.b, (trial || ready) ? gi : 0f);
            gainText.rectTransform.anchoredPosition = new Vector2(205f, 14f + 18f * (1f - gi));

            var tgt = trial ? rush.Current : null;
            // A bearing needs a target in Trial, a body and that body's input bank.
            bool bearing = tgt && rush.Body && rush.Body.inputBank;
            arrow.gameObject.SetActive(bearing);
            distText.gameObject.SetActive(bearing);
            if (bearing)
            {
                Vector3 fwd = rush.Body.inputBank.aimDirection;
                // Both vectors are flattened to the horizontal plane, but the distance is taken
                // before flattening, so it is the full 3D distance.
                fwd.y = 0f;
                Vector3 to = tgt.Center - rush.Body.corePosition;
                float distance = to.magnitude;
                to.y = 0f;
                // Near-zero vectors give an angle of 0 rather than an undefined bearing.
                float ang = fwd.sqrMagnitude > 0.001f && to.sqrMagnitude > 0.001f
                    ? Vector3.SignedAngle(fwd, to, Vector3.up) : 0f;
                // Negated because positive UI z rotation is counter-clockwise, while SignedAngle
                // about up is positive for a target to the right.
                arrow.localRotation = Quaternion.Euler(0, 0, -ang);
                foreach (var ab in arrowBars) ab.color = urgency;
                distText.text = Mathf.RoundToInt(distance) + "m";
                distText.color = new Color(urgency.r, urgency.g, urgency.b, 0.85f);
            }

            // Outside Trial nothing counts as remaining, so every pip is drawn as spent.
            int remaining = trial ? rush.Remaining : 0;
            // Pip count follows the trial's points so the capsule keeps its proportions.
            int shown = Mathf.Clamp(rush.points, 1, pipOuter.Length);
            for (int i = 0; i < pipOuter.Length; i++)
            {
                bool active = i < shown;
                if (pipOuter[i].gameObject.activeSelf != active)
                {
                    pipOuter[i].gameObject.SetActive(active);
                    pipInner[i].gameObject.SetActive(active);
                }
                if (!active) continue;
                // The shown pips are centred as a row; hollow centres mark the spent ones.
                var pos = new Vector2((i - (shown - 1) * 0.5f) * 30f, -56f);
                pipOuter[i].rectTransform.anchoredPosition = pos;
                pipInner[i].rectTransform.anchoredPosition = pos;
                bool filled = i < remaining;
                // All shown pips turn gold during Ready or after a clear; otherwise remaining pips
                // take the urgency colour and spent ones the same colour at 45% alpha.
                pipOuter[i].color = ready || (resultOnScreen && !rush.lastFailed) ? Gold
                    : filled ? urgency : new Color(urgency.r, urgency.g, urgency.b, 0.45f);
                // The dark centre is hidden on remaining pips so they read as solid; during Ready
                // every centre shows in a light cream.
                pipInner[i].enabled = !filled || ready;
                pipInner[i].color = ready ? new Color(1f, 0.95f, 0.85f, 0.9f) : Dark;
            }
        }
    }
}
