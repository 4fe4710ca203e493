/*
 * Drives an authority-steered orbit around a target, moving the body to a new point before each
 * slash and ending in a needle stab. OnEnter records a fallback point, grants timed invincibility
 * and turns off motor collision solving, which OnExit turns back on. FixedUpdate steers velocity
 * toward the next orbit point and fires slashes on a fixed 0.13s cadence. Slash effects play on
 * every machine, but only the authority fires the damaging blast.
 */
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Circles the target with a flurry of quick slashes, each a blast at the target,
    // while invincible, then hands off to the needle stab finisher.
    public class NeedleFlurry : BaseState
    {
        public const int Charges = 5;
        public int slashes = 4;
        public HurtBox target;

        /// <summary>
        /// Target position recorded on entry; Target falls back to it once the hurt box is gone, so
        /// the orbit and the blasts keep a fixed centre.
        /// </summary>
        Vector3 point;
        int done;
        float flurryAge;
        ReiBlade blade;

        Vector3 Target => target ? target.transform.position : point;
        float AmpMult { get { var skater = GetComponent<ReiSkateController>(); return skater ? skater.AmpMult : 1f; } }

        public override void OnEnter()
        {
            base.OnEnter();
            point = Target;
            var mt = GetModelTransform();
            blade = mt ? mt.GetComponent<ReiBlade>() : null;
            if (blade) blade.SetTrail(true, true, true);
            Util.PlaySound("Play_Rei_Boost", gameObject);
            Util.PlaySound("Play_merc_R_start", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_AttackHeavy", 0.6f);
            // With 4 slashes this gives 4*0.13+0.4 = 0.92s of invincibility, against a flurry that
            // hands off at 0.52s.
            if (isAuthority)
            {
                // invincible for the whole flurry; collision solving off so the motor
                // can move freely around the target
                characterBody.AddTimedBuffAuthority(RoR2Content.Buffs.HiddenInvincibility.buffIndex,
                    Mathf.Max(1, slashes) * 0.13f + 0.4f);
                // OnExit turns this back on however the state ends.
                if (characterMotor) characterMotor.Motor.SetMovementCollisionsSolvingActivation(false);
            }
        }

        // Flurry positions orbit the target at its body radius plus 3.2, kept above the
        // ground beneath them.
        Vector3 FlurryPoint(int i)
        {
            float standoff = 3.2f;
            var hc = target ? target.healthComponent : null;
            if (hc && hc.body) standoff += hc.body.radius;
            // Each index turns a further 137.5 degrees, so consecutive points land on widely
            // separated sides of the target.
            Vector3 p = Target + Quaternion.Euler(0f, i * 137.5f, 0f) * Vector3.forward * standoff;
            float gy = RemnantFinale.GroundY(p);
            // A negative-infinity ground result means no ground was found, and the height is left
            // alone; the sine adds a per-index wobble, so i=0 sits 1.2 above and i=1 about 1.7
            // above.
            p.y = ((float.IsNegativeInfinity(gy) ? p.y : Mathf.Max(p.y, gy)) + 1.2f) + 0.5f * Mathf.Sin(i * 1.7f);
            return p;
        }

        void Slash(int i)
        {
            Vector3 aim = Target;
            Vector3 fwd = aim - transform.position;
            if (fwd.sqrMagnitude < 0.01f) fwd = transform.forward;
            // air A/B/C clips in turn
            string clip = i % 3 == 0 ? "Rei_Attack_Air_A" : i % 3 == 1 ? "Rei_Attack_Air_B" : "Rei_Attack_Air_C";
            PlayCrossfade("FullBody, Override", clip, "Slash.playbackRate", 0.286f, 0.03f);

            if (blade) blade.Swing(i % 2 == 0, i % 2 == 1, 0.195f);
            Util.PlaySound("Play_Rei_Slash_Air", gameObject);
            Util.PlaySound("Play_Rei_Slash_Hit", gameObject);
            ReiSlashArc.Spawn(aim + Vector3.up * 0.8f, fwd, Random.Range(-70f, 70f), i % 2 == 1, 1.4f, false,
                false, i % 2 == 1);
            if (ReiFX.SlashHit) EffectManager.SpawnEffect(ReiFX.SlashHit,
                new EffectData { origin = aim + Vector3.up * 0.8f, scale = 1.2f }, false);

            // Clips, swings, sounds and arcs run on every machine; only the authority fires the
            // blast.
            if (!isAuthority) return;
            var blast = new BlastAttack
            {
                attacker = gameObject, inflictor = gameObject, teamIndex = GetTeam(),
                baseDamage = 1.5f * damageStat * AmpMult,
                baseForce = 200f, position = aim, radius = 5f,
                falloffModel = BlastAttack.FalloffModel.None, procCoefficient = 0.7f,
                crit = RollCrit(), damageType = DamageTypeCombo.GenericSpecial,
                attackerFiltering = AttackerFiltering.NeverHitSelf, damageColorIndex = DamageColorIndex.WeakPoint,
            };
            // flurry hits carry the heal-on-kill damage type
            DamageAPI.AddModdedDamageType(blast, ReiGoo.HealKill);
            blast.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            flurryAge += dt;
            // Zero or fewer slashes still run one. Slot k fires at 0.13*(k+1)-0.052, so four
            // slashes fire at 0.078, 0.208, 0.338 and 0.468s, and the handoff comes at 0.52s.
            int total = Mathf.Max(1, slashes);
            Vector3 toT = Target - transform.position; toT.y = 0f;
            if (characterDirection && toT.sqrMagnitude > 0.01f) ReiSkateController.Face(characterDirection, toT.normalized, dt, 1440f);

            // Authority: move toward the next flurry point, never dipping below the ground.
            if (isAuthority && characterMotor)
            {
                // Steers toward the point of the next slash, and after the last slash keeps
                // holding the final point.
                int idx = Mathf.Min(done, total - 1);
                Vector3 d = FlurryPoint(idx) - transform.position;
                // Dividing by at least 0.078 spreads the gap over that time: with dt 0.02, a
                // 6-unit gap gives about 77 units/s, which covers a quarter of it this step; speed
                // is capped at 120.
                Vector3 mv = Vector3.ClampMagnitude(d / Mathf.Max(0.078f, dt), 120f);
                float gy = RemnantFinale.GroundY(transform.position);
                // If this step would end less than 0.05 above the ground, vertical speed is raised
                // just enough to stop there.
                if (!float.IsNegativeInfinity(gy) && transform.position.y + mv.y * dt < gy + 0.05f)
                    mv.y = Mathf.Max(mv.y, (gy + 0.05f - transform.position.y) / dt);
                characterMotor.velocity = mv;
                // A grounded motor would keep the body down, so the body is ungrounded for 0.1s
                // whenever the target point is above it.
                if (characterMotor.isGrounded && d.y > 0.1f) characterMotor.Motor.ForceUnground(0.1f);
            }

            // one slash every 0.13s, each 0.052s ahead of its slot
            if (flurryAge >= 0.13f * (done + 1) - 0.052f && done < total) { Slash(done); done++; }
            // after the last slot, hand off to the finisher
            if (done >= total && flurryAge >= 0.13f * total && isAuthority)
            {
                // The stab gets the flurry's target only while that target is still alive;
                // otherwise presetTarget is null.
                bool alive = target && target.healthComponent && target.healthComponent.alive;
                outer.SetNextState(new NeedleStab { presetTarget = alive ? target : null, afterFlurry = true });
            }
        }

        public override void OnExit()
        {
            if (isAuthority && characterMotor) characterMotor.Motor.SetMovementCollisionsSolvingActivation(true);
            if (blade) blade.SetTrail(true, true, false);
            base.OnExit();
        }

        /// <summary>
        /// Only death-level interrupts can end the flurry, so the invincibility and the collision
        /// change last until the handoff.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            NetworkExtensions.Write(writer, HurtBoxReference.FromHurtBox(target));
            // Sent as a single byte, so only counts from 0 to 255 arrive intact.
            writer.Write((byte)slashes);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            target = NetworkExtensions.ReadHurtBoxReference(reader).ResolveHurtBox();
            slashes = reader.ReadByte();
        }
    }
}
