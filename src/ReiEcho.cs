/*
 * Repeats hits and queued actions after a short delay for a body carrying the echo buff, and draws
 * a tinted afterimage of that body lagging behind it. Once Hook has reserved the damage tag and
 * subscribed OnDamage, each qualifying server-side hit is copied into a scaled, tagged DamageInfo
 * and stored in the attacker component's hits list. FixedUpdate later applies each copy and fires
 * on-hit events. Actions given to Replay or ReplayNear go into the pending list, and Update runs
 * them with the static replaying flag set, so a replayed action cannot queue another replay. Each
 * frame, UpdateGhost also samples the body into a ring of snapshots and draws the one that is old
 * enough.
 */
using System;
using System.Collections.Generic;
using RoR2;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Rei
{
    // While the echo buff is up, every hit on an enemy lands again after Delay at
    // DamageMult damage and ProcMult proc coefficient. With the trail buff, two more
    // echoes follow at TrailDelays for TrailMult of the hit's damage. Queued actions
    // (Replay / ReplayNear) are played back the same way.
    public class ReiEcho : MonoBehaviour
    {
        /// <summary>
        /// Delay sets the lag for three things: replayed actions, echoed hits and the main
        /// afterimage.
        /// </summary>
        public const float Delay = 0.2f;
        public const float Duration = 7f;
        public const float DamageMult = 0.35f;
        public const float ProcMult = 0.5f;
        public const float Cooldown = 16f;
        public const int Charges = 3;
        public static BuffDef buff;
        public static BuffDef trailBuff;
        public const float TrailMult = 0.2f;
        /// <summary>
        /// Each entry adds one trail echo, and UpdateGhost reads indices 0 and 1, so the array
        /// needs at least two entries.
        /// </summary>
        public static readonly float[] TrailDelays = new[] { 0.4f, 0.6f };
        public static DamageAPI.ModdedDamageType EchoDamage;
        /// <summary>
        /// Shared by every instance, and only true while Update is running a pending action.
        /// </summary>
        private static bool replaying;

        CharacterBody body;
        public bool Active => body && buff && body.HasBuff(buff);
        public bool Trail => Active && trailBuff && body.HasBuff(trailBuff);

        void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// The registry of enabled components that ReplayNear scans.
        /// </summary>
        void OnEnable() { all.Add(this); }
        /// <summary>
        /// Disabling also frees this component's baked ghost meshes.
        /// </summary>
        void OnDisable() { all.Remove(this); ClearGhost(); }
        static readonly List<ReiEcho> all = new List<ReiEcho>();

        struct Pending { public float at; public Action act; }
        readonly List<Pending> pending = new List<Pending>();

        // queues an action for this body to replay after Delay
        public static void Replay(GameObject owner, Action act)
        {
            // Returns early during a replay, so an action that calls Replay again is not re-queued
            // and cannot chain forever.
            if (replaying || !owner || act == null) return;
            var e = owner.GetComponent<ReiEcho>();
            if (!e || !e.Active) return;
            e.Queue(act);
        }

        void Queue(Action act)
        {
            // At Time.time 10 with the trail buff, the same action is queued for 10.2, 10.4 and
            // 10.6, with no scaling on any of them.
            pending.Add(new Pending { at = Time.time + Delay, act = act });
            if (Trail)
                foreach (float d in TrailDelays)
                    pending.Add(new Pending { at = Time.time + d, act = act });
        }

        // nearest active echo to a world point — for events that follow the fight, not one owner
        public static void ReplayNear(Vector3 p, Action act)
        {
            if (replaying || act == null) return;
            ReiEcho best = null;
            // Search radius of 22 units, kept squared (484). A strictly smaller distance is needed
            // to replace the current best, so on a tie the earlier entry in the list wins.
            float bd = 22f * 22f;
            foreach (var e in all)
            {
                if (!e || !e.Active) continue;
                float d = (e.body.corePosition - p).sqrMagnitude;
                if (d < bd) { bd = d; best = e; }
            }
            if (best) best.Queue(act);
        }

        public static bool Replaying => replaying;

        void Update()
        {
            // RemoveAt with i-- keeps the index on the next entry, so due actions run in queue
            // order within a single frame.
            for (int i = 0; i < pending.Count; i++)
            {
                if (Time.time < pending[i].at) continue;
                var p = pending[i];
                pending.RemoveAt(i--);
                replaying = true;
                // The failure is only logged and the entry stays removed, and finally always
                // clears the flag so Replay is not left blocked.
                try { p.act(); }
                catch (Exception e) { Log.Warning("[Rei] echo replay failed: " + e.Message); }
                finally { replaying = false; }
            }
            UpdateGhost();
        }

        public static void Hook()
        {
            EchoDamage = DamageAPI.ReserveDamageType();
            GlobalEventManager.onServerDamageDealt += OnDamage;
        }

        // Afterimage: a tinted silhouette of the body drawn Delay behind the present.
        // Ring of snapshots (baked skinned meshes, blade meshes) sampled at 30Hz,
        // fading out when the buff ends. Visual only.
        class Snap
        {
            public float t;
            public int count;
            public Mesh[] baked = new Mesh[12];
            public Mesh[] meshes = new Mesh[12];
            public Matrix4x4[] matrices = new Matrix4x4[12];
        }

        /// <summary>
        /// At 30 samples per second, 26 slots hold about 0.87 s of history, which covers the 0.6 s
        /// oldest trail delay.
        /// </summary>
        const int RingSize = 26;
        readonly Snap[] ring = new Snap[RingSize];
        /// <summary>
        /// A value of -1 means the ring is empty, and both drawing and clearing check for it.
        /// </summary>
        int head = -1;
        const float SampleEvery = 1f / 30f;
        float sampleClock;
        /// <summary>
        /// Starting far in the past keeps capturing false until the buff first appears.
        /// </summary>
        float endTime = -10f;       // last time the echo buff was up
        float trailEnd = -10f;
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        float ghostAlpha;
        float trailAlpha;
        static Material ghostMat;
        MaterialPropertyBlock block;
        MaterialPropertyBlock[] blocks;
        CharacterModel model;
        readonly List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
        readonly List<MeshRenderer> blades = new List<MeshRenderer>();
        float collectClock;

        void OnDestroy() { ClearGhost(); }

        /// <summary>
        /// The caps of 9 skinned renderers and 3 blades add up to 12, which matches the size of
        /// each Snap array.
        /// </summary>
        void CollectRenderers()
        {
            skins.Clear();
            blades.Clear();
            if (!model && body && body.modelLocator && body.modelLocator.modelTransform)
                model = body.modelLocator.modelTransform.GetComponent<CharacterModel>();
            if (!model) return;
            var infos = model.baseRendererInfos;
            for (int i = 0; i < infos.Length; i++)
            {
                var r = infos[i].renderer as SkinnedMeshRenderer;
                if (r && r.enabled && r.gameObject.activeInHierarchy && r.sharedMesh && skins.Count < 9)
                    skins.Add(r);
            }
            // blade meshes, without the blade trail
            foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(false))
                if (mr && mr.name.StartsWith("ReiBlade") && !mr.name.StartsWith("ReiBladeTrail") && blades.Count < 3)
                    blades.Add(mr);
        }

        void Capture()
        {
            // The clock is reset to 0.5 and loses SampleEvery per capture, so renderers are
            // re-collected every 15 captures, or at once while none were found.
            collectClock -= SampleEvery;
            if (collectClock <= 0f || skins.Count == 0)
            {
                collectClock = 0.5f;
                CollectRenderers();
            }
            // The oldest slot is overwritten, and its Snap and baked meshes are reused instead of
            // allocated again.
            head = (head + 1) % RingSize;
            var s = ring[head] ?? (ring[head] = new Snap());
            s.t = Time.time;
            s.count = 0;
            for (int i = 0; i < skins.Count && s.count < s.baked.Length; i++)
            {
                var r = skins[i];
                Mesh m = s.baked[s.count] ?? (s.baked[s.count] = new Mesh { name = "ReiEchoBake" });
                // With useScale the scale is baked into the vertices, so the matrix below uses
                // unit scale. If baking throws, count is not advanced and the mesh slot is reused
                // by the next renderer.
                try { r.BakeMesh(m, true); } // useScale
                catch { continue; }
                s.meshes[s.count] = m;
                s.matrices[s.count] = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                s.count++;
            }
            foreach (var mr in blades)
            {
                if (s.count >= s.baked.Length) break;
                var mf = mr.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) continue;
                s.meshes[s.count] = mf.sharedMesh;
                // Blade meshes are shared and unscaled, so their full transform, scale included,
                // goes into the matrix.
                s.matrices[s.count] = mr.transform.localToWorldMatrix;
                s.count++;
            }
        }

        void UpdateGhost()
        {
            bool active = Active, trail = Trail;
            if (active) endTime = Time.time;
            if (trail) trailEnd = Time.time;
            // Sampling goes on for 0.65 s after the buff ends, so there are still snapshots to
            // draw while the ghosts fade.
            bool capturing = active || Time.time - endTime < 0.65f;
            // The fade takes about 0.17 s in at a rate of 6 per second and about 0.33 s out at 3
            // per second.
            ghostAlpha = Mathf.MoveTowards(ghostAlpha, active ? 1f : 0f, Time.deltaTime * (active ? 6f : 3f));
            trailAlpha = Mathf.MoveTowards(trailAlpha, trail ? 1f : 0f, Time.deltaTime * (trail ? 6f : 3f));
            // Once nothing is sampled and both layers are invisible, the meshes are freed a single
            // time, and the head check stops this from repeating.
            if (!capturing && ghostAlpha <= 0f && trailAlpha <= 0f)
            {
                if (head >= 0) ClearGhost();
                return;
            }
            if (capturing)
            {
                sampleClock -= Time.deltaTime;
                if (sampleClock <= 0f)
                {
                    sampleClock = SampleEvery;
                    Capture();
                }
            }
            var mat = GhostMat();
            // Nothing is drawn until a source material exists and at least one snapshot has been
            // taken.
            if (!mat || head < 0) return;
            if (blocks == null)
                blocks = new MaterialPropertyBlock[] { new MaterialPropertyBlock(), new MaterialPropertyBlock(), new MaterialPropertyBlock() };
            DrawGhost(Delay, new Color(1f, 0.35f, 0.9f, 0.85f * ghostAlpha), blocks[0], mat);
            if (trailAlpha > 0f) // trail echoes, dimmer each
            {
                DrawGhost(TrailDelays[0], new Color(0.8f, 0.35f, 1f, 0.6f * trailAlpha), blocks[1], mat);
                DrawGhost(TrailDelays[1], new Color(0.55f, 0.35f, 1f, 0.42f * trailAlpha), blocks[2], mat);
            }
        }

        /// <summary>
        /// Walks the ring from newest to oldest and draws the newest snapshot at least delay old.
        /// For example, at time 5.0 with delay 0.2, a snapshot at 4.83 is skipped and one at 4.80
        /// is drawn. If no snapshot is old enough yet, nothing appears.
        /// </summary>
        void DrawGhost(float delay, Color col, MaterialPropertyBlock blk, Material mat)
        {
            if (col.a <= 0.001f) return;
            float target = Time.time - delay;
            Snap ghost = null;
            for (int i = 0; i < RingSize; i++)
            {
                // Wraps backwards: with head 2 and i 5 this reads slot 23.
                var s = ring[(head - i + RingSize) % RingSize];
                if (s != null && s.count > 0 && s.t <= target) { ghost = s; break; }
            }
            if (ghost == null) return;
            blk.SetColor(TintId, col);
            blk.SetColor(ColorId, col);
            for (int i = 0; i < ghost.count; i++)
            {
                var m = ghost.meshes[i];
                if (!m) continue;
                for (int sm = 0; sm < m.subMeshCount; sm++)
                    Graphics.DrawMesh(m, ghost.matrices[i], mat, 0, null, sm, blk, ShadowCastingMode.Off, false);
            }
        }

        void ClearGhost()
        {
            for (int i = 0; i < RingSize; i++)
            {
                var s = ring[i];
                if (s == null) continue;
                // Only baked meshes are destroyed. Blade entries in meshes are shared meshes and
                // are left alone.
                foreach (var m in s.baked) if (m) Destroy(m);
                ring[i] = null;
            }
            head = -1;
        }

        /// <summary>
        /// One material is shared by all instances and built on the first call that finds
        /// DashOverlay or GlowMat. Until then every call tries again and returns null.
        /// </summary>
        static Material GhostMat()
        {
            if (ghostMat) return ghostMat;
            var src = ReiFX.DashOverlay ? ReiFX.DashOverlay : ReiFX.GlowMat;
            if (!src) return null;
            ghostMat = new Material(src) { name = "matReiEchoGhost" };
            foreach (var p in new[] { "_TintColor", "_Color" })
                if (ghostMat.HasProperty(p)) ghostMat.SetColor(p, new Color(1f, 0.35f, 0.9f, 1f));
            return ghostMat;
        }

        struct PendingHit
        {
            public float at;
            public DamageInfo info;
            public HealthComponent victim;
        }
        readonly List<PendingHit> hits = new List<PendingHit>();

        static void OnDamage(DamageReport r)
        {
            // Hits on oneself are ignored, as are reports missing an attacker body or a victim.
            if (r == null || r.damageInfo == null || !r.attackerBody || !r.victim || r.victimBody == r.attackerBody) return;
            if (!buff || !r.attackerBody.HasBuff(buff)) return;
            var d = r.damageInfo;
            // Echo hits carry this tag, so the damage FixedUpdate deals comes back through here
            // and is dropped.
            if (DamageAPI.HasModdedDamageType(d, EchoDamage)) return; // an echo hit calls no further echo
            if (r.dotType != DotController.DotIndex.None) return;     // DoT ticks don't echo
            if (d.damage <= 0f || d.rejected) return;
            var echo = r.attackerBody.GetComponent<ReiEcho>();
            if (!echo) return;
            var info = new DamageInfo
            {
                attacker = d.attacker, inflictor = d.attacker,
                damage = d.damage / (ReiGlint.Amplified(d) ? 1.2f : 1f) * DamageMult, // stripped so a Glinted echo isn't amplified a second time
                crit = d.crit, position = d.position,
                force = d.force * 0.3f, procCoefficient = d.procCoefficient * ProcMult,
                damageType = d.damageType, damageColorIndex = DamageColorIndex.Bleed,
                procChainMask = d.procChainMask,
            };
            DamageAPI.AddModdedDamageType(info, EchoDamage);
            // Due times use fixedTime because FixedUpdate consumes them, while actions use
            // Time.time in Update.
            echo.hits.Add(new PendingHit { at = Time.fixedTime + Delay, info = info, victim = r.victim });
            if (trailBuff && r.attackerBody.HasBuff(trailBuff))
                foreach (float dl in TrailDelays)
                {
                    var trailInfo = new DamageInfo
                    {
                        attacker = info.attacker, inflictor = info.inflictor,
                        damage = info.damage / DamageMult * TrailMult, crit = info.crit, position = info.position,
                        force = info.force, procCoefficient = info.procCoefficient,
                        damageType = info.damageType, damageColorIndex = DamageColorIndex.Bleed,
                        procChainMask = info.procChainMask,
                    };
                    DamageAPI.AddModdedDamageType(trailInfo, EchoDamage);
                    echo.hits.Add(new PendingHit { at = Time.fixedTime + dl, info = trailInfo, victim = r.victim });
                }
        }

        // TakeDamage alone doesn't run on-hit effects, so they are fired here for each echo hit.
        static float nextHitFx; // throttles the echo's hit spark
        void FixedUpdate()
        {
            // Hits are only queued from the server damage event and only applied on the server.
            if (!NetworkServer.active || hits.Count == 0) return;
            for (int i = 0; i < hits.Count; i++)
            {
                var h = hits[i];
                if (Time.fixedTime < h.at) continue;
                hits.RemoveAt(i--);
                // An echo whose victim is gone or dead is dropped without applying anything.
                if (!h.victim || !h.victim.alive) continue;
                if (h.victim.body) h.info.position = h.victim.body.corePosition; // it may have moved in the meantime
                // TakeDamage does not run on-hit effects, so OnHitEnemy and OnHitAll follow,
                // passing the tagged info.
                h.victim.TakeDamage(h.info);
                if (GlobalEventManager.instance)
                {
                    GlobalEventManager.instance.OnHitEnemy(h.info, h.victim.gameObject);
                    GlobalEventManager.instance.OnHitAll(h.info, h.victim.gameObject);
                }
                // nextHitFx is static, so all instances together spawn at most one spark per 0.08
                // s.
                if (ReiFX.SlashHit && Time.time >= nextHitFx)
                {
                    nextHitFx = Time.time + 0.08f;
                    EffectManager.SpawnEffect(ReiFX.SlashHit, new EffectData { origin = h.info.position, scale = 0.7f }, true);
                }
            }
        }
    }
}
