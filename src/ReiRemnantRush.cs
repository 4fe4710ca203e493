using RoR2;
using RoR2.Navigation;
using RoR2.Skills;
using RoR2.UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia.Survivors.Rei
{
    // "Remnant Rush": a skate run against the clock that leaves four Remnants
    // pulsing somewhere ahead on the map. Breaking one restores time; breaking
    // all four readies the Remnant Strike, a consumable finisher aimed at a
    // locked target. Runs on the skater only.
    public class ReiRemnantRush : MonoBehaviour
    {
        public const int Points = 4;
        public const float MinInterval = 60f;
        public const float MaxInterval = 180f;
        public const float FailRetry = 20f;

        public const float StartTime = 8f;
        public const float PerPointTime = 4.5f;
        public const float MaxTime = 10f;

        public const float StrikeWindow = 15f;

        // Reach; it makes first gains easy, the clock ending makes mistakes cost.
        public const float MinRadius = 18f;
        public const float MaxRadius = 45f;
        public const float RadiusPerSpeed = 2.2f;

        public const float MeleeReach = 5.5f;
        public const float SlashWindow = 0.35f;

        public const float AimCone = 6f;
        public const float AimRange = 70f;

        public const float FinaleDamage = 38f;
        public const float FinaleRadius = 14f;
        public const float LockRange = 60f;

        // Offered as the special skill while Ready and withdrawn when the
        // state ends.
        public static SkillDef strikeSkillDef;

        public enum Phase { Idle, Trial, Ready }

        public Phase phase;
        public float timer;
        public int broken;
        public float startTime = StartTime;
        public float perPoint = PerPointTime;
        public float maxTime = MaxTime;
        public float lastGain = -10f;
        public float lastResult = -10f;
        public float tier;
        public const float HardStartTime = 6.5f;
        public const float HardPerPointTime = 3.5f;
        public const float HardMaxTime = 8.5f;
        public const float HardDistance = 0.45f;
        public const float TrickyChanceEasy = 0.35f;
        public const float TrickyChanceHard = 0.7f;
        public bool lastFailed;
        public int points { get { return Points; } }
        public bool active { get { return phase != Phase.Idle; } }
        public int Remaining
        {
            get { return phase != Phase.Trial ? 0 : Points - broken; }
        }
        /// <summary>
        /// Each break removes one crystal and spawns the next, so the list holds at most one.
        /// </summary>
        public ReiTrialCrystal Current
        {
            get { return crystals.Count > 0 ? crystals[0] : null; }
        }
        public float TimerFraction
        {
            // In Ready the fraction runs against the 15 s strike window rather than the time cap.
            get { return phase != Phase.Ready ? Mathf.Clamp01(timer / maxTime) : Mathf.Clamp01(timer / StrikeWindow); }
        }
        public RoR2.HurtBox lockTarget;
        private readonly List<ReiTrialCrystal> crystals = new List<ReiTrialCrystal>();

        private CharacterBody body;
        private RoR2.Indicator indicator;
        private float nextTrial = -1f;
        private float slashUntil;
        private float lockStopwatch;
        private int lastPulse;
        private bool saidLow;
        private bool hookedSkills;
        private float hudCheck;

        // Ranged reach once stepped past: generous enough to count what the
        // player saw close-to, but bounded so a stray shot elsewhere cannot
        // finish a run.
        public const float VolleyRange = 18f;
        public const float WaveRange = 25f;
        public const float GrappleRange = 25f;

        // Scenes in which a trial never starts.
        private static readonly HashSet<string> NoTrialScenes = new HashSet<string>
        {
            "bazaar", "mysteryspace", "computationalexchange"
        };
        private FogDamageController fog;
        private bool fogChecked;
        private Vector3 lastSpot;
        private Vector3 routeDir;
        private MapZone[] zones;
        private static readonly Vector3[] dirs8 =
        {
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f),
            new Vector3(0.707f, 0f, 0.707f), new Vector3(-0.707f, 0f, 0.707f),
            new Vector3(0.707f, 0f, -0.707f), new Vector3(-0.707f, 0f, -0.707f)
        };

        private static readonly List<RoR2.Navigation.NodeGraph.NodeIndex> nodeBuf =
            new List<RoR2.Navigation.NodeGraph.NodeIndex>();

        private static float Tier()
        {
            RoR2.Run r = RoR2.Run.instance;
            // Maps difficulty onto 0..1 on a log scale: coefficient 1 gives 0, about 2.83 gives
            // 0.5, and 8 or more gives 1. With no run it gives 0.
            return r ? Mathf.Clamp01(Mathf.Log(Mathf.Max(1f, r.difficultyCoefficient)) / Mathf.Log(8f)) : 0f;
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            // Hooked in Start, not Awake: the skill locator is populated after Awake.
            if (body && !hookedSkills)
            {
                body.onSkillActivatedAuthority += OnSkill;
                // The flag keeps the handler from being added twice and from being removed when
                // never added.
                hookedSkills = true;
            }
        }

        public CharacterBody Body { get { return body; } }
        private GenericSkill Special { get { return body && body.skillLocator ? body.skillLocator.special : null; } }

        // Begin a trial now.
        public bool Begin()
        {
            // Only the authoritative skater runs trials, and never while one is already running.
            if (!body || !body.hasEffectiveAuthority || phase != Phase.Idle) return false;

            // Destroys leftover crystals outright, with no fizzle effect.
            Clear(false);
            tier = Tier();
            // At tier 1 the clock is 6.5 s to start, 3.5 s per crystal, and capped at 8.5 s.
            startTime = Mathf.Lerp(StartTime, HardStartTime, tier);
            perPoint = Mathf.Lerp(PerPointTime, HardPerPointTime, tier);
            maxTime = Mathf.Lerp(MaxTime, HardMaxTime, tier);
            phase = Phase.Trial;
            broken = 0;
            timer = startTime;
            saidLow = false;
            // One above the start second, so the first whole-second tick sounds on the first
            // frame.
            lastPulse = Mathf.CeilToInt(timer) + 1;
            lastSpot = body.footPosition;
            zones = null;
            fogChecked = false;

            if (!SpawnNext())
            {
                phase = Phase.Idle;
                Clear(false);
                // A failed first placement retries after 10 s, sooner than a failed run.
                nextTrial = Time.time + 10f;
                return false;
            }

            Util.PlaySound("Play_Rei_Trial_Start", gameObject);
            Util.PlaySound("Play_Rei_Slash_Glisten", gameObject);
            ReiChatter.Say(gameObject, ReiCue.RushStart);

            if (ReiFX.BoostRings)
                EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData
                {
                    origin = body.corePosition,
                    rotation = Quaternion.LookRotation(Vector3.up),
                    scale = 1.4f,
                    rootObject = gameObject
                }, false);

            return true;
        }

        private void ScheduleNext()
        {
            nextTrial = Time.time + UnityEngine.Random.Range(MinInterval, MaxInterval);
        }

        // True only in stage and intermission scenes, bar the listed ones.
        public static bool SceneAllowsTrials()
        {
            SceneDef scene = SceneCatalog.mostRecentSceneDef;
            if (!scene) return false;
            if (scene.sceneType != SceneType.Stage && scene.sceneType != SceneType.Intermission) return false;
            return !NoTrialScenes.Contains(scene.baseSceneName);
        }

        private bool CanStart()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive || !Run.instance) return false;

            if (!SceneAllowsTrials()) return false;
            // Trials need a ground node graph, even though the raycast fallback can place without
            // it.
            if (!SceneInfo.instance || !SceneInfo.instance.groundNodes) return false;

            // No trial while standing in the fog.
            if (InFog(body.corePosition)) return false;

            return true;
        }

        // True when the fog is active and a point lies outside every safe zone.
        private bool InFog(Vector3 p)
        {
            if (!fogChecked)
            {
                fogChecked = true;
                // Looked up once per trial; Begin clears fogChecked.
                fog = UnityEngine.Object.FindObjectOfType<FogDamageController>();
            }
            FogDamageController f = fog;
            // With no fog controller, or no safe-zone list, nothing counts as in fog.
            if (!f || !f.isActiveAndEnabled || f.safeZones == null) return false;
            foreach (IZone z in f.safeZones)
            {
                if (z != null && z.IsInBounds(p)) return false;
            }
            return true;
        }

        private bool SpawnNext()
        {
            // The sprint multiplier is applied even when walking, so reach assumes skating speed.
            float speed = body.moveSpeed * Mathf.Max(1f, body.sprintingSpeedMultiplier);
            float distanceScale = 1f + HardDistance * tier;
            // Reach follows sprint speed. For example, speed 7 × 1.45 = 10.15, × 2.2 = 22.3 m at
            // tier 0. At tier 1 it is × 1.45 = 32.4 m, clamped to 26.1–65.25 m.
            float radius = Mathf.Clamp(speed * RadiusPerSpeed * distanceScale, MinRadius * distanceScale, MaxRadius * distanceScale);
            Vector3 origin = body.footPosition;

            if (broken == 0 || routeDir.sqrMagnitude < 0.01f)
            {
                // Moving momentum decides the first leg. A hard camera turn can
                // move aim faster than the skater has reacted, but baking the
                // run's first heading into routeDir keeps the split "spot
                // behind me then two ahead" from flipping into a 40m reversal.
                Vector3 velocity = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
                velocity.y = 0f;
                // Below 2 m/s of horizontal speed, the aim direction decides the heading instead
                // of drift.
                if (velocity.sqrMagnitude < 4f && body.inputBank)
                {
                    velocity = body.inputBank.aimDirection;
                    velocity.y = 0f;
                }
                if (velocity.sqrMagnitude < 0.01f) velocity = transform.forward;
                routeDir = velocity.normalized;
            }

            // Each leg strays up to 30° either side of the route heading.
            float turn = UnityEngine.Random.Range(-30f, 30f);
            Vector3 want = Quaternion.Euler(0f, turn, 0f) * routeDir;

            Vector3 pos;
            Vector3 ground;
            // Widening fallbacks: a 70° cone, then 130°, then any direction at 70% reach, then raw
            // downward rays. Only when all four fail does the spawn give up.
            if (!FromNodes(origin, want, radius, 70f, out pos, out ground)
                && !FromNodes(origin, want, radius, 130f, out pos, out ground)
                && !FromNodes(origin, want, radius * 0.7f, 180f, out pos, out ground)
                && !FromRaycast(origin, want, radius, out pos, out ground))
            {
                Log.Debug("[Rei] trial: no valid crystal spot found");
                return false;
            }

            string kind = "open";
            // Later crystals may hide under the edge of a surface or off its
            // end; the choice is made here, from geometry already mapped, and
            // never announced. Validity is then re-checked in full.
            if (Random.value < Mathf.Lerp(TrickyChanceEasy, TrickyChanceHard, tier))
            {
                bool wall = Random.value < 0.5f;
                // Tries the chosen kind first, then the other. If both fail, the spot stays "open"
                // and pos is unchanged.
                if ((wall && TryWall(ground, ref pos)) || (!wall && TryLedge(ground, ref pos)))
                    kind = wall ? "wall" : "ledge";
                else if ((wall && TryLedge(ground, ref pos)) || (!wall && TryWall(ground, ref pos)))
                    kind = wall ? "ledge" : "wall";
            }

            Log.Debug("[Rei] trial crystal " + (broken + 1) + "/" + Points + ": " + kind
                + ", " + Vector3.Distance(origin, pos).ToString("0") + "m, tier " + tier.ToString("0.00"));
            lastSpot = ground;
            // Curve the route slightly toward the new side. Quick turns are
            // rewarded; doubling back is allowed only by the fallback search.
            Vector3 fromNew = ground - origin;
            fromNew.y = 0f;
            if (fromNew.sqrMagnitude > 1f)
                routeDir = Vector3.Slerp(routeDir, fromNew.normalized, 0.35f).normalized;

            // The crystal hovers above the surface; the floor height it is
            // given is read separately below it.
            float floorY = ground.y;
            if (kind == "ledge")
            {
                // Off an edge the floor is the drop below, not the edge itself.
                RaycastHit below;
                // If nothing is found within 80 m below, the floor stays at the edge height.
                if (Physics.Raycast(pos, Vector3.down, out below, 80f, LayerIndex.world.mask,
                   QueryTriggerInteraction.Ignore)) floorY = below.point.y;
            }
            crystals.Add(ReiTrialCrystal.Create(pos, floorY));
            return true;
        }

        // Out of bounds means inside any entry-triggered out-of-bounds zone,
        // or, when exit-triggered zones confine the map, outside all of them.
        // A map with no such zones confines nothing.
        private bool OutOfBounds(Vector3 p)
        {
            // Cached per trial; Begin resets it so zones from an earlier scene are not reused.
            if (zones == null) zones = UnityEngine.Object.FindObjectsOfType<MapZone>();
            bool confined = false;
            bool inside = false;
            foreach (MapZone z in zones)
            {
                if (!z || !z.IsOutOfBoundsMapZone()) continue;
                bool holds = z.IsPointInsideMapZone(p);
                if (z.triggerType == MapZone.TriggerType.TriggerEnter)
                {
                    if (holds) return true;
                }
                else
                {
                    // A holding volume only ever fails by leaving it.
                    confined = true;
                    if (holds) inside = true;
                }
            }
            // Unconfined maps never report out of bounds from exit-triggered zones.
            return confined && !inside;
        }

        // Valid hiding spot: clear ground, clear hull, open approach line,
        // and -- what keeps a symmetric map safe -- close to real walkable
        // map, so trigger volumes that stretch past the edge are not treated
        // as placeable space. Over a drop, the floor below is the placement
        // requirement instead.
        private bool Valid(Vector3 c, Vector3 standOn, bool overDrop)
        {
            LayerMask layers = LayerIndex.world.mask;

            // Checks both the crystal and a point 1 m above its standing spot.
            if (OutOfBounds(c) || OutOfBounds(standOn + Vector3.up)) return false;
            if (InFog(c) || InFog(standOn + Vector3.up)) return false;

            // A 0.9 m sphere around the crystal must be free of world geometry.
            if (Physics.CheckSphere(c, 0.9f, layers, QueryTriggerInteraction.Ignore)) return false;
            // The crystal must be visible from head height, 1.6 m above the spot it stands on.
            if (Physics.Linecast(standOn + Vector3.up * 1.6f, c, layers, QueryTriggerInteraction.Ignore))
                return false;

            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (graph)
            {
                // The search reaches farther over a drop, where the walkable edge may be well away
                // from the crystal.
                NodeGraph.NodeIndex node = graph.FindClosestNode(c, HullClassification.Human, overDrop ? 16f : 9f);
                Vector3 nodePos;
                if (node == NodeGraph.NodeIndex.invalid || !graph.GetNodePosition(node, out nodePos)) return false;

                Vector3 delta = nodePos - c;
                float drop = delta.y;
                delta.y = 0f;
                // Normal platforms stay taut; ledge nodes may sit lower because
                // the actual hiding surface is below the walkable edge.
                if (delta.magnitude > (overDrop ? 12f : 7f) || drop < -9f || drop > 3f) return false;
            }

            if (overDrop)
            {
                RaycastHit below;
                // Generous reach: "off the side" is often ten-odd metres of air.
                // The nearest ground still has to be real ground (a walkable
                // node close to it).
                if (!Physics.Raycast(c, Vector3.down, out below, 60f, layers, QueryTriggerInteraction.Ignore))
                    return false;
                // Ground out of bounds below the drop does not count.
                if (OutOfBounds(below.point + Vector3.up)) return false;
                if (graph)
                {
                    // Only a landing close to a walkable node counts, not merely
                    // the first thing the ray has passed.
                    NodeGraph.NodeIndex landing = graph.FindClosestNode(below.point, HullClassification.Human, 12f);
                    Vector3 landingPos;
                    // The landing must be within 10 m of a walkable node.
                    if (landing == NodeGraph.NodeIndex.invalid || !graph.GetNodePosition(landing, out landingPos)
                        || Vector3.Distance(landingPos, below.point) > 10f)
                        return false;
                }
            }

            return true;
        }

        // Under or behind a wall: nearest vertical surface, then crouch along
        // it for a plinth that lands flush. Returns true and sets pos.
        private bool TryWall(Vector3 ground, ref Vector3 pos)
        {
            LayerMask layers = LayerIndex.world.mask;
            // A random starting direction keeps placement from favouring one side.
            int start = UnityEngine.Random.Range(0, 8);
            for (int i = 0; i < 8; i++)
            {
                Vector3 away = dirs8[(start + i) % 8];
                RaycastHit hit;
                if (!Physics.Raycast(ground + Vector3.up * 2f, away, out hit, 7f,
                   layers, QueryTriggerInteraction.Ignore)) continue;
                // Surfaces with normal.y above 0.3 count as slopes or floors and are skipped.
                if (Mathf.Abs(hit.normal.y) > 0.3f) continue; // must be more wall than slope

                // At tier 0 the blend factor is 0.18–0.3, giving heights of about 4.95–5.25 m. At
                // tier 1 it is 0.6–1, giving 6–7 m.
                float h = Mathf.Lerp(4.5f, 7f, Mathf.Max(0.3f, tier) * UnityEngine.Random.Range(0.6f, 1f));
                // The ray starts 2 m above ground and runs level, so the crystal ends up h metres
                // above the ground and 1.3 m out from the wall.
                Vector3 candidate = hit.point + hit.normal * 1.3f + Vector3.up * (h - 2f);
                // Must rest against something: a floating plinth is not hidden.
                if (!Physics.Raycast(candidate, -hit.normal, 2.5f, layers, QueryTriggerInteraction.Ignore))
                    continue;
                if (!Valid(candidate, ground, false)) continue;

                pos = candidate;
                return true;
            }
            return false;
        }

        // Past a drop: walk outward until the ground falls away, then hover
        // just off that edge. The spot must still pass the over-drop checks.
        private bool TryLedge(Vector3 ground, ref Vector3 pos)
        {
            LayerMask layers = LayerIndex.world.mask;
            int start = UnityEngine.Random.Range(0, 8);
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = dirs8[(start + i) % 8];
                for (float d = 2f; d <= 7f; d += 1f)
                {
                    Vector3 off = ground + dir * d;
                    // Anything solid within d metres at chest height means a wall, so this
                    // direction is abandoned.
                    if (Physics.Raycast(ground + Vector3.up * 1.5f, dir, d, layers, QueryTriggerInteraction.Ignore))
                        break; // a wall, not a drop
                    RaycastHit down;
                    bool hasGround = Physics.Raycast(off + Vector3.up * 1.5f, Vector3.down,
                        out down, 9.5f, layers, QueryTriggerInteraction.Ignore);
                    // The downward ray reaches 8 m below the start ground. Any hit inside that
                    // counts as shallow, so the walk keeps stepping outward.
                    if (hasGround && down.point.y > ground.y - 8f) continue; // a shallow drop is not a ledge

                    // Hovers 3–5 m beyond the point where the ground fell away. At tier 0 this is
                    // about 3.36–3.6 m.
                    float step = Mathf.Lerp(3f, 5f, Mathf.Max(0.3f, tier) * UnityEngine.Random.Range(0.6f, 1f));
                    // 1.2–2.2 m above the start ground, with the floor far below.
                    Vector3 candidate = ground + dir * (d + step) + Vector3.up * UnityEngine.Random.Range(1.2f, 2.2f);
                    // Breaks rather than continues: once one spot past the edge fails, farther
                    // steps in this direction are not tried.
                    if (!Valid(candidate, ground, true)) break; // drop goes nowhere: not a place

                    pos = candidate;
                    return true;
                }
            }
            return false;
        }

        // Reachable navigation node along the skater's heading, height over floor.
        private bool FromNodes(Vector3 from, Vector3 want, float radius, float maxAngle, out Vector3 pos, out Vector3 ground)
        {
            pos = from;
            ground = from;

            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) return false;

            nodeBuf.Clear();
            // Candidates lie in a ring from 0.55 to 1.05 times reach. nodeBuf is shared across
            // instances, so it is cleared first.
            graph.FindNodesInRange(from, radius * 0.55f, radius * 1.05f, HullMask.Human, nodeBuf);

            var candidates = new List<KeyValuePair<float, Vector3>>();
            foreach (NodeGraph.NodeIndex i in nodeBuf)
            {
                Vector3 p;
                if (!graph.GetNodePosition(i, out p)) continue;
                Vector3 delta = p - from;
                // Nodes more than 12 m above or below the skater are skipped.
                if (Mathf.Abs(delta.y) > 12f) continue;
                Vector3 flat = new Vector3(delta.x, 0f, delta.z);
                if (flat.sqrMagnitude < 1f) continue;
                float angle = Vector3.Angle(want, flat);
                if (angle > maxAngle) continue;
                Vector3 fromLast = p - lastSpot;
                // After the first crystal, nodes within 0.4 × reach of the previous spot are
                // skipped. For example, 8.9 m at a reach of 22.3 m.
                if (fromLast.sqrMagnitude < (radius * 0.4f) * (radius * 0.4f) && broken > 0) continue;
                // Closer to the target heading is better, but short runs must
                // not always chain into the same short angle; a cost penalty
                // keeps routes from becoming a ping-pong pattern.
                candidates.Add(new KeyValuePair<float, Vector3>(angle * 1.5f + UnityEngine.Random.Range(0f, 12f), p));
            }
            candidates.Sort(delegate(KeyValuePair<float, Vector3> a, KeyValuePair<float, Vector3> b)
            {
                return a.Key.CompareTo(b.Key);
            });

            int tried = 0;
            foreach (KeyValuePair<float, Vector3> cand in candidates)
            {
                // Caps the expensive validity checks at 40 candidates per search.
                if (++tried > 40) break;
                Vector3 standOn = cand.Value;
                // Hovers 2.2–3.8 m above the node, or 1.4 m if the higher spot fails.
                Vector3 c = standOn + Vector3.up * UnityEngine.Random.Range(2.2f, 3.8f);
                if (!Valid(c, standOn, false))
                {
                    // Lower concealment: a rail, edge, parapet or observation node.
                    c = standOn + Vector3.up * 1.4f;
                    if (!Valid(c, standOn, false)) continue;
                }
                pos = c;
                ground = standOn;
                return true;
            }
            return false;
        }

        // Fallback for maps the navigation graph barely covers: rays toward
        // the target heading, downward. The spot must stand on level solid
        // ground near the skater's height and pass the usual checks.
        private bool FromRaycast(Vector3 from, Vector3 want, float radius, out Vector3 pos, out Vector3 ground)
        {
            ground = from;
            pos = from;
            LayerMask layers = LayerIndex.world.mask;
            for (int i = 0; i < 12; i++)
            {
                float angle = UnityEngine.Random.Range(-30f, 30f);
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * want;
                // Each attempt shortens the probe by 6%; by the twelfth it is 34% of the first.
                Vector3 probe = from + dir * radius * UnityEngine.Random.Range(0.55f, 1f) * (1f - 0.06f * i);
                // Rays start 6 m above the skater's height and reach 18 m below it.
                Vector3 start = new Vector3(probe.x, from.y + 6f, probe.z);
                RaycastHit hit;
                if (!Physics.Raycast(start, Vector3.down, out hit, 24f, layers, QueryTriggerInteraction.Ignore)) continue;
                // Slopes steeper than about 53° are rejected.
                if (hit.normal.y < 0.6f) continue;
                if (Mathf.Abs(hit.point.y - from.y) > 12f) continue;

                Vector3 candidate = hit.point + Vector3.up * UnityEngine.Random.Range(2.2f, 3.8f);
                if (!Valid(candidate, hit.point, false)) continue;

                pos = candidate;
                ground = hit.point;
                return true;
            }
            return false;
        }

        // A slash window opens for a moment after one of the skater's own
        // skills fires; crystals within melee reach break. The volley also
        // checks along the camera aim.
        private void OnSkill(GenericSkill skill)
        {
            if (phase != Phase.Trial || !skill) return;
            // Update keeps checking melee until this time, so a crystal reached just after the
            // skill fires still breaks.
            slashUntil = Time.time + SlashWindow;
            CheckMelee();
            string skillName = skill.skillDef ? skill.skillDef.skillName : null;
            // Rechecked because the melee check above may have completed the run.
            if (phase == Phase.Trial && skillName == "ReiVolley" && body.inputBank)
                CheckAim(body.inputBank.GetAimRay(), VolleyRange);
        }

        // A thrown wave checks along its aim, with more range than a shot.
        public void OnWaveThrown(Ray aim)
        {
            if (phase != Phase.Trial || !body || !body.hasEffectiveAuthority) return;
            CheckAim(aim, WaveRange);
        }

        // The crystal the aim falls in clean. Used by bullet impacts.
        public ReiTrialCrystal AimedCrystal(Ray aim, float range)
        {
            int i = FindAimed(aim, range);
            return i >= 0 ? crystals[i] : null;
        }

        // A projectile struck this crystal on the skater's side.
        public void BreakCrystal(ReiTrialCrystal c)
        {
            // A crystal that is no longer listed, for example one already broken, is ignored.
            if (phase != Phase.Trial || !c) return;
            int i = crystals.IndexOf(c);
            if (i >= 0) Break(i);
        }

        private void CheckMelee()
        {
            Vector3 p = body.corePosition;
            // Runs backwards because Break removes the entry. A crystal spawned by a break is
            // appended past the current index, so the same pass never checks it; the guard covers
            // a list that shrank.
            for (int i = crystals.Count - 1; i >= 0 && phase == Phase.Trial; i--)
            {
                if (i >= crystals.Count) continue;
                ReiTrialCrystal c = crystals[i];
                if (!c) { crystals.RemoveAt(i); continue; }
                if ((c.Center - p).sqrMagnitude < MeleeReach * MeleeReach) Break(i);
            }
        }

        private void CheckAim(Ray aim, float range)
        {
            int best = FindAimed(aim, range);
            if (best >= 0) Break(best);
        }

        private int FindAimed(Ray aim, float range)
        {
            int best = -1;
            float bestAngle = float.MaxValue;
            if (phase != Phase.Trial || !body) return -1;
            for (int i = 0; i < crystals.Count; i++)
            {
                ReiTrialCrystal c = crystals[i];
                if (!c) continue;
                Vector3 center = c.Center;
                Vector3 toC = center - aim.origin;
                float dist = toC.magnitude;
                // Range is measured from the skater's body, not from the ray origin.
                if ((center - body.corePosition).magnitude > range) continue;
                float angle = Vector3.Angle(aim.direction, toC);
                // The cone widens up close so a 1.6 m target still counts. At 10 m it is 9.1°;
                // beyond about 15.2 m the 6° floor applies.
                float cone = Mathf.Max(AimCone, Mathf.Rad2Deg * Mathf.Atan2(1.6f, dist));
                // The smallest angle inside the cone wins; ties keep the earlier crystal.
                if (angle > cone || angle >= bestAngle) continue;
                // A crystal behind world geometry, as seen from the body, cannot be hit.
                if (Physics.Linecast(body.corePosition, center, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore)) continue;
                best = i;
                bestAngle = angle;
            }
            return best;
        }

        private void Break(int i)
        {
            ReiTrialCrystal c = crystals[i];
            crystals.RemoveAt(i);
            broken++;
            bool finished = broken >= Points;

            if (c) c.Shatter(finished);
            // The gain is capped. For example, 7 s + 4.5 s gives 10 s at tier 0, not 11.5.
            timer = Mathf.Min(maxTime, timer + perPoint);
            // The ticks go on from the new second.
            lastPulse = Mathf.CeilToInt(timer);
            lastGain = Time.time;

            Util.PlaySound(finished ? "Play_Rei_Trial_BreakFinal" : "Play_Rei_Trial_Break", gameObject);

            ReiSkateController skate = GetComponent<ReiSkateController>();
            if (skate)
            {
                skate.momentum = Mathf.Max(skate.momentum, 1f);
                skate.AddOverdrive(0.2f);
            }

            if (finished) { Complete(); return; }
            // When no further spot can be found, the run ends quietly. The crystals fizzle, the
            // retry comes after 20 s, and no result is recorded.
            if (!SpawnNext()) { phase = Phase.Idle; Clear(true); nextTrial = Time.time + FailRetry; }
        }

        private void Complete()
        {
            phase = Phase.Ready;
            timer = StrikeWindow;
            lastResult = Time.time;
            lastFailed = false;

            Util.PlaySound("Play_Rei_Trial_Complete", gameObject);
            Util.PlaySound("Play_Rei_Trial_Ready", gameObject);
            ReiVoice.Force(gameObject, "Play_Rei_VO_Positive", 0.8f);

            if (ReiFX.BoostRings)
                EffectManager.SpawnEffect(ReiFX.BoostRings, new EffectData
                {
                    origin = body.corePosition,
                    rotation = Quaternion.LookRotation(Vector3.up),
                    scale = 1.5f,
                    rootObject = gameObject
                }, false);

            GenericSkill special = Special;
            if (special && strikeSkillDef)
            {
                // Replaces the special with the strike at one charge until EndReady removes the
                // override.
                special.SetSkillOverride(this, strikeSkillDef, GenericSkill.SkillOverridePriority.Contextual);
                special.stock = 1;
            }
            if (ReiAssets.strikeIndicator)
                indicator = new Indicator(gameObject, ReiAssets.strikeIndicator);
            lockStopwatch = 0f;
            // Set to 16 so only the urgent ticks at 3, 2 and 1 s sound in the strike window.
            lastPulse = Mathf.CeilToInt(StrikeWindow) + 1;
        }

        private void Fail()
        {
            phase = Phase.Idle;
            lastResult = Time.time;
            lastFailed = true;
            Clear(true);
            Util.PlaySound("Play_Rei_Trial_Fail", gameObject);
            ReiChatter.Say(gameObject, ReiCue.RushFail);
            nextTrial = Time.time + FailRetry;
        }

        // Spent by the strike skill; this only ends the state.
        public void Consume()
        {
            // Ignored outside Ready, so a second use cannot reschedule.
            if (phase != Phase.Ready) return;
            EndReady();
            ScheduleNext();
        }

        private void EndReady()
        {
            phase = Phase.Idle;
            GenericSkill special = Special;
            if (special && strikeSkillDef)
                special.UnsetSkillOverride(this, strikeSkillDef, GenericSkill.SkillOverridePriority.Contextual);
            if (indicator != null) { indicator.active = false; indicator.SetVisualizerInstantiated(false); indicator = null; }
            // Cleared so no stale lock survives into the next Ready phase.
            lockTarget = null;
        }

        private void Update()
        {
            if (!body || !body.hasEffectiveAuthority) return;

            // The HUD is re-checked on a coarse throttle rather than every frame.
            hudCheck -= Time.deltaTime;
            if (hudCheck <= 0f) { hudCheck = 0.5f; ReiTrialHud.Ensure(this); }

            if (phase == Phase.Idle)
            {
                // The first trial is always scheduled, 60–180 s after the component starts
                // updating.
                if (nextTrial < 0f) { ScheduleNext(); return; }
                if (Time.time >= nextTrial)
                {
                    // When the start conditions fail, it checks again after 5 s. Begin sets its
                    // own retry when placement fails.
                    if (CanStart()) Begin();
                    else nextTrial = Time.time + 5f;
                }
                return;
            }

            // Counts down in both Trial and Ready, so timer means the strike window once Ready.
            timer -= Time.deltaTime;

            if (phase == Phase.Trial)
            {
                if (Time.time < slashUntil) CheckMelee();
                // CheckMelee can break the fourth crystal and switch to Ready.
                if (phase != Phase.Trial) return; // the break finished the run

                // No tick at zero. The last three seconds use the urgent sound.
                int pulse = Mathf.CeilToInt(timer);
                if (pulse < lastPulse && pulse > 0)
                {
                    lastPulse = pulse;
                    Util.PlaySound(pulse <= 3 ? "Play_Rei_Trial_PulseUrgent" : "Play_Rei_Trial_Pulse", gameObject);
                }
                // The low-time cue sounds once per run, below 2 s.
                if (!saidLow && timer < 2f) { saidLow = true; ReiChatter.Say(gameObject, ReiCue.RushLow); }
                if (timer <= 0f) Fail();
                return;
            }

            // Ready: locking re-reads the camera; the indicator hides with nothing lockable.
            lockStopwatch -= Time.deltaTime;
            if (lockStopwatch <= 0f)
            {
                // Retargets every 0.1 s rather than every frame.
                lockStopwatch = 0.1f;
                lockTarget = body.inputBank ? PickTarget(body, body.inputBank.GetAimRay()) : null;
            }
            if (indicator != null)
            {
                indicator.targetTransform = lockTarget ? lockTarget.transform : null;
                indicator.active = lockTarget;
            }

            int ready = Mathf.CeilToInt(timer);
            if (ready <= 3 && ready < lastPulse && ready > 0)
            {
                lastPulse = ready;
                Util.PlaySound("Play_Rei_Trial_PulseUrgent", gameObject);
            }
            // An unused strike window counts as a failed result but waits the normal 60–180 s, not
            // the 20 s retry.
            if (timer <= 0f)
            {
                // Unused before the window ran out.
                EndReady();
                lastResult = Time.time;
                lastFailed = true;
                Util.PlaySound("Play_Rei_Trial_Fail", gameObject);
                ReiChatter.Say(gameObject, ReiCue.RushFail);
                ScheduleNext();
            }
        }

        // Camera ray against enemy hurt boxes: angle off aim first, range as
        // the tie-break. Nothing is persisted between casts.
        public static HurtBox PickTarget(CharacterBody body, Ray aim)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = LockRange,
                maxAngleFilter = 20f
            };
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player);
            search.filterByLoS = true;
            search.filterByDistinctEntity = true;
            search.sortMode = BullseyeSearch.SortMode.Angle;
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);

            HurtBox best = null;
            float bestScore = float.MaxValue;
            foreach (HurtBox hb in search.GetResults())
            {
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;
                Vector3 toEnemy = hb.transform.position - aim.origin;
                // Angle dominates: every 25 m of distance adds only 1°.
                float score = Vector3.Angle(aim.direction, toEnemy) + toEnemy.magnitude * 0.04f;
                if (score < bestScore) { bestScore = score; best = hb; }
            }
            // The weak-point pass allows 30°, wider than the 20° search that found the enemy.
            return WeakPoint(best, aim, 30f, LockRange);
        }

        // Within a hit group the body's own sphere always wins the angle race;
        // a head, weakpoint or climb child is the better answer when the aim
        // already lands on it, and whoever is nearest on-line when two do.
        public static HurtBox WeakPoint(HurtBox hb, Ray aim, float maxAngle, float range)
        {
            if (!hb || !hb.hurtBoxGroup || hb.hurtBoxGroup.hurtBoxes == null) return hb;
            HurtBox inner = null;
            float innerScore = float.MaxValue;
            foreach (HurtBox part in hb.hurtBoxGroup.hurtBoxes)
            {
                if (!part || !part.isSniperTarget || !part.gameObject.activeInHierarchy) continue;
                Collider col = part.collider;
                if (col && !col.enabled) continue;
                Vector3 toPart = part.transform.position - aim.origin;
                float dist = toPart.magnitude;
                if (dist > range) continue;
                float angle = Vector3.Angle(aim.direction, toPart);
                if (angle > maxAngle) continue;
                // A world hit within 8 m of the part is tolerated; only geometry well short of it
                // blocks.
                if (Physics.Linecast(aim.origin, part.transform.position, out RaycastHit wall,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    && (wall.point - part.transform.position).sqrMagnitude > 8f * 8f) continue;
                // Every 50 m of distance adds 1°. With no qualifying part, the whole-body hurt box
                // is kept.
                float score = angle + dist * 0.02f;
                if (score < innerScore) { innerScore = score; inner = part; }
            }
            return inner ?? hb;
        }

        private void Clear(bool fizzle)
        {
            foreach (ReiTrialCrystal c in crystals)
            {
                if (!c) continue;
                // Fizzle lets the crystal play out its effect; otherwise it is destroyed at once.
                if (fizzle) c.Fizzle();
                else Destroy(c.gameObject);
            }
            crystals.Clear();
        }

        private void OnDestroy()
        {
            Clear(false);
            if (indicator != null) { indicator.active = false; indicator.SetVisualizerInstantiated(false); }
            // Removed only when it was added in Start.
            if (body && hookedSkills) body.onSkillActivatedAuthority -= OnSkill;
        }
    }
}
