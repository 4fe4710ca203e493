// Stand-in for the game's character motor, direction and input bank (not the real library): only what the plug-in calls, written from its calls.
using UnityEngine;
using UnityEngine.Networking;
using KinematicCharacterController;

namespace RoR2
{
    [RequireComponent(typeof(KinematicCharacterMotor))]
    public class CharacterMotor : NetworkBehaviour
    {
        public struct HitGroundInfo { public Vector3 velocity, position; }
        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);
        public event HitGroundDelegate onHitGroundAuthority, onHitGroundServer;

        public Vector3 velocity, moveDirection, rootMotion, estimatedGroundNormal = Vector3.up;
        public float airControl = 0.25f, mass = 100f, gravityScale = 1f;
        public bool useGravity = true, disableAirControlUntilCollision;
        public int jumpCount;
        public bool isGrounded { get; private set; }
        public bool isFlying => !useGravity;

        KinematicCharacterMotor motor; CharacterBody cb;
        public KinematicCharacterMotor Motor { get { if (!motor) motor = GetComponent<KinematicCharacterMotor>(); return motor; } }
        public CharacterBody body { get { if (!cb) cb = GetComponent<CharacterBody>(); return cb; } }
        public float walkSpeed => body ? body.moveSpeed : 0f;
        public bool hasEffectiveAuthority => body ? body.hasEffectiveAuthority : NetworkServer.active;

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            velocity += force / mass;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        /// <summary>
        /// Unlike the game, where the kinematic character motor moves the body and resolves its
        /// collisions, this stub moves the transform itself. It finds walls and ground with single
        /// raycasts and the capsule's measures, so slopes, steps and overlaps are handled far more
        /// roughly.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f || !hasEffectiveAuthority) return;
            On.RoR2.CharacterMotor.Run_PreMove(PreMoveCore, this, dt);
            Vector3 move = velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            var cap = GetComponent<CapsuleCollider>();
            float r = cap ? cap.radius : 0.5f, half = cap ? cap.height * 0.5f : 1f;
            Vector3 center = transform.position + (cap ? cap.center : Vector3.up * half);   // no capsule: the transform is the feet

            // Walls stop the part of the move that points into them.
            Vector3 flat = new Vector3(move.x, 0f, move.z);
            if ((!Motor || Motor.MovementCollisionsSolvingActive) && flat.sqrMagnitude > 1e-8f && Physics.Raycast(center, flat.normalized, out RaycastHit wall, r + flat.magnitude, LayerIndex.world.mask))
            {
                Vector3 n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
                float into = Vector3.Dot(flat, n);
                if (into < 0f) { move -= n * into; velocity -= n * Mathf.Min(0f, Vector3.Dot(velocity, n)); disableAirControlUntilCollision = false; }
            }
            transform.position += move;
            center += move;

            // Grounded when falling or level and a world collider is right under the feet.
            bool was = isGrounded;
            bool unground = Motor && Motor.MustUnground;
            isGrounded = false;
            // The ray starts at the top of the capsule, so feet that sank a little into the ground still find it.
            if (!unground && velocity.y <= 0f && Physics.Raycast(center + Vector3.up * half, Vector3.down, out RaycastHit hit, 2f * half + 0.1f, LayerIndex.world.mask))
            {
                isGrounded = true;
                estimatedGroundNormal = hit.normal;
                transform.position += Vector3.up * (hit.point.y + half - center.y);
                if (!was) Land(hit.point);
                velocity.y = 0f;
            }
            else estimatedGroundNormal = Vector3.up;
        }

        void Land(Vector3 at)
        {
            var info = new HitGroundInfo { velocity = velocity, position = at };
            jumpCount = 0;
            disableAirControlUntilCollision = false;
            var b = body;
            // Fall damage past a safe speed, never lethal, unless the body ignores it.
            float excess = -velocity.y - (b ? b.jumpPower + 20f : 35f);
            if (b && excess > 0f && (b.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) == 0 && b.healthComponent && NetworkServer.active)
            {
                var h = b.healthComponent;
                float dmg = Mathf.Min(Mathf.Clamp01(excess / 60f) * h.fullCombinedHealth, h.combinedHealth - 1f);
                if (dmg > 0f) h.TakeDamage(new DamageInfo { damage = dmg, position = at, procCoefficient = 0f });
            }
            onHitGroundAuthority?.Invoke(ref info);
            if (NetworkServer.active) onHitGroundServer?.Invoke(ref info);
        }

        static void PreMoveCore(CharacterMotor self, float dt) => self.SteerAndFall(dt);

        // Steers velocity toward moveDirection * walkSpeed by the body's acceleration (less in the air), then gravity.
        void SteerAndFall(float dt)
        {
            float accel = body ? body.acceleration : 80f;
            if (!isGrounded) accel *= disableAirControlUntilCollision ? 0f : airControl;
            Vector3 target = moveDirection * walkSpeed;
            if (!isFlying) target.y = velocity.y;
            velocity = Vector3.MoveTowards(velocity, target, accel * dt);
            if (useGravity && !isGrounded) velocity.y += Physics.gravity.y * gravityScale * dt;
        }

        void OnDestroy() => On.RoR2.CharacterMotor.Run_OnDestroy(Gone, this);
        static void Gone(CharacterMotor self) { self.onHitGroundAuthority = null; self.onHitGroundServer = null; }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;
        public float turnSpeed = 720f;
        Transform T => targetTransform ? targetTransform : transform;
        public Vector3 forward
        {
            get => T.forward;
            set { value.y = 0f; if (value.sqrMagnitude > 1e-6f) T.rotation = Quaternion.LookRotation(value.normalized); }
        }
        // Turns toward moveVector at turnSpeed degrees per second.
        void Update()
        {
            Vector3 v = moveVector; v.y = 0f;
            if (v.sqrMagnitude > 1e-6f) forward = Vector3.RotateTowards(forward, v.normalized, turnSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector, aimDirection = Vector3.forward;
        public Vector3 aimOrigin { get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; } }
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
