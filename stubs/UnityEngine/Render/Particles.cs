// Stand-in for the Unity engine (not the real library): only what the plug-in calls, written from its calls.
// A particle system holds its modules' values and the particles it was given; nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Circle = 10 }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time; public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct Particle
        {
            public Vector3 position, velocity;
            public float startSize, rotation, startLifetime, remainingLifetime;
            public Color startColor;
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public bool applyShapeToPosition;
        }

        // Modules are plain holders; a module read from a system writes back into that system.
        [Serializable] public class MainModule
        {
            public float duration = 5f; public bool loop = true, playOnAwake = true, startRotation3D; public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }
        [Serializable] public class EmissionModule
        {
            public bool enabled = true; public MinMaxCurve rateOverTime = 10f; public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] b) => bursts = (Burst[])b.Clone();
        }
        [Serializable] public class ShapeModule
        {
            public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Sphere;
            public float radius = 1f, radiusThickness = 1f; public Vector3 rotation, scale = Vector3.one;
        }
        [Serializable] public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        [Serializable] public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit = 1f; public float dampen; }
        [Serializable] public class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x = 0f, y = 0f, z = 0f; }
        [Serializable] public class RotationOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve x = 0f, y = 0f, z = 0f; }
        [Serializable] public class TextureSheetAnimationModule
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime = 0f;
        }

        public MainModule main { get; private set; } = new MainModule();
        public EmissionModule emission { get; private set; } = new EmissionModule();
        public ShapeModule shape { get; private set; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; private set; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; private set; } = new ColorOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; private set; } = new LimitVelocityOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; private set; } = new VelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; private set; } = new RotationOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; private set; } = new TextureSheetAnimationModule();

        // Until Play or Stop is called, a system plays when main.playOnAwake says so (also for a fresh copy).
        bool? playing, emittingNow;
        readonly List<Particle> particles = new List<Particle>();
        public bool isPlaying => playing ?? main.playOnAwake;
        public bool isEmitting => isPlaying && (emittingNow ?? true);
        public int particleCount => particles.Count;

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() { foreach (var s in Systems(true)) { s.playing = true; s.emittingNow = true; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in Systems(withChildren))
            {
                s.emittingNow = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { s.particles.Clear(); s.playing = false; }
                else s.playing = s.particles.Count > 0;
            }
        }
        public void Clear() { foreach (var s in Systems(true)) s.particles.Clear(); }
        /// <summary>
        /// Each particle gets the given position and velocity and the main module's largest
        /// constant lifetime and size, with applyShapeToPosition ignored; Unity picks start values
        /// from the curves and can offset the position by the shape.
        /// </summary>
        public void Emit(EmitParams p, int count)
        {
            float life = main.startLifetime.constantMax;
            for (int i = 0; i < count && particles.Count < main.maxParticles; i++)
                particles.Add(new Particle { position = p.position, velocity = p.velocity, startSize = main.startSize.constantMax,
                    startLifetime = life, remainingLifetime = life, startColor = main.startColor.color });
        }
        public int GetParticles(Particle[] list) { int n = Math.Min(list.Length, particles.Count); particles.CopyTo(0, list, 0, n); return n; }
        public void SetParticles(Particle[] list, int size)
        {
            particles.Clear();
            for (int i = 0; i < size && i < list.Length && i < main.maxParticles; i++) particles.Add(list[i]);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public ParticleSystemSortMode sortMode;
        public float velocityScale, lengthScale = 2f;
        public Mesh mesh;
    }
}
