/*
 * Builds this survivor's particle effect prefabs, overlay materials and needle projectile visuals
 * once, through Init. Build first copies stock RoR2 effect materials and gives each copy a local
 * texture. It then tries the flipbook path in BuildToon, which preloads a material for every sheet
 * and palette pair. If any flipbook piece fails, Build instead makes plain particle bursts from
 * Needles, Rings, Shockwave and Dust. Make assembles every effect: it runs a builder callback on a
 * temporary object, turns the result into a registered effect prefab and returns it for a public
 * static field. Materials and ramps are cached in static dictionaries, and any field whose assets
 * are missing stays null.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using EffectComponent = RoR2.EffectComponent;

namespace EvriNia.Survivors.Rei
{
    /// <summary>
    /// All state is static and is filled by Init; the flipbook helpers depend on BuildToon having
    /// filled toonSrc and toonTex first.
    /// </summary>
    public static class ReiFX
    {
        /// <summary>
        /// Effect prefabs returned by Make; any of them stays null if Build returns early or throws
        /// before reaching it, so every user must null-check.
        /// </summary>
        public static GameObject SlashHit, SlashHitHeavy, BoostRings, BoostRingsBlue;
        public static GameObject BlueHit, JumpDust, Landing;
        public static GameObject DashLines, GooHit, GooBurst, Dissolve;
        /// <summary>
        /// SlashMat, DashOverlay and GooOverlay are their own material copies, while GlowMat is the
        /// same instance as Build's dot material.
        /// </summary>
        public static Material SlashMat, DashOverlay, GooOverlay, GlowMat;
        /// <summary>
        /// Shared by BlueHit, the blue boost rings, GooOverlay's tint and PalColor for Pal.Blue.
        /// </summary>
        public static readonly Color BoostBlue = new Color(0.2f, 0.55f, 1f);

        /// <summary>
        /// Sheet name to texture, filled by BuildToon from ToonTextures; ToonMat returns null for
        /// any name not stored here.
        /// </summary>
        static readonly Dictionary<string, Texture2D> toonTex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// One remap ramp per palette, built lazily by Ramp and reused afterwards.
        /// </summary>
        static readonly Dictionary<Pal, Texture2D> ramps = new Dictionary<Pal, Texture2D>();
        /// <summary>
        /// Keyed by sheet name, a slash and the palette name, e.g. "fxs_ring/Pale", so each pair
        /// gets a single shared material.
        /// </summary>
        static readonly Dictionary<string, Material> toonMats = new Dictionary<string, Material>();

        /// <summary>
        /// Inactive, persistent needle visual built by UpgradeDart with no start or end effect and
        /// no sound.
        /// </summary>
        public static GameObject DartTemplate;
        /// <summary>
        /// Set true only after BuildToon finishes every step, and false again if it throws.
        /// </summary>
        public static bool Toon;
        /// <summary>
        /// Only built on the flipbook path; on the fallback path it stays null.
        /// </summary>
        public static GameObject Sparks;
        /// <summary>
        /// Glow material for ToonHit's flash, taken from Build's dot material.
        /// </summary>
        static Material toonGlowMat;
        /// <summary>
        /// BuildToon needs every one of these sheets; a single missing texture sends Build to the
        /// fallback effects.
        /// </summary>
        static readonly string[] ToonTextures =
        {
            "fxs_slash", "fxs_edge", "fxs_ring", "fxs_core",
            "fxs_burst", "fxs_spark", "fxs_shard", "fxs_whip",
        };

        public static void Init()
        {
            // Any exception from Build is logged and swallowed, so fields assigned before the
            // failure keep their values and the rest stay null.
            try { Build(); }
            catch (Exception e) { Log.Error("[Rei] FX setup failed, using fallback effects: " + e); }
        }

        // Copies a RoR2 effect material and swaps in our texture and remap ramp
        static Material FromRoR2(string key, Texture tex, Texture ramp)
        {
            Material src = null;
            // Loads synchronously and swallows load errors, so a missing key yields null instead
            // of an exception.
            try { src = Addressables.LoadAssetAsync<Material>(key).WaitForCompletion(); } catch { }
            if (!src) return null;
            // Works on a copy so the shared RoR2 asset keeps its own texture and colours.
            Material m = new Material(src);
            m.mainTexture = tex;
            if (m.HasProperty("_RemapTex")) m.SetTexture("_RemapTex", ramp);
            // White tints leave the visible colour to each particle's start colour and colour over
            // lifetime.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // The source's cloud textures are cleared so only the supplied texture remains on the
            // copy.
            if (m.HasProperty("_Cloud1Tex")) m.SetTexture("_Cloud1Tex", null);
            if (m.HasProperty("_Cloud2Tex")) m.SetTexture("_Cloud2Tex", null);
            return m;
        }

        static void Build()
        {
            // These three base textures gate everything: if any is missing, Build returns before
            // creating a single material or prefab.
            Texture2D spark = ReiIcons.Tex("fx_dot");
            Texture2D ring = ReiIcons.Tex("fx_ring");
            Texture2D puff = ReiIcons.Tex("fx_puff");
            if (!spark || !ring || !puff) { Log.Warning("[Rei] FX textures missing"); return; }

            // Linear greyscale ramp: pixel i holds i/255 in every channel including alpha, e.g. i
            // = 128 gives about 0.502.
            Texture2D ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 256; i++) { float v = i / 255f; ramp.SetPixel(i, 0, new Color(v, v, v, v)); }
            ramp.Apply();

            // mDot and mRing come from the same source but need separate copies because each
            // carries a different main texture.
            Material mDot = FromRoR2("RoR2/Base/Common/VFX/matGenericFlash.mat", spark, ramp);
            Material mRing = FromRoR2("RoR2/Base/Common/VFX/matGenericFlash.mat", ring, ramp);
            GlowMat = mDot;
            // Falls back to the smoke material when the dust material cannot be loaded.
            Material mPuff = FromRoR2("RoR2/Base/Common/VFX/matDustSoft.mat", puff, ramp)
                ?? FromRoR2("RoR2/Base/Common/VFX/matGenericSmoke.mat", puff, ramp);
            Log.Info("[Rei] FX materials: " + (mDot ? mDot.shader.name : "none") + " / " + (mPuff ? mPuff.shader.name : "none"));
            // Without all three materials no prefab is built; the log line above still reports
            // which shaders were found.
            if (!mDot || !mRing || !mPuff) return;
            // BuildToon runs first; when it succeeds it has already set the hit, goo, spark and
            // boost ring prefabs, so only Landing is built in the else branch.
            if (!BuildToon(mDot))
            {
                // Fallback path of plain particle bursts; heavier hits use more and larger
                // needles, e.g. 25 at scale 1 for SlashHit against 40 at scale 1.5 for
                // SlashHitHeavy.
                SlashHit = Make("ReiFX_SlashHit", 1.2f, go => Needles(go, mDot, mDot, 25, 1f, Color.white, ReiAssets.Cyan));
                SlashHitHeavy = Make("ReiFX_SlashHitHeavy", 1.2f, go => Needles(go, mDot, mDot, 40, 1.5f, Color.white, ReiAssets.Magenta));
                GooHit = Make("ReiFX_GooHit", 1.2f, go => Needles(go, mDot, mDot, 40, 1.5f, new Color(1f, 0.75f, 0.7f), ReiAssets.GooRed));
                // GooBurst layers 70 needles at scale 2.4 over a ring shockwave; here GooHit is
                // its own prefab, unlike on the flipbook path.
                GooBurst = Make("ReiFX_GooBurst", 2f, go => { Needles(go, mDot, mDot, 70, 2.4f, Color.white, ReiAssets.GooRed); Shockwave(go, mRing); });
                BlueHit = Make("ReiFX_BlueHit", 1.2f, go => Needles(go, mDot, mDot, 30, 1.2f, Color.white, BoostBlue));
                BoostRings = Make("ReiFX_BoostRings", 1.2f, go => Rings(go, mRing));
                BoostRingsBlue = Make("ReiFX_BoostRingsBlue", 1.2f, go => Rings(go, mRing, BoostBlue));
                Landing = Make("ReiFX_Landing", 2f, go => { Shockwave(go, mRing); Dust(go, mPuff, 14, 0.7f, 1.1f, 0.4f, 0.9f, 4.5f); });
            }
            else Landing = Make("ReiFX_Landing", 2f, go =>
            {
                // The flipbook landing swaps the ring shockwave for a pale flipbook ring of the
                // same 4.5 size and keeps the same dust burst.
                ToonShockwave(go, Pal.Pale, 4.5f, 0.45f);
                Dust(go, mPuff, 14, 0.7f, 1.1f, 0.4f, 0.9f, 4.5f);
            });
            // JumpDust, Dissolve and DashLines do not depend on the flipbook path and are built on
            // both paths.
            JumpDust = Make("ReiFX_JumpDust", 1.5f, go => Dust(go, mPuff, 2, 0.6f, 1.6f, 0.5f, 0.7f, 1.2f));
            Dissolve = Make("ReiFX_Dissolve", 2.6f, go => { DeathGoo(go, mPuff); Needles(go, mDot, mDot, 22, 0.8f, Color.white, ReiAssets.Magenta); });

            // The slash trail material is replaced only when both the texture and the RoR2 source
            // load.
            Texture2D slash = ReiIcons.Tex("fx_slash");
            if (slash)
            {
                SlashMat = FromRoR2("RoR2/Base/Common/VFX/matGenericFlash.mat", slash, ramp);
                if (SlashMat) ReiAssets.slashTrailMaterial = SlashMat;
            }

            // attach = true sets parentToReferencedTransform, so the streaks follow the transform
            // they were spawned for.
            DashLines = Make("ReiFX_DashLines", 0.5f, go => Streaks(go, mDot), true);

            // Both overlays copy the Huntress flash material; a load error is swallowed and leaves
            // them null.
            try
            {
                Material fx = Addressables.LoadAssetAsync<Material>("RoR2/Base/Huntress/matHuntressFlashBright.mat").WaitForCompletion();
                if (fx)
                {
                    DashOverlay = new Material(fx);
                    foreach (string p in new[] { "_TintColor", "_Color" })
                        if (DashOverlay.HasProperty(p)) DashOverlay.SetColor(p, new Color(0.2f, 0.95f, 1f, 1f));
                    GooOverlay = new Material(fx);
                    foreach (string p in new[] { "_TintColor", "_Color" })
                        if (GooOverlay.HasProperty(p)) GooOverlay.SetColor(p, BoostBlue);
                }
            }
            catch { }

            // Must run after SlashHit is assigned on either path, because the dart's start and end
            // effects take SlashHit.
            UpgradeDart(mDot);
        }

        // Finished effect: effect def plus a self destructing prefab for simple bursts
        static GameObject Make(string name, float life, Action<GameObject> build, bool attach = false)
        {
            // The builder adds its child particle systems to this temporary root before the effect
            // components go on.
            var root = new GameObject(name);
            build(root);
            var ec = root.AddComponent<EffectComponent>();
            // applyScale lets a spawn's scale resize the effect; PS sets Hierarchy scaling so the
            // particles follow that scale.
            ec.applyScale = true;
            ec.soundName = "";
            ec.parentToReferencedTransform = attach;
            var vfxa = root.AddComponent<VFXAttributes>();
            // Always priority at Low intensity with pooling turned off; DestroyOnTimer removes
            // each spawned copy after life seconds.
            vfxa.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfxa.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            vfxa.DoNotPool = true;
            root.AddComponent<DestroyOnTimer>().duration = life;
            // Clones the finished root into a prefab that is not registered for networking, then
            // destroys the scene original so only the prefab remains.
            var prefab = PrefabAPI.InstantiateClone(root, name, false);
            UnityEngine.Object.Destroy(root);
            // The prefab is registered as an effect def before it is handed back to the caller's
            // field.
            Modules.Content.CreateAndAddEffectDef(prefab);
            return prefab;
        }

        /// <summary>
        /// Creates one child particle system set up for one-shot bursts; callers then override
        /// lifetime, speed, size, shape and rendering.
        /// </summary>
        static ParticleSystem PS(GameObject parent, string name, Material mat, out ParticleSystemRenderer r)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, because Unity does not allow changing main.duration
            // while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.playOnAwake = true; m.loop = false; m.duration = 0.5f;
            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Local space by default; Needles, Dust and DeathGoo switch to World so their
            // particles stay where they were emitted.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            // A zero rate leaves bursts as the only source of particles.
            var e = ps.emission; e.rateOverTime = 0;
            r = go.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Colour moves from a to b by half life and holds b; alpha is 0.8 at 40% of life and
        /// reaches zero at the end.
        /// </summary>
        static Gradient Fade(Color a, Color b)
        {
            return new Gradient
            {
                colorKeys = new[] { new GradientColorKey(a, 0), new GradientColorKey(b, 0.5f), new GradientColorKey(b, 1) },
                alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0, 1) },
            };
        }

        // Small dots flung outward and stretched along their velocity, over an additive flash
        static void Needles(GameObject go, Material needle, Material flash, int count, float scale, Color a, Color b)
        {
            // Speeds and sizes scale linearly: at scale 1.5 speed runs 13.5 to 25.5 and size 0.105
            // to 0.18.
            var ps = PS(go, "needles", needle, out var r);
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.4f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(9f * scale, 17f * scale);
            m.startSize = new ParticleSystem.MinMaxCurve(0.07f * scale, 0.12f * scale);
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission;
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
            // radiusThickness 0 emits only from the sphere's surface, at a radius of 0.25 times
            // scale.
            shape.radius = 0.25f * scale; shape.radiusThickness = 0f;
            var col = ps.colorOverLifetime; col.enabled = true; col.color = Fade(a, b);
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            // Each needle pops from 20% to full size in the first 8% of its life, then shrinks to
            // 60%.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.2f), new Keyframe(0.08f, 1f), new Keyframe(1, 0.6f)));
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
            // Speed above 2 is damped by 0.12 each step, so the fast start slows quickly.
            lim.limit = 2f; lim.dampen = 0.12f;
            r.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretched rendering lengthens each needle with its speed, so the streaks shorten as
            // they slow.
            r.velocityScale = 0.09f; r.lengthScale = 2.5f;
            // A single flash lasting 0.09 s, 1.6 times scale across and tinted 30% of the way from
            // a to b, grows from half size to 1.3 times.
            var flashPs = PS(go, "flash", flash, out var fr);
            var fm = flashPs.main;
            fm.startLifetime = 0.09f; fm.startSpeed = 0f; fm.startSize = 1.6f * scale;
            fm.startColor = Color.Lerp(a, b, 0.3f);
            flashPs.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            var fc = flashPs.colorOverLifetime; fc.enabled = true; fc.color = Fade(Color.white, b);
            var fs = flashPs.sizeOverLifetime; fs.enabled = true;
            fs.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.5f), new Keyframe(1, 1.3f)));
        }

        static void Rings(GameObject go, Material ring, Color? tint = null)
        {
            // With no tint the rings use the fixed default colour.
            Color c = tint ?? new Color(1f, 0f, 0.75f);
            // Three rings, largest first; each starts 0.03 s after the previous one and moves
            // along local -z at 6, 8 and 10 units per second.
            float[] sizes = { 3.6f, 3.1f, 2.3f };
            for (int i = 0; i < 3; i++)
            {
                var ps = PS(go, "ring" + i, ring, out var r);
                var m = ps.main;
                m.startLifetime = 0.5f;
                m.startSpeed = 0f;
                m.startSize = sizes[i];
                m.startColor = c;
                var e = ps.emission;
                e.SetBursts(new[] { new ParticleSystem.Burst(0.03f * i, (short)1) });
                var vel = ps.velocityOverLifetime; vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.x = 0f; vel.y = 0f;
                vel.z = -6f - 2f * i;
                var sol = ps.sizeOverLifetime; sol.enabled = true;
                // Every ring shrinks to nothing by 40% of its 0.5 s life, i.e. after 0.2 s.
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0, 1f), new Keyframe(0.1f, 0.76f), new Keyframe(0.2f, 0.53f),
                    new Keyframe(0.32f, 0.2f), new Keyframe(0.4f, 0f)));
                var col = ps.colorOverLifetime; col.enabled = true;
                col.color = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(c, 0.15f), new GradientColorKey(c, 1) },
                    alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.59f, 0.33f), new GradientAlphaKey(0.18f, 0.66f), new GradientAlphaKey(0, 1) },
                };
                r.renderMode = ParticleSystemRenderMode.Billboard;
                // Local alignment orients each ring to the effect's own transform instead of
                // turning it to face the camera.
                r.alignment = ParticleSystemRenderSpace.Local;
            }
        }

        // Elongated white dots flung back along the local z axis
        static void Streaks(GameObject go, Material dot)
        {
            // Start speed is zero, so all motion comes from the velocity-over-lifetime setting
            // below.
            var ps = PS(go, "streaks", dot, out var r);
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
            m.startColor = Color.white;
            var e = ps.emission;
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)22) });
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle;
            // radiusThickness 0.6 emits from the outer 60% of the 1.1 radius, about 0.44 to 1.1
            // from the centre, which leaves the middle clear.
            shape.radius = 1.1f; shape.radiusThickness = 0.6f;
            var vel = ps.velocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Each streak moves at 26 to 38 units per second along the effect's local -z.
            vel.x = 0f; vel.y = 0f; vel.z = new ParticleSystem.MinMaxCurve(-38f, -26f);
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = Fade(Color.white, ReiAssets.Cyan);
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.06f; r.lengthScale = 3f;
        }

        static void UpgradeDart(Material dot)
        {
            // Rewrites the stock dart orb effect in place: SlashHit plays at scale 1.1 on arrival
            // and 0.6 at launch, and the launch sound is set.
            BuildNeedle(ReiAssets.dartOrbEffect, dot, 1f, new Color(0.85f, 1f, 1f), ReiAssets.Magenta, ReiAssets.Cyan, ReiAssets.Magenta,
                ReiAssets.bladeMaterial, SlashHit, 1.1f, 0.6f, "Play_huntress_m1_shoot");
            // The template gets the same needle look; a null end effect and null sound skip those
            // steps, and the new object has no OrbEffect or EffectComponent for them to change
            // anyway.
            DartTemplate = Template("ReiNeedleTpl_Dart", t => BuildNeedle(t, dot, 1f, new Color(0.85f, 1f, 1f),
                ReiAssets.Magenta, ReiAssets.Cyan, ReiAssets.Magenta, ReiAssets.bladeMaterial, null, 0f, 0f, null));
        }

        public static Material ToonMat(string tex, Pal p)
        {
            string key = tex + "/" + p;
            // A cached material that Unity has destroyed compares as null and is rebuilt below.
            if (toonMats.TryGetValue(key, out var m) && m) return m;
            // Returns null until BuildToon has loaded the source material and the named sheet.
            if (!toonSrc || !toonTex.TryGetValue(tex, out var t) || !t) return null;
            // A copy of the flash source, one per sheet and colour
            m = new Material(toonSrc) { name = "matRei_" + tex + "_" + p };
            m.mainTexture = t;
            if (m.HasProperty("_RemapTex")) m.SetTexture("_RemapTex", Ramp(p));
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Cloud1Tex")) m.SetTexture("_Cloud1Tex", null);
            if (m.HasProperty("_Cloud2Tex")) m.SetTexture("_Cloud2Tex", null);
            if (m.HasProperty("_AlphaBoost")) m.SetFloat("_AlphaBoost", 1f);
            if (m.HasProperty("_AlphaBias")) m.SetFloat("_AlphaBias", 0f);
            if (m.HasProperty("_Boost")) m.SetFloat("_Boost", 1.6f);
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            // Blend factors 5 and 10 are SrcAlpha and OneMinusSrcAlpha, normal alpha blending;
            // _Cull 0 draws both faces.
            if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", 5f);
            if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", 10f);
            m.DisableKeyword("DISABLEREMAP");
            // 3000 is the start of Unity's transparent render queue.
            m.renderQueue = 3000;
            toonMats[key] = m;
            return m;
        }

        static Material toonSrc;
        /// <summary>
        /// Maps sheet brightness to a palette colour: dark pixels fade out, mid tones take the flat
        /// colour and bright pixels blend to white.
        /// </summary>
        static Texture2D Ramp(Pal p)
        {
            if (ramps.TryGetValue(p, out var r) && r) return r;
            Color c = PalColor(p);
            // Clamp stops the ends of the ramp wrapping into each other; bilinear filtering blends
            // neighbouring entries.
            r = new Texture2D(256, 1, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "texReiRamp" + p };
            for (int i = 0; i < 256; i++)
            {
                float lum = i / 255f, a;
                Color col;
                // Below half brightness the colour is 85% of the palette and alpha rises from 0 at
                // 0.04 to 1 at 0.34, e.g. i = 51 gives lum 0.2 and alpha (0.2 - 0.04) / 0.3 ≈
                // 0.53; from 0.5 to 0.72 the plain colour is full alpha, and above 0.72 it blends
                // to white, fully white from 0.82.
                if (lum < 0.5f)
                {
                    col = c * 0.85f;
                    a = Mathf.Clamp01((lum - 0.04f) / 0.3f);
                }
                else if (lum < 0.72f) { col = c; a = 1f; }
                else { col = Color.Lerp(c, Color.white, Mathf.Clamp01((lum - 0.72f) / 0.1f)); a = 1f; }
                // Alpha comes from a, not from the scaled colour's own alpha.
                r.SetPixel(i, 0, new Color(col.r, col.g, col.b, a));
            }
            r.Apply();
            ramps[p] = r;
            return r;
        }

        static bool BuildToon(Material glow)
        {
            try
            {
                // Stored before anything can fail, so ToonHit's flash is available while the hit
                // prefabs below are built.
                toonGlowMat = glow;
                toonSrc = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGenericFlash.mat").WaitForCompletion();
                if (!toonSrc) return false;
                foreach (string n in ToonTextures)
                {
                    Texture2D t = ReiIcons.Tex(n);
                    if (!t) { Log.Warning("[Rei] Solar Ash FX texture missing: " + n + ", using the old effects"); return false; }
                    // Clamp keeps sampling at a sheet's edge from wrapping to the opposite side.
                    t.wrapMode = TextureWrapMode.Clamp;
                    toonTex[n] = t;
                }
                // Builds every sheet and palette pair up front, so a missing material is caught
                // here and not when an effect first spawns.
                foreach (string n in ToonTextures) foreach (Pal p in Enum.GetValues(typeof(Pal)))
                    if (!ToonMat(n, p)) return false;

                SlashHit = Make("ReiFX_SlashHit", 1f, go => ToonHit(go, Pal.Cyan, 1f, 4, false));
                SlashHitHeavy = Make("ReiFX_SlashHitHeavy", 1f, go => ToonHit(go, Pal.Magenta, 1.2f, 6, true));
                BlueHit = Make("ReiFX_BlueHit", 1f, go => ToonHit(go, Pal.Blue, 1f, 4, false));
                GooBurst = Make("ReiFX_CrystalBreak", 1.2f, go =>
                {
                    ToonHit(go, Pal.Cyan, 1.3f, 8, true);
                    ToonShockwave(go, Pal.Pale, 3f, 0.35f);
                });
                // On this path GooHit and GooBurst are the same prefab.
                GooHit = GooBurst;
                Sparks = Make("ReiFX_Sparks", 0.6f, go => ToonSparks(go, Pal.Pale, 4));

                // Both boost ring prefabs attach to the referenced transform here, unlike the
                // fallback rings.
                BoostRings = Make("ReiFX_BoostRings", 0.7f, go => ToonRings(go, Pal.Magenta), true);
                BoostRingsBlue = Make("ReiFX_BoostRingsBlue", 0.7f, go => ToonRings(go, Pal.Blue), true);
                // Set last, so Toon is true only when every prefab above exists.
                Toon = true;
                Log.Info("[Rei] Solar Ash flipbook FX ready");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("[Rei] Solar Ash FX failed, using the old effects: " + e);
                Toon = false;
                return false;
            }
        }

        /// <summary>
        /// One burst of count billboards at rest, each with a random start rotation over a full
        /// turn; life and size are base values that callers may override.
        /// </summary>
        static ParticleSystem Sprite(GameObject go, string name, Material mat,
            float life, float size, int count)
        {
            var ps = PS(go, name, mat, out var r);
            var m = ps.main;
            m.startLifetime = life; m.startSpeed = 0f; m.startSize = size;
            m.startColor = Color.white;
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.duration = 1f;
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            r.renderMode = ParticleSystemRenderMode.Billboard;
            return ps;
        }

        // Frame over time eased by Mathf.Pow(t, ease), starting at frame first
        static void Sheet(ParticleSystem ps, int tx, int ty, int frames, float ease = 0.75f, int first = 0)
        {
            // Plays frames first to first + frames - 1 once over each particle's life.
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true; tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = tx; tsa.numTilesY = ty;
            tsa.animation = ParticleSystemAnimationType.WholeSheet; tsa.cycleCount = 1;
            float den = tx * ty;
            var keys = new Keyframe[11];
            for (int i = 0; i <= 10; i++)
            {
                float t = i / 10f;
                // For ToonHit's ring (4x4, 7 frames, first 2) the curve runs from 2/16 = 0.125 to
                // (2 + 6.98) / 16 ≈ 0.561, i.e. frames 2 to 8; the 0.02 keeps the end short of
                // frame 9, and an ease below 1 moves through early frames faster.
                keys[i] = new Keyframe(t, (first + Mathf.Pow(t, ease) * (frames - 0.02f)) / den);
            }
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(keys));
        }

        /// <summary>
        /// Full alpha until hold, then a linear fade to zero, e.g. hold 0.6 on a 0.22 s ring starts
        /// fading at about 0.13 s.
        /// </summary>
        static void FadeTail(ParticleSystem ps, float hold = 0.6f)
        {
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, hold), new GradientAlphaKey(0, 1) },
            };
        }

        public static Color PalColor(Pal p)
        {
            // Palette values not listed, such as Pal.Cyan, take the default colour.
            switch (p)
            {
                case Pal.Magenta: return new Color(1f, 0.15f, 0.72f);
                case Pal.Red: return new Color(0.95f, 0.08f, 0.16f);
                case Pal.Blue: return BoostBlue;
                case Pal.Pale: return new Color(0.6f, 0.92f, 1f);
                default: return new Color(0.2f, 0.92f, 1f);
            }
        }

        static void ToonHit(GameObject go, Pal pal, float s, int shards, bool heavy)
        {
            // The core plays all 9 frames of a 3x3 sheet over 0.2 s.
            var core = Sprite(go, "core", ToonMat("fxs_core", pal), 0.2f, 1.1f * s, 1);
            Sheet(core, 3, 3, 9, 0.8f); FadeTail(core, 0.7f);
            // The first ring is always pale whatever pal is; it plays frames 2 to 8 and grows from
            // half to 1.1 times its size.
            var ring = Sprite(go, "ring", ToonMat("fxs_ring", Pal.Pale), 0.22f, 1.5f * s, 1);
            Sheet(ring, 4, 4, 7, 0.8f, 2); FadeTail(ring, 0.6f);
            var szR = ring.sizeOverLifetime; szR.enabled = true;
            szR.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.5f), new Keyframe(0.35f, 0.95f), new Keyframe(1, 1.1f)));
            // Heavy hits add a second, larger ring in the hit's own palette.
            if (heavy)
            {
                var ring2 = Sprite(go, "ring2", ToonMat("fxs_ring", pal), 0.26f, 2f * s, 1);
                Sheet(ring2, 4, 4, 7, 0.8f, 2); FadeTail(ring2, 0.6f);
                var szR2 = ring2.sizeOverLifetime; szR2.enabled = true;
                szR2.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0, 0.4f), new Keyframe(0.4f, 0.95f), new Keyframe(1, 1.1f)));
            }
            if (shards > 0)
            {
                // Sprite's base lifetime and size are replaced below; its random start rotation
                // and burst count carry over.
                var sh = Sprite(go, "shards", ToonMat("fxs_shard", pal), 0.3f, 0.2f, shards);
                var m = sh.main;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(5f * s, 10f * s);
                m.startSize = new ParticleSystem.MinMaxCurve(0.12f * s, 0.24f * s);
                var shape = sh.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.15f * s; shape.radiusThickness = 0f;
                var rot = sh.rotationOverLifetime; rot.enabled = true;
                // Each shard spins at up to 14 radians per second in either direction.
                rot.z = new ParticleSystem.MinMaxCurve(-14f, 14f);
                var lim = sh.limitVelocityOverLifetime; lim.enabled = true;
                lim.limit = 1f * s; lim.dampen = 0.25f;
                var szS = sh.sizeOverLifetime; szS.enabled = true;
                szS.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0, 1f), new Keyframe(0.5f, 0.85f), new Keyframe(1, 0f)));
            }
            // The spark count uses integer division: 4 shards give 4 sparks, 6 give 5, 8 give 6,
            // and no shards still give 2.
            ToonSparks(go, Pal.Pale, shards / 2 + 2, s);
            // toonGlowMat is only set once BuildToon has run, and the flash is skipped without it.
            if (toonGlowMat)
            {
                var fl = PS(go, "flash", toonGlowMat, out var fr);
                var fm = fl.main;
                fm.startLifetime = 0.08f; fm.startSpeed = 0f; fm.startSize = 1.3f * s;
                Color pc = PalColor(pal);
                // The flash takes the palette colour at 0.45 alpha.
                fm.startColor = new Color(pc.r, pc.g, pc.b, 0.45f);
                fl.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
                var cf = fl.colorOverLifetime; cf.enabled = true;
                cf.color = Fade(Color.white, pc);
            }
        }

        /// <summary>
        /// Fast pale or tinted flecks thrown from a small sphere and stretched along their motion;
        /// s scales speed, size, radius and speed limit together.
        /// </summary>
        static void ToonSparks(GameObject go, Pal pal, int count, float s = 1f)
        {
            var sp = Sprite(go, "sparks", ToonMat("fxs_spark", pal), 0.2f, 0.12f, count);
            var m = sp.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(10f * s, 18f * s);
            m.startSize = new ParticleSystem.MinMaxCurve(0.07f * s, 0.12f * s);
            m.startRotation = 0f;
            var shape = sp.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f * s; shape.radiusThickness = 0f;
            // Six frames played linearly (ease 1) from frame 0.
            Sheet(sp, 4, 4, 6, 1f);
            var lim = sp.limitVelocityOverLifetime; lim.enabled = true;
            lim.limit = 1.5f * s; lim.dampen = 0.2f;
            var r = sp.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.035f; r.lengthScale = 2.2f;
        }

        static void ToonRings(GameObject go, Pal pal)
        {
            // Three rings staggered 0.025 s apart, moving along local -z at 3, 4.5 and 6 units per
            // second, each playing frames 2 to 6.
            float[] sizes = { 2.5f, 2.1f, 1.6f };
            var mat = ToonMat("fxs_ring", pal);
            for (int i = 0; i < 3; i++)
            {
                var ps = Sprite(go, "ring" + i, mat, 0.36f, sizes[i], 1);
                var em = ps.emission;
                em.SetBursts(new[] { new ParticleSystem.Burst(0.025f * i, (short)1) });
                var vel = ps.velocityOverLifetime; vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.Local;
                vel.x = 0f; vel.y = 0f; vel.z = -3f - 1.5f * i;
                var sz = ps.sizeOverLifetime; sz.enabled = true;
                // Each ring pops from 55% to full size in the first 12% of its life, then shrinks
                // to 15%.
                sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0, 0.55f), new Keyframe(0.12f, 1f), new Keyframe(0.5f, 0.7f), new Keyframe(1f, 0.15f)));
                Sheet(ps, 4, 4, 5, 1f, 2); FadeTail(ps, 0.45f);
                ps.GetComponent<ParticleSystemRenderer>().alignment = ParticleSystemRenderSpace.Local;
            }
        }

        static void ToonShockwave(GameObject go, Pal pal, float size, float life)
        {
            var ps = Sprite(go, "shockwave", ToonMat("fxs_ring", pal), life, size, 1);
            var m = ps.main;
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            Sheet(ps, 4, 4, 9, 0.9f); FadeTail(ps, 0.6f);
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            // Out tangent 4 on the first key makes the ring grow quickly from 15% before easing
            // toward full size.
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.15f, 0f, 4f), new Keyframe(1f, 1f)));
            // HorizontalBillboard lays the ring flat.
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        }

        // tx-wide, ty-tall sheet, row 0 at the top
        public static Rect Cell(int tx, int ty, int frame)
        {
            // Frames run left to right, then downward; e.g. tx = ty = 4 and frame 5 give column 1,
            // row 1 and Rect(0.252, 0.502, 0.246, 0.246), inset 0.002 on each side of the cell.
            int col = frame % tx, row = frame / tx;
            return new Rect(col / (float)tx + 0.002f, 1f - (row + 1) / (float)ty + 0.002f,
                1f / tx - 0.004f, 1f / ty - 0.004f);
        }

        static void Dust(GameObject go, Material puff, int count, float grey, float size, float lifeMin, float lifeMax, float speed)
        {
            // Grey puffs thrown sideways from a ring that drift upward and slow down; count, grey,
            // size, lifetime range and speed are set by the caller.
            var ps = PS(go, "dust", puff, out var r);
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.8f, size);
            // Random start rotation over a full turn in radians.
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            m.startColor = new Color(grey, grey, grey, 0.75f);
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission;
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle;
            // A circle emitter lies in its local XY plane; rotating it -90 degrees about X lays it
            // flat, so puffs spread sideways from a 0.5 radius.
            shape.radius = 0.5f; shape.radiusThickness = 0f; shape.rotation = new Vector3(-90f, 0f, 0f);
            var col = ps.colorOverLifetime; col.enabled = true;
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                alphaKeys = new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.88f, 0.4f), new GradientAlphaKey(0.37f, 0.8f), new GradientAlphaKey(0, 1) },
            };
            var szMod = ps.sizeOverLifetime; szMod.enabled = true;
            szMod.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.6f), new Keyframe(1, 1.35f)));
            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            var lim = ps.limitVelocityOverLifetime; lim.enabled = true;
            // Outward speed above 0.5 is damped, so the puffs settle while the upward drift below
            // carries them up.
            lim.limit = 0.5f; lim.dampen = 0.15f;
            var vel = ps.velocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = 0f; vel.y = new ParticleSystem.MinMaxCurve(0.5f, 1.5f); vel.z = 0f;
        }

        static void DeathGoo(GameObject go, Material puff)
        {
            // Dark puffs that well up from a flat box in four bursts and rise while growing.
            var ps = PS(go, "goo", puff, out var r);
            var m = ps.main;
            // Duration 0.45 covers all four bursts, the last at 0.38 s; 14 + 10 + 8 + 5 = 37 puffs
            // in all.
            m.duration = 0.45f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            // Each puff takes a random colour between two near-opaque dark purples.
            m.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.02f, 0.01f, 0.04f, 0.95f), new Color(0.12f, 0.03f, 0.12f, 0.9f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission; e.rateOverTime = 0;
            e.SetBursts(new[] {
                new ParticleSystem.Burst(0f, (short)14),
                new ParticleSystem.Burst(0.12f, (short)10),
                new ParticleSystem.Burst(0.25f, (short)8),
                new ParticleSystem.Burst(0.38f, (short)5),
            });
            var shape = ps.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(1.1f, 0.35f, 1.1f);
            var col = ps.colorOverLifetime; col.enabled = true;
            // Alpha fades in over the first 10% of life, then fades out.
            col.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                alphaKeys = new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.1f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0, 1) },
            };
            var szMod = ps.sizeOverLifetime; szMod.enabled = true;
            szMod.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.5f), new Keyframe(1, 1.6f)));
            var rot = ps.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
            var vel = ps.velocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = 0f; vel.z = 0f;
            vel.y = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
        }

        // Shockwave size curve expands fast then eases out
        static void Shockwave(GameObject go, Material ring)
        {
            // One violet ring, 4.5 across at full size, lying flat and fading from white to a
            // deeper violet over 0.45 s.
            var ps = PS(go, "shockwave", ring, out var r);
            var m = ps.main;
            m.startLifetime = 0.45f;
            m.startSpeed = 0f;
            m.startSize = 4.5f;
            m.startColor = new Color(0.75f, 0.55f, 1f);
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1) });
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.1f, 0f, 4f), new Keyframe(1, 1f, 0f, 0f)));
            var col = ps.colorOverLifetime; col.enabled = true; col.color = Fade(Color.white, new Color(0.4f, 0.05f, 1f));
            r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        }

        static GameObject Template(string name, Action<GameObject> build)
        {
            var go = new GameObject(name);
            // Deactivated before build runs, so the particle systems it gets stay idle;
            // DontDestroyOnLoad keeps the template across scene loads.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            build(go);
            return go;
        }

        /// <summary>
        /// Turns fx into a needle: hides its old renderers, adds a blade mesh, two glows and an
        /// optional trail, then updates its OrbEffect and sound when present.
        /// </summary>
        static void BuildNeedle(GameObject fx, Material dot, float size,
            Color core, Color halo, Color trailMid, Color trailEnd, Material needleMat,
            GameObject endFx, float endScale, float startScale, string sound)
        {
            if (!fx) return;
            // Every existing renderer, inactive children included, is hidden before the new parts
            // are added, so the new mesh, glows and trail stay visible.
            foreach (var r in fx.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;

            var g = new GameObject("ReiNeedleMesh");
            g.transform.SetParent(fx.transform, false);
            // The mesh sits 1.1 times size behind the origin on local z and is stretched to 9 by 9
            // by 1.6 times size.
            g.transform.localPosition = new Vector3(0f, 0f, -1.1f * size);
            g.transform.localScale = new Vector3(9f * size, 9f * size, 1.6f * size);
            g.AddComponent<MeshFilter>().sharedMesh = ReiBlade.SharedMesh;
            var mr = g.AddComponent<MeshRenderer>();
            // Falls back to the dot material when no needle material is given.
            mr.sharedMaterial = needleMat ? needleMat : dot;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The core glow sits 0.3 times size ahead on local z; the halo is larger, at 2.1 times
            // size, centred and at 0.55 alpha.
            Glow(fx, "ReiNeedleCore", dot, core, 0.9f * size, 0.3f * size);
            Glow(fx, "ReiNeedleHalo", dot, new Color(halo.r, halo.g, halo.b, 0.55f), 2.1f * size, 0f);

            if (ReiAssets.speedTrailMaterial)
            {
                var t = new GameObject("ReiNeedleTrail");
                t.transform.SetParent(fx.transform, false);
                var tr = t.AddComponent<TrailRenderer>();
                tr.material = ReiAssets.speedTrailMaterial;
                tr.time = 0.3f;
                tr.minVertexDistance = 0.1f;
                // The trail tapers from 0.6 times size to nothing over 0.3 s, shifting from core
                // through trailMid to trailEnd as it fades.
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.6f * size), new Keyframe(1f, 0f));
                tr.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(core, 0f), new GradientColorKey(trailMid, 0.3f), new GradientColorKey(trailEnd, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) },
                };
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            var oe = fx.GetComponent<OrbEffect>();
            if (oe) oe.faceMovement = true;
            // The same effect plays at both launch and arrival, at their own scales.
            if (oe && endFx)
            {
                oe.endEffect = endFx;
                oe.endEffectScale = endScale;
                oe.startEffect = endFx;
                oe.startEffectScale = startScale;
            }

            // The sound is only replaced when one is given.
            var ec = fx.GetComponent<EffectComponent>();
            if (ec && sound != null) ec.soundName = sound;
        }

        /// <summary>
        /// An always-on glow that follows its parent, since it loops in local space.
        /// </summary>
        static void Glow(GameObject parent, string name, Material mat, Color color, float size, float z)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, z);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.duration = 1f; m.playOnAwake = true;
            m.startLifetime = 0.06f; m.startSpeed = 0f; m.startSize = size; m.startColor = color;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            // 90 particles per second with a 0.06 s life keep about 5 alive at once (90 × 0.06 =
            // 5.4).
            var e = ps.emission; e.rateOverTime = 90;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}
