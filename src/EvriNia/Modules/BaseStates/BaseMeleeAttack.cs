/*
 * Runs a melee swing on a stopwatch measured against duration, which is baseDuration over attack
 * speed, and leaves the hit tests to one OverlapAttack built in OnEnter. FixedUpdate moves the
 * stopwatch, opens the hit window once and fires on each tick inside it. Only the authority fires,
 * hops, pauses and ends the state, while the swing sound and effect play wherever the state runs.
 * Hit pause saves the motor velocity and animator rate and puts them back when it ends or when the
 * state exits.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Audio;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Modules.BaseStates
{
    // A melee swing: the subclass sets the fields before base.OnEnter. An OverlapAttack over the
    // hitbox group fires every tick of the hit window; a hit pauses the swing briefly; past the
    // early-exit time any skill may cut in, and at the end the machine returns to its main state.
    public class BaseMeleeAttack : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// Combo step from SetStep: 0 plays Slash1 and 1 plays Slash2. It goes over the network as
        /// a single byte, so only 0 to 255 arrive intact.
        /// </summary>
        public int swingIndex;

        protected string hitboxGroupName = "SwordGroup";
        protected DamageTypeCombo damageType = DamageTypeCombo.GenericPrimary;
        protected float damageCoefficient = 3f;
        protected float procCoefficient = 1f;
        protected float pushForce = 300f;
        protected Vector3 bonusForce = Vector3.zero;
        protected float baseDuration = 1f;
        // Fractions of the duration.
        protected float attackStartPercentTime = 0.2f;
        protected float attackEndPercentTime = 0.4f;
        protected float earlyExitPercentTime = 0.4f;
        protected float hitStopDuration = 0.012f;
        protected float attackRecoil = 0.75f;
        protected float hitHopVelocity = 4f;
        protected string swingSoundString = "";
        protected string hitSoundString = "";
        protected string muzzleString = "SwingCenter";
        protected string playbackRateParam = "Slash.playbackRate";
        protected GameObject swingEffectPrefab;
        protected GameObject hitEffectPrefab;
        protected NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;

        protected float duration;
        // Time into the swing; it stands still during hit pause.
        protected float stopwatch;
        protected bool inHitPause;
        protected Animator animator;

        private OverlapAttack attack;
        private bool hasFired, hasHopped;
        private float hitPauseTimer, storedPlaybackRate;
        private Vector3 storedVelocity;

        public void SetStep(int i) => swingIndex = i;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed shrinks every phase: baseDuration 1 at attack speed 2 gives 0.5 s, so
            // the default window spans 0.1 to 0.2 s and early exit opens at 0.2 s.
            duration = baseDuration / attackSpeedStat;
            animator = GetModelAnimator();
            PlayAttackAnimation();
            // Crit and damage are fixed here for the whole swing, so every tick of the window
            // strikes alike; a coefficient of 3 with a damage stat of 12 deals 36.
            attack = new OverlapAttack
            {
                damageType = damageType,
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                hitEffectPrefab = hitEffectPrefab,
                forceVector = bonusForce,
                pushAwayForce = pushForce,
                hitBoxGroup = FindHitBoxGroup(hitboxGroupName),
                isCrit = RollCrit(),
                impactSound = impactSound
            };
        }

        protected virtual void PlayAttackAnimation()
        {
            // The playback rate parameter stretches the clip to duration; hit pause sets that same
            // parameter to 0 to freeze the clip.
            PlayCrossfade("Gesture, Override", "Slash" + (1 + swingIndex), playbackRateParam, duration, 0.05f);
        }

        protected virtual void PlaySwingEffect()
        {
            if (swingEffectPrefab) EffectManager.SimpleMuzzleFlash(swingEffectPrefab, gameObject, muzzleString, true);
        }

        // Once per tick that hit something new: an airborne hit hops once, and the swing pauses.
        protected virtual void OnHitEnemyAuthority()
        {
            if (!hasHopped && characterMotor && !characterMotor.isGrounded && hitHopVelocity > 0f)
            {
                SmallHop(characterMotor, hitHopVelocity);
                hasHopped = true;
            }
            if (!inHitPause && hitStopDuration > 0f) EnterHitPause();
        }

        // The hurtboxes hit this tick; each victim plays the hit sound.
        protected virtual void OnHitResultsAuthority(List<HurtBox> hits)
        {
            if (string.IsNullOrEmpty(hitSoundString)) return;
            foreach (HurtBox hurtBox in hits)
                if (hurtBox) Util.PlaySound(hitSoundString, hurtBox.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The timer is checked on the tick after EnterHitPause set it, so a pause shorter than
            // one tick ends on that next tick.
            hitPauseTimer -= Time.fixedDeltaTime;
            if (inHitPause && hitPauseTimer <= 0f) ExitHitPause();
            if (inHitPause) { if (characterMotor) characterMotor.velocity = Vector3.zero; }
            else stopwatch += Time.fixedDeltaTime;

            // A window passed within one tick still fires once.
            if (stopwatch >= duration * attackStartPercentTime && (stopwatch < duration * attackEndPercentTime || !hasFired))
            {
                // hasFired lets the sound, effect and recoil happen on the first window tick only;
                // later ticks just call FireAttack.
                if (!hasFired) OpenHitWindow();
                FireAttack();
            }
            // The state ends after the full duration, which leaves out paused time; only the
            // authority moves the machine on.
            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }

        private void OpenHitWindow()
        {
            hasFired = true;
            Util.PlayAttackSpeedSound(swingSoundString, gameObject, attackSpeedStat);
            PlaySwingEffect();
            if (isAuthority) AddRecoil(-1f * attackRecoil, -2f * attackRecoil, -0.5f * attackRecoil, 0.5f * attackRecoil);
        }

        private void FireAttack()
        {
            if (!isAuthority) return;
            List<HurtBox> hits = new List<HurtBox>();
            // Fire fills hits and returns true when it struck something this tick; both hooks run
            // only then.
            if (attack.Fire(hits))
            {
                OnHitEnemyAuthority();
                OnHitResultsAuthority(hits);
            }
        }

        private void EnterHitPause()
        {
            // These are saved so ExitHitPause can restore them; with no motor or no animator, that
            // part is skipped both here and on exit.
            storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
            if (animator)
            {
                storedPlaybackRate = animator.GetFloat(playbackRateParam);
                animator.SetFloat(playbackRateParam, 0f);
            }
            // A hitStopDuration of 0.012 at attack speed 2 pauses for 0.006 s.
            hitPauseTimer = hitStopDuration / attackSpeedStat;
            inHitPause = true;
        }

        private void ExitHitPause()
        {
            if (characterMotor) characterMotor.velocity = storedVelocity;
            if (animator) animator.SetFloat(playbackRateParam, storedPlaybackRate);
            inHitPause = false;
        }

        public override void OnExit()
        {
            // Without this, a swing cut off mid-pause would leave the animator at rate 0 and the
            // stored velocity unrestored.
            if (inHitPause) ExitHitPause();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Until early exit, only interrupts of Skill priority or higher get in; with duration
            // 0.5 and fraction 0.4, that lasts 0.2 s.
            return stopwatch >= duration * earlyExitPercentTime ? InterruptPriority.Any : InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write((byte)swingIndex);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            swingIndex = reader.ReadByte();
        }
    }
}
