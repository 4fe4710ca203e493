// Stand-in for the game's run, stage, scene and interaction parts (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2.Navigation;

namespace RoR2
{
    public class GameEndingDef : ScriptableObject { }

    // The game's physics layers, by the names of the stand-in's layer table (hurtboxes sit on "Hurtbox").
    public struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(string layerName) { intVal = LayerMask.NameToLayer(layerName); }
        public LayerMask mask => intVal >= 0 ? 1 << intVal : 0;
        public static readonly LayerIndex world = new LayerIndex("World"), entityPrecise = new LayerIndex("Hurtbox");
        public static class CommonMasks { public static readonly LayerMask bullet = world.mask | entityPrecise.mask; }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;

        public int stageClearCount, loopClearCount;
        public float difficultyCoefficient = 1f;
        float startTime;

        void Awake() { startTime = Time.time; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
        /// <summary>
        /// Counts all game time since Awake in every scene, whereas the game's run stopwatch is
        /// paused in some scenes.
        /// </summary>
        public float GetRunStopwatch() => Time.time - startTime;

        /// <summary>
        /// This and the other Raise methods below let the host fire the events by hand; the game
        /// raises these events itself, while nothing in this stub fires them on its own.
        /// </summary>
        public static void RaiseRunStart(Run run) => onRunStartGlobal?.Invoke(run);
        public static void RaiseServerGameOver(Run run, GameEndingDef ending) => onServerGameOver?.Invoke(run, ending);
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onServerStageComplete;
        public static void RaiseServerStageComplete(Stage stage) => onServerStageComplete?.Invoke(stage);
    }

    public enum SceneType { Stage, Intermission }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName;
        public SceneType sceneType;
    }

    public static class SceneCatalog
    {
        public static SceneDef mostRecentSceneDef { get; set; }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public NodeGraph groundNodes;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public interface IZone
    {
        bool IsInBounds(Vector3 position);
    }

    public class FogDamageController : MonoBehaviour
    {
        public List<IZone> safeZones = new List<IZone>();
    }

    public class MapZone : MonoBehaviour
    {
        public enum TriggerType { TriggerExit, TriggerEnter }
        public enum ZoneType { OutOfBounds, KickOutPlayers }
        public TriggerType triggerType;
        public ZoneType zoneType;
        public bool IsOutOfBoundsMapZone() => zoneType == ZoneType.OutOfBounds;
        // Inside the zone's own collider volume.
        public bool IsPointInsideMapZone(Vector3 point)
        {
            var c = GetComponent<Collider>();
            return c && c.enabled && c.bounds.Contains(point);
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal, onTeleporterChargedGlobal;
        public static void RaiseBeginCharging(TeleporterInteraction tp) => onTeleporterBeginChargingGlobal?.Invoke(tp);
        public static void RaiseCharged(TeleporterInteraction tp) => onTeleporterChargedGlobal?.Invoke(tp);
    }

    public class BossGroup : MonoBehaviour
    {
        public static event Action<BossGroup> onBossGroupStartServer, onBossGroupDefeatedServer;
        public static void RaiseStartServer(BossGroup group) => onBossGroupStartServer?.Invoke(group);
        public static void RaiseDefeatedServer(BossGroup group) => onBossGroupDefeatedServer?.Invoke(group);
    }

    public interface IInteractable { }
    public class Interactor : MonoBehaviour { }
    public class ChestBehavior : MonoBehaviour, IInteractable { }

    public class ShrineChanceBehavior : MonoBehaviour, IInteractable
    {
        public static event Action<bool, Interactor> onShrineChancePurchaseGlobal;
        public static void RaiseChancePurchase(bool failed, Interactor interactor) => onShrineChancePurchaseGlobal?.Invoke(failed, interactor);
    }

    // A world-space marker: while active with a target, an instance of the visualizer prefab follows the target.
    public class Indicator
    {
        public readonly GameObject owner;
        public GameObject visualizerPrefab, visualizerInstance;
        public Transform targetTransform;
        bool isActive;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
        public bool active
        {
            get => isActive;
            // The visualizer is placed on the target only at the moment it is switched on; nothing
            // here moves it afterwards, while the game keeps indicators on their targets every
            // frame.
            set { isActive = value; SetVisualizerInstantiated(value); if (value && visualizerInstance && targetTransform) visualizerInstance.transform.position = targetTransform.position; }
        }
        public void SetVisualizerInstantiated(bool instantiated)
        {
            if (instantiated && !visualizerInstance && visualizerPrefab) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
            else if (!instantiated && visualizerInstance) { UnityEngine.Object.Destroy(visualizerInstance); visualizerInstance = null; }
        }
    }
}

namespace RoR2.Navigation
{
    public enum HullClassification { Human }
    [Flags] public enum HullMask { None = 0, Human = 1 }

    // A plain node graph: a list of node positions the host fills; every node serves every hull.
    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public NodeIndex(int i) { nodeIndex = i; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public bool Equals(NodeIndex o) => nodeIndex == o.nodeIndex;
            public override bool Equals(object o) => o is NodeIndex n && Equals(n);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        public readonly List<Vector3> nodePositions = new List<Vector3>();

        public bool GetNodePosition(NodeIndex node, out Vector3 position)
        {
            bool ok = node.nodeIndex >= 0 && node.nodeIndex < nodePositions.Count;
            position = ok ? nodePositions[node.nodeIndex] : Vector3.zero;
            return ok;
        }

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hull, float maxDistance = float.PositiveInfinity)
        {
            int best = -1;
            float bestSq = maxDistance * maxDistance;
            for (int i = 0; i < nodePositions.Count; i++)
            {
                float d = (nodePositions[i] - position).sqrMagnitude;
                if (d <= bestSq) { bestSq = d; best = i; }
            }
            return new NodeIndex(best);
        }

        public void FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask, List<NodeIndex> dest)
        {
            float min = minRange * minRange, max = maxRange * maxRange;
            for (int i = 0; i < nodePositions.Count; i++)
            {
                float d = (nodePositions[i] - position).sqrMagnitude;
                if (d >= min && d <= max) dest.Add(new NodeIndex(i));
            }
        }
    }
}
