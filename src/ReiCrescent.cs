/*
 * Fires a crescent-shaped slash projectile. It moves forward each physics step and ends on a
 * timer, on hitting world geometry, or, in its non-wave form, on touching an enemy. The wave form
 * deals damage continuously through an OverlapAttack and reports each tick's hits to onCut. The
 * non-wave form can home on a target and deals one blast damage on impact. A visual-only copy is
 * also registered with ReiEcho.Replay. Fire creates the object, then the caller sets the public
 * fields, and Start reads them to build the mesh, trail and hitbox.
 */
using RoR2;
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;
using static RoR2.BlastAttack;

namespace EvriNia.Survivors.Rei
{
    public class ReiCrescent : MonoBehaviour
    {
        /// <summary>
        /// Once owner is destroyed, the next FixedUpdate ends the crescent, and visual replays do
        /// nothing.
        /// </summary>
        public GameObject owner;
        public TeamIndex team;
        public float damage;
        public float roll;
        public bool crit, wave, amped, glint;
        public bool visualOnly;
        /// <summary>
        /// Called once per hurt box that the wave's OverlapAttack reports in a tick. The non-wave
        /// form never calls it.
        /// </summary>
        public Action<HealthComponent> onCut;
        public HurtBox target;
        public float procCoefficient = 1f;
        public float speed = 45f;
        public float life = 0.45f;
        /// <summary>
        /// Radians per second that homing may turn dir. At 10 with a 0.02 s step, dir turns at most
        /// 0.2 rad (about 11.5°) per tick.
        /// </summary>
        public float turnRate = 10f;
        public float size = 1f;
        public DamageTypeCombo damageType = DamageTypeCombo.GenericPrimary;

        private Vector3 dir;
        private float age;
        private Mesh mesh;
        private TrailRenderer trail;
        private OverlapAttack attack;
        /// <summary>
        /// Reused buffer for OverlapAttack.Fire results, cleared every tick before filling.
        /// </summary>
        private readonly List<HurtBox> hits = new List<HurtBox>();

        /// <summary>
        /// The team comes from the owner's TeamComponent and falls back to Player when there is no
        /// owner, body or team component. Start runs before the first FixedUpdate, so settings the
        /// caller assigns right after this call are still picked up.
        /// </summary>
        public static ReiCrescent Fire(GameObject owner, Vector3 pos, Vector3 dir, float roll)
        {
            ReiCrescent c = new GameObject("ReiCrescent").AddComponent<ReiCrescent>();
            c.transform.position = pos;
            c.owner = owner;
            c.dir = dir.normalized;
            c.roll = roll;
            CharacterBody b = owner ? owner.GetComponent<CharacterBody>() : null;
            c.team = b && b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.Player;
            return c;
        }

        void Start()
        {
            // Visual copies skip this block, so a replay never schedules another replay. The
            // values are captured into locals so that the replayed copy uses the settings as they
            // were at launch.
            if (!visualOnly && owner)
            {
                Vector3 p0 = transform.position, d0 = dir;
                float r0 = roll, sz = size, sp = speed, lf = life;
                bool wv = wave, amp = amped;
                ReiEcho.Replay(owner, () =>
                {
                    if (!owner) return;
                    ReiCrescent c = Fire(owner, p0, d0, r0);
                    c.visualOnly = true;
                    c.wave = wv; c.size = sz; c.speed = sp; c.life = lf; c.amped = amp;
                });
            }
            MeshFilter mf = gameObject.AddComponent<MeshFilter>();
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            // Without the toon material, the plain slash-trail material is used. BuildArc then
            // gets a thicker band (inner radius 0.35 instead of 0.15) and default vertex colours
            // and UVs.
            Material toon = ReiFX.Toon ? ReiFX.ToonMat("fxs_edge", amped ? Pal.Warn : Pal.Cyan) : null;
            mr.sharedMaterial = toon ? toon : ReiAssets.slashTrailMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            float arc = wave ? 150f : 120f;
            mesh = BuildArc(arc, (toon ? 0.15f : 0.35f) * size, (toon ? 1.1f : 1f) * size, wave ? 20 : 12, amped, toon);
            mf.sharedMesh = mesh;

            // The trail lives on a child object so that Burst can detach it and let it fade after
            // the crescent is destroyed.
            if (ReiAssets.speedTrailMaterial)
            {
                GameObject t = new GameObject("trail");
                t.transform.SetParent(transform, false);
                trail = t.AddComponent<TrailRenderer>();
                trail.material = ReiAssets.speedTrailMaterial;
                trail.time = wave ? 0.25f : 0.15f;
                trail.minVertexDistance = 0.1f;
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, (wave ? 1.2f : 0.35f) * size), new Keyframe(1f, 0f));
                trail.colorGradient = new Gradient { colorKeys = new[] { new GradientColorKey(amped ? new Color(1f, 0.8f, 1f) : new Color(0.8f, 1f, 1f), 0f), new GradientColorKey(ReiAssets.Magenta, 1f) }, alphaKeys = new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) } };
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // hitbox only on the wave, so the echo never deals damage
            if (wave && !visualOnly)
            {
                GameObject hb = new GameObject("ReiWaveHitbox");
                hb.transform.SetParent(transform, false);
                hb.transform.localPosition = new Vector3(0f, 0f, 0.4f * size);
                // At size 1 the box is 2 wide, 2.3 tall and 1.6 deep, centred 0.4 ahead of the
                // crescent.
                hb.transform.localScale = new Vector3(2f * size, 1.8f + 0.5f * size, 1.6f * size);
                HitBox box = hb.AddComponent<HitBox>();
                HitBoxGroup grp = gameObject.AddComponent<HitBoxGroup>();
                grp.groupName = "ReiWave";
                grp.hitBoxes = new[] { box };

                attack = new OverlapAttack
                {
                    attacker = owner,
                    inflictor = owner,
                    teamIndex = team,
                    damage = damage,
                    procCoefficient = procCoefficient,
                    isCrit = crit,
                    hitBoxGroup = grp,
                    hitEffectPrefab = ReiAssets.zipImpactEffect,
                    pushAwayForce = 400f,
                    damageType = damageType,
                    impactSound = ReiAssets.swordImpactSound ? ReiAssets.swordImpactSound.index : unchecked((RoR2.Audio.NetworkSoundEventIndex)(-1))
                };
                if (glint) DamageAPI.AddModdedDamageType(attack, ReiGlint.Mark);
            }
            Orient();
        }

        /// <summary>
        /// LookRotation needs a non-zero direction, so a near-zero dir keeps the last rotation.
        /// Roll spins the arc around its flight axis.
        /// </summary>
        void Orient()
        {
            if (dir.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(dir, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
        }

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            age += dt;
            // Expiry and owner loss end the crescent without impact, so no blast is fired.
            if (age >= life || !owner) { Burst(transform.position, false); return; }

            // Homing applies only to the non-wave form and stops once the target dies. After that,
            // dir stays where it last pointed.
            if (!wave && target && target.healthComponent && target.healthComponent.alive)
            {
                Vector3 to = target.transform.position - transform.position;
                dir = Vector3.RotateTowards(dir, to.normalized, turnRate * dt, 0f).normalized;
            }
            Vector3 step = dir * speed * dt;
            // The ray covers exactly this tick's travel distance, so thin walls cannot be skipped.
            // On a hit, the crescent is placed at the contact point before bursting.
            if (Physics.Raycast(transform.position, dir, out RaycastHit hit, step.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                Burst(hit.point, true);
                return;
            }
            transform.position += step;
            Orient();

            if (wave)
            {
                hits.Clear();
                if (attack != null && attack.Fire(hits))
                    foreach (var h in hits) if (h && h.healthComponent) onCut?.Invoke(h.healthComponent);
            }
            else
            {
                Vector3 c = transform.position;
                float r = 0.9f * size;
                // Triggers are included, and the first living hurt box that is not on the
                // crescent's team and not owned by the owner ends the flight. Visual-only copies
                // also stop here, but Burst deals no damage for them.
                foreach (Collider col in Physics.OverlapSphere(c, r, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hb = col.GetComponent<HurtBox>();
                    if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
                    if (hb.teamIndex == team) continue;
                    if (owner && hb.healthComponent.gameObject == owner) continue;
                    Burst(transform.position, true);
                    return;
                }
            }
        }

        void Burst(Vector3 p, bool impact)
        {
            // Only a non-visual, non-wave crescent that actually struck something deals damage.
            // The blast hits everything within 1.8 × size at full damage, with no falloff, and
            // never the attacker.
            if (!wave && impact && owner && !visualOnly)
            {
                new BlastAttack
                {
                    attacker = owner,
                    inflictor = owner,
                    teamIndex = team,
                    baseDamage = damage,
                    baseForce = 200f,
                    position = p,
                    radius = 1.8f * size,
                    falloffModel = FalloffModel.None,
                    procCoefficient = procCoefficient,
                    crit = crit,
                    damageType = damageType,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                }.Fire();
                if (ReiAssets.zipImpactEffect)
                    EffectManager.SpawnEffect(ReiAssets.zipImpactEffect, new EffectData
                    {
                        origin = p,
                        rotation = Util.QuaternionSafeLookRotation(dir),
                        scale = 1.1f
                    }, true);
                Util.PlaySound("Play_Rei_Slash_Hit", owner);
            }
            // Unparenting keeps the trail visible while it fades. It is destroyed after its own
            // fade time.
            if (trail) { trail.transform.SetParent(null, true); trail.emitting = false; Destroy(trail.gameObject, trail.time); }
            // Meshes created in code are not freed with their GameObject, so the one from BuildArc
            // is destroyed explicitly.
            if (mesh) Destroy(mesh);
            Destroy(gameObject);
        }

        // Vertices lie in the XZ plane, Z forward.
        private static Mesh BuildArc(float arcDeg, float inner, float outer, int seg, bool amped, bool toon)
        {
            // Builds a band of seg + 1 vertex pairs. Even indices are the inner edge and odd
            // indices the outer edge. Subtracting outer × pull shifts the band back, so its front
            // centre sits 0.4 × outer ahead of the pivot.
            Mesh m = new Mesh { name = "ReiCrescent" };
            int n = seg + 1;
            var v = new Vector3[n * 2]; var c = new Color[n * 2]; var uv = new Vector2[n * 2];
            Color body = amped ? new Color(1f, 0.85f, 1f) : new Color(0.85f, 1f, 1f);
            Color tip = amped ? new Color(1f, 0.2f, 0.7f) : ReiAssets.Cyan;
            const float pull = 0.6f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / seg;
                float ang = Mathf.Deg2Rad * Mathf.Lerp(-arcDeg / 2f, arcDeg / 2f, t);
                float s = Mathf.Sin(t * Mathf.PI);
                // The inner radius narrows toward the middle. With outer 1 and inner 0.35: at the
                // tips (s = 0) it is 0.87, giving a 0.13-thick edge, and at the centre (s = 1) it
                // is 0.35, giving 0.65.
                float radius = Mathf.Lerp(outer, inner, 0.2f + 0.8f * s);
                v[i * 2] = new Vector3(Mathf.Sin(ang) * radius, 0f, Mathf.Cos(ang) * radius - outer * pull);
                v[i * 2 + 1] = new Vector3(Mathf.Sin(ang) * outer, 0f, Mathf.Cos(ang) * outer - outer * pull);

                // The tips are tinted with the tip colour and are faint (alpha 0.2). The centre
                // uses the body colour at full alpha, and the inner edge gets 40% of that alpha.
                Color edge = Color.Lerp(tip, body, s);
                edge.a = Mathf.Lerp(0.2f, 1f, s);
                c[i * 2] = edge * new Color(1f, 1f, 1f, 0.4f);
                c[i * 2 + 1] = edge;

                uv[i * 2] = new Vector2(t, 0f);
                uv[i * 2 + 1] = new Vector2(t, 1f);

                // Toon meshes map u over 14% to 70% of one atlas cell and v over its full height.
                // The vertex colours are white, so the material alone sets the colour.
                if (toon)
                {
                    Rect cell = ReiFX.Cell(2, 8, 1);
                    float u = cell.x + Mathf.Lerp(0.14f, 0.7f, t) * cell.width;
                    uv[i * 2] = new Vector2(u, cell.y);
                    uv[i * 2 + 1] = new Vector2(u, cell.yMax);
                    c[i * 2] = c[i * 2 + 1] = Color.white;
                }
            }
            // Each segment gets two triangles per quad face and the same two with reversed
            // winding, which is 12 indices. This keeps the arc visible from both sides.
            int[] tri = new int[seg * 12];
            for (int i = 0; i < seg; i++)
            {
                int a = i * 2, b = a + 1, d = a + 2, e = a + 3;
                int o = i * 12;
                tri[o] = a; tri[o + 1] = b; tri[o + 2] = d; tri[o + 3] = d; tri[o + 4] = b; tri[o + 5] = e;
                tri[o + 6] = d; tri[o + 7] = b; tri[o + 8] = a; tri[o + 9] = e; tri[o + 10] = b; tri[o + 11] = d;
            }
            m.vertices = v; m.colors = c; m.uv = uv; m.triangles = tri;
            m.RecalculateBounds();
            return m;
        }
    }
}
