/*
 * Rei's goo needle skill state. On entry the authoritative copy decides whether the shot is full
 * and picks a target, trying the tracker first, then the best marked target, then an enemy search
 * within 15 degrees; the target and the full flag reach other copies through serialization. Fire
 * runs once, at a fixed point scaled by attack speed, or on exit if the state was cut short. With
 * a target, every copy plays the needle visual and the server launches a ReiGooNeedleOrb carrying
 * the damage. Without one, the authority fires a hitscan bullet and, for a full shot, a blast
 * where it landed.
 */
using RoR2;
using RoR2.Orbs;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    public class GooNeedle : BaseSkillState
    {
        public const float Damage = 3f;
        public const float FullMultiplier = 8f;
        public const float BurstDamage = 6f;
        public const float Range = 60f;
        public const float Speed = 90f;
        public const float FullSpeed = 70f;
        private const float baseDuration = 0.45f;
        private const float fireTime = 0.14f;
        private HurtBox target;
        private bool full;
        private bool fired;
        private float duration;
        private ReiBlade blade;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shortens the state: at 1.5 it lasts 0.45 / 1.5 = 0.3 s.
            duration = baseDuration / attackSpeedStat;
            if (isAuthority)
            {
                var goo = GetComponent<ReiGoo>();
                // Read only on the authority; other copies receive it in OnDeserialize.
                full = goo && goo.Full;
                var tracker = GetComponent<HuntressTracker>();
                target = tracker ? tracker.GetTrackingTarget() : null;
                var ray = GetAimRay();
                var marks = GetComponent<ReiMarks>();
                // The marked fallback searches 60 units with a 20 degree cone, wider than the 15
                // degree generic search below.
                if (!target && marks) target = marks.BestMarkedTarget(ray, Range, 20f);
                if (!target)
                {
                    var search = new BullseyeSearch
                    {
                        searchOrigin = ray.origin, searchDirection = ray.direction,
                        maxDistanceFilter = Range, maxAngleFilter = 15f,
                        teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                        filterByLoS = true, sortMode = BullseyeSearch.SortMode.Angle
                    };
                    search.RefreshCandidates();
                    // Removes Rei herself from the candidates.
                    search.FilterOutGameObject(gameObject);
                    // Results are sorted by angle, so the first one is the enemy nearest the aim
                    // line; an empty result leaves the shot without a target.
                    foreach (var hit in search.GetResults())
                    {
                        target = hit;
                        break;
                    }
                }
            }
            bool airborne = characterMotor && !characterMotor.isGrounded;
            PlayCrossfade("FullBody, Override", airborne ? "Rei_Attack_Air_C" : "Rei_Attack_Idle_C", "Slash.playbackRate", 1.3f / attackSpeedStat, 0.04f);
            var model = GetModelTransform();
            blade = model ? model.GetComponent<ReiBlade>() : null;
            if (blade)
            {
                blade.Swing(true, false, duration + 0.2f);
                blade.Lance(true, full ? 2.2f : 1.4f);
            }
            StartAimMode(1f);
            Util.PlaySound("Play_Rei_Multitool", gameObject);
            if (full)
            {
                Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
                ReiVoice.Force(gameObject, "Play_Rei_VO_AttackHeavy", 0.5f);
            }
            else ReiVoice.Play(gameObject, "Play_Rei_VO_Attack", 0.4f, 1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The fired flag makes this a single shot; at attack speed 2 it triggers once fixedAge
            // reaches 0.07 s.
            if (!fired && fixedAge >= fireTime / attackSpeedStat) Fire();
            // Only the authority moves on to the main state, once the full duration has passed.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void Fire()
        {
            fired = true;
            var skate = GetComponent<ReiSkateController>();
            float amp = skate && skate.Amped ? 1.5f : 1f;
            // With damageStat 12, a full amped shot deals 3 × 8 × 12 × 1.5 = 432; a normal unamped
            // shot deals 3 × 1 × 12 × 1 = 36.
            float dmg = Damage * (full ? FullMultiplier : 1f) * damageStat * amp;
            var model = GetModelTransform();
            var childLocator = model ? model.GetComponent<ChildLocator>() : null;
            var muzzle = childLocator ? childLocator.FindChild("HandR") : null;
            // The muzzle falls back to the body's core, then to the object's position, when the
            // model or its HandR child is missing.
            Vector3 origin = muzzle ? muzzle.position : (characterBody ? characterBody.corePosition : transform.position);
            if (isAuthority)
            {
                if (full)
                {
                    var g = GetComponent<ReiGoo>();
                    // Only a full shot empties the goo meter, and only on the authority.
                    if (g) g.Drain();
                }
                AddRecoil(full ? -3f : -1f, full ? -4f : -1.5f, -0.5f, 0.5f);
                // heavy needle sends Rei backward, aerial or grounded
                if (full && characterMotor)
                {
                    Vector3 backward = -GetAimRay().direction;
                    // Flattening before normalizing keeps the push horizontal; aiming straight
                    // down leaves a zero vector, so only the 3-unit upward kick applies.
                    backward.y = 0f;
                    characterMotor.velocity += backward.normalized * 6f + Vector3.up * 3f;
                }
            }
            if (ReiFX.GooHit)
                EffectManager.SpawnEffect(ReiFX.GooHit, new EffectData { origin = origin, scale = full ? 1.2f : 0.7f }, false);
            Util.PlaySound("Play_huntress_m2_throw", gameObject);
            if (target)
                ReiNeedleVisual.Fly(full ? ReiNeedleVisual.Kind.Heavy : ReiNeedleVisual.Kind.Normal, origin, target, origin,
                    ReiNeedleVisual.FlightTime(origin, target.transform.position, full ? FullSpeed : Speed, ReiGooNeedleOrb.MinFlight(full)));
            if (!target)
            {
                // no lock: a straight raycast shot
                Vector3 hitPoint;
                // Non-authority copies stop here, having only played the sound and effects above.
                if (!isAuthority) return;
                var ray = GetAimRay();
                // The default burst point is the end of range, which is used when the bullet hits
                // nothing.
                hitPoint = ray.origin + ray.direction * Range;
                // The hit callback overwrites hitPoint with each reported hit, so the burst lands
                // at the last one; it then defers to the default handling.
                var bullet = new BulletAttack
                {
                    owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
                    minSpread = 0f, maxSpread = 0f, bulletCount = 1, damage = dmg,
                    force = full ? 1500f : 400f, maxDistance = Range, radius = full ? 1f : 0.5f,
                    smartCollision = true, procCoefficient = 1f, isCrit = RollCrit(),
                    hitEffectPrefab = full ? ReiFX.GooBurst : ReiFX.GooHit,
                    damageType = DamageTypeCombo.GenericSpecial,
                    falloffModel = BulletAttack.FalloffModel.None, stopperMask = LayerIndex.CommonMasks.bullet,
                    tracerEffectPrefab = ReiAssets.gooTracer,
                    hitCallback = delegate (BulletAttack b, ref BulletAttack.BulletHit info) { hitPoint = info.point; return BulletAttack.defaultHitCallback(b, ref info); },
                    muzzleName = "HandR"
                };
                R2API.DamageAPI.AddModdedDamageType(bullet, full ? ReiGoo.HealKillStrong : ReiGoo.HealKill);
                bullet.Fire();
                if (full)
                {
                    // Burst damage ignores the full multiplier: 6 × damageStat × amp, so 108 at
                    // damageStat 12 when amped. Its crit is rolled separately from the bullet's.
                    var burst = new BlastAttack
                    {
                        attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                        baseDamage = BurstDamage * damageStat * amp, baseForce = 1500f, position = hitPoint,
                        radius = ReiGooNeedleOrb.BurstRadius, falloffModel = BlastAttack.FalloffModel.SweetSpot,
                        procCoefficient = 1f, crit = RollCrit(),
                        damageType = DamageTypeCombo.GenericSpecial, attackerFiltering = AttackerFiltering.NeverHitSelf
                    };
                    R2API.DamageAPI.AddModdedDamageType(burst, ReiGoo.HealKillStrong);
                    burst.Fire();
                    if (ReiFX.GooBurst)
                        EffectManager.SpawnEffect(ReiFX.GooBurst, new EffectData { origin = hitPoint, scale = ReiGooNeedleOrb.BurstRadius * 0.5f }, true);
                }
                return;
            }
            // The orb exists only on the server, which also rolls its crit; clients stop after the
            // visual.
            if (!NetworkServer.active) return;
            // The orb carries the same damage and burst values as the hitscan path, but with a
            // proc coefficient of 1.5 instead of 1.
            var orb = new ReiGooNeedleOrb
            {
                damageValue = dmg,
                burstDamage = BurstDamage * damageStat * amp,
                full = full, isCrit = RollCrit(), teamIndex = GetTeam(), attacker = gameObject,
                procCoefficient = 1.5f, damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericSpecial,
                origin = origin, target = target, speed = full ? FullSpeed : Speed
            };
            R2API.DamageAPI.AddModdedDamageType(orb, full ? ReiGoo.HealKillStrong : ReiGoo.HealKill);
            OrbManager.instance.AddOrb(orb);
        }

        public override void OnExit()
        {
            // Ensures the needle still fires when the state is interrupted before fireTime.
            if (!fired) Fire();
            if (blade) blade.Lance(true, 1f);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // For the first 60% of the duration only skill-priority actions can interrupt; at a
            // 0.45 s duration that is 0.27 s.
            return fixedAge < duration * 0.6f ? InterruptPriority.Skill : InterruptPriority.Any;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The target and the full flag are written in the same order OnDeserialize reads them;
            // changing one side without the other breaks the stream.
            writer.Write(HurtBoxReference.FromHurtBox(target));
            writer.Write(full);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            target = reader.ReadHurtBoxReference().ResolveHurtBox();
            full = reader.ReadBoolean();
        }
    }
}
