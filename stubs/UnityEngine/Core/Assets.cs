// Stand-in for the Unity engine (not the real library): only what the plug-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetValue(name, out var o)) o = assets.Values.FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
            return o as T ?? (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent<T>() : null);
        }

        // Placeholder bundle format (text): one asset per line, "TypeName assetName" (type by short or full name,
        // any Object type of the stand-in); blank lines and lines starting with '#' are skipped. Each asset is a blank
        // instance of its type named assetName; GameObjects are created as prefabs (under HostLoop.PrefabHolder).
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int sp = line.IndexOf(' ');
                if (sp < 0) continue;
                string typeName = line.Substring(0, sp), name = line.Substring(sp + 1).Trim();
                Type t = typeof(AssetBundle).Assembly.GetTypes().FirstOrDefault(x => (x.Name == typeName || x.FullName == typeName) && typeof(Object).IsAssignableFrom(x));
                if (t == null) { Debug.LogWarning($"AssetBundle {path}: unknown type {typeName}"); continue; }
                Object o;
                if (t == typeof(GameObject)) { var go = new GameObject(name); go.transform.SetParent(HostLoop.PrefabHolder, false); o = go; }
                else { o = (Object)Activator.CreateInstance(t, true); o.name = name; }
                bundle.assets[name] = o;
            }
            return bundle;
        }
    }
}
