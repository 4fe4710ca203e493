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
        static void Go(Host host, string cmd, Vector3 v) => host.Do(FormattableString.Invariant($"{cmd} {v.x} {v.y} {v.z}"));

        // Waits (60 frames a second) until the plug-in's own timer starts a trial; the first comes 60-180 s in.
        static ReiRemnantRush WaitTrial(Host host)
        {
            var rush = host.Rei.GetComponent<ReiRemnantRush>();
            for (int i = 0; i < 200 && rush.phase != ReiRemnantRush.Phase.Trial; i++) host.Do("wait 60");
            Assert.Equal(ReiRemnantRush.Phase.Trial, rush.phase);
            return rush;
        }

        // Breaks the four crystals: three with a boost pressed beside them, the last with the grapple aimed from 10 m.
        static void BreakAll(Host host, ReiRemnantRush rush)
        {
            for (int i = 0; i < 3; i++)
            {
                Go(host, "teleport", rush.Current.Center - new Vector3(0f, rush.Current.Center.y, 2.5f));
                host.Do("press 3");
                host.Do("wait 30");
                Assert.Equal(i + 1, rush.broken);
            }
            var c = rush.Current.Center;
            Go(host, "teleport", c - new Vector3(0f, c.y, 10f));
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
            Assert.Same(ReiRemnantRush.strikeSkillDef, special.skillDef);
            Assert.Equal(0, host.Rei.skillLocator.secondary.stock);

            var body = EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Body");
            Go(host, "teleport", host.Target.transform.position - new Vector3(0f, 0f, 8f));
            host.Do("aim 0 0.1 1");
            host.Do("press 4");
            Assert.IsType<RemnantZip>(body.state);
            for (int i = 0; i < 40 && !(body.state is RemnantFinale); i++) host.Do("wait 1");
            Assert.IsType<RemnantFinale>(body.state);
            host.Do("wait 240");
            Assert.IsType<ReiMain>(body.state);
            Assert.True(!host.Target || !host.Target.healthComponent.alive);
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
            float failedAt = Time.time;
            Assert.True(rush.lastFailed);
            host.Do("wait 30");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ReiTrialCrystal>());
            WaitTrial(host);
            Assert.InRange(Time.time - failedAt, ReiRemnantRush.FailRetry, ReiRemnantRush.FailRetry + 1.1f);
        }
    }
}
