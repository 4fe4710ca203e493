/*
 * A dart orb that takes distance over speed to arrive, with a 0.14 s floor; on arrival it deals
 * the normal orb hit and then, if burst is positive, a 3-unit blast at the target for damageValue
 * * burst, followed by a heavy hit effect.
 */
using R2API;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    /// <summary>Dart orb with an optional area burst on arrival.</summary>
    public class ReiDartOrb : GenericDamageOrb
    {
        /// <summary>
        /// Blast multiplier applied to the orb's damage; zero or less means there is no blast.
        /// </summary>
        public float burst;
        public const float MinFlight = 0.14f;

        public override GameObject GetOrbEffect() => ReiAssets.dartOrbEffect;

        public override void Begin()
        {
            // For example, distance 3 at speed 60 would be 0.05 s, which is raised to 0.14 s.
            duration = Mathf.Max(MinFlight, distanceToTarget / speed);
        }

        public override void OnArrival()
        {
            base.OnArrival();
            // The blast needs both the attacker and the target still present, and it is centred on
            // where the target is at arrival.
            if (burst <= 0f || !attacker || !target) return;
            var p = target.transform.position;
            new BlastAttack
            {
                attacker = attacker, inflictor = attacker, teamIndex = teamIndex,
                baseDamage = damageValue * burst, baseForce = 150f,
                position = p, radius = 3f,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 0.5f, crit = isCrit,
                damageType = DamageTypeCombo.GenericPrimary,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.Default
            }.Fire();
            if (ReiFX.SlashHitHeavy)
                EffectManager.SpawnEffect(ReiFX.SlashHitHeavy, new EffectData { origin = p, scale = 0.9f }, true);
        }
    }
}
