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

        // Placeholder bundle format (text), one line each:
        //   TypeName assetName                  a blank asset of that stand-in type (Material gets the "Standard" shader)
        //   GameObject root/child/... [opts]    a prefab hierarchy; parents are made as needed. Options:
        //     +Component   add a component        @Name        list the object in the root's ChildLocator
        //     %material    renderer's material    layer:Name   pos:x,y,z   scale:x,y,z
        //   set path Component.field v1|v2|...  a field or list of strings/numbers/bools on a component
        // Blank lines and lines starting with '#' are skipped.
        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file gives null here without any log, whereas Unity also returns null but
            // logs an error.
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var nodes = new Dictionary<string, GameObject>();
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                if (parts[0] == "set") { SetField(nodes[parts[1]], parts[2], string.Join(" ", parts.Skip(3))); continue; }
                Type t = FindType(parts[0]);
                if (t == null) { Debug.LogWarning($"AssetBundle {path}: unknown type {parts[0]}"); continue; }
                if (t != typeof(GameObject))
                {
                    var o = t == typeof(Material) ? new Material(Shader.Find("Standard")) : (Object)Activator.CreateInstance(t, true);
                    o.name = parts[1];
                    bundle.assets[parts[1]] = o;
                    continue;
                }
                GameObject go = Node(bundle, nodes, parts[1]);
                foreach (var opt in parts.Skip(2))
                {
                    if (opt[0] == '+') go.AddComponent(FindType(opt.Substring(1)));
                    else if (opt[0] == '%') go.GetComponent<Renderer>().sharedMaterial = bundle.LoadAsset<Material>(opt.Substring(1));
                    else if (opt.StartsWith("layer:")) go.layer = LayerMask.NameToLayer(opt.Substring(6));
                    else if (opt.StartsWith("pos:")) go.transform.localPosition = Vec(opt.Substring(4));
                    else if (opt.StartsWith("scale:")) go.transform.localScale = Vec(opt.Substring(6));
                    else if (opt[0] == '@')
                    {
                        var root = nodes[parts[1].Split('/')[0]];
                        var cl = root.GetComponent<RoR2.ChildLocator>() ?? root.AddComponent<RoR2.ChildLocator>();
                        cl.transformPairs = cl.transformPairs.Append(new RoR2.ChildLocator.NameTransformPair { name = opt.Substring(1), transform = go.transform }).ToArray();
                    }
                }
            }
            return bundle;
        }

        static Type FindType(string name) => typeof(AssetBundle).Assembly.GetTypes().FirstOrDefault(x => (x.Name == name || x.FullName == name) && typeof(Object).IsAssignableFrom(x));
        static Vector3 Vec(string s) { var v = s.Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); return new Vector3(v[0], v[1], v[2]); }

        static GameObject Node(AssetBundle bundle, Dictionary<string, GameObject> nodes, string nodePath)
        {
            if (nodes.TryGetValue(nodePath, out var go)) return go;
            int slash = nodePath.LastIndexOf('/');
            go = new GameObject(nodePath.Substring(slash + 1));
            if (slash < 0) { go.transform.SetParent(HostLoop.PrefabHolder, false); bundle.assets[nodePath] = go; }
            else go.transform.SetParent(Node(bundle, nodes, nodePath.Substring(0, slash)).transform, false);
            return nodes[nodePath] = go;
        }

        static void SetField(GameObject go, string member, string value)
        {
            var dot = member.IndexOf('.');
            var comp = go.GetComponent(FindType(member.Substring(0, dot)));
            var f = comp.GetType().GetField(member.Substring(dot + 1));
            var items = value.Split('|').Select(x => x.Trim()).ToList();
            object v = f.FieldType == typeof(List<string>) ? items : f.FieldType == typeof(string[]) ? items.ToArray()
                : Convert.ChangeType(value, f.FieldType, System.Globalization.CultureInfo.InvariantCulture);
            if (f.FieldType == typeof(List<string>)) ((List<string>)f.GetValue(comp)).AddRange(items); else f.SetValue(comp, v);
        }
    }
}
