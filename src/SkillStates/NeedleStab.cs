/*
 * A skill state that picks an enemy ahead of the aim, dashes Rei to it under temporary
 * invincibility, fires one blast of damage at it, then decides from the kill result whether to
 * refund the special's stock and continue a chain. OnEnter picks the target on the authority and
 * updates the chain count in the shared ReiKills component, or hands off to NeedleFlurry when a
 * flurry charge is stored. FixedUpdate then steps through four timed phases: approach, thrust,
 * hold and hop. Stab fires once between thrust and hold, and TryChain runs once between hold and
 * hop. The target and fallback point are serialized so other clients steer toward the same spot.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using EvriNia.Modules;
using EvriNia.Survivors.Rei;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Needle Stab. The lance snaps out with a trail, Rei closes in (with
    // i-frames over the gap) and drives it through the target — then the chain
    // logic decides whether a kill refunds the stock for another stab or Rei
    // hops away.
    public class NeedleStab : BaseSkillState
    {
        /// <summary>
        /// Base damage coefficient before the attack-speed, execute and amp multipliers; Stab
        /// multiplies the final coefficient by damageStat.
        /// </summary>
        public const float Damage = 15f;
        /// <summary>
        /// A target below this combined health fraction, about a third, takes ExecuteMult times the
        /// damage at impact.
        /// </summary>
        public const float ExecuteThreshold = 0.33f;
        public const float ExecuteMult = 2f;
        /// <summary>
        /// Each point of bonus attack speed above the base adds this fraction of damage; Stab has a
        /// worked example.
        /// </summary>
        public const float AttackSpeedToDamage = 0.85f;

        // The 4.5s clip plays at animRate; these keyframes are in clip time.
        private const float animRate = 1.86f;
        private const float animLength = 4.5f;
        /// <summary>
        /// At animRate 1.86 the impact keyframe falls about 0.605 s into the state, and the lance
        /// about 0.231 s in.
        /// </summary>
        private const float impactTime = 1.125f / animRate;
        private const float lanceTime = 0.43f / animRate;
        /// <summary>
        /// Seconds Rei is held still after the stab before the chain check; recover is the seconds
        /// of hop before leaving.
        /// </summary>
        private const float stabPause = 0.17f;
        private const float recover = 0.22f;

        /// <summary>
        /// Set by the caller to skip the target search. afterFlurry marks a stab that follows a
        /// flurry, which leaves the chain count and flurry charges untouched.
        /// </summary>
        public HurtBox presetTarget;
        public bool afterFlurry;

        /// <summary>
        /// Set when control has passed to NeedleFlurry; after that, FixedUpdate and OnExit do none
        /// of their own work.
        /// </summary>
        private bool skipped;
        private HurtBox target;
        private HealthComponent targetHealth;
        private Vector3 fallbackPoint;
        private Vector3 dir;
        /// <summary>
        /// 0 approach, 1 thrust, 2 hold, 3 hop. phaseTime resets on each change, while fixedAge
        /// keeps counting from entry.
        /// </summary>
        private int phase;
        private float phaseTime;
        private bool hit;
        private bool lanceShown;
        private bool refunded;
        /// <summary>
        /// Records whether a target existed at entry, so TryChain can tell a dead target from never
        /// having had one.
        /// </summary>
        private bool hadTarget;
        /// <summary>
        /// Any kill that ReiKills records at or after this time counts toward the chain.
        /// </summary>
        private float enterTime;
        private ReiBlade blade;
        private ReiKills kills;

        public const float Range = 45f;

        public override void OnEnter()
        {
            base.OnEnter();
            kills = GetComponent<ReiKills>();

            if (isAuthority)
            {
                Ray aim = GetAimRay();
                // Only the authority picks a target; other clients get target and fallbackPoint
                // through OnDeserialize.
                target = presetTarget ? presetTarget : PickTarget(aim);
                // With no target, Rei heads for a point 10 units along the aim ray.
                fallbackPoint = aim.origin + aim.direction * 10f;

                // A pending chain from the previous stab's kill extends the count; otherwise this
                // stab starts a fresh chain at 1. This runs before the flurry check, so a stab
                // turned into a flurry still updates the count.
                if (kills && !afterFlurry)
                {
                    if (kills.chainPending)
                    {
                        kills.chainStabs++;
                        kills.chainPending = false;
                    }
                    else
                        kills.chainStabs = 1;
                }

                // A stored flurry charge turns this stab into a flurry on the
                // target.
                if (!afterFlurry && kills && kills.flurryCharges > 0 && target)
                {
                    kills.flurryCharges--;
                    // The state stops here, with no animation, sound or invincibility of its own.
                    skipped = true;
                    outer.SetNextState(new NeedleFlurry
                    {
                        target = target,
                        slashes = RemnantFinale.SlashCount(characterBody, 4)
                    });
                    return;
                }
            }

            // Cached at entry, so the execute check and the kill test read the same health
            // component.
            targetHealth = target ? target.healthComponent : null;
            hadTarget = target;
            enterTime = Time.time;
            // Plays the 4.5 s clip over about 2.42 s, matching the animRate scaling of the
            // keyframe constants.
            PlayCrossfade("FullBody, Override", "Rei_FinalStrike_Major", "Slash.playbackRate",
                animLength / animRate, 0.05f);
            Util.PlaySound("Play_Rei_Multitool", gameObject);
            StartAimMode(2f, false);

            Transform model = GetModelTransform();
            blade = model ? model.GetComponent<ReiBlade>() : null;

            // Invincibility lasts impactTime + stabPause + 0.3, about 1.075 s, which covers
            // approach, thrust and hold plus a margin into the hop.
            if (isAuthority)
                characterBody.AddTimedBuffAuthority(RoR2.RoR2Content.Buffs.HiddenInvincibility.buffIndex,
                    impactTime + stabPause + 0.3f);
        }

        /// <summary>
        /// Live target position, or the fixed fallback point when there is no target or it has been
        /// destroyed.
        /// </summary>
        private Vector3 TargetPos =>
            target ? target.transform.position : fallbackPoint;

        /// <summary>
        /// Scores candidates in a 45-unit, 25-degree cone with line of sight as angle in degrees
        /// plus 0.05 per unit of distance, and the lowest score wins. The HuntressTracker's target
        /// gets 2 points off. Example: an enemy at 10 degrees and 20 units scores 11, while a
        /// tracked one at 11 degrees and 20 units scores 12 - 2 = 10 and wins.
        /// </summary>
        private HurtBox PickTarget(Ray aim)
        {
            var search = new BullseyeSearch
            {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = Range,
                maxAngleFilter = 25f,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,
                filterByDistinctEntity = true,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            HurtBox best = null;
            float bestScore = float.MaxValue;
            HuntressTracker ht = GetComponent<HuntressTracker>();
            HurtBox tracked = ht ? ht.GetTrackingTarget() : null;

            foreach (HurtBox b in search.GetResults())
            {
                // Dead hurt boxes, or ones with no health component, are skipped even when the
                // search returns them.
                if (!b || !b.healthComponent || !b.healthComponent.alive)
                    continue;
                Vector3 to = b.transform.position - aim.origin;
                float score = Vector3.Angle(aim.direction, to) + to.magnitude * 0.05f;
                if (tracked && tracked.healthComponent == b.healthComponent)
                    score -= 2f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = b;
                }
            }

            // Falls back to the tracked target, which may lie outside the cone or be null.
            return best ? best : tracked;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (skipped)
                return;
            phaseTime += Time.fixedDeltaTime;

            // The direction is kept horizontal. Within 0.1 units of the target it falls back to
            // the current facing instead of normalizing a near-zero vector.
            Vector3 tPos = TargetPos;
            Vector3 toT = tPos - transform.position;
            toT.y = 0f;
            dir = toT.sqrMagnitude > 0.01f
                ? toT.normalized
                : (characterDirection ? characterDirection.forward : transform.forward);
            if (characterDirection)
            {
                characterDirection.forward = dir;
                characterDirection.moveVector = dir;
            }

            // The lance is drawn just before the stab — a silver line snapping out
            // along the thrust, the trail alone doesn't read in time.
            if (!lanceShown && fixedAge >= lanceTime)
            {
                lanceShown = true;
                if (blade)
                {
                    blade.Swing(true, false, 0.8936559f);
                    blade.Lance(true, 1.9f);
                }
                Util.PlaySound("Play_Rei_Grapple_Fire", gameObject);
                // The effect starts at the blade tip when a blade was found, otherwise at Rei's
                // position.
                if (ReiAssets.dashEffect)
                    EffectManager.SpawnEffect(ReiAssets.dashEffect, new EffectData
                    {
                        origin = blade ? blade.TipPosition(true) : transform.position,
                        rotation = Util.QuaternionSafeLookRotation(Vector3.up),
                        scale = 0.6f
                    }, false);
            }

            // Without a motor the phases don't advance; only facing and the lance run.
            if (!characterMotor)
                return;

            if (phase == 0)
            {
                // Close the gap in i-frames, ending a step out in front of
                // the target so the thrust connects bodies.
                Vector3 step = tPos - dir * 1.2f + Vector3.up * 2.8f - transform.position;
                // Velocity is the step divided by the time left to impact, so Rei arrives on the
                // impact keyframe. The 0.06 s floor stops the division blowing up late, and 55
                // caps the speed. Example: 20 units out at 0.2 s leaves 0.405 s, giving about 49
                // units/s.
                float left = Mathf.Max(impactTime - fixedAge, 0.06f);
                characterMotor.velocity = Vector3.ClampMagnitude(step / left, 55f);
                // A grounded motor would hold Rei on the floor, so an upward step forces it off
                // the ground briefly.
                if (characterMotor.isGrounded && step.y > 0.1f)
                    characterMotor.Motor.ForceUnground(0.1f);

                // The thrust starts 0.09 s before the impact keyframe, about 0.515 s in.
                if (fixedAge >= impactTime - 0.09f)
                {
                    phase = 1;
                    phaseTime = 0f;
                    if (blade)
                        blade.SetTrail(true, false, true);
                    Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
                }
            }
            else if (phase == 1)
            {
                // The stab itself: knife straight through at the target.
                Vector3 bladeTo = tPos - (transform.position + Vector3.up * 0.4f);
                // Speed is the smaller of 70 and the distance per physics tick, so the thrust
                // stops at the target instead of overshooting it in one step.
                characterMotor.velocity = bladeTo.normalized *
                    Mathf.Min(70f, bladeTo.magnitude / Time.fixedDeltaTime);
                // The stab lands within 1.4 units of the target, or after 0.2 s regardless, so a
                // moving or blocked target can't stall the state.
                if (bladeTo.magnitude < 1.4f || phaseTime > 0.2f)
                {
                    Stab();
                    phase = 2;
                    phaseTime = 0f;
                    if (blade)
                        blade.SetTrail(true, false, false);
                }
            }
            else if (phase == 2)
            {
                // Held read after the stab, then the chain check and a hop away.
                characterMotor.velocity = Vector3.zero;
                if (phaseTime >= stabPause)
                {
                    phase = 3;
                    phaseTime = 0f;
                    // TryChain has to run before the hop, which reads refunded.
                    TryChain();
                    // A refund sends Rei forward along the aim (6 horizontal, 16 up) toward the
                    // next stab; otherwise Rei hops back from the target (8 horizontal, 13 up).
                    Vector3 knock = refunded ? GetAimRay().direction * 6f : -dir * 8f;
                    knock.y = 0f;
                    characterMotor.velocity = knock + Vector3.up * (refunded ? 16f : 13f);
                    // Resetting jumpCount gives Rei its jumps back after the hop.
                    characterMotor.jumpCount = 0;
                }
            }
            else if (isAuthority && phaseTime >= recover)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Runs once, guarded by hit. Effects and sounds play on every client; damage, the impact
        /// sound and the shake happen only on the authority.
        /// </summary>
        private void Stab()
        {
            if (hit)
                return;
            hit = true;

            Vector3 point = TargetPos;
            Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            Util.PlaySound("Play_Rei_Slash_Hit", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_AttackHeavy", 0.6f);
            if (ReiAssets.needleImpactEffect)
                EffectManager.SpawnEffect(ReiAssets.needleImpactEffect, new EffectData
                {
                    origin = point,
                    scale = 5f
                }, false);
            if (ReiAssets.needleSpikeEffect)
                EffectManager.SpawnEffect(ReiAssets.needleSpikeEffect, new EffectData
                {
                    origin = point,
                    rotation = Util.QuaternionSafeLookRotation(point - transform.position),
                    scale = 2f
                }, false);
            if (ReiAssets.zipImpactEffect)
                EffectManager.SpawnEffect(ReiAssets.zipImpactEffect, new EffectData
                {
                    origin = point,
                    rotation = Util.QuaternionSafeLookRotation(Vector3.down),
                    scale = 4f
                }, false);

            if (!isAuthority)
                return;

            if (ReiAssets.swordImpactSound)
                EffectManager.SimpleSoundEffect(ReiAssets.swordImpactSound.index, point, true);
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(point,
                new Wave { amplitude = 2.2f, frequency = 28f }, 0.35f, 25f, true);

            // Example: baseAttackSpeed 1, attackSpeed 1.5 and no amp give eff 0.5, so 15 × (1 +
            // 0.85 × 0.5) = 21.375. A target under a third of its health doubles that to 42.75
            // before AmpMult.
            float dmg = Damage;
            ReiSkateController ctrl = GetComponent<ReiSkateController>();
            if (characterBody)
            {
                // The 0.01 floor keeps the division defined when base attack speed is zero.
                float baseAS = Mathf.Max(0.01f, characterBody.baseAttackSpeed);
                float eff = characterBody.attackSpeed / baseAS - 1f;
                // Attack speed granted by the amp doesn't count toward the bonus.
                if (ctrl && ctrl.Amped)
                    eff -= ReiSkateController.AmpAttackSpeed * ctrl.AmpStacks;
                // A negative eff, from attack speed below the base, adds nothing rather than
                // lowering damage.
                dmg *= 1f + AttackSpeedToDamage * Mathf.Max(0f, eff);
            }
            if (targetHealth && targetHealth.combinedHealthFraction < ExecuteThreshold)
                dmg *= ExecuteMult;
            if (ctrl)
                dmg *= ctrl.AmpMult;

            // The blast hits every enemy within 3.5 units of the target point at full damage, not
            // just the chosen target.
            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = dmg * damageStat,
                baseForce = 2000f,
                position = point,
                radius = 3.5f,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericSpecial,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            // From the second stab of a chain on, the stronger modded damage type is attached.
            R2API.DamageAPI.AddModdedDamageType(attack, kills && kills.chainStabs >= 2
                ? ReiGoo.HealKillStrong : ReiGoo.HealKill);
            attack.Fire();
        }

        private void TryChain()
        {
            // Runs on the authority only, once at the end of the hold.
            if (!isAuthority || !kills || !skillLocator || !skillLocator.special)
                return;

            // A kill counts if the cached target is gone or dead, or if ReiKills recorded any kill
            // since this stab began, so a blast kill on a bystander also qualifies.
            bool killed = (hadTarget && (!targetHealth || !targetHealth.alive || targetHealth.health <= 0f))
                || kills.lastKillTime >= enterTime;

            // The chain continues only while chainStabs is below ReiKills.MaxChainStabs. OnEnter
            // has already raised the count, so at the cap even a kill ends the chain.
            if (killed && kills.chainStabs < ReiKills.MaxChainStabs)
            {
                // A kill refunds the stock and lets the next stab extend the chain.
                if (skillLocator.special.stock < skillLocator.special.maxStock)
                    skillLocator.special.AddOneStock();
                // The next NeedleStab's OnEnter reads and clears this to extend the count.
                kills.chainPending = true;
                refunded = true;
                Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
                Util.PlaySound("Play_Rei_Heal", gameObject);
                ReiVoice.Play(gameObject, "Play_Rei_VO_Positive", 0.6f, 1.5f);
                if (ReiAssets.dashEffect)
                    EffectManager.SpawnEffect(ReiAssets.dashEffect,
                        new EffectData { origin = characterBody.corePosition, rotation = Quaternion.identity, scale = 1.5f },
                        true);
            }
            else
            {
                // A kill at the cap plays the laugh; every other case just clears the pending
                // flag.
                if (kills.chainStabs >= ReiKills.MaxChainStabs && killed)
                    ReiVoice.Force(gameObject, "Play_Rei_VO_Laugh", 2f);
                kills.chainPending = false;
            }
        }

        public override void OnExit()
        {
            if (skipped) // the flurry owns the blade from here
            {
                base.OnExit();
                return;
            }
            if (blade)
                blade.SetTrail(true, false, false);
            // Fades the full-body layer out over 0.2 s; a stab handed to the flurry leaves its
            // animation alone.
            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the stab, so the dash and the hop always play out.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter writer)
        {
            // The write order must match OnDeserialize: hurt box reference first, then the
            // fallback point.
            base.OnSerialize(writer);
            writer.Write(HurtBoxReference.FromHurtBox(target));
            writer.Write(fallbackPoint);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            target = reader.ReadHurtBoxReference().ResolveHurtBox();
            fallbackPoint = reader.ReadVector3();
        }
    }
}
