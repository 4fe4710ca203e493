// Stand-in for the game's content system (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RoR2.Audio;

namespace RoR2
{
    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ContentPackLoadArgs
    {
        public float progress;
        public void ReportProgress(float value) { progress = value; }
    }
    public class LoadStaticContentAsyncArgs : ContentPackLoadArgs { }
    public class GetContentPackAsyncArgs : ContentPackLoadArgs
    {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
    }
    public class FinalizeAsyncArgs : ContentPackLoadArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) { if (assets != null) items.AddRange(assets); }
        public T[] ToArray() => items.ToArray();
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<Skills.SkillDef> skillDefs = new NamedAssetCollection<Skills.SkillDef>();
        public readonly NamedAssetCollection<Skills.SkillFamily> skillFamilies = new NamedAssetCollection<Skills.SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public readonly NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new NamedAssetCollection<NetworkSoundEventDef>();
    }

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        // The host's call: collects the providers, runs their three steps to completion and fills the catalogs.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => { if (p != null) providers.Add(p); });
            // All three steps of every provider run to completion inside this one call, provider
            // by provider, where the game's loader spreads content loading over many frames.
            foreach (var p in providers) Drive(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            var packs = new List<ContentPack>();
            foreach (var p in providers)
            {
                var pack = new ContentPack { identifier = p.identifier };
                Drive(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(pack)));
                packs.Add(pack);
            }
            foreach (var p in providers) Drive(p.FinalizeAsync(new FinalizeAsyncArgs()));
            allLoadedContentPacks.AddRange(packs);
            foreach (var pack in packs)
            {
                BodyCatalog.Register(pack.bodyPrefabs);
                MasterCatalog.Register(pack.masterPrefabs);
                SurvivorCatalog.Register(pack.survivorDefs);
                EffectCatalog.Register(pack.effectDefs);
                NetworkSoundEventCatalog.Register(pack.networkSoundEventDefs);
                UnlockableCatalog.Register(pack.survivorDefs);
                BuffCatalog.Register(pack.buffDefs.ToArray());
            }
        }

        // Runs an enumerator (and any enumerators it yields) synchronously to the end.
        static void Drive(IEnumerator e)
        {
            var stack = new Stack<IEnumerator>();
            if (e != null) stack.Push(e);
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                // Any yielded value that is not an enumerator, such as null or a WaitForSeconds,
                // only advances to the next step, so nothing here waits as a Unity coroutine
                // would; a nested enumerator runs fully before its parent resumes.
                if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }
    }
}

namespace RoR2
{
    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();
        internal static void Register(IEnumerable<GameObject> prefabs) { foreach (var b in prefabs) if (b && !bodies.Contains(b)) bodies.Add(b); }
        public static GameObject FindBodyPrefab(string bodyName) => bodies.Find(b => b && b.name == bodyName);
    }

    public static class MasterCatalog
    {
        static readonly List<GameObject> masters = new List<GameObject>();
        public static IEnumerable<GameObject> allMasters => masters;
        internal static void Register(IEnumerable<GameObject> prefabs) { foreach (var m in prefabs) if (m && !masters.Contains(m)) masters.Add(m); }
    }

    public static class SurvivorCatalog
    {
        static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;
        internal static void Register(IEnumerable<SurvivorDef> defs) { foreach (var d in defs) if (d && !survivors.Contains(d)) survivors.Add(d); }
    }

    public static class EffectCatalog
    {
        static readonly List<EffectDef> effects = new List<EffectDef>();
        internal static void Register(IEnumerable<EffectDef> defs)
        {
            foreach (var d in defs)
            {
                if (d == null || effects.Contains(d)) continue;
                d.index = (EffectIndex)effects.Count;
                effects.Add(d);
            }
        }
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            var d = prefab ? effects.Find(e => e.prefab == prefab) : null;
            return d != null ? d.index : EffectIndex.Invalid;
        }
    }

    public static class NetworkSoundEventCatalog
    {
        static readonly List<NetworkSoundEventDef> defs = new List<NetworkSoundEventDef>();
        internal static void Register(IEnumerable<NetworkSoundEventDef> list)
        {
            foreach (var d in list)
            {
                if (!d || defs.Contains(d)) continue;
                d.index = (NetworkSoundEventIndex)defs.Count;
                defs.Add(d);
            }
        }
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index].eventName : null;
    }

    // Holds the unlockables the registered survivors name.
    public static class UnlockableCatalog
    {
        static readonly List<UnlockableDef> defs = new List<UnlockableDef>();
        internal static void Register(IEnumerable<SurvivorDef> list) { foreach (var s in list) if (s && s.unlockableDef && !defs.Contains(s.unlockableDef)) defs.Add(s.unlockableDef); }
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
    }

    public class UnlockableDef : ScriptableObject { }

    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectDef() { }
        public EffectDef(GameObject effectPrefab) { prefab = effectPrefab; }
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    // Token table: GetString answers the text, or the token itself when none was added.
    public static class Language
    {
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void AddToken(string token, string text) { if (token != null) tokens[token] = text; }
        public static string GetString(string token) => token != null && tokens.TryGetValue(token, out var s) ? s : token;
    }
}

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex { Invalid = -1 }
}
