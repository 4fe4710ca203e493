/*
 * Tests Rei's utility slot and the goo meter kept by ReiGoo. The default Boost Dash is checked for
 * its stocks, hit, barrier and amp buff; the alternate Goo Boost runs in its own GooBoost state
 * machine while key 3 is held and drains the meter. Goo tests check how damage, kills and a
 * network message fill the meter, that a bar under the third skill icon tracks it, and that marked
 * killing hits heal Rei. Hit applies damage straight through TakeDamage, so damage and kill
 * handling run without any skill.
 */
using System.Linq;
using EvriNia.Survivors.Rei;
using EvriNia.Survivors.Rei.SkillStates;
using R2API;
using Rei.Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Rei.Tests
{
    public class UtilityTests
    {
        static ReiGoo Goo(Host h) => h.Rei.GetComponent<ReiGoo>();
        static EntityStateMachine Machine(Host h, string name) => EntityStateMachine.FindByCustomName(h.Rei.gameObject, name);
        /// <summary>
        /// Only horizontal speed counts, so falling does not help pass the 20 m/s check.
        /// </summary>
        static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;
        static void Hit(CharacterBody victim, GameObject attacker, float damage, DamageAPI.ModdedDamageType? marker = null)
        {
            var di = new DamageInfo { attacker = attacker, inflictor = attacker, damage = damage, position = victim.corePosition };
            // The modded damage type is added only when a marker is given, which lets the heal
            // test include an unmarked kill.
            if (marker.HasValue) di.AddModdedDamageType(marker.Value);
            victim.healthComponent.TakeDamage(di);
        }

        [Fact]
        public void BoostDash_BurstsHitsShieldsAndAmps()
        {
            using var host = World.SpawnAwake();
            float full = host.Rei.healthComponent.fullCombinedHealth;
            host.Do("press 3");
            Assert.IsType<BoostDash>(Machine(host, "Body").state);
            Assert.True(host.Rei.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            // One of the three stocks is spent, leaving two.
            Assert.Equal(2, host.Rei.skillLocator.utility.stock);
            host.Do("wait 6");
            // The dash hit deals 2.5 times Rei's damage stat; at 12 that is 30, leaving the target
            // 70 of its 100.
            Assert.Equal(100f - 2.5f * host.Rei.damage, host.Target.healthComponent.health, 0);
            Assert.True(Flat(host.Rei.characterMotor.velocity) > 20f);
            // The barrier is checked as a share of full combined health: between 3% and 20%.
            Assert.InRange(host.Rei.healthComponent.barrier, 0.03f * full, 0.2f * full);
            Assert.True(host.Rei.HasBuff(ReiAssets.ampBuff));
            // Stats are recalculated so the amp buff's attack speed, 1.4, shows now.
            host.Rei.RecalculateStats();
            Assert.Equal(1.4f, host.Rei.attackSpeed, 2);
            // 180 frames is 3 s, after which the amp buff is gone.
            host.Do("wait 180");
            Assert.False(host.Rei.HasBuff(ReiAssets.ampBuff));
        }

        [Fact]
        public void GooBoost_FillsFromKills_RamsWhileHeld_AndTheBarFollows()
        {
            using var host = World.SpawnAwake();
            host.Do("alt 3");
            var target = host.Target.healthComponent;
            host.Do("press 4");
            host.Do("wait 240");
            Assert.False(target.alive);
            float goo = Goo(host).boostGoo;
            // The target dies to the Needle (key 4) with the Goo Boost equipped: one kill gain
            // plus 180 damage over the damage stat of 12 (15) times DamageGain.
            Assert.Equal(ReiGoo.KillGain + 180f / host.Rei.damage * ReiGoo.DamageGain, goo, 1);
            var fill = (RectTransform)RoR2.UI.HUD.readOnlyInstanceList.Single().skillIcons[2].transform.Find("ReiGooBoostBar/Fill");
            // The bar is 176 wide when full, so its width is goo/Max of 176.
            Assert.Equal(176f * goo / ReiGoo.Max, fill.sizeDelta.x, 1);

            host.Do("move 0 1");
            host.Do("enemy 0 0 10");
            // The enemy just spawned 10 m ahead is taken as the last body in the instance list.
            var enemy = CharacterBody.readOnlyInstancesList.Last();
            host.Do("hold 3");
            host.Do("wait 20");
            Assert.IsType<GooBoost>(Machine(host, "GooBoost").state);
            host.Rei.RecalculateStats();
            // Armor is 40 while boosting and 10 once it ends.
            Assert.Equal(40f, host.Rei.armor, 1);
            // After 20 held frames over 4 goo is gone and the enemy ahead has been rammed.
            Assert.True(Goo(host).boostGoo < goo - 4f);
            Assert.True(enemy.healthComponent.health < 100f);
            // While boosting the bar follows BoostFraction rather than goo/Max.
            Assert.Equal(176f * Goo(host).BoostFraction, fill.sizeDelta.x, 1);
            host.Do("release 3");
            host.Do("wait 2");
            Assert.IsNotType<GooBoost>(Machine(host, "GooBoost").state);
            host.Rei.RecalculateStats();
            Assert.Equal(10f, host.Rei.armor, 1);
        }

        [Fact]
        public void BoostDash_SpendsThreeStocks_ThenRefuses_AndRechargesOne()
        {
            using var host = World.SpawnAwake();
            // Three dashes 20 frames apart empty all three stocks, so a fourth press must not
            // enter BoostDash.
            for (int i = 0; i < 3; i++) { host.Do("press 3"); host.Do("wait 20"); }
            Assert.Equal(0, host.Rei.skillLocator.utility.stock);
            host.Do("press 3");
            Assert.IsNotType<BoostDash>(Machine(host, "Body").state);
            // 360 frames is 6 s, enough for one stock to come back but not two.
            host.Do("wait 360");
            Assert.Equal(1, host.Rei.skillLocator.utility.stock);
        }

        // Damage dealt is normalised by Rei's damage; kills add a flat amount by tier; nothing is banked unequipped.
        [Theory]
        [InlineData(false, 24f, "", 0f)]
        [InlineData(true, 24f, "", 0.6f)]
        [InlineData(true, 200f, "", 15f)]
        [InlineData(true, 200f, "elite", 25f)]
        [InlineData(true, 200f, "boss", 40f)]
        public void GooGains_FromDamageAndKills(bool equipped, float damage, string tier, float expected)
        {
            using var host = World.SpawnAwake();
            if (equipped) host.Do("alt 3");
            // The kill tier is chosen by setting isElite and isChampion directly.
            host.Target.isElite = tier == "elite";
            host.Target.isChampion = tier == "boss";
            Hit(host.Target, host.Rei.gameObject, damage);
            host.Do("wait 20");
            // With a damage stat of 12: 24 damage gives 0.6 (2 × 0.3); 200 damage kills the
            // 100-health target, giving 5 plus a kill gain of 10, 20 elite or 35 boss.
            Assert.Equal(expected, Goo(host).boostGoo, 1);
        }

        // Held, the tank drains at 16/s with +30 armor; run dry, the boost ends though the key is still held.
        [Fact]
        public void GooBoost_DrainsWhileHeld_AndEndsWhenDry()
        {
            using var host = World.SpawnAwake();
            host.Do("alt 3");
            Goo(host).boostGoo = 10f;
            host.Do("hold 3");
            host.Do("wait 16");
            Assert.IsType<GooBoost>(Machine(host, "GooBoost").state);
            // 16 frames at 16/s drains about 4.3 of the 10, leaving near 5.7; the rest runs out
            // within the next 30 frames.
            Assert.InRange(Goo(host).boostGoo, 5.5f, 6.5f);
            host.Do("wait 30");
            Assert.IsNotType<GooBoost>(Machine(host, "GooBoost").state);
            Assert.InRange(Goo(host).boostGoo, 0f, 0.1f);
        }

        // Under 8 goo the press is refused with its sound: no drain, no ram on the enemy in front.
        [Theory]
        [InlineData(7.9f, false)]
        [InlineData(8f, true)]
        public void GooBoost_NeedsEnoughGoo(float goo, bool starts)
        {
            using var host = World.SpawnAwake();
            host.Do("alt 3");
            Goo(host).boostGoo = goo;
            // Sounds are cleared so the insufficient-funds check sees only this press.
            Util.playedSounds.Clear();
            foreach (var c in new[] { "hold 3", "wait 2", "release 3", "wait 1" }) host.Do(c);
            Assert.Equal(!starts, Util.playedSounds.Contains("Play_UI_insufficient_funds"));
            // A start shows as the target losing health and the meter dropping.
            Assert.Equal(starts, host.Target.healthComponent.health < 100f);
            Assert.Equal(starts, Goo(host).boostGoo < goo);
            Assert.IsNotType<GooBoost>(Machine(host, "GooBoost").state);
        }

        // A GooMsg reaches the owner's meter only with a positive amount and the boost equipped.
        [Theory]
        [InlineData(true, 5f, 5f)]
        [InlineData(true, -3f, 0f)]
        [InlineData(false, 5f, 0f)]
        public void GooMsg_AddsToTheOwnersMeter(bool equipped, float amount, float expected)
        {
            using var host = World.SpawnAwake();
            if (equipped) host.Do("alt 3");
            // The meter is read straight after sending, with no wait.
            ReiNet.SendGoo(host.Rei, amount);
            Assert.Equal(expected, Goo(host).boostGoo, 2);
        }

        // A kill by a marked hit heals 10% of it (cap 10% of health), the strong marker 25% (cap 25%).
        [Theory]
        [InlineData(0, 0f)]
        [InlineData(1, 11f)]
        [InlineData(2, 27.5f)]
        public void KillingHit_HealsByItsMarker(int marker, float heal)
        {
            using var host = World.SpawnAwake();
            // Rei takes 80 damage first so the heal is not clipped at full health.
            Hit(host.Rei, host.Target.gameObject, 80f);
            float before = host.Rei.healthComponent.health;
            Hit(host.Target, host.Rei.gameObject, 200f, marker == 0 ? null : marker == 1 ? ReiGoo.HealKill : ReiGoo.HealKillStrong);
            Assert.False(host.Target.healthComponent.alive);
            // 11 and 27.5 are the caps, 10% and 25% of a 110 full health, below the 20 and 50 the
            // 200-damage kill would give.
            Assert.Equal(heal, host.Rei.healthComponent.health - before, 2);
        }
    }
}
