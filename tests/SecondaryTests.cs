/*
 * Tests the secondary skill and its alternate on Rei: the grapple's pull and strike, its empty-aim
 * refund and wall pull, Crescent Wave's pierce, charge curve and perfect-release window, the Glint
 * damage-taken bonus, and the per-kill grapple refund. The constructor subscribes to
 * GlobalEventManager.onServerDamageDealt and Dispose unsubscribes, so each test instance collects
 * its own damage reports in hits. Awake puts Rei at a fixed spot with crits off, and AimAt points
 * the input at an enemy's hurt box.
 */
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
    // Grapple and Crescent Wave (the secondary and its alternate), with Glint and the kill refund.
    public class SecondaryTests : IDisposable
    {
        readonly List<DamageReport> hits = new List<DamageReport>();
        /// <summary>
        /// xUnit builds a new instance per test, so hits starts empty each time; removal in Dispose
        /// works with a fresh delegate from the same method group, because delegates compare by
        /// target and method.
        /// </summary>
        public SecondaryTests() => GlobalEventManager.onServerDamageDealt += hits.Add;
        public void Dispose() => GlobalEventManager.onServerDamageDealt -= hits.Add;

        // Rei awake in ReiMain back at the start spot (where the wake-up skate ends depends on the run's age),
        // standing long enough for her momentum to drain, with no random crits.
        static Host Awake()
        {
            var host = World.SpawnAwake();
            host.Do("wait 60");
            host.Rei.transform.position = new Vector3(0f, 1f, 1.4f);
            // Setting baseCrit alone does not change the computed stats, so they are marked dirty
            // and given a few frames before the host is returned.
            host.Rei.baseCrit = 0f;
            host.Rei.MarkAllStatsDirty();
            host.Do("wait 5");
            return host;
        }

        /// <summary>
        /// The ray runs from aimOrigin to the first HurtBox found under the body, not to the body's
        /// root.
        /// </summary>
        static void AimAt(Host host, CharacterBody b) =>
            host.Input.aimDirection = (b.GetComponentInChildren<HurtBox>().transform.position - host.Rei.aimOrigin).normalized;

        static GenericSkill Secondary(Host host) => host.Rei.skillLocator.secondary;
        /// <summary>
        /// ReiGrapple and ReiMain run on the machine named Body, so the grapple tests read its
        /// state.
        /// </summary>
        static EntityStateMachine Body(Host host) => EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Body");

        [Fact]
        public void Grapple_PullsToTheEnemyAndStrikes440()
        {
            using var host = Awake();
            var enemy = host.Enemy(new Vector3(12f, 0f, 0f));
            host.Do("wait 5");
            AimAt(host, enemy);
            // The press must put Body in ReiGrapple at once and spend the single stock; 60 frames
            // later Rei is within 4 m, and exactly one hit on the enemy equals StrikeDamage times
            // her damage.
            host.Do("press 2");
            Assert.IsType<ReiGrapple>(Body(host).state);
            Assert.Equal(0, Secondary(host).stock);
            host.Do("wait 60");
            Assert.True(Vector3.Distance(host.Rei.corePosition, enemy.corePosition) < 4f);
            var hit = Assert.Single(hits, r => r.victimBody == enemy);
            Assert.Equal(ReiGrapple.StrikeDamage * host.Rei.damage, hit.damageDealt, 3);
            Assert.IsType<ReiMain>(Body(host).state);
        }

        [Fact]
        public void CrescentWave_PiercesGlintsEachEnemyAndThreeCutsGrantAmp()
        {
            using var host = Awake();
            host.Do("alt 2");
            // The two extra enemies stand 9 m and 12 m ahead, slightly off the +z line, so
            // together with the default target all three lie in the wave's straight path.
            var more = new[] { host.Enemy(new Vector3(-1.5f, 0f, 9f)), host.Enemy(new Vector3(1.5f, 0f, 12f)) };
            host.Do("aim 0 0 1");
            // An 18-frame charge is followed by 30 frames of travel; each victim is hit exactly
            // once and carries the mark buff, and three cuts leave Rei Amped.
            host.Do("hold 2"); host.Do("wait 18"); host.Do("release 2"); host.Do("wait 30");
            var victims = new[] { host.Target }.Concat(more).ToArray();
            Assert.All(victims, v => Assert.Single(hits, r => r.victimBody == v));
            Assert.All(victims, v => Assert.True(v.HasBuff(ReiAssets.markBuff)));
            Assert.True(host.Rei.GetComponent<ReiSkateController>().Amped);
            Assert.Equal(0, Secondary(host).stock);
        }

        // Charge runs 400% -> 900% over 0.6 s; a release 0.52-0.85 s after the start is perfect: full damage, a crit
        // and 40% of the 5 s cooldown back. Held past that it is full damage without the rest.
        [Theory]
        [InlineData(1, false)]
        [InlineData(18, false)]
        [InlineData(29, false)]
        [InlineData(33, true)]
        [InlineData(49, true)]
        [InlineData(54, false)]
        public void CrescentWave_ChargeSetsDamage_PerfectWindowCritsAndRefunds(int frames, bool perfect)
        {
            using var host = Awake();
            host.Do("alt 2");
            host.Do("aim 0 0 1");
            host.Do("hold 2"); host.Do($"wait {frames}"); host.Do("release 2"); host.Do("wait 1");
            // The cooldown runs from the press, so held seconds have passed at release, and a
            // perfect release takes 2 s more (40% of 5); the range allows two frames early and one
            // late. Example: 33 frames, perfect: 5 − 0.55 − 2 = 2.45 s.
            float held = frames / 60f, step = 1f / 60f;
            Assert.InRange(Secondary(host).cooldownRemaining, 5f - held - (perfect ? 2f : 0f) - 2 * step, 5f - held - (perfect ? 2f : 0f) + step);
            host.Do("wait 10");
            var hit = Assert.Single(hits, r => r.victimBody == host.Target);
            Assert.Equal(perfect, hit.damageInfo.crit);
            // A crit doubles damage, so a perfect hit is halved before dividing by Rei's damage.
            // Outside the window the coefficient must match Lerp(4, 9, held / 0.6) to within a
            // frame; at 18 frames (0.3 s) that is 6.5, and at 54 frames the lerp clamps to 9.
            float coeff = hit.damageDealt / (perfect ? 2f : 1f) / host.Rei.damage;
            if (perfect) Assert.Equal(ReiCrescentWave.MaxDamage, coeff, 3);
            else Assert.InRange(coeff, Mathf.Lerp(4f, 9f, (held - step) / 0.6f) - 0.01f, Mathf.Lerp(4f, 9f, (held + step) / 0.6f) + 0.01f);
        }

        [Fact]
        public void Glint_Adds20PercentDamageTakenForSixSeconds()
        {
            using var host = Awake();
            host.Do("alt 2");
            host.Do("aim 0 0 1");
            host.Do("press 2"); host.Do("wait 20");
            var hc = host.Target.healthComponent;
            Assert.Equal(1, host.Target.GetBuffCount(ReiAssets.markBuff));
            float before = hc.health;
            // A 10-damage hit on the marked target must cost 12 health, the 20% bonus; after six
            // seconds the mark is gone and the same hit costs 10.
            hc.TakeDamage(new DamageInfo { damage = 10f, position = host.Target.corePosition });
            Assert.Equal(before - 12f, hc.health, 3);
            host.Do($"wait {6 * 60}");
            Assert.False(host.Target.HasBuff(ReiAssets.markBuff));
            before = hc.health;
            hc.TakeDamage(new DamageInfo { damage = 10f, position = host.Target.corePosition });
            Assert.Equal(before - 10f, hc.health, 3);
        }

        [Fact]
        public void Grapple_NothingAimed_RefundsTheStockAndReturnsToMain()
        {
            using var host = Awake();
            var at = host.Rei.transform.position;
            // Aiming straight up finds nothing: within two frames Body is back in ReiMain, the
            // stock is back at 1, and Rei has moved less than 0.1 m.
            host.Do("aim 0 1 0");
            host.Do("press 2");
            host.Do("wait 2");
            Assert.IsType<ReiMain>(Body(host).state);
            Assert.Equal(1, Secondary(host).stock);
            Assert.True(Vector3.Distance(at, host.Rei.transform.position) < 0.1f);
        }

        // Held, the grapple pulls toward the wall; a jump lets go with an upward kick.
        [Fact]
        public void Grapple_Surface_PullsWhileHeld_JumpReleases()
        {
            using var host = Awake();
            host.Do("wall -20 4 0 1 8 10");
            // Aiming toward −x and slightly upward at the placed wall, 25 frames of holding must
            // still be in ReiGrapple and have carried Rei more than 4 m along −x.
            host.Do("aim -1 0.2 0");
            float x0 = host.Rei.transform.position.x;
            host.Do("hold 2"); host.Do("wait 25");
            Assert.IsType<ReiGrapple>(Body(host).state);
            Assert.True(host.Rei.transform.position.x < x0 - 4f);
            host.Do("press jump");
            // No frame passes after the jump, so the switch to ReiMain and the upward kick above
            // 12 m/s must happen during the press itself.
            Assert.IsType<ReiMain>(Body(host).state);
            Assert.True(host.Rei.GetComponent<CharacterMotor>().velocity.y > 12f);
        }

        // A kill gives the used grapple charge back, whether the kill is seen here or arrives as a RefundMsg; at most
        // three times before the skill recharges on its own, and never for Crescent Wave.
        [Fact]
        public void KillRefundsGrappleCharge_ThreeTimesAtMost_NotForCrescentWave()
        {
            using var host = Awake();
            // Four enemies around Rei, each later set to 10 health so a single grapple strike
            // kills it.
            var enemies = new[] { host.Enemy(new Vector3(10f, 0f, 0f)), host.Enemy(new Vector3(-10f, 0f, 0f)), host.Enemy(new Vector3(0f, 0f, -10f)), host.Enemy(new Vector3(10f, 0f, -10f)) };
            host.Do("wait 5");
            for (int i = 0; i < enemies.Length; i++)
            {
                enemies[i].healthComponent.health = 10f;
                AimAt(host, enemies[i]);
                host.Do("press 2");
                // Single frames are stepped until Body is back in ReiMain, at most 120, so each
                // grapple finishes before the next enemy is tried.
                for (int f = 0; f < 120 && !(Body(host).state is ReiMain); f++) host.Frame();
                Assert.False(enemies[i].healthComponent.alive);
                // The first three kills give the stock back, leaving 1; the fourth is past the
                // limit and leaves 0.
                Assert.Equal(i < 3 ? 1 : 0, Secondary(host).stock);
            }
            // After seven seconds the skill has recharged on its own; then a zeroed stock and a
            // direct SendRefund must restore it without any kill.
            host.Do($"wait {7 * 60}");
            Assert.Equal(1, Secondary(host).stock);
            Secondary(host).stock = 0;
            ReiNet.SendRefund(host.Rei);
            Assert.Equal(1, Secondary(host).stock);

            // With Crescent Wave equipped, a kill at 4 m by the wave must leave the stock at 0.
            host.Do("alt 2");
            var p = host.Rei.transform.position;
            var last = host.Enemy(new Vector3(p.x, 0f, p.z + 4f));
            host.Do("wait 5");
            last.healthComponent.health = 1f;
            AimAt(host, last);
            host.Do("press 2"); host.Do("wait 20");
            Assert.False(last.healthComponent.alive);
            Assert.Equal(0, Secondary(host).stock);
        }
    }
}
