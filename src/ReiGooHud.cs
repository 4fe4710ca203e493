/*
 * Draws a boost bar above the third skill icon (index 2) of whichever HUD is viewing a Rei body.
 * ReiGoo calls Ensure each frame on its authority copy; Ensure builds the bar once under that
 * icon, recognized by the child name "ReiGooBoostBar". The ReiGooHud on the bar then reads the
 * meter every frame, hides its pieces while the boost is unequipped, scales to the icon's width,
 * sizes and colors the fill, and destroys itself once its ReiGoo is gone.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace EvriNia.Survivors.Rei
{
    // Boost bar above Rei's utility skill slot icon. Shown while the boost utility is
    // equipped, pulsing blue at 100% or while boosting.
    public class ReiGooHud : MonoBehaviour
    {
        static readonly Color Filled = new Color(0.15f, 0.55f, 1f, 1f);
        static readonly Color Empty = new Color(0.03f, 0.12f, 0.4f, 1f);
        static readonly Color FrameIdle = new Color(0.6f, 0.8f, 1f, 0.55f);
        static readonly Color FrameHot = new Color(0.85f, 0.95f, 1f, 0.9f);
        static readonly Color Pale = new Color(0.8f, 0.92f, 1f);

        private ReiGoo goo;
        private RectTransform fill;
        private Image fillImg;
        private Image glowImg;
        private Image frameImg;

        public static void Ensure(ReiGoo g)
        {
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                // HUDs with fewer than three skill icons have no utility slot to attach to.
                if (!hud || hud.targetBodyObject != g.gameObject || hud.skillIcons == null || hud.skillIcons.Length < 3)
                {
                    continue;
                }
                Transform anchor = hud.skillIcons[2] ? hud.skillIcons[2].transform : null;
                // This name lookup is the only guard against duplicate bars, so the name here must
                // match the one Build gives the root.
                if (anchor && !anchor.Find("ReiGooBoostBar"))
                {
                    Build(anchor, g);
                }
                // Stops at the first HUD targeting this body, even when its icon is missing.
                return;
            }
        }

        /// <summary>
        /// Centered anchors; raycastTarget is off so the bar never blocks clicks on the icon.
        /// </summary>
        static Image Rect(Transform parent, string name, Color c, Vector2 size, Vector2 pos)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            Image img = go.AddComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return img;
        }

        static void Build(Transform parent, ReiGoo g)
        {
            GameObject root = new GameObject("ReiGooBoostBar", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)root.transform;
            // Top-center anchor with a bottom pivot places the bar 6 units above the icon.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(180f, 20f);
            rt.anchoredPosition = new Vector2(0f, 6f);

            ReiGooHud hud = root.AddComponent<ReiGooHud>();
            hud.goo = g;

            // Creation order is draw order: glow at the back, then frame, backing, fill, ticks and
            // caps on top.
            hud.glowImg = Rect(root.transform, "Glow",
                new Color(Filled.r, Filled.g, Filled.b, 0f), new Vector2(200f, 32f), Vector2.zero);
            hud.frameImg = Rect(root.transform, "Frame", FrameIdle, new Vector2(186f, 20f), Vector2.zero);
            Rect(root.transform, "Back", new Color(0.04f, 0.01f, 0.03f, 0.9f), new Vector2(180f, 14f), Vector2.zero);
            hud.fillImg = Rect(root.transform, "Fill", Filled, new Vector2(180f, 12f), Vector2.zero);
            hud.fill = (RectTransform)hud.fillImg.transform;
            // Left anchor and pivot make the fill grow rightward from x = −88, so its 176-unit
            // maximum leaves 2 units of backing visible on each side.
            hud.fill.anchorMin = hud.fill.anchorMax = new Vector2(0f, 0.5f);
            hud.fill.pivot = new Vector2(0f, 0.5f);
            hud.fill.anchoredPosition = new Vector2(2f, 0f);

            // Ticks at x = −45, 0 and 45 mark the quarters.
            for (int i = 1; i < 4; i++)
            {
                Rect(root.transform, "Tick" + i, new Color(0.04f, 0.01f, 0.03f, 0.9f),
                    new Vector2(3f, 14f), new Vector2(-90f + 45f * i, 0f));
            }
            // Caps at ±96 sit just outside the 186-wide frame's edges at ±93.
            float[] capX = { -96f, 96f };
            foreach (float x in capX)
            {
                Image cap = Rect(root.transform, "Cap", new Color(0.6f, 0.85f, 1f, 0.85f),
                    new Vector2(6f, 18f), new Vector2(x, 0f));
                cap.transform.localRotation = Quaternion.Euler(0f, 0f, -20f);
            }
        }

        void Update()
        {
            if (!goo)
            {
                Destroy(gameObject);
                return;
            }
            bool equipped = goo.BoostEquipped;
            // Children are toggled rather than the root so this Update keeps running to reshow
            // them.
            foreach (Transform child in transform)
            {
                child.gameObject.SetActive(equipped);
            }
            if (!equipped)
            {
                return;
            }

            RectTransform rt = (RectTransform)transform;
            RectTransform parentRt = transform.parent as RectTransform;
            // An icon 95 wide gives scale 0.5 and one 190 wide gives 1; widths of 1 or less are
            // skipped so a layout that is not ready does not collapse the bar.
            float panel = parentRt ? parentRt.rect.width : 0f;
            if (panel > 1f)
            {
                rt.localScale = Vector3.one * Mathf.Clamp(panel / 190f, 0.3f, 1.5f);
            }

            float f = goo.BoostFraction;
            fill.sizeDelta = new Vector2(176f * f, 10f);
            // At 0.999 or above the bar counts as full; pulse swings 0–1 twice as fast while
            // boosting, and unscaled time keeps it moving when time scale changes.
            if (f >= 0.999f || goo.boosting)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (goo.boosting ? 16f : 8f));
                fillImg.color = Color.Lerp(Filled, Pale, pulse * 0.6f);
                glowImg.color = new Color(Filled.r, Filled.g, Filled.b, 0.25f + 0.3f * pulse);
                frameImg.color = FrameHot;
            }
            else
            {
                // Below full the fill runs from 40% of the way toward Filled at empty to Filled at
                // full; half a meter gives 70%.
                fillImg.color = Color.Lerp(Empty, Filled, 0.4f + 0.6f * f);
                glowImg.color = new Color(Filled.r, Filled.g, Filled.b, 0f);
                frameImg.color = FrameIdle;
            }
        }
    }
}
