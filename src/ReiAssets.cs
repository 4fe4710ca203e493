using System;
using EntityStates;
using Object = UnityEngine.Object;
using RoR2;
using RoR2.Projectile;
using Addressables = UnityEngine.AddressableAssets.Addressables;
using PrefabAPI = R2API.PrefabAPI;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Rei's assets are cloned out of the base game and recoloured.
    public static class ReiAssets
    {
        // Magenta vs cyan. Same bright colour loses the fight on a busy screen.
        public static readonly Color Cyan = new Color(0.1f, 0.9f, 1f);
        public static readonly Color Magenta = new Color(1f, 0.15f, 0.75f);
        /// <summary>
        /// Used only for the strike indicator.
        /// </summary>
        public static readonly Color GooRed = new Color(0.95f, 0.06f, 0.14f);

        public static GameObject slashEffect;
        public static GameObject slashFinisherEffect;
        public static GameObject hitEffect;
        public static GameObject dashEffect;
        public static GameObject zipImpactEffect;
        public static GameObject heavyHitEffect;
        public static GameObject boostBurstEffect;

        public static NetworkSoundEventDef slashHitSound;
        public static NetworkSoundEventDef swordImpactSound;
        public static NetworkSoundEventDef heavyImpactSound;
        public static NetworkSoundEventDef takeHitSound;
        public static NetworkSoundEventDef painVoSound;
        public static NetworkSoundEventDef deathSound;
        public static NetworkSoundEventDef deathVoSound;

        public static Material tetherMaterial;
        public static Material smokeTrailMaterial;
        public static Material smokePuffMaterial;
        public static Material speedTrailMaterial;
        public static Material bladeMaterial;
        public static Material slashTrailMaterial;

        public static BuffDef markBuff;
        public static BuffDef ampBuff;

        public static GameObject hookProjectile;
        public static GameObject dartOrbEffect;
        public static GameObject needleImpactEffect;
        public static GameObject needleSpikeEffect;
        public static GameObject needleTracer;
        public static GameObject trackingIndicator;
        public static GameObject strikeIndicator;

        /// <summary>
        /// Built on the first Magentize call and shared by every later call, so all magenta ramps
        /// point at the same texture.
        /// </summary>
        static Texture2D magentaRamp;

        // load by address, and a failure becomes "this one effect is plain" rather than "Rei won't load at all".
        static T Load<T>(string key) where T : Object
        {
            try
            {
                // WaitForCompletion blocks until the asset is loaded, so Init runs fully
                // synchronously.
                return Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            }
            catch (Exception e)
            {
                Log.Error("[Rei] couldn't load " + key + ": " + e.Message);
                // Callers test the result with Unity's bool conversion, and each leaves its field
                // null on failure.
                return null;
            }
        }

        public static void Init(AssetBundle bundle)
        {
            // Each event name is registered as a network sound def so it plays for every player.
            slashHitSound         = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_Rei_Slash_Hit");
            swordImpactSound      = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_merc_sword_impact");
            heavyImpactSound      = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_merc_m1_hard_swing");
            takeHitSound          = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_Rei_TakeHit");
            painVoSound           = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_Rei_VO_Pain");
            deathSound            = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_Rei_Death");
            deathVoSound          = Modules.Content.CreateAndAddNetworkSoundEventDef("Play_Rei_VO_Death");

            // the Mercenary's sword slash and Eviscerate hit, recoloured. whatever doesn't resolve stays null
            slashEffect         = CloneEffect("RoR2/Base/Merc/MercSwordSlash.prefab",              "ReiSlashEffect",        Cyan);
            // Finishers and heavy hits are magenta, ordinary hits cyan, so the big hits stand out.
            slashFinisherEffect = CloneEffect("RoR2/Base/Merc/MercSwordFinisherSlash.prefab",      "ReiSlashFinisherEffect", Magenta);
            hitEffect           = CloneEffect("RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab",      "ReiHitEffect",          Cyan);
            dashEffect          = CloneEffect("RoR2/Base/Huntress/HuntressBlinkEffect.prefab",     "ReiDashEffect",         Cyan);
            zipImpactEffect     = CloneEffect("RoR2/Base/Merc/OmniImpactVFXSlashMercEvis.prefab",  "ReiZipImpactEffect",    Magenta);
            heavyHitEffect      = CloneEffect("RoR2/Base/Merc/ImpactMercAssaulter.prefab",         "ReiHeavyHitEffect",     Magenta);
            boostBurstEffect    = CloneEffect("RoR2/Base/JumpBoost/BoostJumpEffect.prefab",        "ReiBoostBurstEffect",   Cyan);
            needleImpactEffect  = CloneEffect("RoR2/Base/Loader/LoaderGroundSlam.prefab",          "ReiNeedleImpactEffect", Magenta);
            needleSpikeEffect   = CloneEffect("RoR2/DLC1/Railgunner/ImpactRailgun.prefab",         "ReiNeedleSpikeEffect",  Cyan);

            // Loader's grapple rope does the job, recoloured
            var rope = Load<Material>("RoR2/Base/Loader/matLoaderHookRope.mat");
            if (rope)
            {
                // Copied for the same reason: tinting the loaded rope in place would repaint
                // Loader's hook as well.
                tetherMaterial = new Material(rope);
                Tint(tetherMaterial, Cyan);
            }

            // Rei's own energy surface for the blade, with the glow turned up so it shows on the pale blade
            var swordMat = bundle ? bundle.LoadAsset<Material>("matReiEnergy") : null;
            // A null bundle or a missing asset leaves bladeMaterial null.
            if (swordMat)
            {
                bladeMaterial = new Material(swordMat);
                // Properties the shader lacks are skipped, and the copy keeps the source's values
                // for them.
                if (bladeMaterial.HasProperty("_EmPower")) bladeMaterial.SetFloat("_EmPower", 4f);
                if (bladeMaterial.HasProperty("_EmColor")) bladeMaterial.SetColor("_EmColor", new Color(0.55f, 1f, 1f));
            }
            // the swing trail, recoloured
            var slashTrail = Load<Material>("RoR2/Base/Common/VFX/matGenericSwingTrail.mat")
                          ?? Load<Material>("RoR2/Base/Huntress/matHuntressSwingTrail.mat");
            // The second address is tried only when the first load comes back null.
            if (slashTrail)
            {
                slashTrailMaterial = new Material(slashTrail);
                Tint(slashTrailMaterial, new Color(0.5f, 1f, 1f));
            }
            // speed streaks: the generic trail material, recoloured
            var trail = Load<Material>("RoR2/Base/Common/VFX/matGenericTrail.mat");
            if (trail)
            {
                speedTrailMaterial = new Material(trail);
                Tint(speedTrailMaterial, Cyan);
            }
            // the smoke trail, tinted near-black
            var smoke = Load<Material>("RoR2/Base/Common/VFX/matSmokeTrail.mat");
            if (smoke)
            {
                smokeTrailMaterial = new Material(smoke);
                Tint(smokeTrailMaterial, new Color(0.03f, 0.02f, 0.05f));
            }
            // the smoke puffs, tinted near-black
            var puff = Load<Material>("RoR2/Base/Common/VFX/matOpaqueDust.mat")
                    ?? Load<Material>("RoR2/Base/Common/VFX/matGenericSmoke.mat");
            if (puff)
            {
                smokePuffMaterial = new Material(puff);
                Tint(smokePuffMaterial, new Color(0.02f, 0.015f, 0.035f));
            }

            CreateHook();

            // Huntress's basic arrow is the round energy bolt; recolour it for Needle
            dartOrbEffect   = CloneEffect("RoR2/Base/Huntress/ArrowOrbEffect.prefab",        "ReiDartOrbEffect",   Cyan);
            needleTracer    = CloneEffect("RoR2/Base/Huntress/TracerHuntressSnipe.prefab",   "ReiNeedleTracer",    Cyan);

            // Each indicator has its own try, so one failing leaves only that field null and Init
            // carries on.
            try { trackingIndicator = CreateTrackingIndicator("ReiTrackingIndicator", Cyan, 1f); }
            catch (Exception e) { Log.Error("[Rei] tracking indicator failed: " + e); }
            try { strikeIndicator = CreateTrackingIndicator("ReiStrikeIndicator", GooRed, 1.45f); }
            catch (Exception e) { Log.Error("[Rei] strike indicator failed: " + e); }

            // the hand-built VFX. anything missing there just falls back to the cloned effect above
            ReiFX.Init();
            // ReiFX entries override the clones only when present; otherwise the cloned effect
            // above stays.
            if (ReiFX.SlashHit)      hitEffect       = ReiFX.SlashHit;
            // Both heavy hits and zip impacts point at the same hand-built object when it exists,
            // so a change to one shows in the other.
            if (ReiFX.SlashHitHeavy) { heavyHitEffect = ReiFX.SlashHitHeavy; zipImpactEffect = ReiFX.SlashHitHeavy; }
            if (ReiFX.BoostRings)    boostBurstEffect = ReiFX.BoostRings;

            // the mark wears Mercenary's Expose icon, recoloured
            markBuff = Modules.Content.CreateAndAddBuff("ReiGlintMark",
                RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/MercExpose")?.iconSprite, Magenta, false, false);

            // the Echo's cooldown-speed affix (Rush). wears the Cloaked icon recoloured pink
            ReiEcho.buff = Modules.Content.CreateAndAddBuff("ReiEchoRush",
                RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/CloakSpeed")?.iconSprite ?? RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/FullCrit")?.iconSprite,
                new Color(1f, 0.4f, 0.9f), false, false);

            // the Echo's trail affix. wears the same recoloured-Cloaked icon the Rush uses
            ReiEcho.trailBuff = Modules.Content.CreateAndAddBuff("ReiEchoTrail",
                RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/CloakSpeed")?.iconSprite ?? RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/FullCrit")?.iconSprite,
                new Color(0.62f, 0.4f, 1f), false, false);

            // Boost's amplifier. wears the Empowered icon recoloured magenta
            ampBuff = Modules.Content.CreateAndAddBuff("ReiBoostAmp", RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/FullCrit")?.iconSprite ?? RoR2.LegacyResourcesAPI.Load<RoR2.BuffDef>("BuffDefs/CloakSpeed")?.iconSprite,
                Magenta, false, false);
        }

        // Hook is base game content: clone it off the prefab rather than building one, and repaint the rope it trails
        static void CreateHook()
        {
            var loaderHook = Load<GameObject>("RoR2/Base/Loader/LoaderHook.prefab");
            // Without Loader's hook, hookProjectile stays null and nothing is registered.
            if (!loaderHook) return;

            // The hook is cloned with network registration (the default), unlike the effects
            // below, because a projectile is spawned on the server and replicated to clients as a
            // networked object.
            hookProjectile = PrefabAPI.InstantiateClone(loaderHook, "ReiHookProjectile");
            var grapple = hookProjectile.GetComponent<ProjectileGrappleController>();
            if (grapple)
            {
                // ownerHookStateType points the grapple at Rei's own hook state instead of Loader's
                grapple.ownerHookStateType = new SerializableEntityStateType(typeof(SkillStates.ReiFireHook));
                grapple.muzzleStringOnBody = "Muzzle";
                grapple.enterSoundString   = "Play_Rei_Grapple_Attach";
                grapple.exitSoundString    = "Play_Rei_Grapple_Detach";

                // more travel distance and a bigger launch speed
                grapple.maxTravelDistance = 80f;
                // These multiply Loader's values, so e.g. acceleration ends up 2.2 times Loader's.
                // The travel distance above is set outright instead.
                grapple.acceleration *= 2.2f;
                grapple.moveAcceleration *= 1.6f;
                grapple.lookAcceleration *= 1.5f;
                grapple.initialLookImpulse *= 1.6f;
                grapple.initiallMoveImpulse *= 1.6f;
            }
            var simple = hookProjectile.GetComponent<ProjectileSimple>();
            // Launch speed is 1.8 times Loader's forward speed.
            if (simple) simple.desiredForwardSpeed *= 1.8f;

            // the ghost runs on a shared material, clone it before painting
            var controller = hookProjectile.GetComponent<RoR2.Projectile.ProjectileController>();
            // The ghost is what clients see; without swapping in a recoloured clone the hook would
            // still fly with Loader's ghost.
            if (controller && controller.ghostPrefab)
            {
                // The ghost is a local visual, so it is not network-registered.
                var ghost = PrefabAPI.InstantiateClone(controller.ghostPrefab, "ReiHookGhost", false);
                TintAll(ghost, Cyan);
                controller.ghostPrefab = ghost;
            }
            TintAll(hookProjectile, Cyan);

            // Registered so the projectile can be spawned and found over the network.
            Modules.Content.AddProjectilePrefab(hookProjectile);
        }

        // Huntress' lock-on corners, recoloured and scaled
        static GameObject CreateTrackingIndicator(string name, Color col, float scale)
        {
            // Returns null when the Huntress indicator can't be loaded; Init then keeps the field
            // null.
            var original = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
            if (!original) return null;

            var indicator = PrefabAPI.InstantiateClone(original, name, false);
            // Multiplies the prefab's own scale: 1.45 on a scale of 1 gives 1.45 on every axis.
            indicator.transform.localScale *= scale;

            // ramp: dark base, the colour in the middle, pale tip
            var ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // Each indicator builds its own ramp; unlike magentaRamp it is not cached.
            for (int i = 0; i < 256; i++)
            {
                // Worked values: i = 0 gives black at alpha 0, i = 153 (f = 0.6) gives col, i =
                // 255 gives white at alpha 1. Alpha follows f, so the dark end is transparent.
                float f = i / 255f;
                var pc = f < 0.6f ? Color.Lerp(Color.black, col, f / 0.6f)
                                  : Color.Lerp(col, Color.white, (f - 0.6f) / 0.4f);
                pc.a = f;
                ramp.SetPixel(i, 0, pc);
            }
            ramp.Apply();

            // materials with a remap slot get the ramp; the rest are tinted directly
            foreach (var r in indicator.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    // Copy first: the loaded material is shared with the base game, and tinting it
                    // in place would recolour Huntress too.
                    mats[i] = new Material(mats[i]);
                    if (mats[i].HasProperty("_RemapTex"))
                    {
                        mats[i].SetTexture("_RemapTex", ramp);
                        // The white tint leaves the ramp's colours as they are; any other tint
                        // would multiply over them.
                        Tint(mats[i], Color.white);
                    }
                    else Tint(mats[i], col);
                }
                // sharedMaterials hands back a copy of the array, so the edited copies only take
                // effect once the array is assigned back.
                r.sharedMaterials = mats;
                // sprites: tint the colour only and keep their own alpha
                if (r is SpriteRenderer sr)
                    sr.color = new Color(col.r, col.g, col.b, sr.color.a);
            }
            // UI Images: same colour-only tint, keeping their own alpha
            foreach (var img in indicator.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                img.color = new Color(col.r, col.g, col.b, img.color.a);

            foreach (var ps in indicator.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                float a = m.startColor.color.a;
                // A start alpha of zero or below is lifted to 1, otherwise the recoloured
                // particles would stay invisible.
                m.startColor = new Color(col.r, col.g, col.b, a <= 0f ? 1f : a);
            }
            return indicator;
        }

        // recolour an effect magenta. materials with a remap slot get a magenta ramp so they keep their dark and their hot spot;
        // the rest are tinted directly
        public static void Magentize(GameObject go)
        {
            // black -> magenta -> pale -> white
            if (!magentaRamp)
            {
                magentaRamp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var pale = new Color(1f, 0.60f, 0.92f);
                for (int i = 0; i < 256; i++)
                {
                    // Bands: i up to 140 (f < 0.55) runs black to magenta, up to 216 (f < 0.85)
                    // magenta to pale, and the rest pale to white.
                    float f = i / 255f;
                    Color c = f < 0.55f ? Color.Lerp(Color.black, Magenta, f / 0.55f)
                            : f < 0.85f ? Color.Lerp(Magenta, pale, (f - 0.55f) / 0.30f)
                            :             Color.Lerp(pale,    Color.white, (f - 0.85f) / 0.15f);
                    c.a = f;
                    magentaRamp.SetPixel(i, 0, c);
                }
                magentaRamp.Apply();
            }

            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    mats[i] = new Material(mats[i]);
                    if (mats[i].HasProperty("_RemapTex"))
                    {
                        // white tint leaves the ramp's own colours as they are
                        mats[i].SetTexture("_RemapTex", magentaRamp);
                        Tint(mats[i], Color.white);
                    }
                    else Tint(mats[i], Magenta);
                }
                r.sharedMaterials = mats;
                // Line renderers fade from white at the start to magenta at the end.
                if (r is LineRenderer lr) { lr.startColor = Color.white; lr.endColor = Magenta; }
                // trails are recoloured unless it's the wind trail, which stays as it is
                if (r is TrailRenderer tr && tr.gameObject.name != "ReiWindTrail")
                {
                    tr.startColor = new Color(1f, 0.7f, 0.95f);
                    tr.endColor = Magenta;
                }
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                float a = m.startColor.color.a;
                m.startColor = new Color(Magenta.r, Magenta.g, Magenta.b, a <= 0f ? 1f : a);
            }
            // lights too, else they bleed their old colour over the effect
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                l.color = Magenta;
        }

        // tint every material of an object; line renderers fade from the colour into magenta
        static void TintAll(GameObject go, Color c)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i]) { mats[i] = new Material(mats[i]); Tint(mats[i], c); }
                r.sharedMaterials = mats;
                // Line renderers always fade into magenta here, whatever colour is passed in.
                if (r is LineRenderer lr) { lr.startColor = c; lr.endColor = Magenta; }
            }
        }

        // the tinted things have to keep their texture, so push the colour onto every material's common tint slot
        // instead of swapping the shaders. colour only
        static void Tint(Material m, Color c)
        {
            // Every slot present on the material is tinted, so a shader with several of these gets
            // all of them.
            foreach (string p in new[] { "_TintColor", "_Color", "_MainColor" })
            {
                if (!m.HasProperty(p)) continue;
                // keep the prefab's alpha, it already balanced its own glow opacity
                float a = m.GetColor(p).a;
                m.SetColor(p, new Color(c.r, c.g, c.b, a));
            }
        }

        // CloneEffect pins the colour onto every particle system, renderer and light, then registers the effect def:
        // an unregistered effect isn't found by index on clients and the visual never shows for anyone but the caster
        static GameObject CloneEffect(string key, string name, Color color)
        {
            var original = Load<GameObject>(key);
            if (!original) return null;

            // Effects are cloned without network registration; they reach clients by effect-def
            // index instead, which is why the effect def is added below.
            var clone = PrefabAPI.InstantiateClone(original, name, false);

            foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                // keep the prefab's own alpha (see Tint)
                float ca = m.startColor.color.a;
                // Same rule: zero alpha becomes 1, any other alpha is kept as the prefab had it.
                m.startColor = new Color(color.r, color.g, color.b, ca <= 0f ? 1f : ca);
            }
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    mats[i] = new Material(mats[i]);
                    Tint(mats[i], color);
                }
                r.sharedMaterials = mats;
            }
            // a source's own glow light repainted too, else it bleeds the source colour over the whole effect
            foreach (var l in clone.GetComponentsInChildren<Light>(true))
                l.color = color;

            // and the effect def, so EffectManager.SpawnEffect can network it and the remote side finds the index
            var eff = clone.GetComponent<EffectComponent>();
            // The effect def is built around an EffectComponent, so a source without one gets one
            // added rather than being skipped.
            if (!eff) eff = clone.AddComponent<EffectComponent>();
            // Emptied so the clone carries no spawn sound from its source effect; Rei's hit sounds
            // go through the network sound defs.
            eff.soundName = "";
            // code elsewhere may expect every effect to carry a VFXAttributes, so add one if it's missing
            if (!clone.GetComponent<VFXAttributes>()) clone.AddComponent<VFXAttributes>();
            // Registers the effect so it is found by index on clients; without it only the caster
            // would see it.
            Modules.Content.CreateAndAddEffectDef(clone);

            return clone;
        }
    }
}
