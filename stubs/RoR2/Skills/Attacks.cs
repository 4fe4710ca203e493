// Stand-in for the game's attacks and target searches (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Audio;
using UnityEngine;

namespace RoR2
{
    // Whether a blast may hit its attacker; the attacks here never hit the attacker's own body.
    public enum AttackerFiltering { Default, NeverHitSelf }

    // A hit box is its transform: the unit cube scaled, turned and placed by it.
    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    internal static class AttackRules
    {
        // A live hurt box of another team, not the attacker's own body.
        internal static HurtBox Victim(Collider c, TeamIndex team, GameObject attacker)
        {
            var hb = c ? c.GetComponent<HurtBox>() : null;
            if (!hb || !hb.healthComponent || !hb.healthComponent.alive) return null;
            if (hb.teamIndex == team || (attacker && hb.healthComponent.gameObject == attacker)) return null;
            return hb;
        }

        // Damages the hurt box's owner and reports the hit, as the attacks do.
        internal static void Deal(HurtBox hb, DamageInfo di, object attack = null)
        {
            // Damage goes straight to the health component on whichever peer runs the attack. In
            // the game, overlap and blast hits found off the server are sent to the server first.
            if (attack != null) R2API.DamageAPI.CopyModdedDamageTypes(attack, di);
            hb.healthComponent.TakeDamage(di);
            if (di.rejected) return;
            GlobalEventManager.instance.OnHitEnemy(di, hb.healthComponent.gameObject);
            GlobalEventManager.instance.OnHitAll(di, hb.healthComponent.gameObject);
        }

        internal static Collider[] Near(Vector3 p, float r) =>
            Physics.OverlapSphere(p, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
    }

    // Hits every enemy hurt box inside the group's boxes, each health component once per attack.
    public class OverlapAttack
    {
        public GameObject attacker, inflictor, hitEffectPrefab;
        public TeamIndex teamIndex;
        public float damage = 1f, procCoefficient = 1f, pushAwayForce;
        public Vector3 forceVector;
        public bool isCrit;
        public HitBoxGroup hitBoxGroup;
        public DamageTypeCombo damageType;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            bool hit = false;
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                Transform t = box.transform;
                // Candidates come from the sphere that encloses the scaled box, and Touches then
                // tests them with closest points. The game instead queries an overlap of the
                // oriented box itself.
                float reach = (t.TransformPoint(new Vector3(0.5f, 0.5f, 0.5f)) - t.position).magnitude;
                foreach (var c in AttackRules.Near(t.position, reach))
                {
                    var hb = AttackRules.Victim(c, teamIndex, attacker);
                    if (!hb || ignoredHealthComponentList.Contains(hb.healthComponent) || !Touches(t, c)) continue;
                    ignoredHealthComponentList.Add(hb.healthComponent);
                    hitResults?.Add(hb);
                    hit = true;
                    Vector3 p = hb.transform.position;
                    Vector3 push = p - (attacker ? attacker.transform.position : t.position);
                    var di = new DamageInfo
                    {
                        attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, procCoefficient = procCoefficient,
                        force = forceVector + push.normalized * pushAwayForce, damageType = damageType, position = p,
                    };
                    AttackRules.Deal(hb, di, this);
                    if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = p }, true);
                    if (impactSound != NetworkSoundEventIndex.Invalid) EffectManager.SimpleSoundEffect(impactSound, p, true);
                }
            }
            return hit;
        }

        // The box and the collider touch when the collider's point nearest the box centre lies in
        // the box, or the box's point nearest the collider's centre lies in the collider.
        static bool Touches(Transform box, Collider c)
        {
            if (Inside(box.InverseTransformPoint(c.ClosestPoint(box.position)))) return true;
            Vector3 l = box.InverseTransformPoint(c.transform.position);
            Vector3 p = box.TransformPoint(new Vector3(Mathf.Clamp(l.x, -0.5f, 0.5f), Mathf.Clamp(l.y, -0.5f, 0.5f), Mathf.Clamp(l.z, -0.5f, 0.5f)));
            return (c.ClosestPoint(p) - p).sqrMagnitude < 1e-4f;
        }

        static bool Inside(Vector3 l) => Mathf.Abs(l.x) <= 0.5f && Mathf.Abs(l.y) <= 0.5f && Mathf.Abs(l.z) <= 0.5f;
    }

    // A sphere of damage: one hit per health component, at its nearest hurt box, with falloff.
    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct HitPoint { public HurtBox hurtBox; public Vector3 hitPosition; public float distanceSqr; }
        public struct Result { public int hitCount; public HitPoint[] hitPoints; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position, bonusForce;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        public Result Fire()
        {
            var best = new Dictionary<HealthComponent, HitPoint>();
            foreach (var c in AttackRules.Near(position, radius))
            {
                var hb = AttackRules.Victim(c, teamIndex, attacker);
                if (!hb) continue;
                Vector3 p = hb.transform.position;
                float d2 = (p - position).sqrMagnitude;
                if (!best.TryGetValue(hb.healthComponent, out var old) || d2 < old.distanceSqr)
                    best[hb.healthComponent] = new HitPoint { hurtBox = hb, hitPosition = p, distanceSqr = d2 };
            }
            var hits = best.Values.OrderBy(h => h.distanceSqr).ToArray();
            foreach (var h in hits)
            {
                float f = Falloff(Mathf.Sqrt(h.distanceSqr));
                var di = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * f, crit = crit, procCoefficient = procCoefficient,
                    force = (h.hitPosition - position).normalized * (baseForce * f) + bonusForce, damageType = damageType,
                    damageColorIndex = damageColorIndex, position = h.hitPosition,
                };
                AttackRules.Deal(h.hurtBox, di, this);
            }
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }

        float Falloff(float dist)
        {
            switch (falloffModel)
            {
                case FalloffModel.Linear: return 1f - Mathf.Clamp01(dist / Mathf.Max(radius, 1e-4f));
                case FalloffModel.SweetSpot: return dist > radius * 0.5f ? 0.25f : 1f;
                default: return 1f;
            }
        }
    }

    // Rays (or thick rays) from origin along the aim: each damages the first enemy hurt box it
    // reaches before a wall; hurt boxes of the owner's team are passed through.
    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        /// <summary>
        /// tracerEffectPrefab and muzzleName are never read in this stub, so no tracer is drawn.
        /// The game spawns the tracer from the named muzzle.
        /// </summary>
        public GameObject owner, weapon, hitEffectPrefab, tracerEffectPrefab;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread, damage = 1f, force, maxDistance = 200f, radius, procCoefficient = 1f;
        public uint bulletCount = 1;
        public bool smartCollision, isCrit;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public LayerMask stopperMask;
        public string muzzleName;

        public void Fire()
        {
            TeamIndex team = owner && owner.GetComponent<TeamComponent>() ? owner.GetComponent<TeamComponent>().teamIndex : TeamIndex.None;
            for (uint i = 0; i < bulletCount; i++) FireOne(Spread(aimVector.normalized), team);
        }

        Vector3 Spread(Vector3 aim)
        {
            if (maxSpread <= 0f) return aim;
            Vector3 side = Vector3.Cross(aim, Vector3.up);
            if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
            Vector3 tilted = Quaternion.AngleAxis(UnityEngine.Random.Range(minSpread, maxSpread), side.normalized) * aim;
            return Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim) * tilted;
        }

        void FireOne(Vector3 dir, TeamIndex team)
        {
            int mask = stopperMask | LayerIndex.CommonMasks.bullet;
            var hits = radius > 0f
                ? Physics.SphereCastAll(origin, radius, dir, maxDistance, mask, QueryTriggerInteraction.Collide)
                : Physics.RaycastAll(origin, dir, maxDistance, mask, QueryTriggerInteraction.Collide);
            foreach (var hit in hits.OrderBy(h => h.distance))
            {
                var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                if (hb && hb.healthComponent && !AttackRules.Victim(hit.collider, team, owner)) continue;   // own side: passes through
                if (hb && hb.healthComponent)
                    AttackRules.Deal(hb, new DamageInfo
                    {
                        attacker = owner, inflictor = weapon, damage = damage * Falloff(hit.distance), crit = isCrit, procCoefficient = procCoefficient,
                        force = dir * force, damageType = damageType, position = hit.point,
                    });
                if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = hit.point }, true);
                return;
            }
        }

        // DefaultBullet: full damage to 25 m, half from 60 m. Buckshot: full to 7 m, a quarter from 25 m.
        float Falloff(float d)
        {
            switch (falloffModel)
            {
                case FalloffModel.DefaultBullet: return 0.5f + 0.5f * Mathf.Clamp01((60f - d) / 35f);
                case FalloffModel.Buckshot: return 0.25f + 0.75f * Mathf.Clamp01((25f - d) / 18f);
                default: return 1f;
            }
        }
    }

    // Enemy hurt boxes in a cone and range from an origin, with optional line of sight, sorted.
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public TeamMask teamMaskFilter;
        public bool filterByLoS = true, filterByDistinctEntity;
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;
        List<(HurtBox hb, float dist, float angle)> found = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            found = new List<(HurtBox, float, float)>();
            var seen = new HashSet<HealthComponent>();
            // The range is capped at 1000 and hurt boxes are found by physics overlap, so any hurt
            // box on the layer counts. The game walks its own list of bullseye hurt boxes instead.
            float range = Mathf.Min(maxDistanceFilter, 1000f);
            foreach (var c in AttackRules.Near(searchOrigin, range))
            {
                var hb = c.GetComponent<HurtBox>();
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || !teamMaskFilter.HasTeam(hb.teamIndex)) continue;
                Vector3 to = hb.transform.position - searchOrigin;
                float dist = to.magnitude, angle = searchDirection == Vector3.zero ? 0f : Vector3.Angle(searchDirection, to);
                if (dist > maxDistanceFilter || angle > maxAngleFilter) continue;
                if (filterByLoS && Physics.Linecast(searchOrigin, hb.transform.position, out RaycastHit _, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                found.Add((hb, dist, angle));
            }
            switch (sortMode)
            {
                case SortMode.Distance: found = found.OrderBy(f => f.dist).ToList(); break;
                case SortMode.Angle: found = found.OrderBy(f => f.angle).ToList(); break;
                case SortMode.DistanceAndAngle: found = found.OrderBy(f => f.dist * (1f + f.angle / 45f)).ToList(); break;
            }
            if (filterByDistinctEntity) found = found.Where(f => seen.Add(f.hb.healthComponent)).ToList();
        }

        public void FilterOutGameObject(GameObject go) => found.RemoveAll(f => f.hb.healthComponent.gameObject == go);
        public IEnumerable<HurtBox> GetResults() => found.Select(f => f.hb).ToList();
    }

    // Keeps the best enemy along the body's aim as its target, re-picked trackerUpdateFrequency times a second.
    public class HuntressTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 60f, maxTrackingAngle = 30f, trackerUpdateFrequency = 10f;
        /// <summary>
        /// trackingPrefab is never read here, so nothing marks the target on screen. The game's
        /// tracker shows an indicator built from this prefab over the current target.
        /// </summary>
        public GameObject trackingPrefab;
        HurtBox target;
        float stopwatch;

        public HurtBox GetTrackingTarget() => target;

        void OnDisable() => target = null;

        void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch < 1f / Mathf.Max(trackerUpdateFrequency, 0.01f)) return;
            stopwatch = 0f;
            var input = GetComponent<InputBankTest>();
            var team = GetComponent<TeamComponent>();
            if (!input) return;
            Ray aim = input.GetAimRay();
            var search = new BullseyeSearch
            {
                searchOrigin = aim.origin, searchDirection = aim.direction, maxDistanceFilter = maxTrackingDistance,
                maxAngleFilter = maxTrackingAngle, sortMode = BullseyeSearch.SortMode.Distance, filterByLoS = true,
                teamMaskFilter = TeamMask.GetEnemyTeams(team ? team.teamIndex : TeamIndex.None),
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            target = search.GetResults().FirstOrDefault();
        }
    }
}
