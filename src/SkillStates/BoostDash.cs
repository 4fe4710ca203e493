/*
 * Runs a short skating dash as an entity state. On entry it picks a flat direction from movement
 * input or facing and derives a burst speed from current momentum. It then sets the motor's
 * velocity, builds a sword-hitbox attack, and plays sounds and effects. On the authority copy it
 * also grants brief invincibility, a speed-scaled barrier and the amp buff. Each fixed tick eases
 * speed from startSpeed toward endSpeed, turns the body, drags the hitbox ahead of the chest and
 * fires the attack, returning to the main state after burstTime. The direction and both speeds are
 * serialized so other copies of the state use the authority's values.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Skate dash: burst in the input direction, damaging enemies along the way and granting Speed Amp.
    public class BoostDash : BaseSkillState
    {
        /// <summary>
        /// Length of the dash in seconds; FixedUpdate uses it both as the easing span and as the
        /// exit time.
        /// </summary>
        public static float burstTime = 0.22f;
        public const float AmpBaseCooldown = 7f;
        /// <summary>
        /// Used both for the skate controller's amp timer and for the amp buff's duration, so the
        /// two stay in step.
        /// </summary>
        public const float AmpDuration = 3f;
        public const float DashDamage = 2.5f; // hitbox damage while dashing through enemies

        /// <summary>
        /// Set only on the authority in OnEnter; other copies get it through OnDeserialize.
        /// </summary>
        private Vector3 dir;
        private float startSpeed;
        private float endSpeed;
        private bool grounded;
        private Transform hitbox;
        private OverlapAttack attack;
        private ReiSkateController skate;
        private GameObject ribbon;

        public override void OnEnter()
        {
            base.OnEnter();
            skate = GetComponent<ReiSkateController>();

            if (isAuthority && inputBank && characterDirection)
            {
                Vector3 move = inputBank.moveVector;
                // A squared-magnitude threshold of 0.01 means input shorter than 0.1 falls back to
                // facing; y is then zeroed and the vector renormalized so the dash stays
                // horizontal.
                dir = move.sqrMagnitude > 0.01f ? move : characterDirection.forward;
                dir.y = 0f;
                dir.Normalize();
            }

            grounded = characterMotor && characterMotor.isGrounded;
            Vector3 velocity = characterMotor ? characterMotor.velocity : Vector3.zero;

            // Burst speed: preserve the player's existing momentum when already skating, adds a flat impulse.
            float oldSpeed = Mathf.Max(0f, Vector3.Dot(new Vector3(velocity.x, 0f, velocity.z), dir));
            // Momentum counts only along the dash direction, so a player moving backwards gets
            // oldSpeed 0 and starts from moveSpeed (or 10 with no body).
            float baseSpeed = Mathf.Max(oldSpeed, characterBody ? characterBody.moveSpeed : 10f);
            // The boost is base plus impulse, capped at the larger of 46 or 1.35×base, and never
            // below DashSpeed. For example, with base 10 and an impulse of 30 the result is
            // min(40, 46) = 40; with base 50 it is min(80, 67.5) = 67.5.
            startSpeed = Mathf.Max(ReiConfig.DashSpeed.Value, Mathf.Min(baseSpeed + ReiConfig.BoostImpulse.Value, Mathf.Max(46f, baseSpeed * 1.35f)));

            if (skate)
            {
                skate.FillMomentum();
                skate.AddOverdrive(1f); // boosting puts you into Overdrive
            }
            if (characterBody)
            {
                characterBody.isSprinting = true;
                // The sprint flag has to be applied to stats here, because the moveSpeed read for
                // endSpeed on the next lines must already reflect it.
                characterBody.RecalculateStats(); // recompute immediately
            }
            // The dash never decays below 70% of its burst: a startSpeed of 40 gives an endSpeed
            // of at least 28, or higher if the sprinting moveSpeed is larger.
            endSpeed = Mathf.Max(characterBody ? characterBody.moveSpeed : 15f, startSpeed * 0.7f);

            if (characterMotor)
            {
                // On the ground the vertical part is zero; in the air the current upward speed is
                // kept but raised to at least 4, so an airborne dash never starts by falling.
                float upkeep = grounded ? 0f : Mathf.Max(velocity.y, 4f);
                characterMotor.velocity = dir * startSpeed + Vector3.up * upkeep;
            }

            ChildLocator children = GetModelChildLocator();
            hitbox = children ? children.FindChild("SwordHitbox") : null;
            // Built once per dash, so the crit roll and the damage snapshot of damageStat hold for
            // every Fire call made in FixedUpdate.
            attack = new OverlapAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = DashDamage * damageStat,
                procCoefficient = 1f,
                isCrit = RollCrit(),
                hitEffectPrefab = ReiAssets.hitEffect,
                pushAwayForce = 500f,
                hitBoxGroup = FindHitBoxGroup("SwordGroup"),
                damageType = DamageTypeCombo.GenericUtility,
                impactSound = ReiAssets.slashHitSound ? ReiAssets.slashHitSound.index : NetworkSoundEventIndex.Invalid
            };

            // Ground and air dashes use different clips and playback rates, chosen by the grounded
            // flag captured above.
            if (grounded) PlayCrossfade("FullBody, Override", "Rei_SkateImpulse", "Slash.playbackRate", 0.85f, 0.06f);
            else PlayCrossfade("FullBody, Override", "Rei_DoubleJump", "Slash.playbackRate", 0.42f, 0.05f);

            ReiBlade blade = GetModelTransform() ? GetModelTransform().GetComponent<ReiBlade>() : null;
            if (blade)
            {
                blade.Swing(rightHand: true, leftHand: true, holdTime: 0.35f);
                blade.SetTrail(true, leftHand: true, on: true);
            }
            Util.PlaySound("Play_Rei_Boost", gameObject);
            ReiVoice.Play(gameObject, "Play_Rei_VO_Effort", 0.7f, 0.5f);
            Util.PlaySound("Play_Rei_Dash", gameObject); // wind roar over the boost layer
            // Spawned only on the authority with transmit enabled, so the network replicates it
            // instead of each copy spawning its own.
            if (ReiAssets.boostBurstEffect && isAuthority)
            {
                EffectManager.SpawnEffect(ReiAssets.boostBurstEffect, new EffectData
                {
                    origin = characterBody ? characterBody.corePosition : transform.position,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    scale = 1f,
                    rootObject = gameObject
                }, true);
            }
            if (isAuthority)
            {
                characterBody.AddTimedBuffAuthority(RoR2Content.Buffs.HiddenInvincibility.buffIndex, 0.12f); // frame-one i-frames
            }

            // Unlike the gameplay effects below, this runs on every copy of the state, so each
            // client builds its own visuals.
            DashVisuals();

            if (isAuthority)
            {
                // Speed maps linearly onto 0..1 with 35 as full. At a speed of 17.5, speedT is 0.5
                // and the barrier is 0.04 + 0.08 = 12% of full combined health; at 35 or more it
                // reaches 20%.
                float speedT = Mathf.Clamp01(Mathf.Max(oldSpeed, characterBody.moveSpeed) / 35f);
                if (healthComponent)
                {
                    healthComponent.AddBarrierAuthority(healthComponent.fullCombinedHealth * (0.04f + 0.16f * speedT));
                }
                if (skate)
                {
                    skate.StartAmp(AmpDuration);
                }
            }
            if (isAuthority && ReiAssets.ampBuff)
            {
                characterBody.AddTimedBuffAuthority(ReiAssets.ampBuff.buffIndex, AmpDuration);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (characterDirection)
            {
                // Turn the visual yaw toward the dash direction.
                ReiSkateController.Face(characterDirection, dir, Time.fixedDeltaTime, grounded ? 1440f : 720f);
            }

            if (characterMotor && isAuthority)
            {
                float t = Mathf.Clamp01(fixedAge / burstTime);
                // Squaring t keeps the speed near startSpeed early and drops it late. At half of
                // burstTime, t² is 0.25, so a 40→28 dash runs at 37.
                float speed = Mathf.Lerp(startSpeed, endSpeed, t * t);
                Vector3 velocity = characterMotor.velocity;
                Vector3 horizontal = dir * speed;
                // When grounded, upward velocity is clamped away so the dash cannot bounce off
                // slopes; in the air the vertical speed is left to gravity.
                float vertical = characterMotor.isGrounded ? Mathf.Min(velocity.y, 0f) : velocity.y;
                characterMotor.velocity = new Vector3(horizontal.x, vertical, horizontal.z);
            }

            if (hitbox && characterBody)
            {
                // Sword hitbox dragged along the dash.
                hitbox.position = characterBody.corePosition + dir * 0.8f;
                hitbox.rotation = Util.QuaternionSafeLookRotation(dir);
            }
            // Fire returns true only when this tick hit something, so the camera shake plays only
            // on contact.
            if (isAuthority && attack != null && attack.Fire())
            {
                ShakeEmitter.CreateSimpleShakeEmitter(transform.position, new Wave { amplitude = 0.5f, frequency = 30f }, 0.15f, 12f, true);
            }

            // Only the authority ends the state; when burstTime is reached it always ends, even if
            // no enemy was hit.
            if (isAuthority && fixedAge >= burstTime)
            {
                outer.SetNextStateToMain();
            }
        }

        // Speed VFX: streak lines, a temporary overlay on the body, a ribbon trail off the chest.
        private void DashVisuals()
        {
            Vector3 pos = characterBody ? characterBody.corePosition : transform.position;
            if (ReiFX.DashLines)
            {
                // Not transmitted, because every copy of the state already calls DashVisuals on
                // its own.
                EffectManager.SpawnEffect(ReiFX.DashLines, new EffectData
                {
                    origin = pos,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    scale = 1f,
                    rootObject = gameObject
                }, false);
            }

            Transform model = GetModelTransform();
            CharacterModel characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel && ReiFX.DashOverlay)
            {
                // A 0.45-second overlay whose alpha eases from 1 to 0 and which removes itself
                // when done.
                TemporaryOverlayInstance overlay = TemporaryOverlayManager.AddOverlay(model.gameObject);
                overlay.duration = 0.45f;
                overlay.animateShaderAlpha = true;
                overlay.alphaCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = ReiFX.DashOverlay;
                overlay.inspectorCharacterModel = characterModel;
                overlay.AddToCharacterModel(characterModel);
            }

            ChildLocator children = GetModelChildLocator();
            Transform chest = children ? children.FindChild("Chest") : null;
            if (chest && ReiAssets.speedTrailMaterial)
            {
                // Kept in a field so OnExit can detach it; it is parented at zero local offset to
                // the chest.
                ribbon = new GameObject("ReiBoostRibbon");
                ribbon.transform.SetParent(chest, false);
                TrailRenderer trail = ribbon.AddComponent<TrailRenderer>();
                trail.material = ReiAssets.speedTrailMaterial;
                // The trail lifetime equals burstTime's initial value, so the streak spans roughly
                // one dash length.
                trail.time = 0.22f;
                trail.minVertexDistance = 0.1f;
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 0f));
                trail.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(ReiAssets.Cyan, 0.3f), new GradientColorKey(new Color(1f, 0f, 0.75f), 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) }
                };
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        public override void OnExit()
        {
            // World-space streak lingers and fades after we let go.
            if (ribbon)
            {
                // Detaching while keeping the world pose stops the trail from following the body.
                // With emission off, the 0.4-second delay outlasts the 0.22-second trail time, so
                // existing segments fade before the object is destroyed.
                TrailRenderer trail = ribbon.GetComponent<TrailRenderer>();
                ribbon.transform.SetParent(null, true);
                if (trail) trail.emitting = false;
                Destroy(ribbon, 0.4f);
            }
            ReiBlade blade = GetModelTransform() ? GetModelTransform().GetComponent<ReiBlade>() : null;
            if (blade)
            {
                blade.SetTrail(true, leftHand: true, on: false);
            }
            if (characterMotor)
            {
                Vector3 velocity = characterMotor.velocity;
                // Leaves horizontal velocity exactly at endSpeed along the dash, which the eased
                // curve reaches at t = 1, while keeping the vertical speed.
                Vector3 horizontal = dir * endSpeed;
                characterMotor.velocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
            }
            if (skate)
            {
                // Hands the dash direction to the skate controller as its heading for movement
                // after the dash.
                skate.heading = dir;
            }
            if (characterBody)
            {
                characterBody.isSprinting = true;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only interrupts of PrioritySkill or higher can cut the dash short.
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order of direction, startSpeed and endSpeed must match the read order in
            // OnDeserialize.
            writer.Write(dir);
            writer.Write(startSpeed);
            writer.Write(endSpeed);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            dir = reader.ReadVector3();
            startSpeed = reader.ReadSingle();
            endSpeed = reader.ReadSingle();
        }
    }
}
