/*
 * Runs a survivor's skate movement on each client and keeps other copies in step. On the authority
 * copy, FixedUpdate builds and bleeds momentum, detects jumps and pushes, and raises one-shot
 * events. UpdateGrind reads rail contact, and HookStats turns momentum, overdrive, goo and amp
 * into move speed inside the game's stat recalculation. Update decays the amp timers, drives
 * trails, wall rail, glow, sparks and FOV, and calls NetSync to send snapshots. Remote copies get
 * those snapshots through ApplyRemote, so the same feedback code runs everywhere. LateUpdate adds
 * grind and wall pose offsets on top of the animated model.
 */
using System;
using System.Collections.Generic;
using RoR2;
using R2API;
using R2API.Networking;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    // Personal skate movement: owns momentum, air control, jump/landing events, grinding and wall riding,
    // plus the speed feedback. Movement speed is adjusted through RecalculateStats (see HookStats).
    public class ReiSkateController : MonoBehaviour
    {
        /// <summary>
        /// Clamped to 0..MaxOverspeed in FixedUpdate; only downhill slope pushes it above 1, and
        /// flat ground eases it back to 1.
        /// </summary>
        public float momentum;       // 0..1.5  (above 1 = overspeed)
        public const float MaxOverspeed = 1.5f;
        /// <summary>
        /// Written by UpdateGrind to follow the rail; also read to aim grind sparks and rings.
        /// </summary>
        public Vector3 heading;      // world-space wish direction, smoothed
        /// <summary>
        /// On the authority copy it equals grindLean while grinding, which is why ApplyRemote
        /// reuses it as the remote lean.
        /// </summary>
        public float turn;           // signed turn rate, for lean/flip read + authority step
        public float animMomentum;   // 0..1 drives the new momentum-phase locomotion directional
        public bool wallrunning;
        public bool grinding;
        /// <summary>
        /// Eased at 4 units per second, so going from centre to a full lean takes a quarter second.
        /// </summary>
        public float grindLean;      // smoothed direction: 1 = right-foot, 0 = centre, -1 = left-foot
        /// <summary>
        /// Pose roll in degrees, eased in LateUpdate toward -grindLean times GrindLean.
        /// </summary>
        private float grindRoll;
        /// <summary>
        /// Pose yaw in degrees added while grinding, eased at 900 degrees per second.
        /// </summary>
        private float grindTurn;
        /// <summary>
        /// Countdown between grind spark bursts, reset to 0.06 s after each burst.
        /// </summary>
        private float grindSparkTimer;
        public Vector3 wallPoint;    // a surface point, for angle/decal positioning off the client too
        public Vector3 wallNormal;
        /// <summary>
        /// Only one live rail exists at a time; RetireRail hands the old one off to a delayed
        /// destroy.
        /// </summary>
        private TrailRenderer wallRail;   // wall-riding only, see UpdateWallRail
        /// <summary>
        /// Countdown between wall spark bursts, reset to 0.1 s.
        /// </summary>
        private float sparkTimer;
        /// <summary>
        /// Reaches zero after each send interval, then keeps counting down; once it passes -1 a
        /// heartbeat snapshot goes out even if nothing changed.
        /// </summary>
        private float netTimer = 0f;
        /// <summary>
        /// Last values NetSync sent, used to tell whether a new snapshot is due.
        /// </summary>
        private bool lastSentWall;
        private bool lastSentAmp;
        private bool lastSentGrind;
        private int lastSentStacks;        // a second stack comes from the wave, so it has to be synced too
        // One-shot network events (fired immediately) from any ally's skate state.
        public const byte EvJump = 1, EvDoubleJump = 2, EvBrake = 4, EvLandSkate = 8, EvLandHeavy = 16, EvWallKick = 32, EvWallStart = 64, EvPush = 128;
        public byte pendingEvents;    // accumulated since the last snapshot; a bare event forces one out
        /// <summary>
        /// Counts down in Update from 0.30 set by a ground jump.
        /// </summary>
        public float jumpAnimLock;    // >0 the jump clip explicitly owns the locomotion layer this frame
        public float overdrive;   // 0..1. Drives FOV, speed FX and movement through Bonus
        /// <summary>
        /// When true, Bonus adds GooBoostBonus on top of momentum and overdrive.
        /// </summary>
        public bool gooBoosting;
        public const float GooBoostBonus = 0.30f;
        // The amp buff runs on two independent timers, so two bursts can stack.
        public float ampTimer;
        /// <summary>
        /// Second, independent amp window; ApplyRemote refreshes it from the synced ampedWave flag.
        /// </summary>
        public float ampWaveTimer;
        /// <summary>
        /// Lets Update play the two-stack flourish only on the frame stacks goes from below 2 to 2.
        /// </summary>
        private int stacksShown;       // last tick's stack count, so the second stack's threshold flourish fires on the transition
        /// <summary>
        /// Field not read elsewhere in this class.
        /// </summary>
        private float sparkAmp = 0f;
        /// <summary>
        /// Added once per active stack in AmpMult: one stack gives 1.25, two give 1.5.
        /// </summary>
        public const float AmpDamage = 0.25f;
        public const float AmpRange = 0.5f;
        /// <summary>
        /// Last amp state pushed to the blade, so SetAmp and the end cue run only on a change.
        /// </summary>
        private bool ampShown;
        /// <summary>
        /// Looked up lazily on the model, since the model may not exist yet when amp first changes.
        /// </summary>
        private ReiBlade ampBlade;
        public const float AmpAttackSpeed = 0.4f;
        /// <summary>
        /// Added to the speed multiplier in HookStats while any amp stack is active.
        /// </summary>
        public const float AmpMoveSpeed = 0.33f;

        /// <summary>
        /// Cached in Awake from the same GameObject; every method guards against a missing
        /// component.
        /// </summary>
        CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        CameraTargetParams cam;
        Animator anim;
        /// <summary>
        /// Motor jump count from the previous tick; a rise means a jump was just spent.
        /// </summary>
        int lastJumpCount;
        /// <summary>
        /// Time until the next push sound while sprinting at low momentum.
        /// </summary>
        float pushTimer;
        /// <summary>
        /// Throttle for MarkAllStatsDirty so stats are recalculated at most every 0.08 s.
        /// </summary>
        float statTimer;
        /// <summary>
        /// Bonus value at the last stat recalculation request.
        /// </summary>
        float lastBonus;
        /// <summary>
        /// While positive, stopped-on-ground momentum loss is paused; landings set 0.25 s and slash
        /// hits 0.35 s.
        /// </summary>
        float landGrace;
        /// <summary>
        /// Hashed once so the jump crossfade avoids a string lookup each time.
        /// </summary>
        static readonly int JumpHash = Animator.StringToHash("Jump");
        static readonly int JumpLongHash = Animator.StringToHash("JumpLong");
        /// <summary>
        /// Captured in Start; LateUpdate writes the pose here only when an offset is active.
        /// </summary>
        Transform modelTf;            // pose layer applied after skeleton evaluation
        Quaternion modelBaseRot;     // pose offsets apply on top of whatever the model currently holds
        float wallYaw;              // smoothed turn-in pose, client- and animation-side
        bool grindPosed;            // grind roll/turn-in were active this LateUpdate, so the reset fires exactly once on exit
        /// <summary>
        /// Horizontal speed in units per second above which the fast quip timer runs.
        /// </summary>
        const float FastQuipSpeed = 36f;
        /// <summary>
        /// Positive while counting toward a quip; set to -15 after one as a cooldown that only
        /// counts back up while fast.
        /// </summary>
        float fastTimer;
        /// <summary>
        /// Enabled and disabled in Update based on the equipped skills.
        /// </summary>
        HuntressTracker tracker;       // Needle's HUD target lock arms only while the Needle skill is readied
        SkillLocator skills;
        /// <summary>
        /// Lets outside code reset the jump baseline, so a jump-count change made elsewhere is not
        /// read as a new jump.
        /// </summary>
        public void SyncJumps(int jc) { lastJumpCount = jc; }

        /// <summary>
        /// Applies a received snapshot to a non-authority copy; events play before state changes so
        /// sounds and clips start at once.
        /// </summary>
        public void ApplyRemote(float mom, float od, float trn, bool wall, bool amped, bool ampedWave, Vector3 wn, Vector3 wp, byte events, bool grind = false)
        {
            if (events != 0) PlayEvents(events);
            // Plays attach feedback only on the edge into grinding, using the synced turn as the
            // lean for the clip choice.
            if (grind && !grinding) GrindStart(trn);
            grinding = grind;
            // The sender's turn carries grindLean while grinding; otherwise the remote lean is
            // zeroed.
            grindLean = grind ? trn : 0f;
            momentum = mom; overdrive = od; turn = trn; wallrunning = wall; wallNormal = wn; wallPoint = wp;
            // A synced stack must keep its window alive here, or a remote copy could never show a second stack.
            if (amped) ampTimer = Mathf.Max(ampTimer, 0.35f);
            // Each snapshot keeps the flag true for at least 0.35 s, so the stack counts and
            // AmpStacks match the sender between packets.
            if (ampedWave) ampWaveTimer = Mathf.Max(ampWaveTimer, 0.35f);
        }

        /// <summary>
        /// Called from Update only on the authority copy; sends at most every 0.05 s while on a
        /// wall or rail, and every 0.1 s otherwise.
        /// </summary>
        void NetSync()
        {
            netTimer -= Time.deltaTime;
            if (netTimer > 0f) return;
            // Wall running or grinding always counts as a change, so those states stream at the
            // fast rate.
            bool stateChanged = Mathf.Abs(momentum - lastSentMom) > 0.02f || Mathf.Abs(turn - lastSentTurn) > 0.05f
                || wallrunning != lastSentWall || Amped != lastSentAmp || AmpStacks != lastSentStacks
                || wallrunning || grinding != lastSentGrind || grinding;
            // A steady state with no events waits until netTimer drops below -1, giving a
            // heartbeat about 1.1 s after the last send.
            if (!stateChanged && pendingEvents == 0 && netTimer > -1f) return;    // throttle steady-state syncs only
            // Shorter interval on walls and rails because the wall point, normal and lean change
            // quickly there.
            netTimer = (wallrunning || grinding) ? 0.05f : 0.1f;
            lastSentGrind = grinding;
            // Baselines are updated before the send, so a failed send is not retried until
            // something changes again.
            lastSentMom = momentum; lastSentTurn = turn; lastSentWall = wallrunning; lastSentAmp = Amped; lastSentStacks = AmpStacks;
            // Skips sending in single-player setups with no network running.
            if (NetworkServer.active || NetworkClient.active)
            {
                // Any exception from sending is swallowed so Update keeps running.
                try { ReiNet.SendSkate(this, body); }
                catch { }
            }
            // Events are cleared after each send attempt, so each bit goes out at most once.
            pendingEvents = 0;
        }

        /// <summary>
        /// Plays the event locally at once, queues it for the next snapshot, and zeroes netTimer so
        /// NetSync sends on the next frame.
        /// </summary>
        public void Event(byte ev)
        {
            PlayEvents(ev); pendingEvents |= ev; netTimer = 0f;
        }

        /// <summary>
        /// Each bit is handled on its own, so one byte can carry several events, such as a landing
        /// and a push together.
        /// </summary>
        public void PlayEvents(byte ev)
        {
            // The model may load after Start, so the Animator is fetched lazily here.
            if (!anim && body && body.modelLocator && body.modelLocator.modelTransform) anim = body.modelLocator.modelTransform.GetComponent<Animator>();
            // Sound plays even without an Animator; only the clip needs one.
            if ((ev & EvJump) != 0)
            {
                Util.PlaySound("Play_Rei_Jump", gameObject);
                if (anim)
                {
                    // Long jump while already moving fast.
                    bool running = momentum > 0.30f || (body && body.isSprinting);
                    // The long-jump clip is used only if the controller has that state; otherwise
                    // it falls back to the plain jump.
                    anim.CrossFadeInFixedTime(running && anim.HasState(0, JumpLongHash) ? JumpLongHash : JumpHash, 0.06f, 0);
                    // Marks the locomotion layer as owned by the jump clip for 0.30 s.
                    jumpAnimLock = 0.30f;
                }
            }
            // A wall kick shares the double-jump clip and sound; only the voice volume differs,
            // 0.6 against 0.3.
            if ((ev & (EvDoubleJump | EvWallKick)) != 0)
            {
                Util.PlaySound("Play_Rei_DoubleJump", gameObject);
                ReiVoice.Play(gameObject, "Play_Rei_VO_Effort", (ev & EvWallKick) != 0 ? 0.6f : 0.3f, 0.8f);
                if (anim) EntityState.PlayAnimationOnAnimator(anim, "FullBody, Override", "Rei_DoubleJump", "Slash.playbackRate", 0.55f, 0.05f);
            }
            // Braking reuses the landing sound with a top-speed stop clip.
            if ((ev & EvBrake) != 0)
            {
                Util.PlaySound("Play_Rei_Land", gameObject);
                if (anim) EntityState.PlayAnimationOnAnimator(anim, "FullBody, Override", "Rei_SkateStop_TopSpeed", "Slash.playbackRate", 0.6f, 0.05f);
            }
            // A rolling landing plays a clip that blends back into skating.
            if ((ev & EvLandSkate) != 0)
            {
                Util.PlaySound("Play_Rei_Land", gameObject);
                ReiVoice.Play(gameObject, "Play_Rei_VO_LandMed", 0.2f, 2f);
                if (anim) EntityState.PlayAnimationOnAnimator(anim, "FullBody, Override", "Rei_SkateLanding_ToAccel", "Slash.playbackRate", 0.63f, 0.05f);
            }
            // A heavy landing plays its own clip at about twice the rolling landing's playback
            // rate.
            if ((ev & EvLandHeavy) != 0)
            {
                Util.PlaySound("Play_Rei_Land", gameObject);
                ReiVoice.Play(gameObject, "Play_Rei_VO_Land", 0.8f, 1.5f);
                if (anim) EntityState.PlayAnimationOnAnimator(anim, "FullBody, Override", "Rei_LandingHeavy", "Slash.playbackRate", 1.2f, 0.05f);
            }
            // A wall start has sounds only, no clip.
            if ((ev & EvWallStart) != 0)
            {
                Util.PlaySound("Play_Rei_Cape", gameObject); Util.PlaySound("Play_Rei_Land", gameObject);
            }
            if ((ev & EvPush) != 0) Util.PlaySound("Play_Rei_SkatePush", gameObject);
        }

        // Drops momentum to a crawl and plays the brake event.
        public void Brake() { momentum = Mathf.Min(momentum, 0.15f); Event(ReiSkateController.EvBrake); }

        /// <summary>
        /// Move speed multiplier term: for example momentum 0.5, no overdrive and goo active gives
        /// 0.5 times MaxMomentumBonus plus 0.30. HookStats adds 1 to this.
        /// </summary>
        public float Bonus => momentum * ReiConfig.MaxMomentumBonus.Value + overdrive * ReiConfig.BoostOverdrive.Value + (gooBoosting ? GooBoostBonus : 0f);

        public bool Amped => ampTimer > 0f || ampWaveTimer > 0f;

        /// <summary>
        /// 0, 1 or 2; each timer counts once while positive.
        /// </summary>
        public int AmpStacks => (ampTimer > 0f ? 1 : 0) + (ampWaveTimer > 0f ? 1 : 0);

        public float AmpMult => 1f + AmpDamage * AmpStacks;

        /// <summary>
        /// Max keeps a longer running window from being cut short; marking stats dirty applies
        /// AmpMoveSpeed at once.
        /// </summary>
        public void StartAmp(float seconds) { ampTimer = Mathf.Max(ampTimer, seconds); if (body) body.MarkAllStatsDirty(); }
        public void StartWaveAmp(float seconds) { ampWaveTimer = Mathf.Max(ampWaveTimer, seconds); if (body) body.MarkAllStatsDirty(); }
        /// <summary>
        /// Zeroing statTimer lets FixedUpdate request a stat recalculation on its next tick.
        /// </summary>
        public void AddOverdrive(float a) { overdrive = Mathf.Clamp01(overdrive + a); statTimer = 0f; }

        /// <summary>
        /// Raises momentum toward 1 without ever lowering it: at 0.8 with amount 0.5 it becomes 1,
        /// and at 1.2 overspeed it stays 1.2.
        /// </summary>
        public void OnSlashHit(float amount)
        {
            momentum = Mathf.Max(momentum, Mathf.Min(1f, momentum + amount));
            // Gives 0.35 s of grace against stop decay after a hit.
            landGrace = Mathf.Max(landGrace, 0.35f);
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
            cam = GetComponent<CameraTargetParams>();
        }

        /// <summary>
        /// Subscribes to authority landings; OnDestroy removes the handler.
        /// </summary>
        void Start()
        {
            if (motor)
            {
                motor.onHitGroundAuthority += OnHitGround;
                // Sets the initial air control; FixedUpdate keeps it in step with later config
                // edits.
                motor.airControl = ReiConfig.AirControl.Value;
            }
            ReiPosePin.Ensure(gameObject);
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (model)
            {
                anim = model.GetComponent<Animator>();
                modelTf = model;
                // All later pose writes are offsets on this captured rotation.
                modelBaseRot = model.localRotation;
            }
            Util.PlaySound("Play_Rei_Spawn", gameObject);
        }

        // The wall-pose yaw is chosen on the animated side (LateUpdate), after the motor has
        // resolved which surface the controller is pressed against.
        public static bool WallOnLeft(Vector3 forward, Vector3 wallNormal) =>
            Vector3.Dot(wallNormal, Vector3.Cross(Vector3.up, forward)) > 0f;

        /// <summary>
        /// Runs after animation, so the offsets added here stack on the evaluated pose instead of
        /// being overwritten by it.
        /// </summary>
        void LateUpdate()
        {
            // Needs the model transform captured in Start; without it nothing is posed.
            if (!modelTf || !body) return;
            // hasWallState caches the state lookup: -1 not checked yet, 1 present, 0 absent.
            if (hasWallState < 0) hasWallState = anim && anim.HasState(0, Animator.StringToHash("WallRide")) ? 1 : 0;
            float targetYaw = 0f;
            // A wall normal shorter than about 0.7 is treated as no usable wall.
            if (hasWallState == 1 && ReiConfig.WallSlidePose.Value && wallrunning && wallNormal.sqrMagnitude > 0.5f)
            {
                // Turn into the wall, only when the model has a wall-ride state.
                Vector3 f = body.characterDirection ? body.characterDirection.forward : transform.forward;
                // WallOnLeft dots the wall normal with the right vector (up cross forward); a
                // positive result means the normal points right, so the wall is on the left and
                // the yaw is negated.
                targetYaw = WallOnLeft(f, wallNormal) ? -ReiConfig.WallPoseTurn.Value : ReiConfig.WallPoseTurn.Value;
            }
            // Side-roll and diagonal turn are independent offsets.
            float gRoll = grinding ? -grindLean * ReiConfig.GrindLean.Value : 0f;
            // Roll is opposite the lean, so a lean of 1 with GrindLean 20 targets -20 degrees.
            float gTurn = grinding ? ReiConfig.GrindPoseTurn.Value : 0f;
            // Linear, time-based easing toward the target pose.
            grindRoll = Mathf.MoveTowards(grindRoll, gRoll, 140f * Time.deltaTime);
            grindTurn = Mathf.MoveTowards(grindTurn, gTurn, 900f * Time.deltaTime);
            // When every offset is idle and was already reset, the function returns and leaves the
            // animated rotation alone.
            if (Mathf.Abs(wallYaw) < 0.01f && targetYaw == 0f && Mathf.Abs(grindRoll) < 0.01f
                && Mathf.Abs(grindTurn) < 0.01f && !grindPosed) return;
            // Stays true for one more pass after the offsets settle, so the rotation is written
            // back to the base once.
            grindPosed = Mathf.Abs(grindRoll) >= 0.01f || Mathf.Abs(grindTurn) >= 0.01f;
            wallYaw = Mathf.MoveTowards(wallYaw, targetYaw, 1100f * Time.deltaTime);
            // Roll is applied on the outside, around the model's forward axis, after the yaw turn.
            modelTf.localRotation = Quaternion.AngleAxis(grindRoll, Vector3.forward) * Quaternion.AngleAxis(wallYaw + grindTurn, Vector3.up) * modelBaseRot;
        }

        /// <summary>
        /// Called each Update; rail contact is read only on the authority copy, while sparks run on
        /// every copy from the grinding flag.
        /// </summary>
        void UpdateGrind()
        {
            if (!body) return;
            if (body.hasEffectiveAuthority && motor)
            {
                // Gives the rail direction, the speed the rail took over, and the lean the rail
                // wants.
                bool grind = ReiRails.Grinding.TryGetGrind(motor, out Vector3 railDir, out float absorbedSpeed, out float lean);
                if (grind)
                {
                    grindLean = Mathf.MoveTowards(grindLean, lean, 4f * Time.deltaTime);
                    // Ride the rail and face along it.
                    Vector3 flatDir = railDir; flatDir.y = 0f;
                    // Keeps the old heading when the rail is nearly vertical, since its flat part
                    // is too short to normalize.
                    if (flatDir.sqrMagnitude > 0.01f)
                    {
                        heading = flatDir.normalized;
                        if (body.characterDirection) body.characterDirection.forward = heading;
                    }
                    // Rail speed sets a momentum floor: 14 units per second gives 0.5, and 28 or
                    // more gives 1; existing momentum is never lowered.
                    momentum = Mathf.Max(momentum, Mathf.Clamp01(absorbedSpeed / 28f));
                    // turn carries the lean so NetSync sends it and ApplyRemote can rebuild it.
                    turn = grindLean;
                }
                else
                {
                    grindLean = Mathf.MoveTowards(grindLean, 0f, 4f * Time.deltaTime);
                }
                // On the rail edge, netTimer 0 sends the change on the next NetSync, and attach or
                // leave feedback plays once.
                if (grind != grinding)
                {
                    grinding = grind;
                    netTimer = 0f;
                    if (grind) GrindStart(grindLean); else Util.PlaySound("Play_Rei_Cape", gameObject);
                }
            }
            // Sparks kick off under the skate while grinding.
            if (grinding)
            {
                grindSparkTimer -= Time.deltaTime;
                // Falls back to the shared hit effect when the spark asset is missing; the scale
                // below differs by source.
                GameObject grindFX = ReiFX.Sparks ? ReiFX.Sparks : ReiAssets.hitEffect;
                if (grindSparkTimer <= 0f && grindFX)
                {
                    grindSparkTimer = 0.06f;
                    // Sparks point backward along travel and slightly up.
                    Vector3 away = -(heading.sqrMagnitude > 0.01f ? heading : transform.forward);
                    EffectManager.SpawnEffect(grindFX, new EffectData
                    {
                        origin = body.footPosition + Vector3.up * 0.05f,
                        rotation = Quaternion.LookRotation(away + Vector3.up * 0.4f),
                        scale = ReiFX.Sparks ? 0.6f : 0.35f
                    }, false);
                }
            }
        }

        /// <summary>
        /// Attach feedback shared by the local edge in UpdateGrind and by ApplyRemote.
        /// </summary>
        void GrindStart(float lean)
        {
            Util.PlaySound("Play_Rei_Land", gameObject);
            Util.PlaySound("Play_Rei_Cape", gameObject);
            if (!anim && body && body.modelLocator && body.modelLocator.modelTransform)
                anim = body.modelLocator.modelTransform.GetComponent<Animator>();
            // A lean over 0.45 in either direction picks the side attach clip; otherwise the
            // centre one plays.
            if (anim) EntityState.PlayAnimationOnAnimator(anim, "FullBody, Override",
                Mathf.Abs(lean) > 0.45f ? "Rei_Grind_Attach_RT" : "Rei_Grind_Attach_C",
                "Slash.playbackRate", 0.55f, 0.05f);
            if (ReiFX.BoostRings && body)
                EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData
                {
                    origin = body.footPosition,
                    rotation = Quaternion.LookRotation(heading.sqrMagnitude > 0.01f ? heading : transform.forward),
                    scale = 0.6f
                }, false);
        }

        void OnDestroy()
        {
            if (motor) motor.onHitGroundAuthority -= OnHitGround;
            // Hands any live wall rail to a delayed destroy so it does not remain after the body.
            RetireRail();
        }

        /// <summary>
        /// Authority-only landing handler; landGrace holds off stop decay so the landing roll keeps
        /// momentum.
        /// </summary>
        void OnHitGround(ref CharacterMotor.HitGroundInfo info)
        {
            landGrace = 0.25f;
            Vector3 vel = info.velocity;
            float horizSpeed = new Vector3(vel.x, 0f, vel.z).magnitude;
            bool holdingMove = input && input.moveVector.sqrMagnitude > 0.01f;
            // Falls faster than 22 spawn a dust effect scaled by fall speed over 30, clamped to
            // 0.8..1.6, so a 25 fall gives 0.83. Holding move at over 9 horizontal then plays the
            // rolling landing; otherwise falls over 22 play the heavy landing, and over 18 just
            // the sound.
            if (vel.y < -22f && ReiFX.Landing && body)
                EffectManager.SpawnEffect(ReiFX.Landing, new EffectData
                {
                    origin = body.footPosition,
                    scale = Mathf.Clamp(-vel.y / 30f, 0.8f, 1.6f),
                }, true);
            // Landing keeps its rolling read only while the player is still pushing.
            if (holdingMove && horizSpeed > 9f) Event(EvLandSkate);
            else if (vel.y < -22f) Event(EvLandHeavy);
            else if (vel.y < -18f) Util.PlaySound("Play_Rei_Land", gameObject);
        }

        /// <summary>
        /// Raises momentum to at least 1 and keeps any overspeed.
        /// </summary>
        public void FillMomentum()
        {
            momentum = Mathf.Max(momentum, 1f);
        }

        /// <summary>
        /// Authority-only physics tick; its results reach other copies through NetSync.
        /// </summary>
        void FixedUpdate()
        {
            if (!body || !motor || !body.hasEffectiveAuthority) return;
            float dt = Time.fixedDeltaTime;
            // Hot-reread so live config edits land.
            if (motor.airControl != ReiConfig.AirControl.Value) motor.airControl = ReiConfig.AirControl.Value;
            Vector3 vel = motor.velocity;
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            float horizSpeed = horiz.magnitude;
            bool grounded = motor.isGrounded;
            bool holdingMove = input && input.moveVector.sqrMagnitude > 0.01f;
            // "Fast" quip, keyed off horizontal speed.
            fastTimer = horizSpeed > FastQuipSpeed ? fastTimer + dt : Mathf.Min(fastTimer, 0f);
            // Needs 0.6 s above FastQuipSpeed; after a quip the timer sits at -15 and only counts
            // back up while fast, so quips are at least 15.6 s of fast travel apart.
            if (fastTimer > 0.6f) { fastTimer = -15f; ReiChatter.Say(gameObject, ReiCue.Fast); }
            landGrace -= dt;

            // Slope factor: power from downhill, drag from uphill, while grounded and moving.
            float slope = 0f;
            // Below 1 unit per second the travel direction is too short to normalize, so slope
            // stays 0.
            if (grounded && horizSpeed > 1f)
            {
                Vector3 travelDir = Vector3.ProjectOnPlane(horiz / horizSpeed, motor.estimatedGroundNormal).normalized;
                // Dot with down along the ground plane: a 30 degree downhill gives 0.5, and uphill
                // gives a negative value.
                slope = Vector3.Dot(travelDir, Vector3.down);   // >0 downhill
            }

            // Momentum is built only by sustained travel and trimmed on stop.
            if (horizSpeed > 3f && holdingMove)
            {
                // Needs more than 3 units per second while holding move; airborne travel neither
                // builds nor loses momentum here.
                if (grounded)
                {
                    // Normal building stops at 1; only slope can carry it past that.
                    if (momentum < 1f) momentum = Mathf.Min(1f, momentum + ReiConfig.MomentumBuildRate.Value * dt);
                    // Downhill adds and uphill subtracts each tick; only flat ground, within 0.05,
                    // eases overspeed back toward 1 at 0.35 per second.
                    if (slope > 0.05f) momentum += slope * ReiConfig.SlopeBoost.Value * dt;
                    else if (slope < -0.05f) momentum += slope * ReiConfig.SlopeDrag.Value * dt;
                    else if (momentum > 1f) momentum = Mathf.MoveTowards(momentum, 1f, 0.35f * dt);
                }
            }
            else if (grounded && landGrace <= 0f)
            {
                // Coasting or not pushing on the ground, once the landing grace has run out.
                bool stillRolling = horizSpeed > 4f;
                // Still rolling above 4 loses a flat 0.9 per second; nearly stopped loses in
                // proportion to momentum plus 0.1 per second, so it reaches 0.
                momentum -= stillRolling ? 0.9f * dt : momentum * ReiConfig.MomentumStopRate.Value * dt + 0.1f * dt;
            }

            // Pushing into something that stops the run bleeds momentum quickly.
            float runSpeed = body.moveSpeed * (body.isSprinting ? 1f : 0.7f);
            // Walled-off running: sprinting at moveSpeed 10 with horizontal speed under 3 drains
            // 2.5 momentum per second while it is above 0.25.
            if (grounded && holdingMove && horizSpeed < runSpeed * 0.30f && momentum > 0.25f) momentum -= 2.5f * dt;
            // Single clamp after all changes; negatives become 0 and overspeed is capped at 1.5.
            momentum = Mathf.Clamp(momentum, 0f, MaxOverspeed);
            if (overdrive > 0f)
            {
                bool fastPush = body.isSprinting && holdingMove;
                // Full overdrive lasts BoostOverdriveTime seconds (at least 0.2) while
                // sprint-pushing, and about 0.45 s otherwise.
                overdrive = Mathf.Max(0f, overdrive - dt / (fastPush ? Mathf.Max(0.2f, ReiConfig.BoostOverdriveTime.Value) : 0.45f));
            }

            // A changed Bonus re-derives movespeed/acceleration without flooding stat recalcs.
            float newBonus = Bonus;
            statTimer -= dt;
            // Recalculates only when Bonus moved by more than 0.015 and the 0.08 s throttle has
            // passed; AddOverdrive zeroes the throttle.
            if (statTimer <= 0f && Mathf.Abs(newBonus - lastBonus) > 0.015f) { lastBonus = newBonus; statTimer = 0.08f; body.MarkAllStatsDirty(); }

            // Extra gravity while falling freely.
            if (!grounded && vel.y < 0f && !wallrunning && !grinding) { vel.y -= Mathf.Abs(Physics.gravity.y) * ReiConfig.FallGravityBonus.Value * dt; motor.velocity = vel; }
            // Adds FallGravityBonus times gravity while falling, except on walls and rails.
            int jc = motor.jumpCount;
            if (jc > lastJumpCount)
            {
                // A jump counts as a double jump when it is the second or later, or when it was
                // spent while airborne last tick, such as after walking off a ledge.
                if (jc >= 2 || !wasGrounded)
                {
                    Event(EvDoubleJump);
                    Vector3 v = motor.velocity;
                    // Ensures at least 1.05 times jump power upward, but keeps a faster rise.
                    v.y = Mathf.Max(v.y, body.jumpPower * 1.05f);
                    motor.velocity = v;
                }
                else
                {
                    Event(EvJump);
                    if (ReiFX.JumpDust)
                        EffectManager.SpawnEffect(ReiFX.JumpDust, new EffectData
                        {
                            origin = body.footPosition,
                            scale = 1.0f,
                        }, true);
                    // Ground jumps above 0.4 momentum gain HiJumpBoost times momentum on top.
                    if (momentum > 0.4f)
                    {
                        Vector3 v = motor.velocity;
                        v.y += ReiConfig.HiJumpBoost.Value * momentum;
                        motor.velocity = v;
                    }
                }
            }
            lastJumpCount = jc;
            // Stored after the jump check, which needs last tick's grounded state.
            wasGrounded = grounded;

            // Periodic push sound while sprinting on the ground or a wall below full momentum.
            if (body.isSprinting && (grounded || wallrunning) && horizSpeed > 4f && momentum < 0.65f)
            {
                // Push events come while sprinting on ground or wall above 4 speed and below 0.65
                // momentum.
                pushTimer -= dt;
                if (pushTimer <= 0f)
                {
                    Event(EvPush);
                    // Interval shortens with momentum: 0.7 s at 0, 0.55 s at 0.5.
                    pushTimer = Mathf.Lerp(0.7f, 0.4f, momentum);
                }
            }
            else pushTimer = 0.12f;
        }

        // ---- feedback ----
        TrailRenderer[] trails;
        /// <summary>
        /// Emissive materials and their starting _EmPower values, with matching indexes; Update
        /// scales from the stored base each frame.
        /// </summary>
        Material[] glowMats;
        float[] glowBase;
        /// <summary>
        /// Set only when the trail material exists; UpdateWallRail runs only after that.
        /// </summary>
        bool railReady;
        /// <summary>
        /// Normal of the wall the current rail was laid on, used to tell the same wall from a new
        /// one.
        /// </summary>
        Vector3 railNormal;
        /// <summary>
        /// Time the rail stopped emitting, for the 0.15 s resume window.
        /// </summary>
        float railOffTime;
        /// <summary>
        /// Makes Update run SetupSpeedFx once, on the first frame.
        /// </summary>
        bool fxReady;
        /// <summary>
        /// Share of item speed passed on to the grapple: an itemSpeedRatio of 1.5 gives 1.3, and
        /// the 1.8 cap is reached at about 2.33.
        /// </summary>
        public float GrappleSpeedScale => Mathf.Min(GrappleMaxScale, 1f + (itemSpeedRatio - 1f) * GrappleItemShare);

        /// <summary>
        /// One-time setup from Update; skipped entirely if the model is not present on that first
        /// frame.
        /// </summary>
        void SetupSpeedFx()
        {
            Transform model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            if (!model) return;
            CharacterModel cm = model.GetComponent<CharacterModel>();
            if (cm)
            {
                List<Material> mats = new List<Material>();
                // Keeps renderers picked by name that also expose _EmPower, so SetFloat in Update
                // always has a target.
                foreach (var ri in cm.baseRendererInfos)
                    if (ri.renderer && (ri.renderer.name == "ReiSuitLights" || ri.renderer.name == "ReiEnergy" || ri.renderer.name.EndsWith("_Lights") || ri.renderer.name.EndsWith("_Energy"))
                        && ri.defaultMaterial && ri.defaultMaterial.HasProperty("_EmPower")) mats.Add(ri.defaultMaterial);
                glowMats = mats.ToArray();
                glowBase = new float[glowMats.Length];
                // Base values read once, so the glow multiplier never compounds.
                for (int i = 0; i < glowMats.Length; i++) glowBase[i] = glowMats[i].GetFloat("_EmPower");
            }
            if (ReiAssets.speedTrailMaterial)
            {
                var made = new List<TrailRenderer>();
                // One trail per ankle joint; a missing joint is skipped.
                foreach (string n in new[] { "LF_Leg_Ankle_Jnt", "RT_Leg_Ankle_Jnt" })
                {
                    Transform foot = FindDeep(model, n);
                    if (!foot) continue;
                    var go = new GameObject("ReiSpeedTrail");
                    go.transform.SetParent(foot, false);
                    TrailRenderer tr = go.AddComponent<TrailRenderer>();
                    tr.material = ReiAssets.speedTrailMaterial;
                    tr.time = 0.25f; tr.minVertexDistance = 0.05f;
                    tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.09f), new Keyframe(1f, 0f));
                    tr.colorGradient = new Gradient { colorKeys = new[] { new GradientColorKey(new Color(0f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.5f, 0f, 1f), 0.5f), new GradientColorKey(new Color(1f, 0f, 1f), 1f) },
                        alphaKeys = new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) } };
                    // Starts off; Update turns emission on only while spraying.
                    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; tr.emitting = false;
                    made.Add(tr);
                }
                trails = made.ToArray();
                railReady = true;   // wall-riding rail rides the same material, live from here on
            }
        }

        // A thin ribbon on the wall while sliding it, fading behind.
        TrailRenderer NewRail(Vector3 at)
        {
            // Created in world space, not parented, so the ribbon stays on the wall behind the
            // skater.
            var go = new GameObject("ReiWallRail");
            go.transform.position = at;
            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.material = ReiAssets.speedTrailMaterial;
            tr.time = 0.8f;             // long rail, fading behind the pass
            tr.minVertexDistance = 0.08f;
            tr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.32f), new Keyframe(0.3f, 0.22f), new Keyframe(1f, 0f));
            tr.colorGradient = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(0.7f, 1f, 1f), 0f),
                    new GradientColorKey(new Color(0f, 0.9f, 1f), 0.25f),
                    new GradientColorKey(new Color(1f, 0.1f, 0.8f), 1f),
                },
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) }
            };
            // Faces the trail along the transform's Z; UpdateWallRail aims Z into the wall, so the
            // ribbon lies flat on it.
            tr.alignment = LineAlignment.TransformZ;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.Clear();   // born empty: a reused rail must not render a ghost bar from its previous life
            return tr;
        }

        /// <summary>
        /// Stops emission and destroys the rail after its fade time plus 0.1 s, so the last segment
        /// fades out.
        /// </summary>
        void RetireRail()
        {
            // Safe to call with no rail, as OnDestroy does.
            if (!wallRail) return;
            wallRail.emitting = false;
            Destroy(wallRail.gameObject, wallRail.time + 0.1f);   // let the last cues cool
            wallRail = null;
        }

        // Rail and sparks along the wall while wall riding. A brief break on the same wall resumes the
        // current rail; a new wall or a longer break starts a fresh one.
        void UpdateWallRail()
        {
            // No material means no rail or wall sparks at all.
            if (!ReiAssets.speedTrailMaterial) return;
            if (wallrunning && wallNormal.sqrMagnitude > 0.5f)
            {
                Vector3 n = wallNormal.normalized;
                // Feet are taken as the body's transform position.
                Vector3 feet = transform.position;
                // Contact point: project onto the wall plane.
                Vector3 contact = feet - n * Vector3.Dot(feet - wallPoint, n);
                // The contact point is projected onto the wall plane, then lifted 4 cm off the
                // wall so it does not clip into it, and set 0.15 above the feet.
                Vector3 at = contact + n * 0.04f;
                at.y = feet.y + 0.15f;
                // Resuming needs the same wall, with normals within about 20 degrees (dot over
                // 0.94), and a break under 0.15 s.
                bool resume = wallRail && Vector3.Dot(n, railNormal) > 0.94f && Time.time - railOffTime < 0.15f;
                // A new rail starts when there is none, when a stopped rail cannot resume, or when
                // the wall turned past that angle.
                if (!wallRail || (!wallRail.emitting && !resume) || Vector3.Dot(n, railNormal) < 0.94f)
                {
                    RetireRail();
                    wallRail = NewRail(at);
                }
                railNormal = n;
                wallRail.transform.position = at;
                // Z points into the wall to match the TransformZ alignment.
                wallRail.transform.rotation = Quaternion.LookRotation(-n);
                wallRail.emitting = true;
                sparkTimer -= Time.deltaTime;
                GameObject fx = ReiFX.Sparks ? ReiFX.Sparks : ReiAssets.hitEffect;
                // Sparks every 0.1 s at the contact point, facing out from the wall.
                if (sparkTimer <= 0f && fx)
                {
                    sparkTimer = 0.1f;
                    EffectManager.SpawnEffect(fx, new EffectData { origin = at, rotation = Quaternion.LookRotation(n), scale = ReiFX.Sparks ? 0.7f : 0.4f }, false);
                }
            }
            else if (wallRail && wallRail.emitting)
            {
                // First frame off the wall: stop emitting and start the resume window.
                wallRail.emitting = false;
                railOffTime = Time.time;
            }
            else if (wallRail && Time.time - railOffTime > 0.15f)
            {
                // Retires the rail once the window expires without a resume.
                RetireRail();
            }
        }

        /// <summary>
        /// Depth-first search that checks the node before its children and returns the first match.
        /// </summary>
        static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t) { Transform f = FindDeep(c, n); if (f) return f; }
            return null;
        }

        // Chest sparks while two amp stacks are active.
        ParticleSystem ampSparks;
        /// <summary>
        /// Builds the particle system on first use and toggles emission after that; calls to turn
        /// it off do nothing before it exists.
        /// </summary>
        void AmpSparks(bool on)
        {
            if (!on && !ampSparks) return;
            if (!ampSparks)
            {
                // Building needs the toon asset set, a model and the spark material; if any is
                // missing the call quietly does nothing.
                if (!ReiFX.Toon || !body || !body.modelLocator || !body.modelLocator.modelTransform) return;
                Material spark = ReiFX.ToonMat("fxs_spark", Pal.Magenta);
                if (!spark) return;
                // Parents to the upper spine, falling back to a lower joint and then to the model
                // root.
                Transform chest = FindDeep(body.modelLocator.modelTransform, "Spine_03_Jnt")
                    ?? FindDeep(body.modelLocator.modelTransform, "Spine_02_Jnt")
                    ?? body.modelLocator.modelTransform;
                var go = new GameObject("ReiAmpSparks");
                go.transform.SetParent(chest, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ampSparks = ps;
                // Stopped and cleared at creation, so it emits only when Play is called.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true; main.duration = 1f; main.playOnAwake = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 9f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.09f);
                // Local simulation keeps the sparks bunched around the chest while moving fast.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 40;
                var shape = ps.shape;
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.3f;
                var emission = ps.emission;
                emission.rateOverTime = 22f;
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true; tsa.mode = ParticleSystemAnimationMode.Grid;
                tsa.numTilesX = 4; tsa.numTilesY = 4;
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0.36875f)));
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                r.material = spark;
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.04f; r.lengthScale = 2f;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Stopping only halts emission, letting live sparks finish their short life.
            if (on && !ampSparks.isEmitting) ampSparks.Play();
            else if (!on && ampSparks.isEmitting) ampSparks.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Per-frame driver on every copy; NetSync and the FOV run only on the authority copy.
        /// </summary>
        void Update()
        {
            if (!fxReady) { fxReady = true; SetupSpeedFx(); }
            if (body && body.hasEffectiveAuthority) NetSync();
            if (jumpAnimLock > 0f) jumpAnimLock -= Time.deltaTime;
            // Each timer expiring marks stats dirty, so AmpMoveSpeed drops out of HookStats at
            // once.
            if (ampTimer > 0f) { ampTimer -= Time.deltaTime; if (ampTimer <= 0f && body) body.MarkAllStatsDirty(); }
            if (ampWaveTimer > 0f) { ampWaveTimer -= Time.deltaTime; if (ampWaveTimer <= 0f && body) body.MarkAllStatsDirty(); }
            // Second-stack threshold flourish fires when AmpStacks reaches 2.
            int stacks = AmpStacks;
            // Fires on the frame stacks rises to 2; stacksShown then stops it repeating while both
            // stay active.
            if (stacks >= 2 && body && stacksShown < 2)
            {
                Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
                Util.PlaySound("Play_Rei_Perfect_Ready", gameObject);
                if (ReiFX.BoostRings)
                    EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData
                    {
                        origin = body.corePosition, rotation = Quaternion.LookRotation(Vector3.up), scale = 1.4f,
                        rootObject = gameObject
                    }, false);
            }
            AmpSparks(stacks >= 2);
            stacksShown = stacks;
            // Acts only on the edge into or out of amp.
            if (Amped != ampShown)
            {
                ampShown = Amped;
                if (!ampBlade && body && body.modelLocator && body.modelLocator.modelTransform)
                    ampBlade = body.modelLocator.modelTransform.GetComponent<ReiBlade>();
                if (ampBlade) ampBlade.SetAmp(ampShown);
                // Audible cue when the amp ends.
                if (!ampShown) Util.PlaySound("Play_Rei_Cape", gameObject);
            }
            UpdateGrind();
            // By precedence this reads as (fast enough and on ground or wall) or grinding, so
            // grinding sprays at any speed.
            bool spraying = (momentum > 0.55f || overdrive > 0.05f)
                && (motor && (motor.isGrounded || wallrunning)) || grinding;
            if (trails != null)
                foreach (TrailRenderer t in trails) if (t) t.emitting = spraying;
            if (railReady) UpdateWallRail();
            // Momentum 1 with overdrive 0.5 gives 1 + 2.5 + 1.5, five times base glow.
            if (glowMats != null)
                for (int i = 0; i < glowMats.Length; i++)
                    if (glowMats[i]) glowMats[i].SetFloat("_EmPower", glowBase[i] * (1f + 2.5f * momentum + 3f * overdrive));
            // Written 0 each frame, so anything reading it always sees zero.
            animMomentum = 0f;   // locomotion always reads flat

            // Keep the HUD target lock on only while the Needle skill is readied or Volley is equipped.
            if (!tracker) tracker = GetComponent<HuntressTracker>();
            // Components are fetched lazily and kept once found.
            if (!skills) skills = GetComponent<SkillLocator>();
            if (tracker && skills && skills.special && body && body.hasEffectiveAuthority)
            {
                // The tracker is wanted when the special is ReiNeedle with a charge, or when the
                // primary is ReiVolley.
                bool wantTracker = (skills.special.skillDef && skills.special.skillDef.skillName == "ReiNeedle" && skills.special.stock > 0)
                    || (skills.primary && skills.primary.skillDef && skills.primary.skillDef.skillName == "ReiVolley");
                // Writes only on a change, so enabled is not toggled every frame.
                if (tracker.enabled != wantTracker) tracker.enabled = wantTracker;
            }

            // ---- speed FOV (authority only) ----
            if (!cam || !body || !body.hasEffectiveAuthority) return;
            float fovGain = ReiConfig.SpeedFov.Value;
            // A gain of zero or less leaves the camera alone.
            if (fovGain <= 0f) return;
            // Respect external FOV ownership.
            if (cam.fovOverride >= 0f && !Mathf.Approximately(cam.fovOverride, lastFov)) { lastFov = -1f; return; }
            // With gain G, momentum 1 and overdrive 0.5 gives 60 + 1.3G; at rest -1 clears the
            // override.
            float want = (momentum > 0.05f || overdrive > 0.02f) ? 60f + fovGain * (momentum + 0.6f * overdrive) : -1f;
            cam.fovOverride = lastFov = want;
        }

        /// <summary>
        /// Starts at -1 so the first NetSync sees momentum as changed, since momentum is never
        /// negative.
        /// </summary>
        float lastSentMom = -1f;
        float lastSentTurn = 9f;
        float lastFov = -1f;
        /// <summary>
        /// Starts true so an early jump is not mistaken for a double jump.
        /// </summary>
        bool wasGrounded = true;
        int hasWallState = -1;
        /// <summary>
        /// Kept out of Unity serialization; set by HookStats and read by GrappleSpeedScale.
        /// </summary>
        [NonSerialized]
        public float itemSpeedRatio = 1f;

        // Turn a facing vector toward `dir` at a capped rate (one call per frame), and set moveVector
        // to the target direction as well.
        public static void Face(CharacterDirection cd, Vector3 dir, float dt, float degPerSec = 900f)
        {
            // Turns facing at a capped rate: at the default 900 degrees per second and a 60 Hz
            // frame, each call turns at most 15 degrees.
            if (!cd) return;
            dir.y = 0f;
            // A vertical or zero target is ignored, and the current facing is kept.
            if (dir.sqrMagnitude < 0.0001f) return;
            Vector3 cur = cd.forward; cur.y = 0f;
            // moveVector snaps to the target at once; only forward is rate-limited.
            cd.moveVector = dir.normalized;
            // With no flat current facing there is nothing to rotate from, so it snaps.
            if (cur.sqrMagnitude < 0.0001f) { cd.forward = dir.normalized; return; }
            cd.forward = Vector3.RotateTowards(cur.normalized, dir.normalized, degPerSec * Mathf.Deg2Rad * dt, 0f);
        }

        // ---- stat side ----
        public const float BaseSprintMultiplier = 1.45f;
        /// <summary>
        /// Share of item speed passed to the grapple scale.
        /// </summary>
        public const float GrappleItemShare = 0.6f;
        public const float GrappleMaxScale = 1.8f;
        // Speed from items is measured against the character's neutral speed and scaled by
        // ReiConfig.ItemSpeedEffect; at 1 the game's own result stays untouched.
        public static void HookStats()
        {
            // Adds a handler each time it is called, so it should be called once at load. It runs
            // after the game's own calculation and touches only bodies with this controller.
            On.RoR2.CharacterBody.RecalculateStats += (orig, self) =>
            {
                orig.Invoke(self);
                ReiSkateController ctrl = self.GetComponent<ReiSkateController>();
                if (!ctrl) return;
                // Every skating body gets 1.4 times acceleration before any item scaling.
                self.acceleration *= 1.4f;
                float cut = Mathf.Clamp01(ReiConfig.ItemSpeedEffect.Value);
                float neutralMove = self.baseMoveSpeed + self.levelMoveSpeed * (self.level - 1f);
                float neutralSprintMul = (self.isSprinting ? BaseSprintMultiplier : 1f);
                float metaBonus = 1f + ctrl.Bonus + (ctrl.Amped ? AmpMoveSpeed : 0f);
                // Speed without items: for example base plus level speed 7, metaBonus 1.5 and not
                // sprinting gives 10.5.
                float neutral = neutralMove * metaBonus * neutralSprintMul;
                if (neutral <= 0f) return;
                // Anything above neutral is treated as item speed: moveSpeed 14 over 10.5 gives a
                // ratio of about 1.33.
                float ratio = self.moveSpeed / neutral;
                // Stored before the cut check, so the grapple sees the full item ratio even when
                // items are reduced.
                ctrl.itemSpeedRatio = Mathf.Max(1f, ratio);
                // A cut of 1 keeps the game's own speed.
                if (cut >= 1f) return;
                if (ratio > 1f)
                {
                    float before = self.moveSpeed;
                    // Only the item excess is scaled: with a cut of 0.5, 10.5 times 1.167 gives
                    // 12.25 instead of 14.
                    self.moveSpeed = neutral * (1f + (ratio - 1f) * cut);
                    // Acceleration shrinks by the same factor, 12.25 over 14, so handling matches
                    // the reduced speed.
                    self.acceleration *= self.moveSpeed / before;
                }
            };
        }
    }
}
