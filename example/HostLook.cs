// The host's part for the look, arrival, hurt and AI jobs: the game's calls (apply a skin, damage from the enemy, a
// later stage's spawn, a monster master, a borrowed state's animation) and what they leave to be seen.
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace Rei.Example
{
    public partial class Host
    {
        /// <summary>
        /// The host's game-side calls for looks, damage, stages and AI: skins, hits from the enemy,
        /// respawns, a monster master for Rei's body, borrowed animations and a printout of what
        /// cosmetic code built. Most of them reach Rei's model through Model, so they follow
        /// whichever body Respawn last spawned. Respawn swaps Rei for a fresh body from the same
        /// master and then calls PlayerCamera, which finds or makes the local player's rig and
        /// points it at that body. Every object made here goes into roots, so Dispose clears it
        /// before the next spawn.
        /// </summary>
        Transform Model => Rei.modelLocator.modelTransform;

        // The player's camera rig, following Rei for the local user (the one the game gives the player).
        static CameraRigController PlayerCamera(Host host)
        {
            // Takes any rig with a local user viewer; the rig made below has one, so later calls
            // reuse it instead of making a second.
            var rig = CameraRigController.readOnlyInstancesList.FirstOrDefault(r => r.localUserViewer != null);
            if (!rig)
            {
                // Made only when no such rig exists, and added to roots so that Dispose destroys
                // it with the rest of the scene.
                rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
                rig.localUserViewer = new LocalUser();
                rig.sceneCam = new GameObject("SceneCamera").AddComponent<Camera>();
                rig.sceneCam.transform.SetParent(rig.transform, false);
                host.roots.Add(rig.gameObject);
            }
            // Set on every call, so after Respawn the rig follows the new body and not the
            // destroyed one.
            rig.target = host.Rei.gameObject;
            return rig;
        }

        // skin N: the loadout's skin index applied on Rei's model, as the game does at spawn.
        void Skin(int n)
        {
            // The same n indexes sc.skins below for the icon, so it has to be within the
            // controller's skin list.
            var sc = Model.GetComponent<ModelSkinController>();
            sc.ApplySkin(n);
            // Cast<Transform> walks only the model's direct children; particle systems, flame hair
            // and ReiBlade objects are left out, so the list names the meshes the skin turns on.
            var shown = Model.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.GetComponent<Renderer>() && !t.GetComponent<ParticleSystem>() && !t.GetComponent<EvriNia.Survivors.Rei.ReiFlameHair>() && !t.name.StartsWith("ReiBlade")).Select(t => t.name);
            // SequenceEqual compares the skin defs by reference, so the result is true only when
            // the display prefab holds the very same skins in the same order.
            var display = SurvivorCatalog.allSurvivorDefs.First(d => d.bodyPrefab == BodyCatalog.FindBodyPrefab("ReiBody")).displayPrefab.GetComponent<ModelSkinController>();
            var icon = sc.skins[n].icon;
            Console.WriteLine($"[skin] display holds the same {display.skins.Length} skins: {display.skins.SequenceEqual(sc.skins)}; icon {icon.texture.width}x{icon.texture.height} ring {icon.texture.GetPixel(64 + 45, 64)}");
            Console.WriteLine($"[skin] {sc.currentSkinIndex} {Language.GetString(sc.skins[sc.currentSkinIndex].nameToken)} of {sc.skins.Length}: shows {string.Join(", ", shown)}");
        }

        // hurt AMOUNT: the enemy damages Rei.
        void Hurt(float amount)
        {
            var di = new DamageInfo { attacker = Target.gameObject, inflictor = Target.gameObject, damage = amount, position = Rei.corePosition };
            Rei.healthComponent.TakeDamage(di);
            // Only a rejected hit prints here; a hit that lands is printed by the damage handler
            // Boot registered.
            if (di.rejected) Console.WriteLine($"[hurt] rejected, health {Rei.healthComponent.health:0.#}/{Rei.healthComponent.fullHealth:0.#}");
        }

        // stage N: N stages cleared, and the player's master spawns its body anew, as on entering a stage.
        void NextStage(int cleared)
        {
            // Sets the count outright, unlike the string overload, which adds one and also
            // recomputes loopClearCount.
            Run.instance.stageClearCount = cleared;
            Respawn();
            Console.WriteLine($"[stage] {cleared} cleared, run time {Run.instance.GetRunStopwatch():0.#} s");
        }

        // Rei's master spawns her body anew, as on entering a stage, and the player's camera follows it.
        void Respawn()
        {
            // The master is read before the destroy because Rei is reassigned two lines later; the
            // old body stays in roots, where Dispose skips it once it is destroyed.
            var master = Rei.master;
            UnityEngine.Object.Destroy(Rei.gameObject);
            Rei = master.SpawnBody(Vector3.zero, Quaternion.identity);
            roots.Add(Rei.gameObject);
            PlayerCamera(this);
        }

        // spawnai: the catalogue's monster master for Rei's body, spawned as an enemy.
        void SpawnAI()
        {
            var rei = BodyCatalog.FindBodyPrefab("ReiBody");
            // First catalogue master whose CharacterMaster spawns Rei's body prefab; First throws
            // if the catalogue has none.
            var prefab = MasterCatalog.allMasters.First(m => m.GetComponent<CharacterMaster>() && m.GetComponent<CharacterMaster>().bodyPrefab == rei);
            var master = UnityEngine.Object.Instantiate(prefab).GetComponent<CharacterMaster>();
            // Set before SpawnBody, so the printout's body team shows what the body took from this
            // master.
            master.teamIndex = TeamIndex.Monster;
            var body = master.SpawnBody(new Vector3(0f, 0f, -6f), Quaternion.identity);
            roots.AddRange(new[] { master.gameObject, body.gameObject });
            Console.WriteLine($"[ai] {prefab.name}: body {body.name} team {body.teamComponent.teamIndex}, drivers {string.Join(", ", master.GetComponents<AISkillDriver>().Select(d => $"{d.customName} {d.skillSlot} {d.minDistance}-{d.maxDistance}m"))}");
        }

        // anim LAYER/STATE: a borrowed game state plays an animation on Rei's model.
        void Anim(string[] ls)
        {
            var a = Model.GetComponent<Animator>();
            // The play log's length before the call tells whether PlayAnimationOnAnimator added an
            // entry; an unchanged length prints skipped.
            int before = a.playLog.Count;
            // Trim is needed because Do hands over everything after "anim " split at '/': "anim
            // Body / Run" gives "Body " and " Run".
            EntityState.PlayAnimationOnAnimator(a, ls[0].Trim(), ls[1].Trim());
            Console.WriteLine($"[anim] {(a.playLog.Count > before ? "played " + a.playLog.Last() : "skipped")}");
        }

        // look: what the cosmetic code has built and moved on Rei's model and in the scene.
        void Look()
        {
            // Searches inactive children too, so a sheathed blade or hidden trail is still found.
            Transform Find(string n) => Model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
            string P(Vector3 v) => $"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})";
            foreach (var side in new[] { "RT", "LF" })
            {
                var blade = Find("ReiBlade" + side);
                var trail = Find("ReiBladeTrail" + side)?.GetComponent<MeshFilter>()?.sharedMesh;
                if (blade) Console.WriteLine($"[look] blade {side} {(blade.gameObject.activeSelf ? "out" : "in")}, mesh {blade.GetComponent<MeshFilter>().sharedMesh.vertexCount} verts, length {blade.localScale.z:0.##}, trail {trail?.vertexCount ?? 0} verts");
            }
            // Positions are taken from the body's root, so the numbers do not depend on where Rei
            // stands.
            foreach (var chain in new[] { "Cape_01_07_Jnt", "Hair_01_06_Jnt" })
                if (Find(chain)) Console.WriteLine($"[look] {chain} at {P(Find(chain).position - Rei.transform.position)} from the body");
            var smoke = Find("ReiSmokeHairVolume")?.GetComponent<ParticleSystem>();
            if (smoke)
            {
                // The buffer is sized to the live count; GetParticles returns how many it filled,
                // and Take keeps only those.
                var parts = new ParticleSystem.Particle[smoke.particleCount];
                var head = Find("Head_Top_Jnt").position;
                // Ordering by negative squared distance puts the particle farthest from the head
                // first; with no particles the tip is the zero vector.
                var tip = parts.Take(smoke.GetParticles(parts)).Select(q => q.position).OrderBy(q => -(q - head).sqrMagnitude).FirstOrDefault();
                Console.WriteLine($"[look] smoke hair {smoke.particleCount} particles, {(smoke.GetComponent<ParticleSystemRenderer>().enabled ? "shown" : "hidden")}, plume tip at {P(tip - Rei.transform.position)} from the body");
            }
            var flame = Model.GetComponentInChildren<EvriNia.Survivors.Rei.ReiFlameHair>(true);
            if (flame) Console.WriteLine($"[look] flame hair mesh {flame.GetComponent<MeshFilter>().sharedMesh.vertexCount} verts, {(flame.GetComponent<Renderer>().enabled ? "shown" : "hidden")}");
            var fade = UnityEngine.Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.name == "ReiWakeFade");
            var rig = PlayerCamera(this);
            var cam = UnityEngine.Object.FindObjectOfType<EvriNia.Survivors.Rei.SkillStates.WakeCam>();
            // The camera counts as held only when a WakeCam exists and the rig reports it as its
            // override camera.
            Console.WriteLine($"[look] screen {(fade ? $"black overlay {fade.renderMode}, alpha {fade.GetComponentInChildren<UnityEngine.UI.Image>().color.a:0.##}" : "clear")}; camera {(cam && rig.IsOverrideCam(cam) ? $"held by WakeCam at {P(rig.currentCameraState.position - Rei.transform.position)}" : "the player's")}");
            // Only renderers on active objects are counted, so the shown/total figure measures
            // renderers disabled on objects that are still active.
            var rends = Model.GetComponentsInChildren<Renderer>(true).Where(r => r.gameObject.activeSelf).ToList();
            Console.WriteLine($"[look] health {Rei.healthComponent.health:0.#}/{Rei.healthComponent.fullHealth:0.#}, renderers shown {rends.Count(r => r.enabled)}/{rends.Count}");
            Console.WriteLine($"[look] model at {P(Model.position - Rei.transform.position)} from the body, root motion {(Model.GetComponent<Animator>().applyRootMotion ? "on" : "off")}");
            foreach (var n in UnityEngine.Object.FindObjectsOfType<EvriNia.Survivors.Rei.ReiNeedleVisual>())
                Console.WriteLine($"[look] needle {n.name} at {P(n.transform.position)}, {n.GetComponentsInChildren<MeshFilter>().Sum(m => m.sharedMesh ? m.sharedMesh.vertexCount : 0)} verts");
            // Only the target's direct children whose names start with ReiGlintVisual are listed.
            foreach (var g in Target.transform.Cast<Transform>().Where(t => t.name.StartsWith("ReiGlintVisual")))
                Console.WriteLine($"[look] {Target.name} wears {g.name}, scale {g.localScale.x:0.##}");
            // Lists every non-empty mesh outside Rei's own hierarchy, which is what cosmetic code
            // has built in the scene.
            foreach (var mf in UnityEngine.Object.FindObjectsOfType<MeshFilter>().Where(m => m.sharedMesh && m.transform.root != Rei.transform.root && m.sharedMesh.vertexCount > 0))
                Console.WriteLine($"[look] {mf.name}: mesh {mf.sharedMesh.name} {mf.sharedMesh.vertexCount} verts");
        }
    }
}
