using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Crescent wave (secondary): hold to charge, release to throw. Attack speed shortens
    // the charge. A release just before or shortly after full charge is a perfect release:
    // full-charge throw, guaranteed crit and 40% of the cooldown back. Charging in the air
    // slows the fall.
    public class ReiCrescentWave : BaseSkillState
    {
        public const float MinDamage = 4f;
        public const float MaxDamage = 9f;

        public const float ChargeTime = 0.6f;
        public const float PerfectWindow = 0.25f;
        public const float PerfectEarly = 0.08f;   // Attack Speed caps how early one can land
        public const float SpeedBonus = 0.3f;
        public const float PerfectRefund = 0.4f;

        // distinct enemies one cast must cut to start the wave amp
        public const int MultiCut = 3;

        // Airborne charging cancels part of gravity and caps the fall; an airborne
        // release lifts to at least AirReleaseLift.
        public const float AirFallCap = 6f;
        public const float AirGravityCancel = 0.5f;
        public const float AirReleaseLift = 3f;

        ReiBlade blade;
        bool fullPlayed;
        float charge;
        float chargeTime;
        float fullAt = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Floor of 0.1 keeps a zero or negative attack speed from dividing by zero. At attack
            // speed 2 the charge takes 0.3s.
            chargeTime = ChargeTime / Mathf.Max(0.1f, attackSpeedStat);
            PlayCrossfade("FullBody, Override", AttackClip(this), "Slash.playbackRate", 16.25f, PerfectEarly);
            var mt = GetModelTransform();
            blade = mt ? mt.GetComponent<ReiBlade>() : null;
            if (blade) blade.Swing(leftHand: true, rightHand: true, holdTime: chargeTime + PerfectWindow + 1.2f);
            StartAimMode(chargeTime + 1.5f, false);
            Util.PlaySound("Play_Rei_Multitool", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Charge runs 0 to 1 over chargeTime; at attack speed 2, 0.15s in gives 0.5.
            charge = Mathf.Clamp01(fixedAge / chargeTime);
            if (blade)
            {
                blade.Lance(true, 1f + 0.9f * charge);
                blade.Lance(false, 1f + 0.9f * charge);
            }
            // fullPlayed limits the full-charge ping and sparks to one play per cast.
            if (!fullPlayed && charge >= 1f)
            {
                fullPlayed = true;
                fullAt = fixedAge;
                Util.PlaySound("Play_Rei_Perfect_Ping", gameObject);
                Util.PlaySound("Play_Rei_Perfect_Ready", gameObject);
                if (blade)
                {
                    blade.Flash(SpeedBonus);
                    if (ReiFX.SlashHit)
                        foreach (bool left in new[] { true, false })
                            EffectManager.SpawnEffect(ReiFX.SlashHit,
                                new EffectData { origin = blade.TipPosition(left), scale = 0.55f }, false);
                }
            }
            // Fall control and the release decision run on the authority only; the throw state
            // carries charge and perfect across the network.
            if (!isAuthority) return;

            // airborne charging cancels part of gravity and caps the fall speed
            if (characterMotor && !characterMotor.isGrounded)
            {
                var actorV = characterMotor.velocity;
                if (actorV.y < 0f)
                {
                    // Physics.gravity.y is negative, so this adds back half of one step's gravity.
                    // It applies only while falling.
                    actorV.y += -Physics.gravity.y * AirGravityCancel * Time.fixedDeltaTime;
                    actorV.y = Mathf.Max(actorV.y, -AirFallCap);
                    characterMotor.velocity = actorV;
                }
            }

            bool held = inputBank && inputBank.skill2.down;
            // a release inside the window around full charge is perfect
            float cap = Mathf.Min(PerfectEarly, chargeTime * SpeedBonus);
            // At attack speed 1: chargeTime 0.6, cap min(0.08, 0.18) = 0.08, so the window is 0.52
            // to 0.85s. At attack speed 4: chargeTime 0.15, cap 0.045, window 0.105 to 0.4s.
            bool perfect = !held && fixedAge >= chargeTime - cap && fixedAge <= chargeTime + PerfectWindow;
            // A perfect release throws at charge 1 even if let go before full charge. The
            // automatic release is never perfect, because the button is still held.
            if (!held || fixedAge >= chargeTime + 1f)   // a hold past full charge + 1s releases by itself
                outer.SetNextState(new ReiCrescentWaveThrow { charge = perfect ? 1f : charge, perfect = perfect });
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        /// <summary>
        /// Airborne wins over sprinting. A missing body gives the idle clip.
        /// </summary>
        public static string AttackClip(BaseState s)
        {
            var cm = s.characterMotor;
            if (cm && !cm.isGrounded) return "Rei_Attack_Air_C";
            if (!s.characterBody || !s.characterBody.isSprinting) return "Rei_Attack_Idle_C";
            return "Rei_Attack_Skate_C";
        }
    }
}
