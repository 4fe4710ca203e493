/*
 * These tests drive a spawned example host with text commands ("wait" frames, "move", "hurt",
 * "stage", "spawnai"), then read Rei's body state machine, buffs, screen overlays, camera
 * overrides, captured sound lines and the AI master from the scene. Each test builds its own host
 * and disposes it through using, so nothing carries over between tests. The frame counts assume 60
 * frames per second, so 10 frames is about 0.17 s.
 */
using System.Linq;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace Rei.Tests
{
    // Arrival and wake-up, hurt reactions, death and the AI master.
    public class ArrivalTests
    {
        /// <summary>
        /// Rei's state machine named Body; its state is what most assertions check.
        /// </summary>
        static EntityStateMachine Body(Rei.Example.Host h) => EntityStateMachine.FindByCustomName(h.Rei.gameObject, "Body");
        /// <summary>
        /// Counts the wake-up screen overlays by their canvas name.
        /// </summary>
        static int Fades() => Object.FindObjectsOfType<Canvas>().Count(c => c.name == "ReiWakeFade");
        /// <summary>
        /// True while some camera rig with a local viewer has a WakeCam as its override camera.
        /// </summary>
        static bool CamHeld() => CameraRigController.readOnlyInstancesList.Any(r => r.localUserViewer != null && Object.FindObjectsOfType<WakeCam>().Any(c => r.IsOverrideCam(c)));

        [Fact]
        public void WakeUp_Hurt_Death_AndTheAIMaster_ThroughTheExample()
        {
            using var host = World.Spawn();
            // At 20 frames Rei is still lying down, invincible, with the fade up and the camera
            // taken; the hit that follows leaves health full.
            host.Do("wait 20");
            Assert.IsType<ReiWakeUp>(Body(host).state);
            Assert.True(host.Rei.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(1, Fades());
            Assert.True(CamHeld());
            host.Do("hurt 20");
            Assert.Equal(host.Rei.healthComponent.fullHealth, host.Rei.healthComponent.health);
            // 340 frames is past the 5.5 s clutch (330 frames), so moving now starts the recovery;
            // 40 frames with no input then end in the main state, which removes the buff, the fade
            // and the camera hold.
            host.Do("wait 340"); host.Do("move 0 1"); host.Do("wait 2");
            Assert.IsType<ReiWakeRecover>(Body(host).state);
            host.Do("move 0 0"); host.Do("wait 40");
            Assert.IsType<ReiMain>(Body(host).state);
            Assert.False(host.Rei.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(0, Fades());
            Assert.False(CamHeld());

            var log = LookTests.Capture(() => host.Do("hurt 20"));
            Assert.Contains("[sound] Play_Rei_TakeHit", log);
            Assert.Contains("[sound] Play_Rei_VO_Pain", log);
            Assert.True(host.Rei.healthComponent.health < host.Rei.healthComponent.fullHealth);
            // 500 damage kills; 200 frames on she is still in the death state with every renderer
            // under the model hidden.
            log = LookTests.Capture(() => { host.Do("hurt 500"); host.Do("wait 2"); });
            Assert.Contains("[sound] Play_Rei_Death", log);
            Assert.IsType<ReiDeath>(Body(host).state);
            host.Do("wait 200");
            Assert.IsType<ReiDeath>(Body(host).state);
            Assert.All(host.Rei.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));

            // The master is found by catalog name: its body prefab must be Rei's and its skill
            // drivers must keep this order; the new AI body joins the monster team.
            host.Do("spawnai");
            var master = MasterCatalog.allMasters.Single(m => m.name == "ReiMonsterMaster");
            Assert.Same(BodyCatalog.FindBodyPrefab("ReiBody"), master.GetComponent<CharacterMaster>().bodyPrefab);
            Assert.Equal(new[] { "Needle", "Grapple", "Combo", "Boost", "Chase" }, master.GetComponents<AISkillDriver>().Select(d => d.customName));
            var ai = CharacterBody.readOnlyInstancesList.Last(b => b.name.StartsWith("ReiBody"));
            Assert.Equal(TeamIndex.Monster, ai.teamComponent.teamIndex);
            host.Do("wait 2");
            Assert.IsType<EntityStates.SpawnTeleporterState>(EntityStateMachine.FindByCustomName(ai.gameObject, "Body").state);   // late in the run
        }

        // The wake-up only on the first stage and early in the run; otherwise the game's usual spawn state.
        [Theory]
        [InlineData(0, 0, typeof(ReiWakeUp))]
        [InlineData(1, 0, typeof(EntityStates.SpawnTeleporterState))]
        [InlineData(0, 330, typeof(EntityStates.SpawnTeleporterState))]
        public void Arrival_PicksTheWakeUpOnlyEarlyOnTheFirstStage(int stagesCleared, int framesIntoRun, System.Type expected)
        {
            using var host = World.Spawn();
            // The third case, at 331 frames, is already past the early window although no stage
            // has been cleared.
            host.Do("wait " + (framesIntoRun + 1));
            host.Do("stage " + stagesCleared);
            host.Do("wait 2");
            Assert.IsType(expected, Body(host).state);
        }

        // Input counts only from the clutch (5.5 s) on; with none, the safety timer gets her up at 25 s.
        [Theory]
        [InlineData(120, 30, typeof(ReiWakeUp))]
        [InlineData(340, 10, typeof(ReiWakeRecover))]
        [InlineData(1560, 0, typeof(ReiMain))]
        public void WakeUp_EndsOnInputAfterTheClutchOrTheSafetyTimer(int framesBeforeInput, int framesMoving, System.Type expected)
        {
            using var host = World.Spawn();
            // Input at 120 frames (2 s) comes before the clutch and is ignored; at 340 frames it
            // starts the recovery; with no input, 1560 frames (26 s) is past the 25 s safety
            // timer.
            host.Do("wait " + framesBeforeInput);
            if (framesMoving > 0) { host.Do("move 0 1"); host.Do("wait " + framesMoving); }
            Assert.IsType(expected, Body(host).state);
        }

        // Hurt sounds: nothing within 0.6 s of a voiced hit, and the pain voice at most every 1.2 s.
        [Fact]
        public void Reactions_TakeHitAfterItsCooldown_PainAtMostEvery1_2s()
        {
            using var host = World.SpawnAwake();
            string Hit(int wait) => LookTests.Capture(() => { host.Do("wait " + wait); host.Do("hurt 5"); });
            // The waits add up to hits at 0, 10, 50 and 90 frames; at 50 the 0.6 s gap after the
            // voiced hit has passed but the 1.2 s pain gap has not.
            var first = Hit(0);
            var soon = Hit(10);     // 0.17 s
            var later = Hit(40);    // 0.83 s
            var last = Hit(40);     // 1.5 s
            Assert.Contains("Play_Rei_TakeHit", first); Assert.Contains("Play_Rei_VO_Pain", first);
            Assert.DoesNotContain("Play_Rei_TakeHit", soon); Assert.DoesNotContain("Play_Rei_VO_Pain", soon);
            Assert.Contains("Play_Rei_TakeHit", later); Assert.DoesNotContain("Play_Rei_VO_Pain", later);
            Assert.Contains("Play_Rei_TakeHit", last); Assert.Contains("Play_Rei_VO_Pain", last);
        }

        // An AI Rei waking up on the host leaves the player's screen alone: one black overlay, the player's.
        [Fact]
        public void AIWakeUp_BuildsNoScreenOverlay()
        {
            using var host = World.Spawn();
            // At 2 frames the player's Rei is still waking, so its overlay is the single one
            // expected.
            host.Do("wait 2");
            host.Do("spawnai");
            host.Do("wait 2");
            Assert.Equal(1, Fades());
            var ai = CharacterBody.readOnlyInstancesList.Last(b => b.name.StartsWith("ReiBody"));
            Assert.IsType<ReiWakeUp>(EntityStateMachine.FindByCustomName(ai.gameObject, "Body").state);
            Assert.DoesNotContain(Object.FindObjectsOfType<WakeCam>(), c => c.body == ai);
        }
    }
}
