using EntityStates;
using EvriNia.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Rei.SkillStates {
    // The universal traversal tether. Aim anywhere: an enemy to close with, a trial crystal to
    // break through, a rail to ride, or any surface to haul yourself toward. On enemies you stream
    // up to a point short of them and the strike lands on arrival; on crystals, rails or terrain
    // the zip is the move itself.
    public class ReiGrapple : BaseSkillState {
        public const float StrikeDamage = 4.4f;

        const float ZipSpeed = 45f, ZipMax = 50f, ZipRamp = 0.1f, MaxZip = 1.2f;   // zip accelerates briskly up to full speed
        const float ClingTime = 0.30f;
        const float PullSpeed = 38f, PullMax = 46f, PullRamp = 0.15f, MinHold = 0.25f, MaxPull = 3.0f;
        const float ArriveDist = 3f, ReleaseLift = 3f, TetherSpeed = 220f;
        const float YankHoldAt = 0.23f, YankReach = 0.3f;

        ReiRails.GrindRail rail;
        float railS;

        enum Mode : byte { None, Enemy, Surface, Crystal, Rail }
        Mode mode;
        Vector3 point;
        HurtBox target;
        HealthComponent targetHc;
        ReiTrialCrystal crystal;
        float tetherTime, attachAge, clingAge = -1f, lastDist = float.MaxValue, entrySpeed, startSpeed, stall;
        bool attached, struck, killed, released, holding;
        int fullBodyLayer = -1;
        Vector3 faceDir;
        ReiSkateController skate;
        GameObject tether;
        LineRenderer line;
        Transform hand;

        /// <summary>
        /// Without a skate controller, all zip and pull speeds use their base values.
        /// </summary>
        float SpeedScale { get { return skate ? skate.GrappleSpeedScale : 1f; } }
        float ZipSpd { get { return ZipSpeed * SpeedScale; } }
        float ZipCap { get { return ZipMax * SpeedScale; } }
        float PullSpd { get { return PullSpeed * SpeedScale; } }
        float PullCap { get { return PullMax * SpeedScale; } }

        HealthComponent TargetHc {
            get {
                // Cached on first use; stays null while target is unset.
                if (targetHc) return targetHc;
                if (!target) return null;
                return targetHc = target.healthComponent;
            }
        }

        // where the grapple is going
        Vector3 TargetPos {
            get {
                if (crystal) return crystal.Center;
                if (target) return target.transform.position;
                if (mode == Mode.Rail && rail) { Vector3 n; return rail.Point(railS, out n); }
                return point;
            }
        }
        Vector3 Core { get { return characterBody ? characterBody.corePosition : base.transform.position + Vector3.up; } }

        float TargetRadius {
            get {
                if (target && target.isSniperTarget) return 0f;       // a weak-point crystal; Core is already on it
                HealthComponent t = TargetHc;
                return t && t.body ? t.body.radius : 0f;
            }
        }

        public override void OnEnter() {
            base.OnEnter();
            this.skate = GetComponent<ReiSkateController>();
            if (characterMotor) {
                Vector3 v = characterMotor.velocity;
                v.y = 0f;
                this.entrySpeed = v.magnitude;
            }
            // Only the authority picks; other peers get mode, point and target through
            // OnDeserialize. A miss refunds the charge, and FixedUpdate does nothing for
            // Mode.None.
            if (isAuthority) {
                PickTarget();
                if (mode == Mode.None) {                              // nothing anywhere: restore the charge and bail
                    if (skillLocator && skillLocator.secondary) skillLocator.secondary.AddOneStock();
                    outer.SetNextStateToMain();
                    return;
                }
            }
            float range = Vector3.Distance(TargetPos, Core);
            // Tether travel time at 220 m/s, kept within 0.06–0.2 s. 22 m takes 0.1 s, 5 m is
            // raised to 0.06, and 55 m is cut to 0.2.
            this.tetherTime = Mathf.Clamp(range / TetherSpeed, 0.06f, 0.2f);
            Vector3 flat = TargetPos - Core;
            flat.y = 0f;
            // Targets within 2 m horizontally keep the current facing instead of turning toward a
            // near-vertical direction.
            this.faceDir = flat.magnitude > 2f ? flat.normalized : FlatForward();
            Face(0f);
            Animator anim = GetModelAnimator();
            if (anim) {
                fullBodyLayer = anim.GetLayerIndex("FullBody, Override");
                if (fullBodyLayer >= 0) {
                    anim.SetFloat("Slash.playbackRate", 0.9966666f);
                    anim.CrossFadeInFixedTime("Rei_Grapple_Air", 0.06f, fullBodyLayer, 0f);
                    holding = true;
                }
            }
            // Paired with ReiPosePin.Release in OnExit.
            ReiPosePin.Hold(base.gameObject, 10f);
            Transform mt = GetModelTransform();
            ReiBlade rb = mt ? mt.GetComponent<ReiBlade>() : null;
            if (rb) rb.Swing(true, false, 0.4f);
            Util.PlaySound("Play_Rei_Grapple_Fire", base.gameObject);
            ReiVoice.Play(base.gameObject, "Play_Rei_VO_Effort", 0.5f, 0.6f);

            ChildLocator cl = GetModelChildLocator();
            hand = cl ? cl.FindChild("HandR") : null;
            // With no material there is no line: Update skips drawing and OnExit has nothing to
            // destroy.
            if (ReiAssets.tetherMaterial) {
                tether = new GameObject("ReiTether");
                line = tether.AddComponent<LineRenderer>();
                line.material = ReiAssets.tetherMaterial;
                line.positionCount = 2;
                line.widthMultiplier = 0.07f;
                line.startColor = ReiAssets.Cyan;
                line.endColor = ReiAssets.Magenta;
                line.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        Vector3 FlatForward() {
            Vector3 f = characterDirection ? characterDirection.forward : base.transform.forward;
            f.y = 0f;
            // Falls back to world forward when facing is nearly vertical or zero.
            return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
        }

        void Face(float dt) {
            if (!characterDirection || faceDir.sqrMagnitude < 0.01f) return;
            characterDirection.moveVector = faceDir;
            if (dt > 0f) ReiSkateController.Face(characterDirection, faceDir, dt, 540f);
        }

        void PickTarget() {
            Ray aim = GetAimRay();

            // 1) a crystal in your reticle — the trial moment.
            ReiRemnantRush rush = GetComponent<ReiRemnantRush>();
            ReiTrialCrystal c = rush ? rush.AimedCrystal(aim, ReiRemnantRush.GrappleRange) : null;
            crystal = c;
            if (c) {
                mode = Mode.Crystal;
                point = c.Center;
                return;
            }

            BullseyeSearch search = new BullseyeSearch {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = 55f,
                maxAngleFilter = 14f,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(base.gameObject);

            HurtBox victim = null;
            foreach (HurtBox hb in search.GetResults()) { victim = hb; break; }
            victim = ReiRemnantRush.WeakPoint(victim, aim, 18f, 70f);

            // How far off your reticle the enemy is. A rail six metres past a point-blank target is
            // the grapple you *wanted*, so its window closes down as the enemy comes close.
            float enemyAngle = victim ? Vector3.Angle(aim.direction, victim.transform.position - aim.origin) : 99f;

            // 2) a Dimension Rail at least as close to your reticle as the enemy under it.
            ReiRails.GrindRail onRail;
            float onS;
            Vector3 onPoint;
            float onAngle;
            // The rail cone is 10° or the enemy's angle, whichever is tighter. With an enemy 4°
            // off the reticle, a rail must sit within 4° to win. With no enemy, enemyAngle is 99,
            // so the full 10° applies.
            if (ReiRails.GrindRail.UnderAim(aim, 75f, Mathf.Min(10f, enemyAngle), out onRail, out onS, out onPoint, out onAngle)) {
                mode = Mode.Rail;
                rail = onRail;
                railS = onS;
                point = onPoint;
                return;
            }

            // 3) an enemy under the reticle.
            if (victim) {
                target = victim;
                targetHc = victim.healthComponent;
                mode = Mode.Enemy;
                point = victim.transform.position;
                return;
            }

            // 4) otherwise, whatever you're looking at.
            Vector3 core = Core;
            // The cast starts from the point on the aim ray nearest the body core, so geometry
            // between camera and character is skipped. along is floored at 0 so the start never
            // falls behind the ray origin.
            float along = Mathf.Max(0f, Vector3.Dot(core - aim.origin, aim.direction));
            Vector3 spot = aim.origin + aim.direction * along;
            RaycastHit hit;
            // Physics.SphereCast misses colliders it starts inside, so a plain raycast backs it
            // up.
            if ((Physics.SphereCast(spot, 0.35f, aim.direction, out hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                 || Physics.Raycast(spot, aim.direction, out hit, 60f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                && (hit.point - core).sqrMagnitude > 2.25f) {          // not if the surface is at your feet
                mode = Mode.Surface;
                point = hit.point;
                return;
            }
            // mode stays None: no valid target.
        }

        void MatchMotor(Vector3 v) {
            if (!characterMotor) return;
            Vector3 md = v;
            md.y = 0f;
            // Velocity is expressed in walk-speed units. The floor of 1 avoids dividing by zero.
            characterMotor.moveDirection = md / Mathf.Max(characterMotor.walkSpeed, 1f);
        }

        // Shove the body through monsters and lift off the deck cleanly.
        void SetVelocity(Vector3 v) {
            characterMotor.velocity = v;
            MatchMotor(v);
            // Upward launches above 0.5 m/s unground the motor first, so ground snapping does not
            // cancel them.
            if (characterMotor.isGrounded && v.y > 0.5f) characterMotor.Motor.ForceUnground(0.1f);
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
            if (mode == Mode.None || !characterMotor) return;
            float dt = Time.fixedDeltaTime;

            if (isAuthority) Face(dt);
            // Set every tick, so sprinting holds for the whole state.
            if (characterBody) characterBody.isSprinting = true;   // full hunt speed and particle trail throughout

            // While the line flies, an airborne enemy zip sheds 10% of its velocity each tick,
            // since ZipRamp doubles as the lerp fraction.
            if (base.fixedAge < tetherTime) {                  // the line fires first
                 if (isAuthority && mode == Mode.Enemy && !characterMotor.isGrounded) {
                    characterMotor.velocity = Vector3.Lerp(characterMotor.velocity, Vector3.zero, ZipRamp);
                }
                return;
            }

            // Runs once per state, on every peer.
            if (!attached) {
                attached = true;
                Util.PlaySound("Play_Rei_Grapple_Attach", base.gameObject);
                Util.PlaySound("Play_Rei_Boost", base.gameObject);
                // Only velocity already heading at the target counts, floored at 20. Starting
                // still or moving away still opens at 20 m/s.
                startSpeed = Mathf.Max(20f, Vector3.Dot(characterMotor.velocity, (TargetPos - Core).normalized));
                Vector3 dash = (TargetPos - Core).normalized;
                if (ReiFX.DashLines) EffectManager.SpawnEffect(ReiFX.DashLines, new EffectData { origin = Core, rotation = Util.QuaternionSafeLookRotation(dash), scale = 1f, rootObject = base.gameObject }, false);
                if (isAuthority) ShakeEmitter.CreateSimpleShakeEmitter(Core, new Wave { amplitude = 0.6f, frequency = 25f }, 0.15f, 8f, true);
                if (skate) skate.momentum = Mathf.Max(skate.momentum, 1f);
            }
            attachAge += dt;
            // The attach sound, effects and momentum above run on every peer; the steering below
            // is authority-only.
            if (!isAuthority) return;

            Vector3 diff = TargetPos - Core;
            float dist = diff.magnitude;
            Vector3 dir = dist > 0.01f ? diff / dist : FlatForward();

            switch (mode) {
                case Mode.Enemy:
                    EnemyZip(dir, dist, dt);
                    break;
                case Mode.Crystal:
                    CrystalZip(dir, dist);
                    break;
                case Mode.Surface:
                    SurfacePull(dir, dist);
                    break;
                case Mode.Rail:
                    RailZip(dir, dist);
                    break;
            }
        }

        // Cling in and punch. If the enemy falls to the setup strike you fling clear down the line;
        // if it lives, the arrival shove becomes the hit.
        void EnemyZip(Vector3 dir, float dist, float dt) {
            // clingAge starts at -1. Zero or more means the strike has landed and the body is held
            // still for ClingTime (0.3 s). A target dying during the cling flings you once.
            if (clingAge >= 0f) {
                clingAge += dt;
                HealthComponent ht = TargetHc;
                if (!killed && (!ht || !ht.alive)) {
                    killed = true;
                    Fling(dir);
                    return;
                }
                SetVelocity(Vector3.zero);
                if (clingAge >= ClingTime) outer.SetNextStateToMain();
                return;
            }

            HealthComponent h = TargetHc;
            if (!h || !h.alive) {                              // enemy died while you closed
                killed = true;
                Fling(dir);
                return;
            }
            // A zip enters at your run's speed and ramps to full zip speed.
            float want = Mathf.Max(ZipSpd, Mathf.Min(entrySpeed, ZipCap));
            // Ramps from the attach-time closing speed to want over ZipRamp (0.1 s). At SpeedScale
            // 1, entering at 30 m/s gives a want of 45; entering at 60 gives 50, the cap.
            float baseSpd = Mathf.Lerp(Mathf.Min(startSpeed, ZipCap), want, Mathf.Clamp01(attachAge / ZipRamp));
            // Example: radius 2 gives close = 1.2 + 1.4 = 2.6 m.
            float close = 1.2f + TargetRadius * 0.7f;    // the centre is on the hitbox surface, so stop short of sharing its space
            // Speed is capped so one tick never carries you past the stop point. With 1 m left at
            // a 0.02 s step, the cap is 50 m/s.
            Vector3 zipV = dir * Mathf.Min(baseSpd, Mathf.Max(0f, dist - close) / dt);
            // For the first 0.08 s after attaching, each tick moves 60% of the way from the
            // current velocity to zipV.
            SetVelocity(attachAge < 0.08f ? Vector3.Lerp(characterMotor.velocity, zipV, 0.6f) : zipV);

            // Only closing by more than 0.02 m in a tick resets the stall timer.
            if (dist < lastDist - 0.02f) stall = 0f;
            else stall += dt;
            lastDist = dist;

            // The hit lands in one of three ways: within 2.8 + 0.9×radius, no progress for over
            // 0.08 s once PullRamp (0.15 s) has passed, or after MaxZip (1.2 s) of zipping. The
            // stop point set by close always falls inside the first threshold (radius 2: stop at
            // 2.6, strike under 4.6), so arriving always strikes.
            if (dist < 2.8f + TargetRadius * 0.9f || (attachAge > PullRamp && stall > 0.08f) || attachAge >= MaxZip) {
                Strike();
                if (killed) Fling(dir);
                else clingAge = 0f;
            }
        }

        void Strike() {
            if (struck) return;
            struck = true;
            holding = false;
            HealthComponent h = TargetHc;
            Vector3 strikePos = target && target.isSniperTarget ? TargetPos : (h && h.body) ? h.body.corePosition : TargetPos;
            float amp = skate ? skate.AmpMult : 1f;
            BlastAttack blast = new BlastAttack {
                attacker = base.gameObject, inflictor = base.gameObject, teamIndex = GetTeam(),
                baseDamage = StrikeDamage * damageStat * amp, baseForce = 300f,
                position = strikePos, radius = 4.5f + TargetRadius, falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f, crit = RollCrit(), damageType = DamageTypeCombo.GenericSecondary,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            blast.Fire();
            // Read right after the blast so Fling or cling is chosen in the same tick. A target
            // without a HealthComponent never counts as killed.
            killed = h && (!h.alive || h.health <= 0f);

            if (ReiAssets.zipImpactEffect)
                EffectManager.SpawnEffect(ReiAssets.zipImpactEffect, new EffectData { origin = strikePos, rotation = Util.QuaternionSafeLookRotation(strikePos - Core), scale = 3f }, true);
            if (ReiAssets.swordImpactSound) EffectManager.SimpleSoundEffect(ReiAssets.swordImpactSound.index, strikePos, true);
            Util.PlaySound("Play_Rei_Slash_Hit", base.gameObject);
            ReiVoice.Play(base.gameObject, "Play_Rei_VO_Attack", 0.7f, 0.4f);
            ShakeEmitter.CreateSimpleShakeEmitter(strikePos, new Wave { amplitude = 1f, frequency = 30f }, 0.2f, 15f, true);
            PlayCrossfade("FullBody, Override",
                characterMotor && characterMotor.isGrounded ? "Rei_Attack_Skate_C" : "Rei_Attack_Air_C",
                "Slash.playbackRate", 0.6f, 0.04f);
            Transform mt = GetModelTransform();
            ReiBlade rb = mt ? mt.GetComponent<ReiBlade>() : null;
            if (rb) rb.Swing(true, true, 0.5f);

            GiveJumpsBack();
        }

        // Fling on along the line at zip speed with a small lift, jumps refreshed.
        void Fling(Vector3 dir) {
            // Current speed held to ZipSpd–ZipCap, times 0.85: 38.25 to 42.5 m/s at SpeedScale 1.
            float keep = Mathf.Clamp(characterMotor.velocity.magnitude, ZipSpd, ZipCap) * 0.85f;
            SetVelocity(dir * keep + Vector3.up * 6f);
            GiveJumpsBack();
            outer.SetNextStateToMain();
        }

        void GiveJumpsBack() {
            if (!characterMotor) return;
            // Zero restores every jump.
            characterMotor.jumpCount = 0;
            if (skate) skate.SyncJumps(0);
        }

        void CrystalZip(Vector3 dir, float dist) {
            float want = Mathf.Max(ZipSpd, Mathf.Min(entrySpeed, ZipCap));   // see EnemyZip
            float spd = Mathf.Lerp(Mathf.Min(startSpeed, ZipCap), want, Mathf.Clamp01(attachAge / ZipRamp));
            SetVelocity(dir * spd);

            // !crystal also catches a crystal destroyed elsewhere. BreakCrystal is only called
            // while it still exists.
            if (dist < 2.2f || attachAge >= MaxZip || !crystal) {
                ReiRemnantRush rush = GetComponent<ReiRemnantRush>();
                if (rush && crystal) rush.BreakCrystal(crystal);
                Transform mt = GetModelTransform();
                ReiBlade rb = mt ? mt.GetComponent<ReiBlade>() : null;
                if (rb) rb.Swing(true, true, 0.5f);

                holding = false;
                PlayCrossfade("FullBody, Override", "Rei_Attack_Air_C", "Slash.playbackRate", 0.6f, 0.04f);

                Fling(dir);
            }
        }

        // Dimension Rail: zip to the nearest point along it, then ride.
        void RailZip(Vector3 dir, float dist) {
            // A rail that no longer exists ends the zip with a plain release.
            if (!rail) { Release(false); return; }
            float want = Mathf.Max(ZipSpd, Mathf.Min(entrySpeed, ZipCap));   // see EnemyZip
            float spd = Mathf.Lerp(Mathf.Min(startSpeed, ZipCap), want, Mathf.Clamp01(attachAge / ZipRamp));
            SetVelocity(dir * spd);
            // Close enough: hand off to the rail grind.
            if (dist < 2.5f || attachAge >= 3f) {
                released = true;
                // The grind starts at 80% of the zip speed. released is set so a later Release
                // call does nothing.
                ReiRails.Grinding.AttachTo(characterMotor, rail, railS, spd * 0.8f);
                GiveJumpsBack();
                outer.SetNextStateToMain();
            }
        }

        void SurfacePull(Vector3 dir, float dist) {
            bool held = inputBank && inputBank.skill2.down;
            // A released button only ends the pull after MinHold (0.25 s). These checks run before
            // the jump check, so a jump on the tick the pull ends gets the plain release.
            if ((!held && attachAge >= MinHold) || attachAge >= MaxPull || dist < ArriveDist) { Release(false); return; }
            if (inputBank && inputBank.jump.justPressed) { Release(true); return; }

            float want = Mathf.Max(PullSpd, Mathf.Min(entrySpeed, PullCap));
            float spd = Mathf.Lerp(Mathf.Min(startSpeed, PullCap), want, Mathf.Clamp01(attachAge / PullRamp));
            // Floaty & exploratory: the pull eases in over a beat rather than holding a fixed vector.
            SetVelocity(Vector3.Lerp(characterMotor.velocity, dir * spd, 1f - Mathf.Exp(-22f * Time.fixedDeltaTime)));
        }

        void Release(bool jump) {
            if (released) return;
            released = true;
            Vector3 v = characterMotor.velocity;
            if (jump) {
                // Downward speed is dropped before the 12 m/s boost, so the jump always rises.
                v.y = Mathf.Max(v.y, 0f) + 12f;                    // a double jump at the end of the hook
                Util.PlaySound("Play_Rei_DoubleJump", base.gameObject);
            } else {
                v.y += ReleaseLift;                                // nudge off the surface
            }
            SetVelocity(v);
            // At most one jump stays spent.
            characterMotor.jumpCount = Mathf.Min(characterMotor.jumpCount, 1);
            if (skate) {
                skate.SyncJumps(characterMotor.jumpCount);
                Vector3 hv = new Vector3(v.x, 0f, v.z);
                if (hv.sqrMagnitude > 1f) skate.heading = hv.normalized;
                skate.momentum = Mathf.Max(skate.momentum, 1f);
                // 40 m/s horizontal gives the full 1; 20 m/s gives 0.5.
                skate.AddOverdrive(Mathf.Clamp01(hv.magnitude / 40f));     // overdrive for a fast pull
            }
            outer.SetNextStateToMain();
        }

        public override void Update() {
            base.Update();

            if (holding && fullBodyLayer >= 0) {                  // freeze the throw pose until the strike
                Animator anim = GetModelAnimator();
                if (anim) {
                    AnimatorStateInfo asi = anim.GetCurrentAnimatorStateInfo(fullBodyLayer);
                    // Zeroing the playback rate freezes the pose 23% through the clip. holding is
                    // cleared so this happens once; Strike's crossfade and OnExit set the rate
                    // again.
                    if (asi.IsName("Rei_Grapple_Air") && asi.normalizedTime >= YankHoldAt) {
                        anim.SetFloat("Slash.playbackRate", 0f);
                        holding = false;
                    }
                }
            }

            if (!line) return;
            Vector3 a = hand ? hand.position : base.transform.position + Vector3.up;
            // The tip extends with age and reaches TargetPos after tetherTime, when FixedUpdate
            // attaches.
            float k = tetherTime > 0f ? Mathf.Clamp01(base.age / tetherTime) : 1f;
            line.SetPosition(0, a);
            line.SetPosition(1, Vector3.Lerp(a, TargetPos, k));
        }

        public override void OnExit() {
            if (tether) Object.Destroy(tether);
            ReiPosePin.Release(base.gameObject);
            // A target dying under the closing zip can leave the state without its hit (a blast,
            // ticking down, or a Visions execute). The grapple still owes its damage — complete the
            // strike the cling was about to throw. Dying from the hit is the state's own exit.
            if (isAuthority && mode == Mode.Enemy && attached && !struck && !killed && TargetHc && TargetHc.alive) Strike();
            if (mode != Mode.None) {
                Util.PlaySound("Play_Rei_Grapple_Detach", base.gameObject);
                // The momentum floor is 0.5 when an enemy survived the zip, 1 otherwise.
                if (skate) skate.momentum = Mathf.Max(skate.momentum, mode == Mode.Enemy && !killed ? 0.5f : 1f);
                if (characterBody) characterBody.isSprinting = true;             // keep the hunt speed through the landing glide
                // If the attack window ended before the zip resolved, unwind Rei to the same clean
                // grounded skate shape a completed grapple lands in.
                if (!struck) {
                    Animator anim = GetModelAnimator();
                    if (anim) anim.SetFloat("Slash.playbackRate", 1f);
                    PlayCrossfade("FullBody, Override", "BufferEmpty", 0.2f);
                }
                if (characterDirection && faceDir.sqrMagnitude > 0.01f) characterDirection.moveVector = faceDir;
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() {
            // The enemy zip holds until its strike lands; other zips yield to priority skills.
            return mode == Mode.Enemy && !struck ? InterruptPriority.Death : InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter w) {
            base.OnSerialize(w);
            // Field order here must match OnDeserialize exactly. Only mode, point, target and
            // faceDir are sent. rail, railS and crystal stay on the authority, so other peers aim
            // at point in those modes.
            w.Write((byte)mode);
            w.Write(point);
            w.Write(HurtBoxReference.FromHurtBox(target));
            w.Write(faceDir);
        }

        public override void OnDeserialize(NetworkReader r) {
            base.OnDeserialize(r);
            // Read in the same order OnSerialize writes.
            mode = (Mode)r.ReadByte();
            point = r.ReadVector3();
            target = r.ReadHurtBoxReference().ResolveHurtBox();
            // Refreshed here so targetHc never belongs to a previous target.
            targetHc = target ? target.healthComponent : null;
            faceDir = r.ReadVector3();
        }
    }
}
