/*
 * Speed Gear is a short state. Every copy plays the sound and effect and refills skate momentum.
 * The server gives Rei a timed buff, applies a timed slow to each living body of another team
 * whose core lies within 60 units, and attaches a ReiProjectileSlow to Rei. That component rescans
 * every 0.2 s for the same 4 s and cuts ProjectileSimple projectiles to 15% speed, marking each
 * with ReiSlowedTag.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // fills momentum, buffs Rei, and slows every enemy and enemy projectile within the radius
    public class SpeedGear : BaseSkillState
    {
        public const float Duration = 4f;
        public const float Radius = 60f;
        private const float stateDuration = 0.35f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_Rei_SpeedGear", gameObject);
            if (ReiAssets.speedGearEffect)
                EffectManager.SpawnEffect(ReiAssets.speedGearEffect, new EffectData { origin = transform.position, scale = Radius }, false);
            var skate = GetComponent<ReiSkateController>();
            if (skate) skate.FillMomentum();
            if (NetworkServer.active)
            {
                characterBody.AddTimedBuff(ReiAssets.speedGearBuff, Duration);
                var team = GetTeam();
                float r = Radius;
                float rSq = r * r;
                // Walks team indices from Neutral up to 5, skipping Rei's own team.
                for (TeamIndex t = TeamIndex.Neutral; (int)t < 6; t++)
                {
                    if (t == team) continue;
                    foreach (var member in TeamComponent.GetTeamMembers(t))
                    {
                        var b = member ? member.body : null;
                        if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                        // Comparing squared distances avoids a square root; 60 units compares
                        // against 3600.
                        if ((b.corePosition - transform.position).sqrMagnitude > rSq) continue;
                        b.AddTimedBuff(ReiAssets.speedGearSlow, Duration);
                    }
                }
                // Each cast adds its own component, so overlapping casts can coexist; the shared
                // tag still keeps any projectile from being slowed twice.
                gameObject.AddComponent<ReiProjectileSlow>().Init(team, Duration, r);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Buffs and the projectile scanner outlive the state, which returns to main after 0.35
            // s.
            if (isAuthority && fixedAge >= stateDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }

    // for the duration, slows projectiles of other teams inside the radius, each one only once.
    public class ReiProjectileSlow : MonoBehaviour
    {
        private TeamIndex team;
        private float timeLeft;
        private float radius;
        private float scan;
        public void Init(TeamIndex t, float d, float r) { team = t; timeLeft = d; radius = r; }
        private void FixedUpdate()
        {
            timeLeft -= Time.fixedDeltaTime;
            if (timeLeft <= 0f) { Destroy(this); return; }
            // scan starts at 0, so the first physics step scans at once, then every 0.2 s after
            // that.
            scan -= Time.fixedDeltaTime;
            if (scan > 0f) return;
            scan = 0.2f;
            float r2 = radius * radius;
            foreach (var c in FindObjectsOfType<ProjectileController>())
            {
                if (!c) continue;
                // an ally's, or ours so a host's own Speed Gear does not soften what it threw the instant before
                if (c.teamFilter && c.teamFilter.teamIndex == team) continue;
                // Distance is measured from Rei's current position on each scan, so the area
                // follows her; projectiles without a team filter are not skipped by the check
                // above.
                if ((c.transform.position - transform.position).sqrMagnitude > r2) continue;
                var simple = c.GetComponent<ProjectileSimple>();
                if (simple && !c.GetComponent<ReiSlowedTag>())
                {
                    c.gameObject.AddComponent<ReiSlowedTag>();
                    // A projectile aiming for 100 units per second drops to 15.
                    simple.desiredForwardSpeed *= 0.15f;
                    // scale the rigidbody's velocity too; the tag means it is only ever scaled once.
                    var body = c.GetComponent<Rigidbody>();
                    if (body) body.velocity *= 0.15f;
                }
            }
        }
    }
    /// <summary>
    /// Empty marker component; its presence alone records that a projectile was already slowed.
    /// </summary>
    public class ReiSlowedTag : MonoBehaviour { }
}
