// Stand-in for the Unity engine (not the real library): the frame loop the host drives, object lifecycle and Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static class HostLoop
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        static readonly List<(Object obj, float at)> pending = new List<(Object, float)>();
        static float fixedAcc;
        static Transform holder;

        // Inactive holder under which prefab copies live (like R2API does), so they never wake or update.
        public static Transform PrefabHolder
        {
            get
            {
                if (!holder) { var go = new GameObject("PrefabHolder"); go.SetActive(false); holder = go.transform; }
                return holder;
            }
        }

        public static void Step() => Step(Time.fixedDeltaTime);
        public static void Step(float dt)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.frameCount++;
            // Behaviours with the same DefaultExecutionOrder run in list order here, while Unity
            // sets no fixed order among them.
            var live = components.OfType<MonoBehaviour>().OrderBy(Order).ToList();
            foreach (var b in live) if (Alive(b) && !b.started) { b.started = true; Send(b, "Start"); }
            float frameTime = Time.time;
            // Nothing caps the number of fixed steps per call, whereas Unity first limits a
            // frame's delta to Time.maximumDeltaTime.
            for (fixedAcc += dt; fixedAcc >= Time.fixedDeltaTime - 1e-6f; fixedAcc -= Time.fixedDeltaTime)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime; Time.deltaTime = Time.fixedDeltaTime;
                foreach (var b in live) if (Alive(b) && b.started) Send(b, "FixedUpdate");
            }
            Time.time = frameTime; Time.deltaTime = dt;
            foreach (var b in live) if (Alive(b) && b.started) Send(b, "Update");
            foreach (var b in live) if (Alive(b) && b.started) Send(b, "LateUpdate");
            for (int guard = 0; guard < 8; guard++)
            {
                var due = pending.Where(p => p.at <= Time.time + 1e-6f).ToList();
                if (due.Count == 0) break;
                pending.RemoveAll(p => p.at <= Time.time + 1e-6f);
                foreach (var p in due) if (p.obj) DestroyNow(p.obj);
            }
            components.RemoveAll(c => c.destroyed);
            gameObjects.RemoveAll(g => g.destroyed);
        }

        static bool Alive(MonoBehaviour b) => !b.destroyed && b.isActiveAndEnabled;
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(MonoBehaviour b)
        {
            Type t = b.GetType();
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        // Calls a parameterless message method (public or private, declared anywhere in the class chain).
        internal static void Send(MonoBehaviour b, string msg)
        {
            Type type = b.GetType();
            if (!messages.TryGetValue((type, msg), out var m))
            {
                for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == msg && x.GetParameters().Length == 0 && !x.IsGenericMethod);
                messages[(type, msg)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError($"{type.Name}.{msg}: {e.InnerException}"); }
        }

        // Brings every behaviour in the hierarchy in line with its active/enabled state: Awake once, then OnEnable/OnDisable.
        internal static void Refresh(GameObject go, bool subtree)
        {
            if (!go) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b.destroyed) continue;
                if (!go.activeInHierarchy) { if (b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); } continue; }
                if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
                bool want = !b.destroyed && b.isActiveAndEnabled;
                if (want && !b.onEnabled) { b.onEnabled = true; Send(b, "OnEnable"); }
                else if (!want && b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
            }
            if (subtree) foreach (var ch in go.transform.children.ToArray()) Refresh(ch.gameObject, true);
        }

        internal static void ScheduleDestroy(Object obj, float at) { if (!pending.Any(p => ReferenceEquals(p.obj, obj))) pending.Add((obj, at)); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.parentT = null;
                go.transform.destroyed = true;
                go.destroyed = true;
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Cannot destroy a Transform"); return; }
                if (c is MonoBehaviour b)
                {
                    if (b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.gameObject?.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
    }

    // Instantiate: copies a hierarchy and its components; references into the copied hierarchy point at the copies.
    static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 p, Quaternion r)? pose) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var o = original.CopyWithNewId();
                o.name = original.name + "(Clone)";
                return (T)o;
            }
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var kv in map.ToArray())
                if (kv.Key is Component sc) CopyFields(sc, (Component)kv.Value, map);
            if (parent != null) copy.transform.SetParentRaw(parent, worldStays);
            if (pose.HasValue) { copy.transform.position = pose.Value.p; copy.transform.rotation = pose.Value.r; }
            HostLoop.Refresh(copy, true);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.SetActiveRaw(src.activeSelf);
            go.layer = src.layer; go.tag = src.tag;
            map[src] = go;
            foreach (var c in src.components)
            {
                var nc = go.AddRaw(c.GetType());
                map[c] = nc;
                if (c is Behaviour b) ((Behaviour)nc).SetEnabledRaw(b.enabled);
            }
            Transform st = src.transform, t = go.transform;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            foreach (var ch in st.children)
            {
                var cc = CopyTree(ch.gameObject, map).transform;
                cc.parentT = t; t.children.Add(cc);
            }
            return go;
        }

        static readonly HashSet<Type> baseTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Like Unity's serialisation: public fields and auto-property backing fields are copied; [NonSerialized] and events are not.
        static IEnumerable<FieldInfo> Copied(Type type)
        {
            for (Type t = type; t != null && !baseTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                    if (!f.IsNotSerialized && (f.IsPublic || f.Name.EndsWith("k__BackingField")) && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Copied(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 8) return v;
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var x in (IList)v) nl.Add(CopyValue(x, map, depth + 1));
                return nl;
            }
            if (t.IsValueType)
            {
                foreach (var f in Copied(t)) f.SetValue(v, CopyValue(f.GetValue(v), map, depth + 1));
                return v;
            }
            if (t.IsSerializable && !(t.Namespace ?? "").StartsWith("System") && !(v is Delegate))
            {
                object c = t.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(t) : FormatterServices.GetUninitializedObject(t);
                foreach (var f in Copied(t)) f.SetValue(c, CopyValue(f.GetValue(v), map, depth + 1));
                return c;
            }
            // A public field of a type Unity does not serialize, such as a dictionary, shares the
            // original's instance here, whereas in Unity the copy keeps its own initial value.
            return v;
        }
    }
}
