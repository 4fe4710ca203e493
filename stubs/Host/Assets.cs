// Stand-in for Addressables, the resource-management handle and the game's LegacyResourcesAPI (not the real
// libraries): only what the plug-in calls, written from its calls. The game's art is not here: a load asks
// Addressables.Resolver, which the host may replace; by default it answers a blank placeholder named after the key
// (a GameObject is kept aside under the inactive prefab holder, like an asset).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // (asked type, key) -> asset. Each (type, key) is resolved once and the same asset is answered after.
        public static Func<Type, string, object> Resolver = Placeholder;
        static readonly Dictionary<(Type, string), object> loaded = new Dictionary<(Type, string), object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) => new AsyncOperationHandle<T>(Load<T>(key));

        internal static T Load<T>(string key)
        {
            if (!loaded.TryGetValue((typeof(T), key), out var a)) loaded[(typeof(T), key)] = a = Resolver(typeof(T), key);
            return a is T t ? t : default;
        }

        public static object Placeholder(Type type, string key)
        {
            string name = Path.GetFileNameWithoutExtension(key);
            if (type == typeof(GameObject) && name.EndsWith("Body")) return RoR2.GameBodies.Build(name);
            if (type == typeof(GameObject)) { var go = new GameObject(name); go.transform.SetParent(HostLoop.PrefabHolder, false); return go; }
            if (type == typeof(Material)) return new Material(Shader.Find("Placeholder")) { name = name };
            object o;
            try { o = Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { o = FormatterServices.GetUninitializedObject(type); }
            if (o is Object u) u.name = name;
            return o;
        }
    }
}

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) => UnityEngine.AddressableAssets.Addressables.Load<T>(path);
    }
}
