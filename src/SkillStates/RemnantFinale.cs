/*
 * Runs a two-part special on one victim: a flurry that flies the body to a new spot around the
 * target each SlashTime and fires a small blast per stroke, then a finisher that climbs above the
 * target, hangs, dives, strikes with a large blast and hops away. FixedUpdate drives it as a phase
 * counter (0 flurry, 1 rise, 2 apex hold, 3 plunge, 4 hang, 5 recover), resetting phaseTime on
 * each change. Only the authority picks the slash count, moves the body and fires damage. Other
 * clients replay the visuals from the serialized target, point and counts, and advance phases on
 * timers. Strike is guarded to run once, whether reached by the plunge, the timers or OnExit.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using R2API;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei.SkillStates
{
    // Remnant Finale — crossing blade strokes on one victim, ended by a
    // three-phase major finisher: rise, hang, final strike.
    public class RemnantFinale : BaseState
    {
        /// <summary>
        /// Victim to strike; when the hurt box is gone, Target falls back to point, so point should
        /// hold the last known position.
        /// </summary>
        public HurtBox target;
        public Vector3 point;
        /// <summary>
        /// Minimum number of flurry strokes; SlashCount raises it from the body's attack speed and
        /// crit.
        /// </summary>
        public int points;
        /// <summary>
        /// Strokes actually run; set in OnEnter on the authority and sent to other clients through
        /// OnSerialize.
        /// </summary>
        public int slashes;
        // Every position along the flurry path comes from a golden-angle walk
        // around the victim; no matter how many slashes, the start is never the
        // same place twice.
        public const float SlashDamage = 1.5f;
        /// <summary>
        /// Seconds per flurry stroke; it also sets the hit-freeze length in Strike and the flurry
        /// share of the invincibility window.
        /// </summary>
        public const float SlashTime = 0.13f;
        // Every stroke lands in one tight cluster on one victim, so the radius
        // stays small enough not to hit a whole bunched-up pack at once.
        public const float SlashRadius = 5f;

        /// <summary>
        /// Seconds for rise, apex hold, plunge cap, post-strike hang and recovery; FixedUpdate and
        /// AdvanceTimersOnly both use them as phase lengths.
        /// </summary>
        const float rise = 0.42f;
        const float apex = 0.24f;
        const float plunge = 0.16f;
        const float hang = 0.32f;
        const float recover = 0.35f;

        /// <summary>
        /// Current step: 0 flurry, 1 rise, 2 apex, 3 plunge, 4 hang, 5 recover.
        /// </summary>
        int phase;
        float phaseTime;
        /// <summary>
        /// Strokes fired so far; it also picks which flurry point and animation the next stroke
        /// uses.
        /// </summary>
        int slashDone;
        /// <summary>
        /// Set by the first Strike so later calls from the timers or OnExit do nothing.
        /// </summary>
        bool struck;
        /// <summary>
        /// fixedAge at which the animator frozen by Strike resumes; -1 means no freeze is pending.
        /// </summary>
        float freezeUntil = -1f;
        ReiBlade blade;
        ReiFinaleCam cam;
        Animator anim;

        /// <summary>
        /// Reads the live hurt box on every access, so each stroke and the finisher follow a moving
        /// victim.
        /// </summary>
        Vector3 Target => target ? target.transform.position : point;

        // At least the given points, up to 14 — one more per 0.25 bonus attack
        // speed and per 20 crit.
        public static int SlashCount(CharacterBody b, int points)
        {
            // With points 4, attack speed at 1.5 times base and crit 25: 4 + floor(0.5/0.25)=2 +
            // floor(25/20)=1 gives 7, inside 4 to 14. A null body gets just the floor, and points
            // below 1 still give one stroke.
            int minSlashes = Mathf.Max(1, points);
            if (!b) return minSlashes;
            return Mathf.Clamp(
                minSlashes + Mathf.FloorToInt(Mathf.Max(0f, b.attackSpeed / Mathf.Max(0.01f, b.baseAttackSpeed) - 1f) / 0.25f)
                + Mathf.FloorToInt(Mathf.Max(0f, b.crit) / 20f), minSlashes, 14);
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority derives the count; other clients receive it through
            // OnDeserialize.
            if (isAuthority) slashes = SlashCount(characterBody, points);
            var model = GetModelTransform();
            blade = model ? model.GetComponent<ReiBlade>() : null;
            if (blade) blade.SetTrail(true, true, true);
            Util.PlaySound("Play_Rei_Boost", gameObject);
            Util.PlaySound("Play_merc_R_start", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_AttackHeavy", 0.6f);
            if (isAuthority)
            {
                // Invincibility spans every stroke plus rise, apex, plunge and hang, with 0.3 s
                // spare. With 7 strokes that is 0.91 + 1.14 + 0.3 = 2.35 s; the recovery is not
                // counted.
                float dur = slashes * SlashTime + rise + apex + plunge + hang + 0.3f;
                characterBody.AddTimedBuffAuthority(RoR2Content.Buffs.HiddenInvincibility.buffIndex, dur);
                // With collision solving off, the body passes through enemies while flying between
                // points; phase 5 and OnExit turn it back on.
                if (characterMotor) characterMotor.Motor.SetMovementCollisionsSolvingActivation(false);
            }
        }

        // Every stroke lands at a different spot around the victim.
        Vector3 FlurryPoint(int i)
        {
            // Distance from the victim's centre is 3.2 plus the body radius, except for
            // sniper-target hurt boxes, which use 3.2 alone.
            float standOff = 3.2f;
            var hc = target ? target.healthComponent : null;
            if (hc && hc.body && !(target && target.isSniperTarget)) standOff += hc.body.radius;
            float angle = i * 137.5f; // golden angle — 15 strokes never read as a loop
            // Rotating forward by i × 137.5° about the vertical axis spreads consecutive points
            // around the victim: stroke 1 sits at 137.5°, stroke 2 at 275° and stroke 3 at 52.5°.
            Vector3 p = Target + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * standOff;
            // Bodies clip through ground that slopes — sample it and never fly under.
            p.y = Mathf.Max(p.y, GroundY(p)) + 1.2f + 0.5f * Mathf.Sin(i * 1.7f);
            // Height ends up 0.7 to 1.7 above the higher of the circle point and the ground
            // beneath it.
            return p;
        }
        public static float GroundY(Vector3 p)
        {
            // The ray starts 1.5 above p, so a point slightly below a surface still finds it, and
            // it reaches 38.5 below p. A miss returns negative infinity, which callers treat as no
            // ground.
            var s = p + Vector3.up * 1.5f;
            RaycastHit rayHit;
            if (!Physics.Raycast(s, Vector3.down, out rayHit, 40f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return float.NegativeInfinity;
            return rayHit.point.y;
        }

        // Never fly below the floor — kill downward speed that would cross it.
        void KeepAboveGround(ref Vector3 v)
        {
            float floor = GroundY(transform.position);
            if (float.IsNegativeInfinity(floor)) return;
            float dt = Time.fixedDeltaTime;
            // Example: 1 unit above the floor, with v.y −100 and a 0.02 s step, the body would end
            // 1 below it. So v.y becomes max(−100, (0.05 − 1)/0.02) = −47.5, arriving 0.05 above
            // the floor in one step; only v.y ever changes, and only upward.
            if (transform.position.y + v.y * dt < floor + 0.05f)
                v.y = Mathf.Max(v.y, (floor + 0.05f - transform.position.y) / dt);
        }

        void Slash(int i)
        {
            Vector3 at = Target;
            Vector3 from = transform.position;
            Vector3 dir = at - from;
            // Guards against a zero direction when already on the victim, which would leave the
            // slash arcs without a heading.
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            // Cycle through the three air swings.
            string[] anims = { "Rei_Attack_Air_A", "Rei_Attack_Air_B", "Rei_Attack_Air_C" };
            // i % 3 cycles the three air swings, while the blade swing and arc orientation
            // alternate between even and odd strokes.
            PlayCrossfade("FullBody, Override", anims[i % anims.Length], "Slash.playbackRate", SlashTime * 2.2f, 0.03f);
            if (blade) blade.Swing(i % 2 == 0, i % 2 == 1, SlashTime * 1.5f);
            Util.PlaySound("Play_Rei_Slash_Air", gameObject);
            Util.PlaySound("Play_Rei_Slash_Hit", gameObject);
            // Per-strike swing arc in world space, aimed at the victim from where
            // the stroke begins. Alternate strikes swing horizontally.
            ReiSlashArc.Spawn(at + Vector3.up * 0.8f, dir, Random.Range(-70f, 70f), i % 2 == 1, 1.6f, false, false, i % 2 == 1);
            // Second weightier stroke that lingers.
            ReiSlashArc.Spawn(at + Vector3.up * 0.8f, dir, Random.Range(-70f, 70f), i % 2 != 1, 1f, false, true, false);
            if (ReiFX.SlashHit) EffectManager.SpawnEffect(ReiFX.SlashHit, new EffectData { origin = at + Vector3.up * 0.8f, scale = 1.6f }, false);
            // Animation, sounds and arcs run on every client; only the authority fires the blast,
            // so each stroke damages once.
            if (!isAuthority) return;
            // 1.5× damage in a 5-unit sphere at the victim's position with no falloff, so anything
            // else inside the sphere takes the full hit.
            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = SlashDamage * damageStat,
                baseForce = 200f,
                position = at,
                radius = SlashRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 0.7f,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericSpecial,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.WeakPoint
            };
            // Healing Goo on every stroke.
            DamageAPI.AddModdedDamageType(attack, ReiGoo.HealKill);
            attack.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            float dt = Time.fixedDeltaTime;
            phaseTime += dt;
            Vector3 targetPos = Target;
            Vector3 flat = targetPos - transform.position;
            flat.y = 0f;
            // Turns toward the victim on the flat plane; when directly above or below it, the
            // current facing is kept.
            Vector3 want = flat.sqrMagnitude > 0.01f ? flat.normalized : (characterDirection ? characterDirection.forward : transform.forward);
            if (characterDirection) ReiSkateController.Face(characterDirection, want, dt, 1440f);

            if (phase == 0)
            {
                // Flurry — each stroke is a fast fly-to of its own path point.
                int shown = Mathf.Min(slashDone, Mathf.Max(slashes, 1) - 1);
                // Flies toward the point of the stroke in progress. shown stops at slashes − 1, so
                // after the last stroke the final point is reused instead of a new one.
                if (isAuthority && characterMotor)
                {
                    Vector3 toSlash = FlurryPoint(shown) - transform.position;
                    // Speed closes the gap in 0.6 of a stroke (0.078 s), capped at 120;
                    // ForceUnground below lets the motor leave the ground when the point is
                    // higher.
                    Vector3 v = Vector3.ClampMagnitude(toSlash / Mathf.Max(SlashTime * 0.6f, dt), 120f);
                    KeepAboveGround(ref v);
                    characterMotor.velocity = v;
                    if (characterMotor.isGrounded && toSlash.y > 0.1f) characterMotor.Motor.ForceUnground();
                }
                // Stroke k fires at 0.13 × (k + 1) − 0.052 s: with 4 strokes that is 0.078, 0.208,
                // 0.338 and 0.468 s, and phase 1 waits until 0.52 s. This runs on every client, so
                // each plays its own strokes.
                if (phaseTime >= SlashTime * (slashDone + 1) - SlashTime * 0.4f && slashDone < Mathf.Max(slashes, 1))
                {
                    Slash(slashDone);
                    slashDone++;
                }
                if (slashDone >= Mathf.Max(slashes, 1) && phaseTime >= SlashTime * slashes)
                {
                    phase = 1;
                    phaseTime = 0f;
                    // The camera starts once and gets a delegate, so it follows the victim as
                    // Target moves; it ends at phase 5 or in OnExit.
                    if (cam == null) cam = ReiFinaleCam.Begin(characterBody, () => Target);
                    PlayCrossfade("FullBody, Override", "Rei_FinalStrike_Major", "Slash.playbackRate", 2.2f, 0.06f);
                    if (blade)
                    {
                        blade.Swing(true, true, 1.4f);
                        blade.Lance(true, 2.6f);
                        blade.Lance(false, 2.6f);
                    }
                    Util.PlaySound("Play_Rei_Grapple_Fire", gameObject);
                    Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
                    if (ReiFX.BoostRings) EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData { origin = transform.position, rotation = Quaternion.LookRotation(Vector3.up), scale = 2f }, false);
                }
                // This return skips the motor code and timers below, so AdvanceTimersOnly never
                // runs during the flurry.
                return;
            }

            // Release the hit-freeze once its window is up.
            if (anim && freezeUntil >= 0f && fixedAge >= freezeUntil)
            {
                anim.speed = 1f;
                freezeUntil = -1f;
            }
            // Camera forces are released as soon as the recovery begins.
            if (cam != null && phase >= 5)
            {
                cam.End();
                cam = null;
            }

            // Non-authority clients, and a body without a motor, go through timers only.
            if (!characterMotor || !isAuthority)
            {
                // Non-authority just rides the animation; timers only.
                AdvanceTimersOnly();
                return;
            }
            if (phase == 1)
            {
                // The peak sits 2 units back from the victim on the near side and 9 up.
                Vector3 toPeak = (targetPos - want * 2f + Vector3.up * 9f) - transform.position;
                // Velocity is remaining distance over remaining rise time, with time floored at
                // 0.06 s and speed capped at 90. The climb speeds up as the deadline nears instead
                // of dividing by zero.
                Vector3 v = Vector3.ClampMagnitude(toPeak / Mathf.Max(rise - phaseTime, 0.06f), 90f);
                KeepAboveGround(ref v);
                characterMotor.velocity = v;
                if (characterMotor.isGrounded && toPeak.y > 0.1f) characterMotor.Motor.ForceUnground();
                if (phaseTime >= rise)
                {
                    phase = 2;
                    phaseTime = 0f;
                }
            }
            else if (phase == 2)
            {
                characterMotor.velocity = Vector3.zero;
                if (phaseTime >= apex)
                {
                    phase = 3;
                    phaseTime = 0f;
                }
            }
            else if (phase == 3)
            {
                // Plunge to just short of the victim, never below the ground.
                Vector3 drop = targetPos - want * 0.8f;
                float floor = GroundY(drop);
                // With ground under the drop point the body stops 0.05 above it; with none, it
                // stops no lower than the victim.
                drop.y = float.IsNegativeInfinity(floor) ? Mathf.Max(drop.y, targetPos.y) : Mathf.Max(floor + 0.05f, drop.y);
                Vector3 toPlunge = drop - transform.position;
                // Speed covers the whole gap in one step, capped at 120. The strike fires on
                // coming within 0.8 or when the plunge time runs out, whichever is first.
                Vector3 v = toPlunge.normalized * Mathf.Min(120f, toPlunge.magnitude / dt);
                KeepAboveGround(ref v);
                characterMotor.velocity = v;
                if (toPlunge.magnitude < 0.8f || phaseTime >= plunge)
                {
                    Strike();
                    phase = 4;
                    phaseTime = 0f;
                }
            }
            else if (phase == 4)
            {
                // The pose holds while the impact effects play.
                characterMotor.velocity = Vector3.zero;
                if (phaseTime >= hang)
                {
                    phase = 5;
                    phaseTime = 0f;
                    // Collision solving returns before the hop, so the recovery movement collides
                    // normally.
                    characterMotor.Motor.SetMovementCollisionsSolvingActivation(true);
                    // Hop back and up out of the strike.
                    characterMotor.velocity = -want * 7f + Vector3.up * 18f;
                    // Resetting jumpCount restores the body's jumps for the recovery.
                    characterMotor.jumpCount = 0;
                }
            }
            else
            {
                // The state ends itself only here, on the authority with a motor.
                if (phaseTime >= recover) outer.SetNextStateToMain();
            }
        }

        void AdvanceTimersOnly()
        {
            // Indexed by phase; index 0 is never read, since phase 0 returns before this method is
            // reached.
            float[] need = { 0f, rise, apex, plunge, hang, recover };
            if (phase >= 1 && phase <= 5 && phaseTime >= need[phase])
            {
                // Other clients play the finisher visuals when the plunge time is up, because they
                // never run the authority's distance check.
                if (phase == 3) Strike();
                // Phase 5 is the last; its timer keeps counting but the phase no longer advances.
                if (phase < 5)
                {
                    phase++;
                    phaseTime = 0f;
                }
            }
        }

        void Strike()
        {
            if (struck) return;
            struck = true;
            Vector3 at = Target;
            if (cam != null) cam.Punch();
            // The animator is fetched on first use and kept, so OnExit can still reset its speed.
            if (!anim) anim = GetModelAnimator();
            if (anim)
            {
                // Freezing the animator holds the pose for one SlashTime (0.13 s); FixedUpdate
                // resumes it, or OnExit does if the state ends first.
                anim.speed = 0f;
                freezeUntil = fixedAge + SlashTime;
            }
            Util.PlaySound("Play_merc_R_end", gameObject);
            Util.PlaySound("Play_Rei_Slash_Hit", gameObject);
            Util.PlaySound("Play_item_use_BFG_explode", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_Laugh", 1f);
            if (ReiAssets.swordImpactSound)
                EffectManager.SimpleSoundEffect(ReiAssets.swordImpactSound.index, at, false);
            if (ReiFX.SlashHitHeavy) EffectManager.SpawnEffect(ReiFX.SlashHitHeavy, new EffectData { origin = at, scale = 3.5f }, false);
            // Two stacked rings over the strike point.
            if (ReiFX.BoostRings)
            {
                EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData { origin = at, rotation = Quaternion.LookRotation(Vector3.up), scale = 5f }, false);
                EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData { origin = at + Vector3.up * 0.3f, rotation = Quaternion.LookRotation(Vector3.up), scale = 8f }, false);
            }
            if (ReiFX.Landing) EffectManager.SpawnEffect(ReiFX.Landing, new EffectData { origin = at, scale = 3.5f }, false);
            // Lance spikes at the strike point.
            if (ReiAssets.needleSpikeEffect)
                EffectManager.SpawnEffect(ReiAssets.needleSpikeEffect, new EffectData { origin = at, rotation = Quaternion.LookRotation(Vector3.down), scale = 5f }, false);
            // Shockwave ring flying outward (VFX only).
            ReiShockwave.Spawn(at, ReiRemnantRush.FinaleRadius);
            // Two wide horizontal sweeps over the strike point.
            Vector3 facing = characterDirection ? characterDirection.forward : transform.forward;
            ReiSlashArc.Spawn(at + Vector3.up, facing,  90f, false, 5f, false, false, true);
            ReiSlashArc.Spawn(at + Vector3.up, facing,   0f, true,  4.5f, false, true, false);
            ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = 5f, frequency = 26f }, 0.6f, 50f, true);
            // As in Slash, visuals play on every client and damage comes from the authority only.
            if (!isAuthority) return;

            // Damage after the visuals.
            var attack = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = ReiRemnantRush.FinaleDamage * damageStat,
                baseForce = 3000f,
                position = at,
                radius = ReiRemnantRush.FinaleRadius,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericSpecial,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                damageColorIndex = DamageColorIndex.WeakPoint
            };
            // The finisher carries the stronger goo type; the strokes carry the lighter one.
            DamageAPI.AddModdedDamageType(attack, ReiGoo.HealKillStrong);
            attack.Fire();
            if (skillLocator)
            {
                // Landing the finisher refills primary, secondary and utility stocks; the special
                // is not reset.
                if (skillLocator.primary) skillLocator.primary.ResetStock();
                if (skillLocator.secondary) skillLocator.secondary.ResetStock();
                if (skillLocator.utility) skillLocator.utility.ResetStock();
            }
        }

        public override void OnExit()
        {
            if (cam != null)
            {
                cam.End();
                cam = null;
            }
            if (isAuthority && characterMotor) characterMotor.Motor.SetMovementCollisionsSolvingActivation(true);
            // Leaving before the plunge still delivers the strike once, on the authority.
            if (!struck && isAuthority) Strike();
            // After the strike, whose hit-freeze no FixedUpdate will release now.
            if (anim) anim.speed = 1f;
            if (blade)
            {
                blade.SetTrail(true, true, false);
                // Any lance cut short by a cancel falls to its rest pose.
                blade.Lance(true, 1f);
                blade.Lance(false, 1f);
            }
            PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
            if (isAuthority) ReiChatter.Say(gameObject, ReiCue.RushFinale);
            base.OnExit();
        }

        /// <summary>
        /// Only death-priority interrupts apply, so other skills cannot cut the sequence short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Write order must match OnDeserialize. Counts go as single bytes, which holds the 1
            // to 14 stroke range.
            w.Write(HurtBoxReference.FromHurtBox(target));
            w.Write(point);
            w.Write((byte)points);
            w.Write((byte)slashes);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            // The hurt box is resolved again on the receiving side; a null result makes Target use
            // point.
            target = r.ReadHurtBoxReference().ResolveHurtBox();
            point = r.ReadVector3();
            points = r.ReadByte();
            slashes = r.ReadByte();
        }
    }
}
