/*
 * Drives Remnant Trials through the ReiRemnantRush component. Tests wait for the plug-in's timer
 * or force a trial with Begin, place Rei relative to the current crystal, and break it with a
 * boost, the volley, the wave or the grapple. They then check the phase moving from Trial to Ready
 * and back to Idle, the special swapping to the strike skill def and back to Needle, and the zip
 * and finale states the strike runs through. Other tests cover the timeout and its retry delay,
 * each skill's reach, the strike with no target, the withdrawal of an unused strike and which
 * scenes allow trials.
 */
using System;
using System.Linq;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using Rei.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Rei.Tests
{
    public class TrialTests
    {
        /// <summary>
        /// Invariant formatting keeps decimal points as dots whatever the machine's culture, so the
        /// host command always gets parseable numbers.
        /// </summary>
        static void Go(Host host, string cmd, Vector3 v) => host.Do(FormattableString.Invariant($"{cmd} {v.x} {v.y} {v.z}"));

        // Waits (60 frames a second) until the plug-in's own timer starts a trial; the first comes 60-180 s in.
        internal static ReiRemnantRush WaitTrial(Host host)
        {
            var rush = host.Rei.GetComponent<ReiRemnantRush>();
            // At most 200 one-second waits, enough to cover the 60-180 s window; the loop stops as
            // soon as the phase is Trial.
            for (int i = 0; i < 200 && rush.phase != ReiRemnantRush.Phase.Trial; i++) host.Do("wait 60");
            Assert.Equal(ReiRemnantRush.Phase.Trial, rush.phase);
            return rush;
        }

        // Breaks the four crystals: three with a boost pressed beside them, the last with the grapple aimed from 10 m.
        static void BreakAll(Host host, ReiRemnantRush rush)
        {
            for (int i = 0; i < 3; i++)
            {
                // Rei stands on the ground (the centre's height is subtracted) 2.5 m short of the
                // centre on z, well inside the 5.5 m boost reach.
                Go(host, "tp", rush.Current.Center - new Vector3(0f, rush.Current.Center.y, 2.5f));
                host.Do("press 3");
                host.Do("wait 30");
                Assert.Equal(i + 1, rush.broken);
            }
            var c = rush.Current.Center;
            // The last crystal is broken from 10 m back, with the aim set to the vector from the
            // aim origin to the centre so the grapple heads straight at it.
            Go(host, "tp", c - new Vector3(0f, c.y, 10f));
            Go(host, "aim", c - host.Rei.inputBank.aimOrigin);
            host.Do("press 2");
            host.Do("wait 60");
        }

        [Fact]
        public void FourCrystalsInTime_GiveFinalStrike_ThatZipsSlashesAndBlastsTheTarget()
        {
            using var host = World.SpawnAwake();
            var rush = WaitTrial(host);
            BreakAll(host, rush);
            var special = host.Rei.skillLocator.special;
            Assert.Equal(ReiRemnantRush.Phase.Ready, rush.phase);
            // The special now holds the strike skill def; the secondary is checked here at 0
            // stocks and later at 1.
            Assert.Same(ReiRemnantRush.strikeSkillDef, special.skillDef);
            Assert.Equal(0, host.Rei.skillLocator.secondary.stock);

            var body = EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Body");
            // Rei is put 8 m short of the target on z, aimed along +z and slightly up, so the
            // strike has the target ahead of it.
            Go(host, "tp", host.Target.transform.position - new Vector3(0f, 0f, 8f));
            host.Do("aim 0 0.1 1");
            host.Do("press 4");
            Assert.IsType<RemnantZip>(body.state);
            // The zip's length is not fixed here, so the test polls up to 40 single frames for the
            // finale before asserting it.
            for (int i = 0; i < 40 && !(body.state is RemnantFinale); i++) host.Do("wait 1");
            Assert.IsType<RemnantFinale>(body.state);
            host.Do("wait 240");
            Assert.IsType<ReiMain>(body.state);
            // The first check covers a destroyed target object through Unity's null test; the
            // second, a body still present but dead.
            Assert.True(!host.Target || !host.Target.healthComponent.alive);
            // After the strike the rush is Idle again, the special is back to Needle and the
            // secondary holds one stock.
            Assert.Equal(ReiRemnantRush.Phase.Idle, rush.phase);
            Assert.Equal("ReiNeedle", special.skillDef.skillName);
            Assert.Equal(1, host.Rei.skillLocator.secondary.stock);
        }

        [Fact]
        public void TimeRunsOut_TrialFails_AndTheNextStartsTwentySecondsLater()
        {
            using var host = World.SpawnAwake();
            var rush = WaitTrial(host);
            while (rush.phase == ReiRemnantRush.Phase.Trial) host.Do("wait 1");
            // The trial is stepped one frame at a time until it leaves Trial, so failedAt is
            // within a frame of the failure.
            float failedAt = Time.time;
            Assert.True(rush.lastFailed);
            host.Do("wait 30");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ReiTrialCrystal>());
            var hud = RoR2.UI.HUD.readOnlyInstanceList.Single(h => h.targetBodyObject == host.Rei.gameObject).mainContainer.transform;
            Assert.Equal("TIME UP", hud.Find("ReiTrialHud/Label").GetComponent<TMPro.TextMeshProUGUI>().text);
            WaitTrial(host);
            // The extra 1.1 s allows for WaitTrial polling in one-second steps, so the retry shows
            // up to a second late.
            Assert.InRange(Time.time - failedAt, ReiRemnantRush.FailRetry, ReiRemnantRush.FailRetry + 1.1f);
        }
    
        // Reach of a break: a skill pressed beside the crystal (5.5 m), the volley aimed (18 m), the wave aimed (25 m).
        [Theory]
        [InlineData("boost", 5f, true)]
        [InlineData("boost", 7f, false)]
        [InlineData("volley", 15f, true)]
        [InlineData("volley", 22f, false)]
        [InlineData("wave", 22f, true)]
        public void ACrystalBreaks_OnlyWithinTheSkillsReach(string skill, float distance, bool breaks)
        {
            using var host = World.SpawnAwake();
            var rush = host.Rei.GetComponent<ReiRemnantRush>();
            // Begin returns true when it starts a trial and false while one is already running.
            Assert.True(rush.Begin());
            Assert.False(rush.Begin());
            var c = rush.Current.Center;
            // Rei stands past the crystal, facing away from it (a boost dashes along her facing).
            Go(host, "tp", c + new Vector3(0f, -c.y, Mathf.Sqrt(distance * distance - c.y * c.y)));
            if (skill == "boost") host.Do("press 3");
            else
            {
                // The volley is selected with alt 1 and fired with a press of 1; the wave with alt
                // 2 and charged by holding 2 for 30 frames before release.
                host.Do(skill == "volley" ? "alt 1" : "alt 2");
                Go(host, "aim", c - host.Rei.inputBank.aimOrigin);
                if (skill == "volley") host.Do("press 1");
                else foreach (var cmd in new[] { "hold 2", "wait 30", "release 2" }) host.Do(cmd);
            }
            host.Do("wait 30");
            Assert.Equal(breaks ? 1 : 0, rush.broken);
            // Whether or not the crystal broke, the trial timer must stay within 0 to maxTime.
            Assert.InRange(rush.timer, 0f, rush.maxTime);
        }

        [Fact]
        public void FinalStrikeWithNoTarget_RefundsTheStock_AndStaysReady()
        {
            using var host = World.SpawnAwake();
            var rush = host.Rei.GetComponent<ReiRemnantRush>();
            rush.Begin();
            BreakAll(host, rush);
            // Aimed straight up there is nothing to strike, so within two frames the stock comes
            // back, the rush stays Ready and Body is back in main.
            host.Do("aim 0 1 0");
            host.Do("press 4");
            host.Do("wait 2");
            Assert.Equal(ReiRemnantRush.Phase.Ready, rush.phase);
            Assert.Same(ReiRemnantRush.strikeSkillDef, host.Rei.skillLocator.special.skillDef);
            Assert.Equal(1, host.Rei.skillLocator.special.stock);
            Assert.IsType<ReiMain>(EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Body").state);
        }

        // An unused strike is withdrawn after 15 s, and the next trial waits the long interval, not the 20 s retry.
        [Fact]
        public void UnusedFinalStrike_IsWithdrawnAfter15s_AndNoQuickRetry()
        {
            using var host = World.SpawnAwake();
            var rush = host.Rei.GetComponent<ReiRemnantRush>();
            rush.Begin();
            BreakAll(host, rush);
            while (rush.timer > 0.1f) host.Do("wait 1");
            // The loop stops with under 0.1 s left, so 14.8 to 15 s must have passed since
            // lastResult.
            Assert.InRange(Time.time - rush.lastResult, 14.8f, 15f);
            Assert.Same(ReiRemnantRush.strikeSkillDef, host.Rei.skillLocator.special.skillDef);
            host.Do("wait 10");
            // Ten frames later the strike is withdrawn: phase Idle, lastFailed set, the special
            // back to Needle.
            Assert.Equal(ReiRemnantRush.Phase.Idle, rush.phase);
            Assert.True(rush.lastFailed);
            Assert.Equal("ReiNeedle", host.Rei.skillLocator.special.skillDef.skillName);
            // 1500 frames is 25 s, past the 20 s retry, and no trial has begun.
            host.Do("wait 1500");
            Assert.Equal(ReiRemnantRush.Phase.Idle, rush.phase);
        }

        [Theory]
        [InlineData("golemplains", SceneType.Stage, true)]
        [InlineData("arena", SceneType.Intermission, true)]
        [InlineData("bazaar", SceneType.Stage, false)]
        [InlineData(null, SceneType.Stage, false)]
        public void TrialsRun_OnlyOnStagesAndIntermissions_BarTheListedScenes(string scene, SceneType type, bool allowed)
        {
            var def = ScriptableObject.CreateInstance<SceneDef>();
            def.baseSceneName = scene; def.sceneType = type;
            SceneCatalog.mostRecentSceneDef = scene != null ? def : null;
            // A null name leaves no current scene, which must disallow trials; golemplains and
            // arena are allowed, bazaar is barred though it is a stage.
            Assert.Equal(allowed, ReiRemnantRush.SceneAllowsTrials());
        }
    }
}
