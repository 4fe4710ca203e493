// Stand-in for the game's orbs, projectiles and AI drivers (not the real library): only what the plug-in calls, written from its calls.
using System.Collections.Generic;
using EntityStates;
using UnityEngine;

namespace RoR2.Orbs
{
    // An orb flies from origin to its target hurt box for duration seconds, then arrives.
    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float elapsed;
        public float distanceToTarget => target ? (target.transform.position - origin).magnitude : 0f;
        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public class GenericDamageOrb : Orb
    {
        public float speed = 60f, damageValue, procCoefficient = 1f;
        public GameObject attacker;
        public TeamIndex teamIndex;
        public bool isCrit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public virtual GameObject GetOrbEffect() => null;

        public override void Begin()
        {
            duration = distanceToTarget / Mathf.Max(speed, 1e-4f);
            var fx = GetOrbEffect();
            if (fx) EffectManager.SpawnEffect(fx, new EffectData { origin = origin }, true);
        }

        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            AttackRules.Deal(target, new DamageInfo
            {
                attacker = attacker, damage = damageValue, crit = isCrit, procCoefficient = procCoefficient,
                damageColorIndex = damageColorIndex, damageType = damageType, position = target.transform.position,
            });
        }
    }

    // The visual that flies an orb's path; plain fields.
    public class OrbEffect : MonoBehaviour
    {
        public bool faceMovement;
        public GameObject startEffect, endEffect;
        public float startEffectScale = 1f, endEffectScale = 1f;
    }

    // Lives on a hidden object made on first use, so the frame loop ticks the orbs in flight.
    public class OrbManager : MonoBehaviour
    {
        static OrbManager made;
        public static OrbManager instance => made ? made : made = new GameObject("OrbManager").AddComponent<OrbManager>();
        List<Orb> flying = new List<Orb>();

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            flying.Add(orb);
        }

        void FixedUpdate()
        {
            var now = flying;
            flying = new List<Orb>();
            foreach (var o in now)
            {
                o.elapsed += Time.fixedDeltaTime;
                if (o.elapsed >= o.duration) o.OnArrival(); else flying.Add(o);
            }
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static ProjectileManager instance { get; } = new ProjectileManager();

        // Spawns the prefab at the given pose and hands it its owner and damage.
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            var go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var pc = go.GetComponent<ProjectileController>();
            if (pc) pc.owner = info.owner;
            var pd = go.GetComponent<ProjectileDamage>();
            if (pd) { pd.damage = info.damage; pd.force = info.force; pd.crit = info.crit; }
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner, ghostPrefab;
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
    }

    // Flies straight ahead at desiredForwardSpeed and is gone after lifetime seconds.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 40f, lifetime = 5f;
        float age;

        void FixedUpdate()
        {
            transform.position += transform.forward * (desiredForwardSpeed * Time.fixedDeltaTime);
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Destroy(gameObject);
        }
    }

    // The hook: tells its owner's hook state about itself and is gone past maxTravelDistance.
    public class ProjectileGrappleController : MonoBehaviour
    {
        public SerializableEntityStateType ownerHookStateType;
        public string muzzleStringOnBody, enterSoundString, exitSoundString;
        public float maxTravelDistance = 40f, acceleration, moveAcceleration, lookAcceleration, initialLookImpulse, initiallMoveImpulse;
        Vector3 start;

        void Start()
        {
            start = transform.position;
            var pc = GetComponent<ProjectileController>();
            if (!pc || !pc.owner) return;
            foreach (var m in pc.owner.GetComponents<EntityStateMachine>())
                if (m.state is EntityStates.Loader.FireHook h && m.state.GetType() == ownerHookStateType.stateType) h.SetHookReference(gameObject);
        }

        void FixedUpdate()
        {
            if ((transform.position - start).sqrMagnitude > maxTravelDistance * maxTravelDistance) Destroy(gameObject);
        }
    }
}

namespace RoR2.CharacterAI
{
    // What a monster master's AI does with a skill; plain fields.
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy }
        public enum AimType { None, AtCurrentEnemy }
        public enum MovementType { Stop, ChaseMoveTarget }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public float minDistance, maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS, shouldSprint;
        public TargetType moveTargetType;
        public AimType aimType;
        public MovementType movementType;
    }
}
