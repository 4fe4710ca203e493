/*
 * Checks Rei's appearance as the example host builds it: the skin list and skin switching, the
 * blade and trail meshes during a primary swing, the arc and crescent meshes of a charged
 * secondary, the cape and hair chains under motion, the ROOT_Jnt pose pin, and the guard that
 * drops clips her model lacks. Each test spawns a host and drives it with text commands through
 * Do. It then reads back transforms, meshes, renderers and logs. Model, Part and MeshOf find parts
 * by name under the model, and Capture collects console output so warnings can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using EvriNia.Survivors.Rei;
using RoR2;
using UnityEngine;
using Xunit;

namespace Rei.Tests
{
    // Skins and the hand-built look (ReiSkins, ReiBlade, hair, cape, pose pin, anim guard, ReiFX and the arcs).
    public class LookTests
    {
        /// <summary>
        /// Every lookup goes through the model locator's modelTransform, so parts are searched
        /// under the model and not under the body root.
        /// </summary>
        static Transform Model(Rei.Example.Host h) => h.Rei.modelLocator.modelTransform;
        /// <summary>
        /// The true argument includes inactive children, because several checks need a part that
        /// exists but is switched off; First throws when no part has the name, so a missing part
        /// fails the test instead of yielding null.
        /// </summary>
        static Transform Part(Rei.Example.Host h, string n) => Model(h).GetComponentsInChildren<Transform>(true).First(t => t.name == n);
        static Mesh MeshOf(Rei.Example.Host h, string n) => Part(h, n).GetComponent<MeshFilter>().sharedMesh;

        /// <summary>
        /// Console.Out is swapped for a StringWriter only while the action runs, and the finally
        /// restores the previous writer even when the action throws, so later output is not
        /// redirected. Only text written through Console lands in the result.
        /// </summary>
        internal static string Capture(Action a)
        {
            var old = Console.Out; var w = new StringWriter();
            Console.SetOut(w);
            try { a(); } finally { Console.SetOut(old); }
            return w.ToString();
        }

        /// <summary>
        /// This one pass checks several things: three skins in order with 128-pixel icons, the same
        /// skin list on the survivor's display prefab, the right-hand blade shown for a primary
        /// press and hidden again later, and the secondary's arc and crescent meshes after a short
        /// charged release.
        /// </summary>
        [Fact]
        public void SkinsBladeChainsAndEffects_BuildThroughTheExample()
        {
            using var host = World.SpawnAwake();
            var sc = Model(host).GetComponent<ModelSkinController>();
            Assert.Equal(new[] { "DEFAULT_SKIN", "Racer", "Echo" }, sc.skins.Select(s => Language.GetString(s.nameToken)));
            Assert.All(sc.skins, s => Assert.Equal(128, s.icon.texture.width));
            var display = SurvivorCatalog.allSurvivorDefs.Single(d => d.cachedName == "ReiBody").displayPrefab.GetComponent<ModelSkinController>();
            Assert.Equal(sc.skins, display.skins);
            Assert.False(Part(host, "SkinRacer_Body").gameObject.activeSelf);   // the default skin from the first frame

            // Five frames after the press, the right blade is active with a 10-vertex mesh and a
            // trail of at least four vertices, and the left blade stays hidden; 90 frames later
            // the right one is off again.
            host.Do("press 1");
            host.Do("wait 5");
            Assert.True(Part(host, "ReiBladeRT").gameObject.activeSelf);
            Assert.Equal(10, MeshOf(host, "ReiBladeRT").vertexCount);
            Assert.True(MeshOf(host, "ReiBladeTrailRT").vertexCount >= 4);
            Assert.False(Part(host, "ReiBladeLF").gameObject.activeSelf);
            host.Do("wait 90");
            Assert.False(Part(host, "ReiBladeRT").gameObject.activeSelf);

            host.Do("alt 2");
            host.Do("hold 2"); host.Do("wait 8"); host.Do("release 2"); host.Do("wait 12");
            // The search covers the whole scene rather than the model, and filters with no shared
            // mesh are dropped before their names are read.
            var meshes = UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(m => m.sharedMesh).Select(m => m.sharedMesh).ToList();
            Assert.Contains(meshes, m => m.name == "ReiToonArc" && m.vertexCount > 0);
            Assert.Contains(meshes, m => m.name == "ReiCrescent" && m.vertexCount > 0);
            Assert.True(ReiFX.Toon && ReiFX.SlashHit && ReiFX.DartTemplate && ReiFX.Landing);
            host.Do("wait 20");
            // Cast<Transform> walks only the target's direct children, so the glint visual must be
            // parented straight onto the target.
            Assert.Contains(host.Target.transform.Cast<Transform>(), t => t.name.StartsWith("ReiGlintVisual"));
        }

        // Applying a skin switches the renderers and objects it names; the hair style follows the body worn.
        [Theory]
        [InlineData(0, "ReiBody,ReiHead,ReiHair,ReiCape,ReiSuitLights,ReiEnergy,ReiMultitoolStatic", false)]
        [InlineData(1, "ReiMultitoolStatic,SkinRacer_Body,SkinRacer_Hair", false)]
        [InlineData(2, "ReiMultitoolStatic,SkinEcho_Body,SkinEcho_Cape", true)]
        public void ApplyingASkin_ShowsItsPartsAndHairStyle(int skin, string shown, bool flame)
        {
            using var host = World.Spawn();
            host.Do("wait 2");
            host.Do("skin " + skin);
            host.Do("wait 2");
            // A direct child counts as shown when it is active and has a SkinnedMeshRenderer, or
            // when it is the active ReiMultitoolStatic, which has no skinned renderer and is
            // matched by name; && binds tighter than ||, giving exactly those two groups.
            var active = Model(host).Cast<Transform>().Where(t => t.gameObject.activeSelf && t.GetComponent<SkinnedMeshRenderer>() || t.name == "ReiMultitoolStatic" && t.gameObject.activeSelf).Select(t => t.name);
            // Both sides are sorted, so only the set of names matters; an extra visible part or a
            // missing one fails.
            Assert.Equal(shown.Split(',').OrderBy(x => x), active.OrderBy(x => x));
            // ReiMultitoolStatic must stay among the CharacterModel's base renderer infos
            // whichever skin is applied.
            var infos = Model(host).GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.renderer.name).ToList();
            Assert.Contains("ReiMultitoolStatic", infos);
            Assert.Equal(flame, Part(host, "ReiSmokeHairVolume").GetComponent<ParticleSystemRenderer>().enabled == false);
            var flameHair = Model(host).GetComponentInChildren<ReiFlameHair>(true);
            // The flame-hair search includes inactive objects, and the conjunction is false when
            // the component is absent, so skins 0 and 1 pass with no flame hair or with one that
            // is disabled or empty.
            Assert.Equal(flame, flameHair && flameHair.GetComponent<Renderer>().enabled && flameHair.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
        }

        /// <summary>
        /// ReiSkins.Add on a bare model with an empty ChildLocator must write a warning about
        /// missing skin meshes, leave the list at its one skin and add no object activations.
        /// </summary>
        [Fact]
        public void SkinPartsMissingFromTheModel_OnlyWarn()
        {
            World.Boot();
            var model = new GameObject("mdlBare").AddComponent<CharacterModel>();
            var cl = model.gameObject.AddComponent<ChildLocator>();
            var def = ScriptableObject.CreateInstance<SkinDef>();
            var skins = new List<SkinDef> { def };
            var log = Capture(() => ReiSkins.Add(skins, model, cl, def));
            Assert.Contains("[Warning", log);
            Assert.Contains("no skin meshes", log);
            Assert.Single(skins);
            Assert.Empty(def.gameObjectActivations);
            // This test builds its own model outside any host, so it destroys it itself.
            UnityEngine.Object.Destroy(model.gameObject);
        }

        // The cape and hair hang from the body at rest and stream behind it when it skates forward.
        [Fact]
        public void CapeAndHairChains_MoveWithTheBody()
        {
            using var host = World.SpawnAwake();
            host.Do("wait 120");
            // Offsets are taken from the body root in world space, so the checks hold wherever the
            // wake-up left her.
            Vector3 Rel(string n) => Part(host, n).position - host.Rei.transform.position;
            var capeRest = Rel("Cape_01_07_Jnt");
            Assert.True(capeRest.y < 1f && capeRest.z < -0.5f);   // hangs down behind her
            // Skating toward +z for 40 frames must push the body past 5 m/s and move the cape tip
            // at least 0.05 m further back than at rest.
            host.Do("move 0 1");
            host.Do("wait 40");
            Assert.True(host.Rei.characterMotor.velocity.z > 5f);
            Assert.True(Rel("Cape_01_07_Jnt").z < capeRest.z - 0.05f);
            var smoke = Part(host, "ReiSmokeHairVolume").GetComponent<ParticleSystem>();
            // GetParticles copies at most the array's length and returns the count, so equality
            // with 80 means at least 80 particles are alive.
            var parts = new ParticleSystem.Particle[80];
            Assert.Equal(80, smoke.GetParticles(parts));
            Assert.True(parts.Min(p => p.position.z - host.Rei.transform.position.z) < -1.5f);   // the plume streams behind her
            // The animator applies root motion, yet the model must sit exactly on the body
            // position, with ReiRootMotionSink present on the model.
            Assert.True(Model(host).GetComponent<Animator>().applyRootMotion);
            Assert.NotNull(Model(host).GetComponent<ReiRootMotionSink>());
            Assert.Equal(Vector3.zero, Model(host).position - host.Rei.transform.position);
        }

        // ReiPosePin holds ROOT_Jnt at rest while a hold is open and lets the animation move it after.
        [Fact]
        public void PosePin_HoldsTheRootBoneOnlyWhileHeld()
        {
            using var host = World.SpawnAwake();
            var root = Part(host, "ROOT_Jnt");
            var rest = root.localPosition;
            // A one-second hold is opened; ten frames in, a displacement of the bone must be
            // undone within a single frame.
            ReiPosePin.Hold(host.Rei.gameObject, 1f);
            host.Do("wait 10");
            root.localPosition = rest + Vector3.up * 0.5f;   // what a clip would do to the bone
            host.Do("wait 1");
            // Exact equality: the pinned bone must return precisely to its stored rest value.
            Assert.Equal(rest, root.localPosition);
            // After Release and 20 frames, the same displacement must stay in place.
            ReiPosePin.Release(host.Rei.gameObject);
            host.Do("wait 20");
            root.localPosition = rest + Vector3.up * 0.5f;
            host.Do("wait 1");
            Assert.Equal(rest + Vector3.up * 0.5f, root.localPosition);
            // The bone is put back to rest so the host does not end with an offset root.
            root.localPosition = rest;
        }

        // An animation Rei's model lacks is skipped and logged once; her own play, and other bodies are untouched.
        [Fact]
        public void AnimGuard_SkipsMissingAnimationsOnReiOnly()
        {
            using var host = World.Spawn();
            var anim = Model(host).GetComponent<Animator>();
            // The missing clip is requested twice; playLog must not grow, and the skip message
            // must appear on exactly one captured line.
            int before = anim.playLog.Count;
            var log = Capture(() => { host.Do("anim Gesture, Additive/FireHookIntroTest"); host.Do("anim Gesture, Additive/FireHookIntroTest"); });
            Assert.Equal(before, anim.playLog.Count);
            Assert.Single(log.Split('\n'), l => l.Contains("skipped animation she doesn't have: Gesture, Additive/FireHookIntroTest"));
            // A clip her model has goes through and becomes the last playLog entry.
            host.Do("anim FullBody, Override/Rei_WakeUp");
            Assert.Equal("FullBody, Override/Rei_WakeUp", anim.playLog.Last());
            // A plain Animator on another object, given the same missing clip through
            // EntityState.PlayAnimationOnAnimator, must record it, so the guard acts only on Rei's
            // model.
            var other = new GameObject("mdlOther").AddComponent<Animator>();
            EntityState.PlayAnimationOnAnimator(other, "Gesture, Additive", "FireHookIntroTest");
            Assert.Single(other.playLog);
            UnityEngine.Object.Destroy(other.gameObject);
        }
    }
}
