/*
 * Drives a goo needle that homes on a chosen target and settles its effects on arrival. Flight
 * time is distance over speed, with a floor that depends on the full flag. On arrival the damage
 * is scaled before the base orb applies it: low-health targets take double, and a marked target
 * takes a further 1.5x while its mark is popped and goo and the special are refreshed. A full
 * needle also detonates an 8-unit blast at the target, or at the launch point if the target is
 * gone.
 */
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    public class ReiGooNeedleOrb : GenericDamageOrb
    {
        public bool full;
        public float burstDamage;
        public const float BurstRadius = 8f;
        public static float MinFlight(bool full) { return full ? 0.22f : 0.14f; }
        public override GameObject GetOrbEffect()
        {
            return full ? ReiAssets.gooNeedleFullEffect : ReiAssets.gooNeedleEffect;
        }

        public override void Begin()
        {
            // The floor keeps close shots visible: at 10 units and speed 90 the raw time is about
            // 0.11 s, which is raised to 0.14 s, or to 0.22 s when full.
            duration = Mathf.Max(MinFlight(full), distanceToTarget / speed);
        }

        public override void OnArrival()
        {
            var tHealth = target ? target.healthComponent : null;
            // Falls back to the launch point so the blast and effects still have a position when
            // the target no longer exists.
            var tPos = target ? target.transform.position : origin;
            if (tHealth && tHealth.alive)
            {
                // Both multipliers stack: 30 damage on a marked target under 30% health becomes 30
                // × 2 × 1.5 = 90.
                if (tHealth.combinedHealthFraction < 0.3f) damageValue *= 2f;
                var marks = attacker ? attacker.GetComponent<ReiMarks>() : null;
                if (marks && marks.IsMarked(tHealth))
                {
                    ReiMarks.ServerPop(tHealth);
                    damageValue *= 1.5f;
                    var gooC = attacker.GetComponent<ReiGoo>();
                    // Only a normal needle refunds 6 goo; a full one already drained the meter
                    // when GooNeedle fired it.
                    if (gooC && !full) gooC.ServerAdd(6f);
                    var body = attacker.GetComponent<CharacterBody>();
                    if (body)
                    {
                        if (body.hasEffectiveAuthority && gooC) gooC.ResetSpecial();
                        else ReiNet.SendGoo(body, 0f, true, 0f);
                    }
                    if (ReiAssets.markPopEffect)
                        EffectManager.SpawnEffect(ReiAssets.markPopEffect, new EffectData { origin = tPos, scale = 2f }, true);
                }
            }
            // Runs after the multipliers, so the damage dealt uses the scaled damageValue.
            base.OnArrival();
            if (full && attacker)
            {
                var burst = new BlastAttack
                {
                    attacker = attacker, inflictor = attacker, teamIndex = teamIndex,
                    baseDamage = burstDamage, baseForce = 1500f, position = tPos,
                    radius = BurstRadius, falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    procCoefficient = 1f, crit = isCrit, damageType = DamageTypeCombo.GenericSpecial,
                    attackerFiltering = AttackerFiltering.NeverHitSelf, damageColorIndex = DamageColorIndex.Default
                };
                R2API.DamageAPI.AddModdedDamageType(burst, ReiGoo.HealKillStrong);
                burst.Fire();
                if (ReiFX.GooBurst)
                    EffectManager.SpawnEffect(ReiFX.GooBurst, new EffectData { origin = tPos, scale = BurstRadius * 0.5f }, true);
                if (ReiAssets.swordImpactSound)
                    EffectManager.SimpleSoundEffect(ReiAssets.swordImpactSound.index, tPos, true);
                ShakeEmitter.CreateSimpleShakeEmitter(tPos, new Wave { amplitude = 3f, frequency = 25f }, 0.4f, 40f, true);
            }
        }
    }
}
