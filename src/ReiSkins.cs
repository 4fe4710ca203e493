/*
 * Provides Rei's extra outfits. Add finds each outfit's part objects through the child locator by
 * the pattern Skin<Name>_<Part>, hides them all in the default skin, and builds one SkinDef per
 * outfit from their recoloured materials, with activations that show only that outfit's parts.
 * Icon supplies each SkinDef's icon, either a baked sprite or a drawn gradient with a ring. Tokens
 * registers the display names under the same keys that Add builds.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    public static class ReiSkins
    {
        /// <summary>
        /// The order of this list sets the order in which outfit SkinDefs are appended, and each
        /// name also forms its token key and icon lookup.
        /// </summary>
        public static readonly string[] Names = { "Racer", "Observer", "Graverobber", "Beach", "Gramps", "Damaged", "Echo", "Purified" };
        /// <summary>
        /// Parts missing from the bundle are skipped, so an outfit can consist of any subset of
        /// these.
        /// </summary>
        static readonly string[] Parts = { "Body", "Head", "Hair", "Cape", "Lights", "Energy", "Fishbowl" };
        /// <summary>
        /// These default pieces are switched on in the default skin and off in every outfit.
        /// </summary>
        static readonly string[] BaseParts = { "ReiBody", "ReiHead", "ReiHair", "ReiCape", "ReiSuitLights", "ReiEnergy" };
        /// <summary>
        /// col is the icon's background and acc its ring; a name missing from the table falls back
        /// to "Default".
        /// </summary>
        static readonly Dictionary<string, (Color col, Color acc)> IconColors = new Dictionary<string, (Color, Color)>
        {
            { "Default", (new Color(0.06f, 0.06f, 0.09f), new Color(0f, 0.9f, 1f)) },
            { "Racer", (new Color(0.12f, 0.1f, 0.14f), new Color(0.94f, 0.17f, 1f)) },
            { "Observer", (new Color(0.75f, 0.75f, 0.8f), new Color(1f, 0f, 0.8f)) },
            { "Graverobber", (new Color(0.2f, 0.12f, 0.08f), new Color(1f, 0.35f, 0f)) },
            { "Beach", (new Color(0.7f, 0.15f, 0.05f), new Color(0f, 0.56f, 1f)) },
            { "Gramps", (new Color(0.1f, 0.25f, 0.6f), new Color(1f, 0.85f, 0f)) },
            { "Damaged", (new Color(0.03f, 0.05f, 0.07f), new Color(0f, 0.84f, 1f)) },
            { "Echo", (new Color(0.04f, 0.02f, 0.07f), new Color(0.92f, 0f, 1f)) },
            { "Purified", (new Color(0.85f, 0.86f, 0.92f), new Color(0f, 1f, 0.96f)) },
        };
        // glow colour of each outfit's energy part
        static readonly Dictionary<string, Color> EnergyColor = new Dictionary<string, Color>
        {
            { "Racer", new Color(0.94f, 0.17f, 1f) * 1.5f },
            { "Observer", new Color(1f, 0.25f, 0.85f) * 1.4f },
            { "Graverobber", new Color(1f, 0.42f, 0.05f) * 1.5f },
            { "Beach", new Color(0.05f, 0.6f, 1f) * 1.5f },
            { "Gramps", new Color(1f, 0.82f, 0.1f) * 1.5f },
            { "Damaged", new Color(0f, 0.84f, 1f) * 1.4f },
            { "Echo", new Color(0.55f, 0.03f, 0.12f) * 0.6f },     // dim, not glowing
            { "Purified", new Color(1f, 0.35f, 0.95f) * 1.8f },   // hot pink
        };

        /// <summary>
        /// A shared 2x2 white texture is created on first use and reused as the emission texture
        /// for the recoloured Echo and Purified bodies.
        /// </summary>
        static Texture2D white;
        static Texture2D WhiteTex
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(2, 2);
                    white.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
                    white.Apply();
                }
                return white;
            }
        }

        // a pre-rendered icon from the bundle ("texReiSkinRacer" etc) wins; the procedural gradient+ring glyph is the fallback.
        public static Sprite Icon(string skin)
        {
            var baked = ReiIcons.Sprite("texReiSkin" + skin, null);
            if (baked) return baked;
            // Only names without a baked sprite reach the procedural icon, and a new 128x128
            // texture is made on each call.
            var cols = IconColors.TryGetValue(skin, out var found) ? found : IconColors["Default"];
            Color col = cols.col, acc = cols.acc;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
            {
                // d is the distance from the centre in units of 64 px, so it is 0 at the middle
                // and 1 at the edge midpoints.
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(64f, 64f)) / 64f;
                // The colour darkens from full at y = 0 to about half at the top row.
                Color c = Color.Lerp(col, col * 0.5f, y / 128f);   // gradient base
                // The band runs from 0.62 to 0.78, and the accent weight peaks at 1 for d = 0.70
                // (about 45 px); at d = 0.74 the weight is 1 - 0.04/0.08 = 0.5.
                if (d > 0.62f && d < 0.78f) c = Color.Lerp(c, acc, 1f - Mathf.Abs(d - 0.70f) / 0.08f); // accent ring
                tex.SetPixel(x, y, c);
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
        }

        // Each outfit is its own SkinDef built from the bundle's "Skin<Name>_<Part>" meshes. The base pieces are switched off per outfit, and every outfit's meshes are switched off in the default skin.
        public static void Add(List<SkinDef> skins, CharacterModel model, ChildLocator cl, SkinDef defaultSkin)
        {
            var all = new List<GameObject>();
            var byName = new Dictionary<string, List<GameObject>>();
            foreach (var n in Names)
            {
                var list = new List<GameObject>();
                foreach (var p in Parts)
                {
                    var g = cl.FindChildGameObject("Skin" + n + "_" + p);
                    if (g) list.Add(g);
                }
                byName[n] = list;
                all.AddRange(list);
            }
            // If no outfit parts are found, the default skin's activations are left unchanged and
            // no outfit is added.
            if (all.Count == 0) { Log.Warning("[Rei] no skin meshes in the bundle yet - rerun Rei > Set Up Rei"); return; }

            var baseParts = new List<GameObject>();
            foreach (var bp in BaseParts)
            {
                var g = cl.FindChildGameObject(bp);
                if (g) baseParts.Add(g);
            }
            var defActs = new List<SkinDef.GameObjectActivation>();
            foreach (var g in baseParts) defActs.Add(new SkinDef.GameObjectActivation { gameObject = g, shouldActivate = true });
            foreach (var g in all) defActs.Add(new SkinDef.GameObjectActivation { gameObject = g, shouldActivate = false });
            // The default skin shows the base pieces and hides every outfit part, so switching
            // back from an outfit restores the base look.
            defaultSkin.gameObjectActivations = defActs.ToArray();

            // the multitool renderer is shared by every outfit
            var gun = System.Array.Find(model.baseRendererInfos, ri => ri.renderer && ri.renderer.name == "ReiMultitoolStatic");

            // A RendererInfo not found by Array.Find is the default struct, whose renderer is
            // null, so the multitool is then simply left out.
            foreach (var name in Names)
            {
                var meshes = byName[name];
                // An outfit with none of its parts present gets no SkinDef, and its token and icon
                // go unused.
                if (meshes.Count == 0) continue;
                var infos = new List<CharacterModel.RendererInfo>();
                foreach (var g in meshes)
                {
                    var r = g.GetComponent<Renderer>();
                    // An object without a Renderer is left out of the renderer infos but is still
                    // switched by the activation lists.
                    if (!r) continue;
                    var m = r.sharedMaterial;
                    if (m) m = Modules.Materials.ConvertDefaultShaderToHopoo(m);
                    // lift the base colour per part; Echo and Purified keep theirs
                    float lift = g.name.StartsWith("SkinEcho") || g.name.StartsWith("SkinPurified") ? 1f : g.name.EndsWith("_Body") ? 2.4f : g.name.EndsWith("_Cape") ? 1.6f : g.name.EndsWith("_Hair") ? 1.8f : g.name.EndsWith("_Head") ? 1.15f : 1f;
                    // As an example of the lift, a red of 0.3 on a Body becomes 0.3*2.4+0.03 =
                    // 0.75, and any channel is clamped at 1; a lift of 1 leaves the material
                    // untouched.
                    if (m && lift != 1f && m.HasProperty("_Color"))
                    {
                        // The lift is applied to a copy, so the material returned by the
                        // conversion is not edited in place.
                        m = new Material(m);
                        var c0 = m.GetColor("_Color");
                        m.SetColor("_Color", new Color(Mathf.Min(1f, c0.r * lift + 0.03f), Mathf.Min(1f, c0.g * lift + 0.03f), Mathf.Min(1f, c0.b * lift + 0.03f), c0.a));
                    }
                    // All the recolours in this block apply only when the converted material
                    // exposes _EmColor.
                    if (m && m.HasProperty("_EmColor"))
                    {
                        // The outfit name is read from the GameObject's own name, taking the text
                        // between the "Skin" prefix and the first underscore, so that name must
                        // follow the same pattern as the locator key.
                        var outfit = g.name.Substring(4, g.name.IndexOf('_') - 4);  // SkinPurified_Hair -> Purified
                        // energy parts glow in the outfit's colour
                        if (g.name.EndsWith("_Energy") && EnergyColor.TryGetValue(outfit, out var ec)) { m = new Material(m); m.SetColor("_EmColor", ec); }
                        // Echo: near-white body, dark red cape
                        if (g.name == "SkinEcho_Body") { m = new Material(m); m.SetColor("_Color", new Color(0.93f, 0.92f, 0.96f)); m.SetTexture("_EmTex", WhiteTex); m.SetColor("_EmColor", new Color(0.1f, 0.09f, 0.12f)); m.SetFloat("_Smoothness", 0.25f); }
                        if (g.name == "SkinEcho_Cape") { m = new Material(m); m.SetColor("_Color", new Color(0.3f, 0.02f, 0.06f)); m.SetColor("_EmColor", new Color(0.25f, 0f, 0.05f)); }
                        // Purified: mint body and head, violet lights
                        if (g.name == "SkinPurified_Body") { m = new Material(m); m.SetColor("_Color", new Color(0.6f, 1f, 0.88f)); m.SetTexture("_EmTex", WhiteTex); m.SetColor("_EmColor", new Color(0.22f, 0.72f, 0.62f)); }
                        if (g.name == "SkinPurified_Head") { m = new Material(m); m.SetColor("_Color", new Color(0.8f, 1f, 0.95f)); }
                        if (g.name == "SkinPurified_Lights") { m = new Material(m); m.SetColor("_EmColor", new Color(0.75f, 0.35f, 1f) * 1.6f); }
                    }
                    // fishbowl dithers: keyword and property both set
                    if (g.name.EndsWith("_Fishbowl") && m) { m = new Material(m); m.EnableKeyword("DITHER"); if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f); if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 0.4f); }
                    // Shadows are on for every part, while hair and fishbowl parts ignore
                    // overlays.
                    infos.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = m, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = g.name.EndsWith("_Hair") || g.name.EndsWith("_Fishbowl") });
                }
                // The same multitool entry is appended to each outfit when it was found.
                if (gun.renderer) infos.Add(gun);
                // "Graverobber" becomes REI_SKIN_GRAVEROBBER_NAME, the key that Tokens registers.
                var skin = Modules.Skins.CreateSkinDef("REI_SKIN_" + name.ToUpperInvariant() + "_NAME", Icon(name), infos.ToArray(), model.gameObject);
                var acts = new List<SkinDef.GameObjectActivation>();
                foreach (var g in baseParts) acts.Add(new SkinDef.GameObjectActivation { gameObject = g, shouldActivate = false });
                // Each outfit shows only its own parts, except that Echo and Purified keep their
                // hair hidden; listing every outfit's parts makes sure the other outfits' pieces
                // are switched off.
                foreach (var g in all) acts.Add(new SkinDef.GameObjectActivation { gameObject = g, shouldActivate = byName[name].Contains(g) && !(name == "Echo" && g.name.EndsWith("_Hair")) && !(name == "Purified" && g.name.EndsWith("_Hair")) });
                skin.gameObjectActivations = acts.ToArray();
                skins.Add(skin);
            }
            // The count assumes one SkinDef in the list, besides the outfits, is subtracted.
            Log.Info($"[Rei] skins: {skins.Count - 1} Solar Ash outfits added");
        }

        /// <summary>
        /// These keys must match the ones Add builds from Names, or the outfit names will not
        /// resolve.
        /// </summary>
        public static void Tokens()
        {
            Modules.Language.Add("REI_SKIN_RACER_NAME", "Racer");
            Modules.Language.Add("REI_SKIN_OBSERVER_NAME", "Observer");
            Modules.Language.Add("REI_SKIN_GRAVEROBBER_NAME", "Graverobber");
            Modules.Language.Add("REI_SKIN_BEACH_NAME", "Beach");
            Modules.Language.Add("REI_SKIN_GRAMPS_NAME", "Gramps");
            Modules.Language.Add("REI_SKIN_DAMAGED_NAME", "Damaged");
            Modules.Language.Add("REI_SKIN_ECHO_NAME", "Echo");
            Modules.Language.Add("REI_SKIN_PURIFIED_NAME", "Purified");
        }
    }
}
