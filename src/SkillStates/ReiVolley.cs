using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Skills;
using EntityStates;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Three steps, each with a set for standing, skating and airborne. The slash layer plays on
    // top of the body. The lockon is the Huntress's own tracker.
    public class ReiVolley : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        public const float Damage        = 1.4f;
        public const float FinisherDamage = 0.9f;
        public const float BurstFraction = 0.5f;
        public const float BurstRadius   = 3f;
        public const float Range         = 60f;

        /// <summary>
        /// The first needle leaves at 0.12 / attack speed, e.g. 0.06 s at attack speed 2.
        /// </summary>
        const float fireTime = 0.12f;              // the proven hit1, unscaled
        const float ClipWeight = 1.4f;             // the clip plays this much slower than its length
        const float LockFraction = 0.9f;           // share of the swing that only Skill priority cancels
        public int swingIndex;
        public void SetStep(int i) => swingIndex = i;

        float amp = 1f;
        readonly List<HurtBox> targets = new List<HurtBox>();

        /// <summary>
        /// Rows follow SetName (Idle, Skate, Air) and columns the steps A, B, C. The rate is length
        /// × 1.4 / attack speed, e.g. 1.533 × 1.4 ≈ 2.15 for skate B at speed 1.
        /// </summary>
        static readonly float[,] ClipLength = { { 1.3f, 1.3f, 1.3f }, { 0.9f, 1.533f, 1.333f }, { 1.3f, 1.3f, 1.3f } };
        static readonly string[] SetName = { "Idle", "Skate", "Air" };

        int set;
        bool fired, finisher, rightHand, leftHand;
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();

            var skate = GetComponent<ReiSkateController>();
            // Only the authority reads amp. Everyone else gets it through OnDeserialize.
            if (isAuthority) amp = skate ? skate.AmpMult : 1f;

            bool air = characterMotor && !characterMotor.isGrounded;
            // Skating needs the ground, sprinting and momentum above 0.25. Otherwise the standing
            // set plays.
            bool skating = !air && characterBody && characterBody.isSprinting
                && skate && skate.momentum > 0.25f;

            set = air ? 2 : skating ? 1 : 0;
            // The clamp keeps a stray step index inside ClipLength and "ABC".
            int i = Mathf.Clamp(swingIndex, 0, 2);
            finisher = i == 2;

            // Finisher lasts 0.67 s and other steps 0.4 s, both divided by attack speed, e.g. 0.2
            // s for a normal step at speed 2.
            duration = (finisher ? 0.67f : 0.4f) / attackSpeedStat;

            rightHand = i != 1;    // B swings left
            leftHand = i != 0;     // A swings right, C both

            PlayCrossfade("FullBody, Override",
                "Rei_Attack_" + SetName[set] + "_" + ("ABC"[i]),
                "Slash.playbackRate", ClipLength[set, i] * ClipWeight / attackSpeedStat, 0.04f);

            var modelT = GetModelTransform();
            blade = modelT ? modelT.GetComponent<ReiBlade>() : null;
            if (blade)
            {
                // The blade swing runs 0.3 s past the end of the state.
                blade.Swing(rightHand, leftHand, duration + 0.3f);
                blade.SetTrail(rightHand, leftHand, true);
            }

            StartAimMode(1f, false);

            Util.PlayAttackSpeedSound(air ? "Play_Rei_Slash_Air" : "Play_Rei_Slash_Ground",
                gameObject, attackSpeedStat);

            // Only the authority picks targets. Other clients receive them through OnSerialize.
            if (!isAuthority) return;

            // One search, three targets: the lock, then enemies nearest the line, then anything
            // inside the cone.
            var ray = GetAimRay();
            // Angle sort puts the enemies closest to the aim line first.
            var search = new BullseyeSearch
            {
                searchOrigin = ray.origin,
                searchDirection = ray.direction,
                maxDistanceFilter = Range,
                maxAngleFilter = 20f,   // it leads, and the wider the cone the farther you miss
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,     // her blade does not go where she is not looking
                sortMode = BullseyeSearch.SortMode.Angle
            };

            var tracker = GetComponent<HuntressTracker>();
            var locked = tracker && tracker.enabled ? tracker.GetTrackingTarget() : null;
            // The lock goes in first, so the first needle always goes to it. A dead lock is
            // skipped.
            if (locked && locked.healthComponent && locked.healthComponent.alive)
                targets.Add(locked);

            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            foreach (var hit in search.GetResults())
            {
                // Three targets at most, one for each finisher needle.
                if (targets.Count >= 3) break;
                // The lock can also turn up in the search. Comparing health components keeps it
                // from taking two slots.
                if (locked && hit.healthComponent == locked.healthComponent) continue;
                targets.Add(hit);
            }

            // Empty air is not a miss she got to take. Pull the aim in to something on screen.
            // The needles fly at the aim point when this finds nothing anyway.
            if (targets.Count == 0)
            {
                // The fallback widens the cone to 40° but cuts the range to 36.
                search.maxAngleFilter = 40f;
                search.maxDistanceFilter = 36f;
                search.RefreshCandidates();
                search.FilterOutGameObject(gameObject);
                foreach (var hit in search.GetResults())
                {
                    targets.Add(hit);
                    if (targets.Count >= 3) break;
                }
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Needle k leaves at (0.12 + 0.07k) / attack speed. At speed 1 a finisher throws at
            // 0.12, 0.19 and 0.26 s, and needle 0 goes on the same tick as Fire.
            if (!fired && fixedAge >= fireTime / attackSpeedStat)
                Fire();

            // She throws all three from the one swing. They leave close together; they are not
            // a stream, and the last lands as her arm finishes coming forward.
            while (fired && needlesFired < needleCount
                && fixedAge >= (fireTime + needlesFired * NeedleGap) / attackSpeedStat)
                FireNeedle(needlesFired++);

            // The trail is switched off after 0.25 / attack speed, even if the state is still
            // running.
            if (blade && fixedAge > 0.25f / attackSpeedStat)
                blade.SetTrail(rightHand, leftHand, false);

            // Only the authority ends the state.
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// For the first 90% of the swing, only Skill priority can cut in. After that, anything
        /// can.
        /// </summary>
        public override EntityStates.InterruptPriority GetMinimumInterruptPriority()
            => fixedAge < duration * LockFraction ? EntityStates.InterruptPriority.Skill : EntityStates.InterruptPriority.Any;

        // The needles are fired on a clock, not all at once.
        const float NeedleGap = 0.07f;     // ~4 frames a-piece
        /// <summary>
        /// The visual flight and the damage orb share this speed.
        /// </summary>
        const float NeedleSpeed = 75f;
        ReiBlade blade;
        Vector3 handPos;
        int needlesFired, needleCount;

        void Fire()
        {
            fired = true;

            if (finisher)
            {
                Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
                ReiVoice.Play(gameObject, "Play_Rei_VO_AttackHeavy", 0.5f, 0.8f);
            }
            else
            {
                ReiVoice.Play(gameObject, "Play_Rei_VO_Attack", 0.2f, 1f);
            }
            Util.PlaySound("Play_Rei_Multitool", gameObject);

            if (isAuthority) AddRecoil(-0.3f, -0.6f, -0.2f, 0.2f);

            // One cast leaves the hand once. The needles are gone by the time this matters.
            var modelT = GetModelTransform();
            var loc = modelT ? modelT.GetComponent<ChildLocator>() : null;
            var hand = loc ? loc.FindChild(leftHand && !rightHand ? "HandL" : "HandR") : null;
            handPos = hand ? hand.position : characterBody.corePosition;

            // A finisher throws three needles and other steps throw one.
            needleCount = finisher ? 3 : 1;
        }

        // The needle leaves on its own clock and goes where it launched, not where the enemy is now.
        void FireNeedle(int k)
        {
            var modelT = GetModelTransform();
            var loc = modelT ? modelT.GetComponent<ChildLocator>() : null;
            var hand = loc ? loc.FindChild(leftHand && !rightHand ? "HandL" : "HandR") : null;
            // The hand is looked up again for each needle. The cached position is used only when
            // no hand is found.
            Vector3 pos = hand ? hand.position : handPos;

            if (ReiFX.SlashHit)
                EffectManager.SpawnEffect(ReiFX.SlashHit,
                    new EffectData { origin = pos, scale = finisher ? 0.6f : 0.45f }, false);
            Util.PlaySound("Play_huntress_m1_shoot", gameObject);

            // No lock, no enemy to lead, nothing printed. The needle goes the way her arm is facing.
            if (targets.Count == 0)
            {
                // Without targets, only the authority fires, and it uses a hitscan bullet.
                if (isAuthority) FireStraight(k);
                return;
            }

            // Needle k aims at target k. Extra needles go to the last target, e.g. all three to a
            // lone lock.
            var target = targets[Mathf.Min(k, targets.Count - 1)];
            if (!target || !target.healthComponent || !target.healthComponent.alive)
                target = targets.Find(x => x && x.healthComponent && x.healthComponent.alive);
            // If no target is alive, this needle is dropped, but it still counts as fired.
            if (!target) return;

            // Every client gets this one, authority or not: the throw is the animation.
            float fly = ReiNeedleVisual.FlightTime(pos, target.transform.position, NeedleSpeed, 0.14f);
            ReiNeedleVisual.Fly(ReiNeedleVisual.Kind.Dart, pos, target, pos, fly);

            // Only the server deals damage. Every client already has the visual.
            if (!NetworkServer.active) return;

            // Per needle this is 1.4 × damage, or 0.9 × damage on each of the finisher's three,
            // which also burst for half.
            RoR2.Orbs.OrbManager.instance.AddOrb(new ReiDartOrb
            {
                damageValue = (finisher ? FinisherDamage : Damage) * damageStat * amp,
                isCrit = RollCrit(),
                teamIndex = GetTeam(),
                attacker = gameObject,
                procCoefficient = 1f,
                damageColorIndex = DamageColorIndex.Default,
                damageType = DamageTypeCombo.GenericPrimary,
                origin = pos,
                target = target,
                speed = NeedleSpeed,
                burst = finisher ? BurstFraction : 0f
            });
        }

        void FireStraight(int k)
        {
            var ray = GetAimRay();
            // A straight finisher needle hits for 0.9 × 1.5 = 1.35 × damage. The first goes dead
            // straight, and the others spread up to 1.5.
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = ray.origin,
                aimVector = ray.direction,
                minSpread = 0f,
                maxSpread = k == 0 ? 0f : 1.5f,   // the first goes straight
                bulletCount = 1u,
                damage = (finisher ? FinisherDamage * 1.5f : Damage) * damageStat * amp,
                force = 200f,
                maxDistance = Range,
                radius = 0.4f,
                smartCollision = true,
                procCoefficient = 1f,
                isCrit = RollCrit(),
                hitEffectPrefab = ReiFX.SlashHit,
                damageType = DamageTypeCombo.GenericPrimary,
                falloffModel = BulletAttack.FalloffModel.None,
                stopperMask = LayerIndex.CommonMasks.bullet,
                tracerEffectPrefab = ReiAssets.needleTracer,
                muzzleName = leftHand && !rightHand ? "HandL" : "HandR"
            }.Fire();
        }

        /// <summary>
        /// A cancel after Fire still throws every remaining needle. A cancel before Fire throws
        /// none, because fired is still false.
        /// </summary>
        public override void OnExit()
        {
            // Also covers a cancel, which never reaches Fire().
            if (blade) blade.SetTrail(rightHand, leftHand, false);

            // Whatever is left goes now, from where she actually is.
            while (fired && needlesFired < needleCount) FireNeedle(needlesFired++);

            bool moving = inputBank && inputBank.moveVector.sqrMagnitude > 0.01f;
            // The blend-out is skipped when chaining into another step or when standing still.
            if (!(outer != null && outer.nextState is ReiVolley) && moving)
                PlayCrossfade("FullBody, Override", "BufferEmpty", 0.15f);

            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // The order must match OnDeserialize: step, amp, count, then hurtboxes. At most three
            // targets fit in the byte count.
            w.Write((byte)swingIndex); w.Write(amp);
            w.Write((byte)targets.Count);
            foreach (var t in targets) NetworkExtensions.Write(w, HurtBoxReference.FromHurtBox(t));
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            swingIndex = r.ReadByte(); amp = r.ReadSingle();
            int n = r.ReadByte();
            targets.Clear();
            for (int i = 0; i < n; i++)
            {
                var t = NetworkExtensions.ReadHurtBoxReference(r).ResolveHurtBox();
                // Hurtboxes that fail to resolve are dropped, so a client can hold fewer targets
                // than the authority.
                if (t) targets.Add(t);
            }
        }
    }
}
