/*
 * Runs the release half of the crescent wave, entered with charge and perfect already set, and
 * sends both to other machines. OnEnter sets up animation, damage, crit, cooldown refund and air
 * lift, then fires the main crescent. FixedUpdate releases the extras on their schedule and runs a
 * short animation freeze; on the authority it also leaves the state after the longer of the scaled
 * duration and the extra schedule. Crescents launched by the authority report cuts to OnCut, which
 * gathers distinct health components in a per-cast set.
 */
using EntityStates;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Throws the main blade at once. Extra blades from Attack Speed (one per 0.5 above 1,
    // at most 3) fire at 0.06 + 0.06*n on every machine; only the authority's blades deal
    // damage, the others are visuals. Any extras still due fire when the state exits.
    // Cutting three distinct enemies in one cast starts the wave amp.
    public class ReiCrescentWaveThrow : BaseSkillState
    {
        /// <summary>
        /// Distinct health components cut during this cast; Add returning false keeps a second cut
        /// on the same enemy from counting twice.
        /// </summary>
        private readonly HashSet<HealthComponent> cut = new HashSet<HealthComponent>();
        public float charge;
        public bool perfect;

        const float duration = 0.45f;   // fast commit throw
        const float freeze = 0.06f;     // pause at the release
        /// <summary>
        /// Yaw offsets in degrees for extras 0, 1 and 2; with MaxExtra at 3 the modulo never wraps.
        /// </summary>
        static readonly float[] fan = { 7f, -7f, 13f };
        public const float ExtraPerAttackSpeed = 0.5f;
        public const float ExtraDamage = 0.5f;          // each extra, of the main's
        public const float ExtraGap = 0.06f;
        public const int MaxExtra = 3;
        public const float BladeSpeed = 75f;
        public const float BladeRange = 45f;

        /// <summary>
        /// Worked out in OnEnter from attackSpeedStat on each machine and not serialized.
        /// </summary>
        int extras;
        int extrasFired;
        float damage;
        bool crit;
        ReiBlade blade;
        Animator anim;
        bool ampGiven;

        public override void OnEnter()
        {
            base.OnEnter();
            anim = GetModelAnimator();
            string clip = ReiCrescentWave.AttackClip(this);
            int layer = anim ? anim.GetLayerIndex("FullBody, Override") : -1;

            // continue the clip at its own progress instead of snapping back to frame 0
            float startNorm = 0f;
            // Progress is carried over only if the layer is already playing this same clip; Repeat
            // folds looping time into the 0 to 1 range.
            if (anim && layer >= 0)
            {
                var st = anim.GetCurrentAnimatorStateInfo(layer);
                if (st.IsName(clip)) startNorm = Mathf.Repeat(st.normalizedTime, 1f);
            }

            PlayCrossfade("FullBody, Override", clip, "Slash.playbackRate", 1.43f / attackSpeedStat, 0.03f);
            // A resume point is kept only before the clip's halfway mark; at 0, or from halfway
            // on, the crossfade from the clip's start stands.
            if (startNorm > 0f && startNorm < 0.5f && anim) anim.Play(clip, layer, startNorm);

            var mt = GetModelTransform();
            blade = mt ? mt.GetComponent<ReiBlade>() : null;
            if (blade)
            {
                blade.Swing(leftHand: true, rightHand: true, holdTime: 0.8f);
                blade.Lance(true, 1f + 0.9f * charge);
                blade.Lance(false, 1f + 0.9f * charge);
                blade.SetTrail(true, true, true);
            }

            // Attack speed 1.5 gives 1 extra, 2.2 gives floor(2.4)=2, and 3 gives 4, clamped to 3;
            // values below 1 give 0, and the 0.001 keeps exact steps such as 1.5 from flooring
            // low.
            extras = Mathf.Clamp(Mathf.FloorToInt((attackSpeedStat - 1f) / ExtraPerAttackSpeed + 0.001f), 0, MaxExtra);

            var skater = GetComponent<ReiSkateController>();
            float amp = skater ? skater.AmpMult : 1f;
            // momentum adds up to 30% damage
            float momentumBonus = 1f + 0.3f * (skater ? Mathf.Clamp01(skater.momentum) : 0f);
            // Charge 0.5 with full momentum and no amp gives 6.5*1.3 = 8.45, which Launch then
            // multiplies by damageStat; each extra deals half.
            damage = Mathf.Lerp(ReiCrescentWave.MinDamage, ReiCrescentWave.MaxDamage, charge) * momentumBonus * amp;
            // Only the authority's crescents deal damage, so other machines skip the roll and keep
            // crit false; a perfect release crits without rolling.
            crit = isAuthority && (perfect || RollCrit());
            // Remnant Rush is told about the throw
            var rush = GetComponent<ReiRemnantRush>();
            if (isAuthority && rush) rush.OnWaveThrown(GetAimRay());
            // a perfect release earns 40% of the secondary cooldown back
            if (perfect && isAuthority && skillLocator && skillLocator.secondary)
                skillLocator.secondary.RunRecharge(skillLocator.secondary.finalRechargeInterval * ReiCrescentWave.PerfectRefund);
            // an airborne release springs up at least a bit
            if (isAuthority && characterMotor && !characterMotor.isGrounded && characterMotor.velocity.y < ReiCrescentWave.AirReleaseLift)
            {
                // Only an upward speed below 3 is replaced, so a falling body is set to rise at 3
                // and a faster rise is left alone.
                var v = characterMotor.velocity;
                v.y = ReiCrescentWave.AirReleaseLift;
                characterMotor.velocity = v;
            }
            Fire();
        }

        /// <summary>
        /// Charge 0 gives 2 and full charge 3.2; a perfect release scales this to 4.16, and extras
        /// use 0.7 of the value.
        /// </summary>
        float Size => Mathf.Lerp(2f, 3.2f, charge) * (perfect ? 1.3f : 1f);

        void Fire()
        {
            var ray = GetAimRay();
            Vector3 origin = characterBody ? characterBody.corePosition : ray.origin;
            ReiSlashArc.Spawn(origin, ray.direction, 0f, false, Mathf.Lerp(1.3f, 2.4f, charge) * (perfect ? 1.25f : 1f),
                false, false, true);
            Util.PlaySound("Play_merc_R_end", gameObject);
            Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
            Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            if (perfect)
            {
                Util.PlaySound("Play_Rei_Perfect_Release", gameObject);
                if (ReiFX.BoostRings)
                    EffectManager.SpawnEffect(ReiFX.BoostRings,
                        new EffectData { origin = origin + ray.direction * 1.5f,
                            rotation = Util.QuaternionSafeLookRotation(ray.direction), scale = 1.6f }, false);
            }
            ReiVoice.Force(gameObject, perfect ? "Play_Rei_VO_Positive" : "Play_Rei_VO_AttackHeavy", 0.6f);
            Vector3 hitP = origin + ray.direction * 1.5f;
            ShakeEmitter.CreateSimpleShakeEmitter(origin, new Wave
            {
                amplitude = Mathf.Lerp(0.8f, 2.6f, charge) * (perfect ? 1.4f : 1f),
                frequency = 26f
            }, 0.3f, 25f, true);
            if (ReiFX.SlashHitHeavy)
                EffectManager.SpawnEffect(ReiFX.SlashHitHeavy,
                    new EffectData { origin = hitP, scale = Mathf.Lerp(0.6f, 1.1f, charge) }, false);
            if (isAuthority) AddRecoil(-1.5f - 2f * charge, -2f - 2f * charge, -0.6f, 0.6f);

            // The main crescent flies straight down the aim ray with no roll.
            Launch(ray.origin, ray.direction, damage, Size, 0f);
        }

        void FireExtra(int k)
        {
            var ray = GetAimRay();
            // Each extra keeps the aim's pitch and is turned about world up by its fan angle; the
            // roll sign alternates with the index.
            Vector3 dir = Quaternion.AngleAxis(fan[k % fan.Length], Vector3.up) * ray.direction;
            ReiSlashArc.Spawn(characterBody ? characterBody.corePosition : ray.origin, dir,
                k % 2 == 0 ? 25f : -25f, k % 2 == 0, 1.1f, false, false, true);
            Util.PlaySound("Play_merc_m1_hard_swing", gameObject);
            Launch(ray.origin, dir, damage * ExtraDamage, Size * 0.7f, k % 2 == 0 ? 20f : -20f);
        }

        void Launch(Vector3 pos, Vector3 dir, float dmg, float size, float roll)
        {
            // Starts 1.2 units along the direction from the given point, which is the aim ray's
            // origin for the main crescent and the extras alike.
            var crescent = ReiCrescent.Fire(gameObject, pos + dir * 1.2f, dir, roll);
            crescent.wave = true;
            crescent.size = size;
            crescent.speed = BladeSpeed;
            crescent.life = 0.6f;
            var skater = GetComponent<ReiSkateController>();
            crescent.amped = skater && skater.Amped;
            // Copies on other machines still fly as visuals; only the authority attaches OnCut.
            crescent.visualOnly = !isAuthority;
            crescent.damage = dmg * damageStat;
            crescent.crit = crit;
            crescent.procCoefficient = 1f;
            crescent.damageType = DamageTypeCombo.GenericSecondary;
            crescent.glint = true;
            if (isAuthority) crescent.onCut = OnCut;
        }

        // the third distinct enemy cut in one cast starts the wave amp, once per cast
        void OnCut(HealthComponent hc)
        {
            // Checks run in order: once the amp is given nothing more counts, a repeat enemy fails
            // Add, and the amp starts when the set reaches three.
            if (ampGiven || !hc || !cut.Add(hc) || cut.Count < ReiCrescentWave.MultiCut) return;
            ampGiven = true;
            var skater = gameObject ? gameObject.GetComponent<ReiSkateController>() : null;
            if (!skater) return;
            // ampGiven is already set by this point, so a missing skate controller uses up this
            // cast's amp without starting it.
            skater.StartWaveAmp(3f);
            Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            var body = gameObject.GetComponent<CharacterBody>();
            if (ReiFX.BoostRings && body)
                EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData {
                    origin = body.corePosition, rotation = Quaternion.LookRotation(Vector3.up),
                    scale = 1.2f, rootObject = gameObject }, true);
        }

        public override void FixedUpdate()
        {
            // Extra n, counted from 0, is due at 0.12, 0.18 and 0.24s; the while loop fires every
            // overdue extra in a single tick if a tick runs late.
            base.FixedUpdate();

            // extras fire on the 0.06 + 0.06*n schedule on every machine
            while (extrasFired < extras && fixedAge >= 0.06f + ExtraGap * (extrasFired + 1))
                FireExtra(extrasFired++);
            // Hit-pause: brief anim freeze at the release, then the clip resumes
            if (fixedAge < freeze)
            {
                // Holds the clip still for the first 0.06s of the state.
                if (anim) anim.SetFloat("Slash.playbackRate", 0f);
            }
            else if (anim && fixedAge - Time.fixedDeltaTime < freeze)
            {
                // True only on the first tick at or past the freeze, so the playback rate is
                // restored once and not rewritten every tick.
                anim.SetFloat("Slash.playbackRate", 1.1f * attackSpeedStat);
            }
            if (blade && fixedAge > 0.3f) blade.SetTrail(true, true, false);
            // Only the authority ends the state. At attack speed 2.5, 0.45/2.5 is 0.18, but three
            // extras need 0.06+0.18+0.02 = 0.26, so the state ends at 0.26, after the last extra
            // at 0.24.
            if (!isAuthority) return;
            // 0.45s of play, scaled by attack speed, and long enough for every extra
            if (fixedAge >= Mathf.Max(duration / attackSpeedStat, 0.06f + ExtraGap * extras + 0.02f)) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any extra not yet fired, for example after an interrupt past 0.25s, fires at once here,
        /// so the number thrown matches attackSpeedStat however the state ends.
        /// </summary>
        public override void OnExit(){
            while (extrasFired < extras) FireExtra(extrasFired++);
            if (blade) blade.SetTrail(true, true, false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // States of PrioritySkill or higher can cut in for the first 0.25s, and any state
            // after that.
            return fixedAge > 0.25f ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The order must match OnDeserialize: charge as a float, then perfect.
            writer.Write(charge);
            writer.Write(perfect);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charge = reader.ReadSingle();
            perfect = reader.ReadBoolean();
        }
    }
}
