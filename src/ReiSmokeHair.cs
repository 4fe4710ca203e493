using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvriNia.Survivors.Rei
{
    // Smoke hair, covering the head and trailing behind: a back plume from the top of her
    // head, two wisps drifting off the sides (gentler), and a ring around her head. Some
    // smoke breaks off and drifts away. Shown only while her body is rendered - crew
    // replacements included.
    public class ReiSmokeHair : MonoBehaviour
    {
        // The smoke colours - smoke itself and the edges it fades toward.
        public static readonly Color DefaultSmoke = new Color(0.015f, 0.012f, 0.030f, 0.97f);
        public static readonly Color DefaultEdge = new Color(0.07f, 0.03f, 0.11f, 0.85f);
        private Color Smoke = DefaultSmoke;
        private Color SmokeEdge = DefaultEdge;

        /// <summary>
        /// This can run before Start, while body and breakoff are still null, so both are
        /// null-checked below.
        /// </summary>
        public void SetColors(Color smoke, Color edge)
        {
            Smoke = smoke;
            SmokeEdge = edge;
            // Only a non-default smoke colour switches to the copied material. The copy is made
            // once, reused by every later tint, and destroyed in OnDestroy.
            var tinted = smoke != DefaultSmoke;
            if (tinted && litMat == null && ReiAssets.smokePuffMaterial)
            {
                litMat = new Material(ReiAssets.smokePuffMaterial);
                // Material tints are set to white so the particle colours alone decide the smoke
                // colour.
                if (litMat.HasProperty("_TintColor")) litMat.SetColor("_TintColor", Color.white);
                if (litMat.HasProperty("_Color")) litMat.SetColor("_Color", Color.white);
            }
            foreach (var ps in new[] { body, breakoff })
            {
                if (!ps) continue;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r) r.sharedMaterial = tinted ? litMat : ReiAssets.smokePuffMaterial;
                // Only breakoff needs its gradient and start colour changed. Body particles get
                // their colour from Add every frame.
                if (ps == breakoff)
                {
                    var co = ps.colorOverLifetime;
                    co.color = new Gradient { colorKeys = new[] { new GradientColorKey(smoke, 0f), new GradientColorKey(edge, 1f) },
                        alphaKeys = new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) } };
                    var m = ps.main;
                    m.startColor = smoke;
                }
            }
        }

        private Material litMat;
        private Transform head, headTop, model;    // model = this whole model; its scale multiplies in
        private Renderer bodyRenderer;          // her main skin - the hair only shows where it shows
        private Chain main, wispL, wispR;
        private ParticleSystem body, breakoff;
        private ParticleSystem.Particle[] parts;
        private int count;
        private bool init;
        private float unit;                      // visual scale (model/skin size) for every effect on her

        // Hair style. 0 = smoke plume, 1 and 2 = flame styles.
        private int flameStyle;
        private ReiFlameHair flame;              // only exists in flame mode
        private Chain flameChain;
        private Vector3 lastHead;

        private void OnDestroy()
        {
            if (litMat) Destroy(litMat);
            if (flame) Destroy(flame.gameObject);
        }

        private class Chain
        {
            public int n;
            public float length;
            public Vector3 rootOffset;           // in [back=-z, right=+x, up=+y] model space
            public float phase;
            public Vector3[] pts, prev;
        }

        /// <summary>
        /// Returns the first active match, or null when none is found. LateUpdate treats null as
        /// visible.
        /// </summary>
        private Renderer FindBody()
        {
            // Her own body mesh: "ReiBody" on base Rei, "Skin<N>_Body" on the crew skins.
            foreach (var s in GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (s.name == "ReiBody" || (s.name.StartsWith("Skin") && s.name.EndsWith("_Body")))
                    return s;
            return null;
        }

        /// <summary>
        /// Depth-first search that returns the first transform whose name matches exactly.
        /// </summary>
        private static Transform FindDeep(Transform t, string n)
        {
            if (t.name == n) return t;
            foreach (Transform c in t) { var r = FindDeep(c, n); if (r) return r; }
            return null;
        }

        private void Start()
        {
            model = transform;
            head = FindDeep(transform, "Head_Top_Jnt");
            // The distance between the head and neck-top bones gives the model's own scale,
            // and every size on her trail is in these model units.
            headTop = FindDeep(transform, "Neck_Top_Jnt");
            // Without a head bone there is nothing to follow, so the component switches itself off
            // and LateUpdate never runs.
            if (!head) { enabled = false; return; }
            // The value is clamped to 0.08-0.30, with 0.15 used when there is no neck bone.
            // Example: unit 0.12 gives k = 0.8, so the main chain is 2.1 * 0.8 = 1.68 long.
            unit = headTop ? Mathf.Clamp(Vector3.Distance(head.position, headTop.position), 0.08f, 0.30f) : 0.15f;
            var bodyTransform = FindDeep(transform, "ReiBody");            // used to hide the hair while her body is hidden
            if (bodyTransform) bodyRenderer = bodyTransform.GetComponent<Renderer>();
            // If the material is missing, the component is disabled. body then stays null, which
            // also stops LateUpdate.
            if (!ReiAssets.smokePuffMaterial) { enabled = false; return; }

            float k = unit / 0.15f;   // the chains are laid out in the base model's own units - multiply them out on a smaller/bigger skin
            main = MakeChain(20, 2.1f * k, new Vector3(0f, 0.020f, -0.06f) * k, 0f);
            wispL = MakeChain(11, 1.25f * k, new Vector3(-0.07f, 0.050f, -0.04f) * k, 2.1f);
            wispR = MakeChain(11, 1.45f * k, new Vector3(0.07f, 0.030f, -0.05f) * k, 4.0f);
            // ring (18: two tendril helixes at 12+6) + the trail's segments
            parts = new ParticleSystem.Particle[18 + main.n * 2 + wispL.n + wispR.n];

            body = MakeSystem("ReiSmokeHairVolume", parts.Length, false);
            breakoff = MakeSystem("ReiSmokeHairBreakoff", 120, true);
        }

        private Chain MakeChain(int n, float length, Vector3 rootOffset, float phase)
        {
            return new Chain { n = n, length = length, rootOffset = rootOffset, phase = phase,
                pts = new Vector3[n], prev = new Vector3[n] };
        }

        private ParticleSystem MakeSystem(string name, int max, bool drifting)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the system starts empty. Play at the end starts it with
            // the settings below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // World space, so SetParticles and Emit positions are used as-is and broken-off smoke
            // stays where it left her.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.startColor = Smoke;
            main.playOnAwake = false;
            var emi = ps.emission;
            // Nothing is emitted by rate. body is filled only by SetParticles, and breakoff only
            // by Emit.
            emi.enabled = false;
            // the system's own spawn shape is a sphere at the system - switch it off; particles
            // only ever join the trail as scripted world-space points.
            var shapeModule = ps.shape;
            shapeModule.enabled = false;
            if (drifting)
            {
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.55f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.17f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);     // drifts gently upward
                var sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(1f, 0.3f)));     // thins as it dissolves
                var col = ps.colorOverLifetime;
                col.enabled = true;
                col.color = new Gradient { colorKeys = new[] { new GradientColorKey(Smoke, 0f), new GradientColorKey(SmokeEdge, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0.35f, 0.6f), new GradientAlphaKey(0f, 1f) } };
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);               // slow swirl as it goes
            }
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = ReiAssets.smokePuffMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.sortMode = ParticleSystemSortMode.Distance;

            ps.Play();
            return ps;
        }

        private void Simulate(Chain c, Vector3 root, Vector3 back, Vector3 right, float dt, float t, Vector3 vel)
        {
            // Rest spacing between points, so n must be at least 2. Example: main is 2.1 / 19,
            // about 0.11.
            float seg = c.length / (c.n - 1);
            // init is shared by all chains and only set at the end of the first LateUpdate, so
            // every chain lays out its rest pose on that frame.
            if (!init)
            {
                for (int i = 0; i < c.n; i++)
                    c.prev[i] = c.pts[i] = root + (back * 0.85f + Vector3.up * 0.20f).normalized * seg * i;
            }
            // The root is pinned to the head. Setting prev equal to pts gives it no inertia.
            c.prev[0] = c.pts[0] = root;
            for (int i = 1; i < c.n; i++)
            {
                float fade = i / (float)c.n;
                // Verlet step: last frame's movement carries over, damped to 86%.
                Vector3 inertia = (c.pts[i] - c.prev[i]) * 0.86f;
                c.prev[i] = c.pts[i];
                Vector3 flutter = right * Mathf.Sin(t * 4.3f + i * 0.55f + c.phase) * (0.5f + 1.2f * fade)
                                + Vector3.up * Mathf.Sin(t * 3.3f + i * 0.4f + c.phase * 1.7f) * (0.3f + 0.9f * fade);
                // The -vel term pushes the trail opposite to the head's motion, so it streams
                // behind when she moves.
                Vector3 accel = back * 2.4f + Vector3.up * 0.7f + flutter - vel * 0.12f;
                c.pts[i] += inertia + accel * dt * dt * 10f;
            }
            // Four passes pull each point back to exactly seg from the one before, working outward
            // from the root. Near-zero gaps are skipped to avoid dividing by zero.
            for (int it = 0; it < 4; it++)
                for (int i = 1; i < c.n; i++)
                {
                    var d = c.pts[i] - c.pts[i - 1];
                    float mag = d.magnitude;
                    if (mag > 1e-5f) c.pts[i] = c.pts[i - 1] + d * (seg / mag);
                }
        }

        // The flame: rises from the top of the head with a small lean back, calmer than
        // the plume.
        private void SimulateFlame(Chain c, Vector3 root, Vector3 back, Vector3 right, float dt, float t, Vector3 vel)
        {
            float seg = c.length / (c.n - 1);
            // A freshly made chain has all-zero prev, which triggers this rest layout. The flame
            // chain is created after init is already set, so it needs its own check.
            if (c.prev[c.n - 1] == Vector3.zero)        // fresh chain - rest it leaning back and up
                for (int i = 0; i < c.n; i++)
                    c.prev[i] = c.pts[i] = root + (Vector3.up * 0.8f + back * 0.6f).normalized * seg * i;
            c.prev[0] = c.pts[0] = root;
            for (int i = 1; i < c.n; i++)
            {
                float fade = i / (float)c.n;
                Vector3 inertia = (c.pts[i] - c.prev[i]) * 0.84f;
                c.prev[i] = c.pts[i];
                Vector3 flutter = right * Mathf.Sin(t * 3.1f + i * 0.5f) * (0.30f + 0.8f * fade)
                                + back * Mathf.Sin(t * 2.3f + i * 0.4f) * 0.30f * fade;
                Vector3 accel = Vector3.up * (2.6f - 1.4f * fade) + back * (0.6f + 1.6f * fade) + flutter - vel * 0.10f;
                c.pts[i] += inertia + accel * dt * dt * 10f;
            }
            for (int it = 0; it < 4; it++)
                for (int i = 1; i < c.n; i++)
                {
                    var d = c.pts[i] - c.pts[i - 1];
                    float mag = d.magnitude;
                    if (mag > 1e-5f) c.pts[i] = c.pts[i - 1] + d * (seg / mag);
                }
        }

        /// <summary>
        /// Also hides the flame when the component is disabled. The flame object itself is only
        /// destroyed in OnDestroy.
        /// </summary>
        private void OnDisable()
        {
            if (flame) flame.Show(false);
        }

        private void LateUpdate()
        {
            if (!head || body == null) return;
            // the skin she wears can change; look up her body mesh again whenever the
            // current one is gone or inactive.
            if (!bodyRenderer || !bodyRenderer.gameObject.activeInHierarchy)
            {
                bodyRenderer = FindBody();
                // hair colour depends on who's being worn right now
                string wear = bodyRenderer ? bodyRenderer.name : "";
                if (wear.Contains("Observer")) SetColors(new Color(0.85f, 0.85f, 0.90f, 0.95f), new Color(1f, 1f, 1f, 0.8f));
                else if (wear.Contains("Graverobber")) SetColors(new Color(0.12f, 0.02f, 0.01f, 0.97f), new Color(1f, 0.25f, 0.05f, 0.85f));
                else if (wear.Contains("Beach")) SetColors(new Color(0.01f, 0.03f, 0.05f, 0.97f), new Color(0f, 0.7f, 0.9f, 0.85f));
                else SetColors(DefaultSmoke, DefaultEdge);
                // the style follows the skin too: a Purified skin gets style 2, an Echo
                // skin style 1; everything else the smoke plume.
                flameStyle = wear.Contains("Purified") ? 2 : (wear.Contains("Echo") ? 1 : 0);
                if (flame) flame.SetStyle(flameStyle);
            }
            // No body mesh found counts as visible.
            bool bodyVisible = !bodyRenderer || (bodyRenderer.enabled && bodyRenderer.gameObject.activeInHierarchy);
            if (!plumeRenderer) plumeRenderer = body.GetComponent<ParticleSystemRenderer>();
            bool showPlume = bodyVisible && flameStyle == 0;
            if (plumeRenderer.enabled != showPlume) plumeRenderer.enabled = showPlume;      // flame mode swaps the plume out
            // The flame is created only the first time a flame style is needed. After a switch
            // back to style 0 it is kept and just hidden.
            if (!flame && flameStyle != 0)
            {
                flame = ReiFlameHair.Create(transform);
                flame.SetStyle(flameStyle);
            }
            if (flame) flame.Show(bodyVisible && flameStyle != 0);
            // The volume particles live 1000 s, so they are cleared here or they would stay on
            // screen while she is hidden.
            if (!bodyVisible) { body.Clear(); return; }

            // The clamp keeps the velocity division below away from zero and limits the Verlet
            // jump after a long frame.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            float t = Time.time;
            float k = unit / 0.15f;
            Vector3 center = head.position + Vector3.up * unit * 0.78f;     // head center, top at +0.39 units
            // There is no previous position on the first frame, so velocity starts at zero.
            Vector3 vel = init ? (center - lastHead) / dt : Vector3.zero;
            lastHead = center;

            // Facing is flattened to the horizontal. A near-vertical or zero facing falls back to
            // world forward.
            Vector3 fwd = Facing(); fwd.y = 0; if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 back = -fwd;
            // In Unity's left-handed axes, Cross(up, forward) points to her right.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            // rootOffset.z is applied along fwd, so the negative z offsets place roots behind the
            // head.
            Vector3 Root(Chain c) => center + right * c.rootOffset.x + Vector3.up * c.rootOffset.y + fwd * c.rootOffset.z;
            Simulate(main, Root(main), back, right, dt, t, vel);
            if (flame && flameStyle != 0)        // the flame runs on its own chain, not the plume's
            {
                if (flameChain == null) flameChain = MakeChain(10, 1.55f * k, new Vector3(0f, 0.030f, -0.035f) * k, 1.3f);
                SimulateFlame(flameChain, Root(flameChain), back, right, dt, t, vel);
                flame.Build(flameChain.pts, unit, t, back);
            }
            Simulate(wispL, Root(wispL), back, right, dt, t, vel);
            Simulate(wispR, Root(wispR), back, right, dt, t, vel);
            // Set only after every chain has been simulated this frame.
            init = true;

            // Add fills parts in order: 12 + 6 ring, then 40 main, then 22 wisp particles. That is
            // 80, the array's full length.
            count = 0;
            // two ring tendrils spiral up over her head (smoke ring), then the trail.
            {
                for (int i = 0; i < 12; i++)
                {
                    float a = i / 12f * Mathf.PI * 2f;
                    var rp = (right * Mathf.Cos(a) * 0.075f + Vector3.up * (0.035f + Mathf.Sin(a) * 0.060f)
                              + back * (0.05f + 0.025f * Mathf.Sin(a * 2f + t))) * k;
                    float pulse = 1f + 0.12f * Mathf.Sin(t * 5f + i);
                    Add(center + rp, 0.20f * k * pulse, t * 0.6f + i, Smoke);
                }
                for (int i = 0; i < 6; i++)
                {
                    float a = i / 6f * Mathf.PI * 2f + t * 0.4f;
                    var rp = (right * Mathf.Cos(a) * 0.045f + fwd * (0.01f + Mathf.Sin(a) * 0.035f)
                              + Vector3.up * (0.095f + 0.01f * Mathf.Sin(t * 4f + i))) * k;
                    Add(center + rp, 0.19f * k * (1f + 0.1f * Mathf.Sin(t * 5f + i * 2f)), -t * 0.5f + i, Smoke);
                }
            }
            for (int i = 0; i < main.n; i++)
            {
                // f runs from 0 at the root to 1 at the tip. Size falls off with f squared, so it
                // thins mostly near the tip. At f = 0.5 the size is about 0.29 * k.
                float f = i / (float)(main.n - 1);
                float size = Mathf.Lerp(0.36f, 0.07f, f * f) * k * (1f + 0.15f * Mathf.Sin(t * 6f + i * 1.3f));
                var col = Color.Lerp(Smoke, SmokeEdge, f);
                col.a *= Mathf.Lerp(1f, 0.55f, f);
                var sway = right * Mathf.Sin(t * 2.7f + i) * 0.04f * (1f + f);
                Add(main.pts[i] + sway, size, t * (0.8f + 0.1f * i) + i, col);
                Add(main.pts[i] - sway + Vector3.up * 0.03f, size * 0.8f, -t * 0.7f + i * 2f, col);
            }
            foreach (var w in new[] { wispL, wispR })
                for (int i = 0; i < w.n; i++)
                {
                    float f = i / (float)(w.n - 1);
                    var col = Color.Lerp(Smoke, SmokeEdge, f);
                    col.a *= Mathf.Lerp(0.95f, 0.40f, f);
                    Add(w.pts[i], Mathf.Lerp(0.20f, 0.05f, f) * k, t + i, col);
                }
            // SetParticles replaces every volume particle each frame.
            body.SetParticles(parts, count);

            float speed = vel.magnitude;
            // Capped at 24 once speed reaches 40. The chance per frame is rate * dt, so at most
            // one puff is emitted per frame. Example: 8 * 0.016 gives about 13%.
            float rate = Mathf.Min(8f + speed * 0.4f, 24f);
            if (flameStyle == 0 && Random.value < rate * dt)
            {
                // The int Range excludes its upper bound, so for main this picks index 5 to 19.
                int i = Random.Range(main.n / 4, main.n);            // breaks off partway down the trail
                var ep = new ParticleSystem.EmitParams
                {
                    position = main.pts[i] + Random.insideUnitSphere * 0.06f,
                    velocity = back * Random.Range(0.3f, 1.2f) + Random.insideUnitSphere * 0.3f - vel * 0.05f,
                    applyShapeToPosition = false
                };
                breakoff.Emit(ep, 1);
            }
        }

        void Add(Vector3 pos, float size, float rot, Color col)
        {
            // Points beyond the array's capacity are dropped silently.
            if (count >= parts.Length) return;
            parts[count++] = new ParticleSystem.Particle
            {
                position = pos, startSize = size, rotation = rot,
                startColor = col, startLifetime = 1000f, remainingLifetime = 1000f,
                velocity = Vector3.zero
            };
        }

        CharacterModel cm;
        ParticleSystemRenderer plumeRenderer;
        Vector3 Facing()
        {
            // her own compass - CharacterDirection.forward is the body's yaw.
            if (!cm) cm = GetComponent<CharacterModel>();
            if (cm && cm.body && cm.body.characterDirection) return cm.body.characterDirection.forward;
            // Used when there is no CharacterModel, body or direction component.
            return transform.root.forward;
        }
    }
}
