using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using Rei.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Rei.Tests
{
    // Multitool Combo (primary) and Glint Volley (alt 1) against the target 4 m in front.
    public class PrimaryTests
    {
        // Rei awake with the given primary (0 combo, 1 volley).
        static Host Awake(int variant)
        {
            var host = World.SpawnAwake();
            if (variant == 1) host.Do("alt 1");
            return host;
        }

        // Runs the commands; answers Rei's hits on the target as multiples of her damage (before crit).
        static List<double> Hits(Host host, params string[] commands)
        {
            var hits = new List<double>();
            Action<DamageReport> on = r =>
            {
                if (r.attackerBody == host.Rei && r.victimBody == host.Target) hits.Add(Math.Round(r.damageInfo.damage / host.Rei.damage, 3));
            };
            GlobalEventManager.onServerDamageDealt += on;
            try { foreach (var c in commands) host.Do(c); }
            finally { GlobalEventManager.onServerDamageDealt -= on; }
            return hits;
        }

        static readonly string[] Hold = { "hold 1", "wait 60", "release 1", "wait 60" };

        [Fact]
        public void Combo_ThreeHitsOnTarget_AndAHitGivesMomentum()
        {
            using var host = Awake(0);
            var skate = host.Rei.GetComponent<ReiSkateController>();
            var hits = Hits(host, "hold 1", "wait 20");
            Assert.Equal(new[] { 2.3 }, hits);
            Assert.True(skate.momentum >= 0.1f - 1e-4f);   // standing, it would have drained to 0
            hits.AddRange(Hits(host, "wait 40", "release 1", "wait 60"));
            Assert.Equal(new[] { 2.3, 2.3, 3.8 }, hits);
            Assert.False(host.Target.healthComponent.alive);
        }

        [Fact]
        public void Volley_NeedlesAt140_ThirdThrowThreeBurstingNeedles()
        {
            using var host = Awake(1);
            Assert.Equal(new[] { 1.4, 1.4, 0.9, 0.45, 0.9, 0.45, 0.9, 0.45 }, Hits(host, Hold).Take(8));
        }

        // Amp multiplies every step's damage by AmpMult, read as the step starts.
        [Theory]
        [InlineData(0, new[] { 2.3, 2.3, 3.8 })]
        [InlineData(1, new[] { 1.4, 1.4, 0.9, 0.45 })]
        public void Amped_StepDamageTimesAmpMult(int variant, double[] coefficients)
        {
            using var host = Awake(variant);
            var skate = host.Rei.GetComponent<ReiSkateController>();
            skate.StartAmp(10f);
            Assert.Equal(1.25f, skate.AmpMult);
            var hits = Hits(host, Hold).Take(coefficients.Length);
            Assert.Equal(coefficients.Select(c => Math.Round(c * 1.25, 3)), hits);
        }

        // Pressing with nothing in range: the combo swings at nothing, the volley falls back to its
        // bullet, which still reaches a body just past the needles' 60 m search.
        [Theory]
        [InlineData(0, "30 1 4", new double[0])]
        [InlineData(1, "30 1 4", new double[0])]
        [InlineData(1, "0 0 61.5", new[] { 1.4 })]
        public void NoTarget_SwingsAtNothing_VolleyFiresBullet(int variant, string at, double[] expected)
        {
            using var host = Awake(variant);
            host.Do("target " + at);
            host.Do("wait 10");   // the tracker lets go of it
            var weapon = EntityStateMachine.FindByCustomName(host.Rei.gameObject, "Weapon");
            Assert.Empty(Hits(host, "press 1", "wait 2"));
            Assert.IsType(variant == 0 ? typeof(ReiCombo) : typeof(ReiVolley), weapon.state);
            Assert.Equal(expected, Hits(host, "wait 60"));
        }

        // Held, the step goes 0, 1, 2, 0; pressed again only after the grace (0.25 s combo, 0.4 s
        // volley) has passed with the skill ready, it starts back at 0.
        [Theory]
        [InlineData(0, "0120", "hold 1", "wait 75")]
        [InlineData(1, "0120", "hold 1", "wait 90")]
        [InlineData(0, "000", "press 1", "wait 60", "press 1", "wait 60", "press 1")]
        [InlineData(1, "000", "press 1", "wait 50", "press 1", "wait 50", "press 1")]
        public void Steps_CycleWithinGrace_ResetAfter(int variant, string expected, params string[] commands)
        {
            using var host = Awake(variant);
            host.Do("target 30 1 4");
            var steps = "";
            Action<EntityStateMachine, EntityState> on = (m, s) =>
            {
                if (s is ReiCombo c) steps += c.swingIndex;
                else if (s is ReiVolley v) steps += v.swingIndex;
            };
            EntityStateMachine.onStateEntered += on;
            try { foreach (var c in commands) host.Do(c); }
            finally { EntityStateMachine.onStateEntered -= on; }
            Assert.Equal(expected, steps);
        }

        // The swing's set follows the body: standing, skating (sprinting with momentum), airborne.
        [Theory]
        [InlineData("Idle")]
        [InlineData("Skate", "target 0 1 60", "move 0 1", "wait 120")]
        [InlineData("Air", "target 0 1 60", "press jump", "wait 10")]
        public void Combo_SetPickedByBodyState(string set, params string[] before)
        {
            using var host = Awake(0);
            foreach (var c in before) host.Do(c);
            host.Do("press 1");
            var animator = host.Rei.GetComponent<ModelLocator>().modelTransform.GetComponent<Animator>();
            Assert.Equal("FullBody, Override/Rei_Attack_" + set + "_A", animator.playLog.Last());
        }
    }
}
