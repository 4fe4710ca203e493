using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Rei
{
    // Custom locomotion. FixedUpdate's KeepAirMomentum() carries horizontal speed on the
    // fixed timestep.
    public class ReiMain : GenericCharacterMain
    {
        private ReiSkateController skate;
        private float brakeTimer;
        private static readonly string[] BodyStates = { "Idle", "Run", "Skate", "Jump", "AscendDescend" };
        private static readonly int SkateHash = Animator.StringToHash("Skate");
        private static readonly int RunHash = Animator.StringToHash("Run");
        private static readonly int IdleHash = Animator.StringToHash("Idle");
        private const float AirDrag = 3.2f;
        private const float GroundCarryDrag = 9f;
        // New input direction blends into the old one on a hop (1 = instant).
        private const float AirJumpTurn = 0.6f;
        private const float GroundJumpTurn = 0.85f;
        // On a ground hop the fresh push is traded against the carried speed instead of adding on top.
        private const float GroundJumpCost = 0.08f;
        // Wallrun: keeps the wall side, runs along the wall toward the travel direction and
        // ends when the wall ends, the player lets go, jumps off or runs out of speed.
        private const float WallMinSpeed = 7f;
        private const float WallSink = -0.6f;
        private const float WallKeepFrac = 0.6f;
        private const float WallReachExtra = 1.3f;
        private const float WallLetGoGrace = 0.35f;
        private const int MaxWallRefreshes = 4;
        private float wallNoInput;
        private int wallRefreshes;
        private Vector3 lastRefreshNormal;
        private bool thisWallRefreshed;
        private bool wallrunning;
        private Vector3 wallNormal;
        private float wallSpeed;
        private float wallCooldown;
        private float debugTimer;
        private float stuckTimer;
        private float restTimer;
        private Animator paramAnim;
        private bool hasWallride;
        private bool hasGrind;
        private float coastSpeed = -1f;

        public override void OnEnter()
        {
            base.OnEnter();
            skate = GetComponent<ReiSkateController>();
        }

        public override void OnExit()
        {
            // Clears the controller's wallrun flag as well, so it does not outlive this state.
            EndWallrun(0f);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority steers, matching the checks in HandleMovements and ProcessJump.
            if (isAuthority)
                KeepAirMomentum(Time.fixedDeltaTime);
        }

        // Keep sprinting while moving with skate momentum or with sprint held; a goo boost
        // always sprints and keeps moving even without input.
        public override void GatherInputs()
        {
            base.GatherInputs();
            // Momentum of 0.15 or more keeps sprinting even without the sprint key.
            if (inputBank && inputBank.moveVector.sqrMagnitude > 0.01f && skate &&
                (skate.momentum >= 0.15f || inputBank.sprint.down))
                sprintInputReceived = true;
            if (skate && skate.gooBoosting)
            {
                // A goo boost keeps moving along the heading, or the facing, when the stick is
                // idle.
                if (moveVector.sqrMagnitude < 0.01f)  // no input: keep going along the heading
                {
                    Vector3 dir = skate.heading != Vector3.zero
                        ? skate.heading
                        : (characterDirection ? characterDirection.forward : transform.forward);
                    dir.y = 0f;
                    moveVector = dir.normalized;
                }
                sprintInputReceived = true;
            }
        }

        private void KeepAirMomentum(float dt)
        {
            // Wallrun and brake set the movement themselves, so no speed is carried during them.
            if (!characterMotor || wallrunning || brakeTimer > 0f) return;
            // On the ground, only carry speed while actually sprinting (walking stays walking).
            if (isGrounded && !(characterBody && characterBody.isSprinting && inputBank && inputBank.moveVector.sqrMagnitude > 0.01f))
                return;

            Vector3 vel = characterMotor.velocity;
            vel.y = 0f;
            float speed = vel.magnitude;
            float floor = Mathf.Max(characterMotor.walkSpeed, 1f);
            // A floor of at least 1 keeps the division below away from zero. Speed at or under
            // walk speed is left to the base movement.
            if (speed <= floor) return;

            Vector3 wish = characterMotor.moveDirection;
            wish.y = 0f;
            Vector3 dir = wish.sqrMagnitude > 0.01f ? wish.normalized : vel / speed;
            float next = Mathf.Max(floor, speed - (isGrounded ? GroundCarryDrag : AirDrag) * dt);

            // The magnitude is the wanted speed over walkSpeed, so the motor is asked for next
            // rather than walk speed. Example: speed 12, floor 7, airborne, dt 0.02 gives next
            // 11.936 and a magnitude of about 1.705.
            characterMotor.moveDirection = dir * (next / floor);
        }

        // After the game's own jump, redirect the horizontal push along the carried travel
        // direction. The applied vertical velocity is kept.
        public override void ProcessJump()
        {
            if (!characterMotor || !characterBody || !isAuthority) { base.ProcessJump(); return; }
            int jumpsBefore = characterMotor.jumpCount;
            bool grounded = characterMotor.isGrounded;
            Vector3 before = characterMotor.velocity;
            before.y = 0f;
            base.ProcessJump();
            // When the base code made no jump, the velocity it set is left untouched.
            if (characterMotor.jumpCount == jumpsBefore) return;   // no jump happened
            Vector3 after = characterMotor.velocity;
            Vector3 impulse = new Vector3(after.x, 0f, after.z);

            // Wax Quail multiplies the base hops by its factor. Take that factor back out and
            // reapply only a configurable share of it (0 = off, 1 = full) on the first hop.
            Inventory inv = characterBody.inventory;
            int waxQuails = inv ? inv.GetItemCountEffective(RoR2Content.Items.JumpBoost) : 0;
            float acceleration = characterBody.acceleration * characterMotor.airControl;
            float moveSpeed = characterBody.moveSpeed;
            if (waxQuails > 0 && characterBody.isSprinting && acceleration > 0f && moveSpeed > 0f
                && jumpsBefore < characterBody.baseJumpCount)
            {
                // Example: one Wax Quail, acceleration 80, moveSpeed 10 gives sqrt(10/80) = 0.354,
                // divided by 0.125, so waxFactor is about 3.83.
                float waxFactor = 1f + Mathf.Sqrt(10f * waxQuails / acceleration) / (moveSpeed / acceleration);
                float scale = jumpsBefore == 0
                    ? 1f + (waxFactor - 1f) * Mathf.Clamp01(ReiConfig.WaxQuailEffect.Value)
                    : 1f;
                // With the effect at 0.5, the first hop keeps 1 + 2.83 * 0.5 = 2.41 of that
                // factor, so the push is scaled by about 0.63. Later hops use scale 1, which
                // divides the whole factor out.
                impulse *= scale / waxFactor;
            }
            float beforeSpeed = before.magnitude;
            float impulseSpeed = impulse.magnitude;
            Vector3 wish = moveVector;
            wish.y = 0f;
            Vector3 baseDir;
            if (beforeSpeed > 0.5f)
            {
                Vector3 beforeDir = before / beforeSpeed;
                baseDir = wish.sqrMagnitude > 0.01f
                    ? Vector3.Slerp(beforeDir, wish.normalized, grounded ? GroundJumpTurn : AirJumpTurn)
                    : beforeDir;
            }
            else
                baseDir = impulseSpeed > 0.01f ? impulse / impulseSpeed : Vector3.zero;

            // Off the ground, the larger of the carried speed and the fresh push wins, so a hop
            // never slows the character.
            float speed = Mathf.Max(beforeSpeed, impulseSpeed);   // off the ground keep the LARGER only
            if (grounded && beforeSpeed > impulseSpeed)
                speed = beforeSpeed - (beforeSpeed - impulseSpeed) * GroundJumpCost;

            Vector3 applied = baseDir.normalized * speed;
            // The vertical speed comes from the base jump, so jump height is unchanged by the
            // redirect.
            characterMotor.velocity = new Vector3(applied.x, after.y, applied.z);
        }

        public override void HandleMovements()
        {
            if (!skate || !isAuthority || !characterBody) { base.HandleMovements(); return; }
            float dt = Time.fixedDeltaTime;
            Vector3 input = moveVector;
            input.y = 0f;
            bool sprinting = characterBody.isSprinting && input.sqrMagnitude > 0.01f;

            if (brakeTimer > 0f)
            {
                // Brake: committed hard stop, no input, no turn lean.
                brakeTimer -= dt;
                // The input is zeroed only for the base movement and then restored, so the brake
                // stops the character while the gathered input stays intact.
                Vector3 saved = moveVector;
                moveVector = Vector3.zero;
                base.HandleMovements();
                moveVector = saved;
                skate.turn = 0f;
                return;
            }
            if (Wallrun(input, dt))
                return;
            // Coasting: after the input is released, carry the speed and let it bleed off
            // instead of stopping instantly, fed through the normal movement path.
            if (input.sqrMagnitude <= 0.01f && characterMotor)
            {
                Vector3 v = characterMotor.velocity;
                v.y = 0f;
                float speed = v.magnitude;
                // Start coasting when the input is released with enough speed and momentum.
                if (coastSpeed < 0f)
                    coastSpeed = (speed > 5f && skate.momentum > 0.1f) ? speed : 0f;
                if (coastSpeed > 0.5f && speed > 1.5f)
                {
                    // Bleed proportionally to the coasting speed, with a small flat floor so the
                    // rate still tapers at low speed.
                    float decel = Mathf.Max(coastSpeed * (isGrounded ? 1.1f : 0.3f),
                                            isGrounded ? 5f : 1f);
                    coastSpeed = Mathf.Max(0f, coastSpeed - decel * dt);
                    // Coast along the skate heading, or the travel direction when there is none.
                    Vector3 travel = skate.heading != Vector3.zero ? skate.heading : v / speed;
                    // This is a 0..1 share of the move speed, so a coast of 6 with moveSpeed 12
                    // feeds a move input of 0.5.
                    Vector3 coast = travel * Mathf.Clamp01(coastSpeed / Mathf.Max(characterBody.moveSpeed, 1f));
                    Vector3 savedInput = moveVector;
                    moveVector = coast;
                    base.HandleMovements();
                    moveVector = savedInput;
                    // Keeps the body sprinting while coasting so the skate pose holds without
                    // stick input.
                    characterBody.isSprinting = true;
                    skate.turn = Mathf.MoveTowards(skate.turn, 0f, dt * 4f);
                    return;
                }
                // Coasting ended or never started. Staying at 0 keeps it from restarting until
                // input comes back.
                coastSpeed = 0f;
            }
            else
            {
                coastSpeed = -1f;
            }
            if (!sprinting)
            {
                skate.heading = Vector3.zero;
                skate.turn = Mathf.MoveTowards(skate.turn, 0f, dt * 4f);
                base.HandleMovements();
                return;
            }

            // Separate travel direction (heading) from body facing. Momentum turns into new
            // headings slowly; faster = slower to turn.
            Vector3 desired = input.normalized;
            if (skate.heading == Vector3.zero)
            {
                Vector3 vel = characterMotor ? characterMotor.velocity : Vector3.zero;
                vel.y = 0f;
                // Above 2 units per second the heading starts from the actual travel direction.
                // Otherwise it starts from the input.
                skate.heading = vel.sqrMagnitude > 4f ? vel.normalized : desired;
            }
            // A dot below -0.75 means reversing by more than about 139 degrees. It brakes only
            // with high momentum on the ground.
            if (skate.momentum > 0.55f && isGrounded && Vector3.Dot(desired, skate.heading) < -0.75f)
            {
                skate.Brake();
                // For 0.28 s, HandleMovements brakes and KeepAirMomentum carries nothing.
                brakeTimer = 0.28f;
                skate.heading = desired;   // next departure goes the new way
                return;
            }

            // Turn rate in radians per second, from 16 at no momentum down to 5.4 at full. Lerp
            // clamps momentum to 0..1, and in the air it is 10% slower.
            float agility = Mathf.Lerp(16f, 5.4f, skate.momentum);
            if (!isGrounded) agility *= 0.9f;
            Vector3 previous = skate.heading;
            skate.heading = Vector3.RotateTowards(skate.heading, desired, agility * dt, 0f).normalized;
            // The share of the maximum step actually turned this tick, so 1 means turning as hard
            // as agility allows. The Max guards against a zero dt.
            float turnRate = Vector3.SignedAngle(previous, skate.heading, Vector3.up) / Mathf.Max(0.0001f, agility * dt * Mathf.Rad2Deg);
            skate.turn = Mathf.MoveTowards(skate.turn, Mathf.Clamp(turnRate, -1f, 1f), dt * 6f);

            // Move follows the heading.
            Vector3 savedMove = moveVector;
            moveVector = skate.heading * Mathf.Clamp01(input.magnitude);
            base.HandleMovements();
            moveVector = savedMove;
        }

        // ---- Wallrun ----

        public bool IsWallrunning => wallrunning;

        private bool FindWall(Vector3 origin, Vector3 dir, float reach, out RaycastHit hit)
        {
            // A surface counts as a wall only when its normal is within 30 degrees of horizontal.
            return Physics.Raycast(origin, dir, out hit, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) < 0.5f;
        }

        private void EndWallrun(float cooldown)
        {
            if (!wallrunning) return;
            wallrunning = false;
            wallCooldown = cooldown;
            if (skate) skate.wallrunning = false;
        }

        private bool Wallrun(Vector3 input, float dt)
        {
            // Counts down on every call. A negative value is harmless because only > 0 blocks a
            // start.
            wallCooldown -= dt;
            if (!characterMotor || isGrounded)
            {
                EndWallrun(0f);
                if (isGrounded)
                {
                    // Touching the ground restores all wall jump refreshes.
                    wallRefreshes = 0;
                    lastRefreshNormal = Vector3.zero;
                }
                return false;
            }

            Vector3 vel = characterMotor.velocity;
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            float flatSpeed = flat.magnitude;
            Vector3 origin = characterBody.corePosition;
            float reach = characterBody.radius + WallReachExtra;

            if (!wallrunning)
            {
                if (wallCooldown > 0f || flatSpeed < WallMinSpeed || input.sqrMagnitude < 0.01f
                    || ReiRails.Grinding.IsGrinding(characterMotor))
                    return false;
                // A trigger is just "moving + a wall found on either side or diagonally ahead".
                Vector3 moveDir = flat / flatSpeed;
                Vector3 across = Vector3.Cross(Vector3.up, moveDir);
                RaycastHit hit;
                // Sides are probed before the diagonals, which reach 20% further. Evaluation stops
                // at the first hit, so hit holds that surface.
                if (!FindWall(origin, across, reach, out hit) && !FindWall(origin, -across, reach, out hit)
                    && !FindWall(origin, (moveDir + across).normalized, reach * 1.2f, out hit)
                    && !FindWall(origin, (moveDir - across).normalized, reach * 1.2f, out hit))
                    return false;

                Vector3 n = hit.normal;
                n.y = 0f;
                n.Normalize();
                // Hitting the wall head-on isn't a wallrun.
                if (Vector3.Dot(moveDir, -n) > 0.95f) return false;
                // Can't start a run while pushing away from the wall.
                if (Vector3.Dot(input.normalized, n) > 0.7f) return false;
                wallrunning = true;
                skate.wallrunning = true;
                wallNoInput = 0f;
                wallNormal = n;
                wallSpeed = flatSpeed;
                skate.wallPoint = hit.point;
                // Jumps are refreshed only onto a new surface, and only a limited number of
                // times before touching the ground again.
                bool sameAsLast = lastRefreshNormal != Vector3.zero && Vector3.Dot(n, lastRefreshNormal) > 0.95f;
                thisWallRefreshed = !sameAsLast && wallRefreshes < MaxWallRefreshes;
                if (thisWallRefreshed)
                {
                    wallRefreshes++;
                    lastRefreshNormal = n;
                    characterMotor.jumpCount = 0;  // jumping off the start refreshes the air jump
                    skate.SyncJumps(0);
                }
                skate.Event(ReiSkateController.EvWallStart);
            }
            else
            {
                // Hold the same wall side for the whole run: re-probe toward the wall and end the
                // run when it ends or becomes too flat.
                Vector3 inward = -wallNormal;
                // The keep probe reaches 1 unit further and allows slightly flatter normals (0.55)
                // than the start probe (0.5), so small bumps don't end the run.
                float keepReach = reach + 1f;
                RaycastHit keep;
                if (!Physics.Raycast(origin, inward, out keep, keepReach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(keep.normal.y) > 0.55f)
                {
                    EndWallrun(0.1f);       // wall ended on this side
                    return false;
                }
                Vector3 kn = keep.normal;
                kn.y = 0f;
                // A near-vertical hit leaves the previous normal in place instead of normalizing a
                // zero vector.
                if (kn.sqrMagnitude > 0.01f) wallNormal = kn.normalized;  // same side, freshest surface
                skate.wallPoint = keep.point;
            }

            // Run along the travel direction; fall back to the heading or body facing only when
            // nearly stopped.
            Vector3 wishDir = flatSpeed > 1f ? flat / flatSpeed
                            : (skate.heading != Vector3.zero ? skate.heading : characterDirection.forward);
            Vector3 along = Vector3.ProjectOnPlane(wishDir, wallNormal);
            along.y = 0f;
            if (along.sqrMagnitude < 0.01f)
            {
                EndWallrun(0.3f);
                return false;
            }
            along.Normalize();
            // Let go after a short time without input, or when pushing away from the wall.
            wallNoInput = input.sqrMagnitude < 0.01f ? wallNoInput + dt : 0f;
            // The run ends after 0.35 s without input, or when pushing within about 37 degrees of
            // straight off the wall.
            bool letGo = wallNoInput > WallLetGoGrace
                || (input.sqrMagnitude >= 0.01f && Vector3.Dot(input.normalized, wallNormal) > 0.8f);
            if (letGo)
            {
                // Leave with the wallrun speed along the wall, a small push off it and any
                // upward velocity kept.
                characterMotor.velocity = along * wallSpeed + wallNormal * 4f
                    + Vector3.up * Mathf.Max(vel.y, 0f);
                EndWallrun(WallLetGoGrace);
                return false;
            }

            // Ease toward the move speed at a constant rate; a slowed body runs out of speed.
            wallSpeed = Mathf.MoveTowards(wallSpeed, characterBody.moveSpeed, 1.5f * dt);
            if (wallSpeed < WallMinSpeed * WallKeepFrac)
            {
                EndWallrun(0.4f);
                return false;
            }

            // Off-wall jump: allowed with a refreshed jump or a spare air jump, never past the
            // maximum jump count.
            bool canWallJump = thisWallRefreshed || characterMotor.jumpCount < characterBody.maxJumpCount;
            if (jumpInputReceived && !canWallJump) jumpInputReceived = false;  // no jump left: swallow it
            if (jumpInputReceived)
            {
                jumpInputReceived = false;
                // The wallrun speed carries into the hop, with a push off the wall and upward.
                Vector3 hopVel = along * wallSpeed * 1.05f + wallNormal * 10f
                    + Vector3.up * Mathf.Max(characterBody.jumpPower, 15f);
                characterMotor.velocity = hopVel;
                // After a refresh the hop counts as the first jump. Otherwise it uses up one more
                // air jump.
                characterMotor.jumpCount = thisWallRefreshed ? 1 : characterMotor.jumpCount + 1;
                skate.SyncJumps(characterMotor.jumpCount);
                skate.Event(ReiSkateController.EvWallKick);  // wall-jump
                skate.heading = (along * wallSpeed + wallNormal * 10f).normalized;
                EndWallrun(WallLetGoGrace);  // the hop ends the run
                return true;
            }

            // While running, ease the vertical speed toward a slow sink.
            float y = Mathf.MoveTowards(vel.y, WallSink, 40f * dt);
            Vector3 savedMove = moveVector;
            moveVector = along;
            base.HandleMovements();
            moveVector = savedMove;
            // Overwrites what the base movement set. The small pull into the wall keeps the keep
            // probe hitting it.
            characterMotor.velocity = along * wallSpeed + Vector3.up * y - wallNormal * 1.5f;
            characterBody.isSprinting = true;
            if (characterDirection) characterDirection.forward = along;
            skate.heading = along;
            skate.wallNormal = wallNormal;
            // Lean toward the wall side (turn is positive to the right).
            float want = Vector3.Dot(Vector3.Cross(Vector3.up, along), -wallNormal) > 0f ? 1f : -1f;
            skate.turn = Mathf.MoveTowards(skate.turn, want, dt * 6f);
            return true;
        }

        public override void UpdateAnimationParameters()
        {
            base.UpdateAnimationParameters();
            Animator animator = modelAnimator;
            if (!animator || !skate || !characterBody) return;
            animator.SetFloat("reiMomentum", skate.animMomentum);
            animator.SetFloat("reiTurn", skate.turn);
            bool wallish = wallrunning || skate.wallrunning;
            // Coasting = still travelling after release, so keep the moving pose alive.
            bool coasting = coastSpeed > 0.5f;
            bool driving = (wallish || coasting);

            // A controller without these parameters still gets the base locomotion.
            if (paramAnim != animator)
            {
                paramAnim = animator;
                hasWallride = false;
                hasGrind = false;
                foreach (AnimatorControllerParameter p in animator.parameters)
                {
                    if (p.name == "reiWallride") hasWallride = true;
                    if (p.name == "reiGrind") hasGrind = true;
                }
            }
            if (hasGrind) animator.SetBool("reiGrind", skate.grinding);
            bool wallPose = hasWallride && ReiConfig.WallSlidePose.Value;
            if (hasWallride) animator.SetBool("reiWallride", wallish && wallPose);
            // Which side the wall is on, relative to the facing.
            if (wallPose && wallish && skate.wallNormal.sqrMagnitude > 0.5f)
            {
                Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
                // Damped over 0.08 s so switching sides blends instead of popping.
                animator.SetFloat("reiWall", ReiSkateController.WallOnLeft(forward, skate.wallNormal) ? -1f : 1f,
                    0.08f, Time.deltaTime);
            }
            // Without the wall pose, a wallrun is shown as grounded locomotion.
            if (wallish && !wallPose)
                animator.SetBool("isGrounded", true);
            else if (!wallish && skate.jumpAnimLock > 0f)
                animator.SetBool("isGrounded", false);
            bool moving = (inputBank && inputBank.moveVector.sqrMagnitude > 0.01f) || driving;
            bool skatePose = characterBody.isSprinting && moving;
            animator.SetBool("isSprinting", skatePose);
            animator.SetBool("isMoving", moving);

            // If sprinting on the ground (or on a wall without the wall pose) but stuck in
            // Run/Idle for a moment, snap the base layer to Skate.
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            if (skatePose)
            {
                bool wallOverlay = wallPose && wallish;   // the wall pose owns the stance
                if ((isGrounded || (wallish && !wallPose)) && !wallOverlay && !animator.IsInTransition(0)
                    && (state.shortNameHash == RunHash || state.shortNameHash == IdleHash))
                {
                    stuckTimer += Time.deltaTime;
                    // Run or Idle must persist 0.12 s before the snap, which avoids fighting brief
                    // transitions.
                    if (stuckTimer > 0.12f)
                    {
                        animator.CrossFadeInFixedTime(SkateHash, 0.15f, 0);
                        stuckTimer = 0f;
                    }
                }
                else
                    stuckTimer = 0f;
            }
            else
                stuckTimer = 0f;
            // Resting: standing still on the ground out of combat.
            Vector3 hv = characterMotor ? characterMotor.velocity : Vector3.zero;
            hv.y = 0f;
            // 0.25 is a horizontal speed under 0.5.
            bool rest = isGrounded && !moving && hv.sqrMagnitude < 0.25f && characterBody.outOfCombat;

            restTimer = rest ? restTimer + Time.deltaTime : 0f;
            // Rest shows only after 6 s of continuous stillness.
            if (hasWallride) animator.SetBool("reiRest", restTimer > 6f);

            // Rate-limited dump of the current animation state and layer weights.
            if (ReiConfig.AnimDebug.Value && isAuthority && moving && (debugTimer -= Time.deltaTime) <= 0f)
            {
                debugTimer = 2.5f;
                string body = "?";
                foreach (string s in BodyStates)
                    if (state.IsName(s)) body = s;
                // Falls back to a default state when there is no second layer.
                AnimatorStateInfo up = animator.layerCount > 1
                    ? animator.GetCurrentAnimatorStateInfo(1) : default(AnimatorStateInfo);
                Log.Info($"[Rei anim] body={body} sprint={characterBody.isSprinting} grounded={isGrounded} " +
                    $"momentum={skate.momentum:0.00} animMom={skate.animMomentum:0.00} " +
                    $"overdrive={skate.overdrive:0.00} speed={characterBody.moveSpeed:0.0} " +
                    $"vel={(characterMotor ? new Vector3(characterMotor.velocity.x, 0f, characterMotor.velocity.z).magnitude : 0f):0.0} " +
                    $"overrideLayerWeight={(animator.layerCount > 1 ? animator.GetLayerWeight(1) : 0f):0.0} " +
                    $"overrideEmpty={up.IsName("BufferEmpty")}");
            }
        }
    }
}
