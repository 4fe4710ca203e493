using System;
using System.Collections.Generic;
using System.Linq;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using Rei.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Rei.Tests
{
    // Needle (NeedleStab, NeedleFlurry) and Echo Rush (EchoRush, ReiEcho). Rei's damage stat is 12.
    public class SpecialTests
    {
        // The hits the game reports while it is open: (time, the hit's damage before crit and armor).
        sealed class Hits : IDisposable
        {
            public readonly List<(float at, float damage)> All = new List<(float, float)>();
            public Hits() => GlobalEventManager.onServerDamageDealt += On;
            void On(DamageReport r) => All.Add((Time.fixedTime, r.damageInfo.damage));
            public void Dispose() => GlobalEventManager.onServerDamageDealt -= On;
        }

        // Rei awake and still, the target 4 m in front of where she stopped.
        static Host Ready()
        {
            var host = World.SpawnAwake();
            host.Do("wait 30");
            Put(host, "target", 4f);
            return host;
        }
        static void Put(Host host, string what, float ahead) =>
            host.Do(FormattableString.Invariant($"{what} 0 1 {host.Rei.transform.position.z + ahead}"));

        static GenericSkill Special(Host host) => host.Rei.skillLocator.special;
        static object Body(Host host) => EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Body").state;

        [Fact]
        public void Needle_StabsTheTargetInIFrames_AndTheKillRefundsTheStock()
        {
            using var host = Ready();
            using var hits = new Hits();
            host.Do("press 4");
            Assert.IsType<NeedleStab>(Body(host));
            Assert.True(host.Rei.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.Equal(0, Special(host).stock);
            host.Do("wait 120");
            Assert.Equal(180f, hits.All.Single().damage, 1); // 15 x 12
            Assert.False(host.Target.healthComponent.alive);
            Assert.Equal(1, Special(host).stock);
            Assert.IsType<ReiMain>(Body(host));
        }

        [Fact]
        public void Needle_WithNoTarget_StabsTenMetresAheadAndHitsNothing()
        {
            using var host = Ready();
            using var hits = new Hits();
            float z = host.Rei.transform.position.z;
            Put(host, "target", 80f);
            foreach (var c in new[] { "wait 10", "press 4", "wait 120" }) host.Do(c);
            Assert.Empty(hits.All);
            Assert.Equal(0, Special(host).stock);
            Assert.InRange(host.Rei.transform.position.z - z, 8f, 13f);
            Assert.IsType<ReiMain>(Body(host));
        }

        // The blast doubles when the TARGET is under a third of its health; Rei's own health does not count.
        [Theory]
        [InlineData(100f, 50f, 180f)]
        [InlineData(100f, 30f, 360f)]
        [InlineData(30f, 100f, 180f)]
        public void Needle_DoublesOnATargetUnderAThird(float reiPercent, float targetHealth, float expected)
        {
            using var host = Ready();
            using var hits = new Hits();
            host.Rei.healthComponent.health = host.Rei.healthComponent.fullHealth * reiPercent / 100f;
            host.Target.healthComponent.health = targetHealth;
            host.Do("press 4");
            host.Do("wait 60");
            Assert.Equal(expected, hits.All.Single().damage, 1);
        }

        // A kill refunds the stock while the chain is under three stabs; the third kill ends the chain.
        [Fact]
        public void Needle_KillChain_RefundsTwiceThenEnds()
        {
            using var host = Ready();
            using var hits = new Hits();
            var stocks = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                if (i > 0) Put(host, "enemy", 8f);
                host.Do("press 4");
                host.Do("wait 240");
                stocks.Add(Special(host).stock);
            }
            Assert.Equal(new[] { 180f, 180f, 180f }, hits.All.Select(h => (float)Math.Round(h.damage, 1)));
            Assert.Equal(new[] { 1, 1, 0 }, stocks);
            Assert.Equal(3, host.Rei.GetComponent<ReiKills>().chainStabs);
        }

        // A flurry charge (granted by Final Strike) turns the stab into a flurry of four 150% blasts, then the stab.
        [Fact]
        public void Needle_WithAFlurryCharge_FlurriesThenStabs()
        {
            using var host = Ready();
            using var hits = new Hits();
            var kills = host.Rei.GetComponent<ReiKills>();
            kills.flurryCharges = 1;
            host.Target.healthComponent.health = 100f;
            host.Do("press 4");
            host.Do("wait 1");
            Assert.IsType<NeedleFlurry>(Body(host));
            Assert.Equal(0, kills.flurryCharges);
            host.Do("wait 40");
            Assert.IsType<NeedleStab>(Body(host));
            host.Do("wait 60");
            Assert.Equal(new[] { 18f, 18f, 18f, 18f, 360f }, hits.All.Select(h => (float)Math.Round(h.damage, 1)));
        }

        [Fact]
        public void EchoRush_BuffsForSevenSeconds_AndHitsAreEchoed()
        {
            using var host = Ready();
            using var hits = new Hits();
            foreach (var c in new[] { "alt 4", "press 4", "wait 10", "press 1", "wait 40" }) host.Do(c);
            Assert.True(host.Rei.HasBuff(ReiEcho.buff));
            Assert.Equal(2, hits.All.Count);
            host.Do("wait 380");
            Assert.False(host.Rei.HasBuff(ReiEcho.buff));
            Assert.Equal(0, Special(host).stock);
        }

        // The echo lands 0.2 s after the hit, at 35%, through TakeDamage and the hit events; it is not echoed again.
        [Fact]
        public void Echo_Lands02sLaterAt35Percent_AndIsNotEchoedAgain()
        {
            using var host = Ready();
            using var hits = new Hits();
            foreach (var c in new[] { "alt 4", "press 4", "wait 10", "press 1" }) host.Do(c);
            int events = GlobalEventManager.instance.hitEnemyCount;
            host.Do("wait 60");
            Assert.Equal(2, hits.All.Count);
            var (hit, echo) = (hits.All[0], hits.All[1]);
            Assert.Equal(0.35f * hit.damage, echo.damage, 2);
            Assert.InRange(echo.at - hit.at, 0.19f, 0.22f);
            Assert.Equal(2, GlobalEventManager.instance.hitEnemyCount - events); // the hit's and the echo's
        }
    }
}
