// Stand-in for the game's entity states (not the real library): only what the plug-in calls, written from its calls.
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Hooks = global::On.EntityStates.EntityState;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        /// <summary>
        /// Holds the Type itself, unlike the game's struct, which keeps the type's name as a
        /// serialized string and resolves stateType from it.
        /// </summary>
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
        internal EntityState Create() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    // A state runs on an EntityStateMachine: OnEnter, FixedUpdate/Update each frame, OnExit.
    public class EntityState
    {
        public EntityStateMachine outer;
        public float age, fixedAge;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public bool isAuthority => !characterBody || characterBody.hasEffectiveAuthority;
        public CharacterBody characterBody => outer ? outer.commonComponents.characterBody : null;
        public CharacterMotor characterMotor => outer ? outer.commonComponents.characterMotor : null;
        public CharacterDirection characterDirection => outer ? outer.commonComponents.characterDirection : null;
        public InputBankTest inputBank => outer ? outer.commonComponents.inputBank : null;
        public HealthComponent healthComponent => outer ? outer.commonComponents.healthComponent : null;
        public SkillLocator skillLocator => outer ? outer.commonComponents.skillLocator : null;
        public ModelLocator modelLocator => outer ? outer.commonComponents.modelLocator : null;
        public TeamComponent teamComponent => outer ? outer.commonComponents.teamComponent : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() => outer ? outer.GetComponent<T>() : default;
        public static void Destroy(UnityEngine.Object obj, float t = 0f) => UnityEngine.Object.Destroy(obj, t);
        public Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        public Animator GetModelAnimator() { var m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }
        public ChildLocator GetModelChildLocator() { var m = GetModelTransform(); return m ? m.GetComponent<ChildLocator>() : null; }

        public HitBoxGroup FindHitBoxGroup(string groupName)
        {
            var m = GetModelTransform();
            if (!m) return null;
            foreach (var g in m.GetComponents<HitBoxGroup>()) if (g.groupName == groupName) return g;
            return null;
        }

        // Animation calls run through their hook chains; the inner step sets the Animator's state
        // and, with a rate parameter, a rate that fits the duration (clip lengths are unknown here,
        // so the rate is for a one-second clip).
        static void Play(Animator a, string layer, string state, float fade)
        {
            if (!a) return;
            a.speed = 1f;
            a.CrossFadeInFixedTime(state, fade, a.GetLayerIndex(layer), 0f);
        }
        static float Rate(float duration) => duration > 0f ? 1f / duration : 1f;

        public static void PlayAnimationOnAnimator(Animator a, string layerName, string stateName) =>
            Hooks.Run_PlayAnimationOnAnimator_Animator_string_string((an, l, s) => Play(an, l, s, 0f), a, layerName, stateName);
        public static void PlayAnimationOnAnimator(Animator a, string layerName, string stateName, string rateParam, float duration, float transition = 0f) =>
            Hooks.Run_PlayAnimationOnAnimator_Animator_string_string_string_float_float((an, l, s, p, d, t) =>
            { if (!an) return; an.SetFloat(p, Rate(d)); Play(an, l, s, t); }, a, layerName, stateName, rateParam, duration, transition);

        public void PlayCrossfade(string layerName, string stateName, float crossfadeDuration) =>
            Hooks.Run_PlayCrossfade_string_string_float((self, l, s, c) => Play(self.GetModelAnimator(), l, s, c), this, layerName, stateName, crossfadeDuration);
        public void PlayCrossfade(string layerName, string stateName, string rateParam, float duration, float crossfadeDuration) =>
            Hooks.Run_PlayCrossfade_string_string_string_float_float((self, l, s, p, d, c) =>
            { var an = self.GetModelAnimator(); if (!an) return; an.SetFloat(p, Rate(d)); Play(an, l, s, c); }, this, layerName, stateName, rateParam, duration, crossfadeDuration);
    }

    public class Uninitialized : EntityState { public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any; }
    public class Idle : EntityState { public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any; }

    // Adds the body's stats read at entry and the common combat helpers.
    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            attackSpeedStat = b.attackSpeed; damageStat = b.damage; critStat = b.crit; moveSpeedStat = b.moveSpeed;
        }

        public bool isGrounded => characterMotor && characterMotor.isGrounded;
        public TeamIndex GetTeam() => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        /// <summary>
        /// A plain percent roll against critStat. The game's roll also weighs in the luck of the
        /// body's master.
        /// </summary>
        public bool RollCrit() => critStat > 0f && UnityEngine.Random.Range(0f, 100f) < critStat;

        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);

        // Turns the body toward the aim (at once with snap).
        public void StartAimMode(float duration = 2f, bool snap = false)
        {
            // duration is never used in this stub, and the turn target is set only once. The game
            // also starts the body's aim timer, which keeps it facing the aim for that many
            // seconds.
            var cd = characterDirection;
            if (!cd) return;
            Vector3 d = GetAimRay().direction;
            d.y = 0f;
            if (d.sqrMagnitude < 1e-4f) return;
            cd.moveVector = d.normalized;
            if (snap) cd.forward = d.normalized;
        }

        // Camera recoil: the camera is plain in the stand-in, so there is nothing to kick.
        public void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }

        public void SmallHop(CharacterMotor motor, float velocity)
        {
            if (!motor) return;
            if (motor.Motor) motor.Motor.ForceUnground(0.1f);
            Vector3 v = motor.velocity;
            motor.velocity = new Vector3(v.x, Mathf.Max(v.y, velocity), v.z);
        }
    }

    public class BaseSkillState : BaseState { }

    public class BaseCharacterMain : BaseState
    {
        public Animator modelAnimator;

        public override void OnEnter() { base.OnEnter(); modelAnimator = GetModelAnimator(); }
        public override void Update() { base.Update(); UpdateAnimationParameters(); }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        public virtual void UpdateAnimationParameters()
        {
            if (!modelAnimator) return;
            Vector3 v = characterMotor ? characterMotor.velocity : Vector3.zero;
            v.y = 0f;
            modelAnimator.SetBool("isMoving", v.sqrMagnitude > 0.01f);
            modelAnimator.SetBool("isSprinting", characterBody && characterBody.isSprinting);
            modelAnimator.SetBool("isGrounded", isGrounded);
        }
    }

    // Reads the input bank each physics step: movement, jumps, sprint and the four skill buttons.
    public class GenericCharacterMain : BaseCharacterMain
    {
        public Vector3 moveVector, aimDirection;
        public bool jumpInputReceived, sprintInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Sprint ends when the stick is let go; a held sprint input starts it again below.
            if (characterBody && characterBody.isSprinting && (!inputBank || inputBank.moveVector.sqrMagnitude < 0.01f))
                characterBody.isSprinting = false;
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            if (!inputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection && moveVector.sqrMagnitude > 0.01f) characterDirection.moveVector = moveVector;
        }

        public virtual void PerformInputs()
        {
            if (!isAuthority) return;
            var sl = skillLocator;
            if (sl && inputBank)
            {
                Press(sl.primary, inputBank.skill1.down, inputBank.skill1.justPressed);
                Press(sl.secondary, inputBank.skill2.down, inputBank.skill2.justPressed);
                Press(sl.utility, inputBank.skill3.down, inputBank.skill3.justPressed);
                Press(sl.special, inputBank.skill4.down, inputBank.skill4.justPressed);
            }
            if (characterBody && sprintInputReceived) characterBody.isSprinting = true;
            sprintInputReceived = false;
            ProcessJump();
            jumpInputReceived = false;
        }

        static void Press(GenericSkill skill, bool down, bool justPressed)
        {
            if (!skill || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress ? justPressed : down) skill.ExecuteIfReady();
        }

        // A jump while jumps are left: hops past the body's own count are the feather's (x1.5);
        // a sprinting first hop with Wax Quails gets the horizontal boost that covers 10 m per stack.
        public virtual void ProcessJump()
        {
            var m = characterMotor; var b = characterBody;
            if (!jumpInputReceived || !m || !b || m.jumpCount >= b.maxJumpCount) return;
            float h = 1f, v = 1f;
            if (m.jumpCount >= b.baseJumpCount) h = v = 1.5f;
            else if (b.isSprinting && b.inventory)
            {
                int wax = b.inventory.GetItemCountEffective(RoR2Content.Items.JumpBoost);
                float acc = b.acceleration * m.airControl;
                if (wax > 0 && acc > 0f && b.moveSpeed > 0f)
                    h = 1f + Mathf.Sqrt(10f * wax / acc) / (b.moveSpeed / acc);
            }
            Vector3 dir = m.moveDirection;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0f) dir = dir.normalized;
            Vector3 vel = dir * (b.moveSpeed * h);
            vel.y = b.jumpPower * v;
            if (m.Motor) m.Motor.ForceUnground(0.1f);
            m.velocity = vel;
            m.jumpCount++;
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public Transform cachedModelTransform;
        public bool destroyModelOnDeath;
        public virtual bool shouldAutoDestroy => true;

        public override void OnEnter()
        {
            base.OnEnter();
            cachedModelTransform = GetModelTransform();
            PlayDeathAnimation();
        }

        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) => PlayCrossfade("Body", "Death", crossfadeDuration);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (shouldAutoDestroy && fixedAge >= 2f && gameObject) Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The teleporter intro: holds the body still, then hands over to the main state.
    public class SpawnTeleporterState : BaseState
    {
        public float duration = 4f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration && isAuthority) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}

namespace EntityStates.Loader
{
    // Fires the hook projectile along the aim; lasts while the hook is out.
    public class FireHook : BaseSkillState
    {
        /// <summary>
        /// muzzleflashEffectPrefab is never read here, so firing shows no flash. The game's state
        /// spawns one at the muzzle.
        /// </summary>
        public GameObject projectilePrefab, muzzleflashEffectPrefab;
        public float damageCoefficient = 1f, force;
        public string fireSoundString;
        GameObject hook;
        bool hookSeen;

        public void SetHookReference(GameObject h) { hook = h; hookSeen = h; }

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(fireSoundString, gameObject);
            if (!isAuthority || !projectilePrefab) return;
            Ray r = GetAimRay();
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab, position = r.origin, rotation = Quaternion.LookRotation(r.direction),
                owner = gameObject, damage = damageStat * damageCoefficient, force = force, crit = RollCrit()
            });
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && (hookSeen ? !hook : fixedAge >= 1f)) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Pain;
    }
}
