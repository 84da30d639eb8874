// Stand-in for Unity's core: Object, GameObject, Component, MonoBehaviour, Transform, RectTransform,
// Time, Instantiate's hierarchy copy, and the frame loop (UnityEngine.Engine.Step).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum FindObjectsSortMode
{
    None
}

public class Object
{
    static int s_ids;
    [NonSerialized] internal int m_id = ++s_ids;
    [NonSerialized] internal bool m_dead;
    [NonSerialized] string m_name;

    ref string Name => ref this is Component c && c.m_go != null ? ref c.m_go.m_name : ref m_name;
    public string name
    {
        get => Name;
        set => Name = value;
    }

    public int GetInstanceID() => m_id;
    public override int GetHashCode() => m_id;
    public override bool Equals(object o) => ReferenceEquals(this, o) || o == null && m_dead;
    public static implicit operator bool(Object o) => !(o is null) && !o.m_dead;
    public static bool operator ==(Object a, Object b) => a is null || b is null ? !a && !b : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static void Destroy(Object obj) => Engine.s_doomed.Add(obj);
    public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
    /// <summary>
    /// Empty in this stub. Unity keeps the object alive when a new scene is loaded.
    /// </summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    /// <summary>
    /// Only components are gathered, so asking for GameObject finds nothing here, while Unity
    /// returns the active game objects.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        var found = new List<T>();
        foreach (GameObject go in Engine.s_all.FindAll(g => g.activeInHierarchy))
        {
            go.Collect(found, false, true);
        }
        return found.ToArray();
    }

    // Every caller that gives a parent keeps the copy's local place (worldPositionStays false).
    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Engine.Copy(original, parent, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Engine.Copy(original, null, position, rotation);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public sealed class GameObject : Object
{
    [NonSerialized] internal List<Component> m_comps = new();
    [NonSerialized] internal bool m_active = true;
    public int layer;
    public string tag = "Untagged";

    public GameObject() : this("New Game Object")
    {
    }

    // A RectTransform among the types becomes the transform.
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Engine.s_all.Add(this);
        Attach(Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
        foreach (Type type in components)
        {
            AddComponent(type);
        }
    }

    public Transform transform => (Transform)m_comps[0];
    public bool activeSelf => m_active;
    public bool activeInHierarchy => !m_dead && m_active && (transform.m_parent?.m_go.activeInHierarchy ?? true);
    public bool CompareTag(string t) => tag == t;

    public void SetActive(bool value)
    {
        bool was = activeInHierarchy;
        m_active = value;
        Engine.Changed(this, was);
    }

    internal Component Attach(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_go = this;
        m_comps.Add(c);
        if (c is MonoBehaviour b && Engine.Ticks(type)) Engine.s_ticking.Add(b);
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // A second Transform is not added; asking for a RectTransform replaces a plain Transform.
    public Component AddComponent(Type type)
    {
        if (!typeof(Transform).IsAssignableFrom(type))
        {
            Component c = Attach(type);
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }
        if (!type.IsInstanceOfType(transform))
        {
            Transform old = transform, t = (Transform)Activator.CreateInstance(type, true);
            (t.m_go, t.localPosition, t.localRotation, t.localScale) = (this, old.localPosition, old.localRotation, old.localScale);
            (t.m_children, old.m_dead, m_comps[0]) = (old.m_children, true, t);
            t.m_children.ForEach(k => k.m_parent = t);
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_parent = old.m_parent;
        }
        return transform;
    }

    internal void Collect<T>(List<T> into, bool deep, bool inactive)
    {
        foreach (Component c in m_comps)
        {
            if (c is T t) into.Add(t);
        }
        if (!deep) return;
        foreach (Transform k in transform.m_children)
        {
            if (inactive || k.m_go.m_active) k.m_go.Collect(into, true, inactive);
        }
    }

    T[] All<T>(bool deep, bool inactive)
    {
        var list = new List<T>();
        if (inactive || activeInHierarchy) Collect(list, deep, inactive);
        return list.ToArray();
    }

    public T GetComponent<T>() => m_comps.Find(c => c is T) is T t ? t : default;
    public T[] GetComponents<T>() => All<T>(false, true);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => All<T>(true, includeInactive);

    public T GetComponentInChildren<T>()
    {
        T[] all = All<T>(true, false);
        return all.Length > 0 ? all[0] : default;
    }

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.m_parent)
        {
            if (t.m_go.activeInHierarchy && t.m_go.GetComponent<T>() is T found) return found;
        }
        return default;
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject m_go;
    public GameObject gameObject => m_go;
    public Transform transform => m_go?.transform;
    public bool CompareTag(string t) => m_go.CompareTag(t);
    public T GetComponent<T>() => m_go.GetComponent<T>();
    public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
    public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
    public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && !m_dead && m_go != null && m_go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal bool m_awake, m_started;
}

public class Transform : Component
{
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;
    [NonSerialized] internal Transform m_parent;
    [NonSerialized] internal List<Transform> m_children = new();

    public Transform parent => m_parent;

    public Transform root => m_parent != null ? m_parent.root : this;
    public int childCount => m_children.Count;
    public Transform GetChild(int index) => m_children[index];

    // Every caller keeps the local place (worldPositionStays false).
    public void SetParent(Transform p, bool worldPositionStays)
    {
        bool was = m_go.activeInHierarchy;
        if (!ReferenceEquals(p, m_parent)) Link(p);
        Engine.Changed(m_go, was);
    }

    internal void Link(Transform p)
    {
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
    }

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            t = t?.m_children.Find(c => c.name == part);
        }
        return t;
    }

    public bool IsChildOf(Transform p) => ReferenceEquals(this, p) || m_parent != null && m_parent.IsChildOf(p);

    public Vector3 position
    {
        get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => m_parent != null ? m_parent.rotation * localRotation : localRotation;
        set => localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 p)
    {
        p = localPosition + localRotation * Vector3.Scale(localScale, p);
        return m_parent != null ? m_parent.TransformPoint(p) : p;
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        p = m_parent != null ? m_parent.InverseTransformPoint(p) : p;
        return Divide(Quaternion.Inverse(localRotation) * (p - localPosition), localScale);
    }

    static Vector3 Divide(Vector3 a, Vector3 b) =>
        new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);
}

public class RectTransform : Transform
{
    public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
    public Vector2 pivot = new Vector2(0.5f, 0.5f), sizeDelta = new Vector2(100f, 100f);

    Rect Outer => m_parent is RectTransform r ? r.rect : default;

    public Rect rect
    {
        get
        {
            Vector2 size = sizeDelta + (anchorMax - anchorMin) * Outer.size;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // anchoredPosition is measured from the anchors' point in the parent's rect, as the pivot places it.
    Vector2 Anchor => new Vector2(Outer.xMin, Outer.yMin) + (anchorMin + (anchorMax - anchorMin) * pivot) * Outer.size;

    public Vector2 anchoredPosition
    {
        get => (Vector2)localPosition - Anchor;
        set => localPosition = new Vector3(value.x + Anchor.x, value.y + Anchor.y, localPosition.z);
    }
}

public static class Time
{
    internal static double s_time;
    public static float time => (float)s_time;
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class Engine
{
    internal static readonly List<GameObject> s_all = new();
    internal static readonly List<MonoBehaviour> s_ticking = new();
    internal static readonly List<Object> s_doomed = new();
    /// <summary>
    /// OnEnable and OnDisable are not among these, so enabling, disabling or activating never calls
    /// them, unlike Unity.
    /// </summary>
    static readonly string[] Magic = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDestroy" };
    static readonly Dictionary<Type, MethodInfo[]> s_methods = new();
    static readonly Dictionary<Type, List<FieldInfo>> s_fields = new();
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // One frame: time advances, pending Starts, FixedUpdate, Update, LateUpdate, then the Destroy queue.
    public static void Step(float dt)
    {
        Time.s_time += dt;
        // This stub has no time scale, so deltaTime always equals unscaledDeltaTime.
        Time.deltaTime = Time.unscaledDeltaTime = dt;
        Time.frameCount++;
        MonoBehaviour[] all = s_ticking.ToArray();
        // FixedUpdate runs exactly once per Step, with the frame's own dt. Unity runs it at a
        // fixed interval, which can mean zero or several times in one frame.
        for (int k = 1; k <= 4; k++)
        {
            foreach (MonoBehaviour b in all)
            {
                if (b.m_awake && b.isActiveAndEnabled && b.m_started == (k > 1))
                {
                    b.m_started = true;
                    Call(b, k);
                }
            }
        }
        while (s_doomed.Count > 0)
        {
            Object o = s_doomed[0];
            s_doomed.RemoveAt(0);
            Kill(o);
        }
    }

    static MethodInfo[] Methods(Type type)
    {
        if (s_methods.TryGetValue(type, out MethodInfo[] found)) return found;
        s_methods[type] = found = new MethodInfo[Magic.Length];
        for (int i = 0; i < Magic.Length; i++)
        {
            for (Type t = type; found[i] == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found[i] = t.GetMethod(Magic[i], Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
        }
        return found;
    }

    internal static bool Ticks(Type type) => Array.FindIndex(Methods(type), 1, 4, m => m != null) >= 0;

    internal static void Call(MonoBehaviour b, int which)
    {
        try
        {
            Methods(b.GetType())[which]?.Invoke(b, null);
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(b.GetType().Name + "." + Magic[which] + ": " + e.InnerException);
        }
    }

    internal static void Wake(MonoBehaviour b)
    {
        if (!b.m_awake)
        {
            b.m_awake = true;
            Call(b, 0);
        }
    }

    internal static void Changed(GameObject go, bool was)
    {
        if (!was && go.activeInHierarchy) Notify(go);
    }

    // The object went active in hierarchy: its behaviours wake, with its active children's.
    static void Notify(GameObject go)
    {
        foreach (Component c in go.m_comps.ToArray())
        {
            if (c is MonoBehaviour b && !b.m_dead && go.activeInHierarchy) Wake(b);
        }
        foreach (Transform k in go.transform.m_children.ToArray())
        {
            if (k.m_go.m_active) Notify(k.m_go);
        }
    }

    internal static void Kill(Object o)
    {
        if (!o || o is Transform) return;
        if (o is GameObject go)
        {
            go.SetActive(false);
            go.transform.Link(null);
            Tear(go);
        }
        if (o is MonoBehaviour b) End(b);
        (o as Component)?.m_go?.m_comps.Remove((Component)o);
        o.m_dead = true;
    }

    static void Tear(GameObject go)
    {
        foreach (Component c in go.m_comps.ToArray())
        {
            if (c is MonoBehaviour b) End(b);
        }
        foreach (Transform k in go.transform.m_children.ToArray())
        {
            Tear(k.m_go);
        }
        go.m_comps.ForEach(c => c.m_dead = true);
        go.m_dead = true;
        s_all.Remove(go);
    }

    static void End(MonoBehaviour b)
    {
        if (b.m_awake) Call(b, 5);
        s_ticking.Remove(b);
    }

    // Object.Instantiate: the hierarchy is built asleep, its fields copied, placed, then woken at once.
    internal static Object Copy(Object original, Transform parent, Vector3? position, Quaternion rotation)
    {
        GameObject from = original as GameObject ?? ((Component)original).m_go;
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var copied = new List<Component>();
        GameObject root = Build(from, null, map, copied);
        copied.ForEach(c => CopyFields(c, map[c], map));
        root.name = from.name + "(Clone)";
        Transform t = root.transform;
        t.Link(parent);
        if (position.HasValue || parent == null)
        {
            t.SetPositionAndRotation(position ?? from.transform.position, position.HasValue ? rotation : from.transform.rotation);
        }
        root.SetActive(from.m_active);
        return (Object)map[original];
    }

    static GameObject Build(GameObject from, Transform parent, Dictionary<object, object> map, List<Component> copied)
    {
        var go = new GameObject(from.name, from.transform.GetType()) { layer = from.layer, tag = from.tag, m_active = parent != null && from.m_active };
        go.transform.Link(parent);
        map[from] = go;
        for (int i = 0; i < from.m_comps.Count; i++)
        {
            map[from.m_comps[i]] = i == 0 ? go.transform : go.Attach(from.m_comps[i].GetType());
        }
        copied.AddRange(from.m_comps);
        from.transform.m_children.ForEach(k => Build(k.m_go, go.transform, map, copied));
        return go;
    }

    static void CopyFields(object from, object to, Dictionary<object, object> map)
    {
        Type type = from.GetType();
        if (!s_fields.TryGetValue(type, out List<FieldInfo> fields))
        {
            s_fields[type] = fields = new();
            for (Type t = type; t != null; t = t.BaseType)
            {
                // Every instance field without [NonSerialized] is copied, private ones and
                // auto-property backing fields included. Unity's Instantiate copies only public or
                // [SerializeField] fields of serializable types.
                fields.AddRange(Array.FindAll(t.GetFields(Any | BindingFlags.DeclaredOnly), f => !f.IsDefined(typeof(NonSerializedAttribute))));
            }
        }
        foreach (FieldInfo f in fields)
        {
            if (TryCopy(f.GetValue(from), map, out object v)) f.SetValue(to, v);
        }
    }

    // Unity objects are remapped into the copy; [Serializable] classes, arrays and lists are copied; other references are not.
    static bool TryCopy(object v, Dictionary<object, object> map, out object copy)
    {
        // Through the map, an object of a plain [Serializable] class that is reached twice stays
        // one shared object in the copy. Unity copies such classes by value, so each reference
        // would get its own copy.
        Type t = v?.GetType();
        if (v == null || v is string || t.IsValueType)
        {
            copy = v;
            return true;
        }
        if (map.TryGetValue(v, out copy) || (copy = v) is Object) return true;
        if (v is Array a)
        {
            var n = Array.CreateInstance(t.GetElementType(), a.Length);
            map[v] = copy = n;
            for (int i = 0; i < a.Length; i++)
            {
                n.SetValue(TryCopy(a.GetValue(i), map, out object e) ? e : a.GetValue(i), i);
            }
            return true;
        }
        bool list = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        if (list || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t)
            && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System"))
        {
            map[v] = copy = t.GetConstructor(Any, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            foreach (object x in list ? (IList)v : new object[0])
            {
                ((IList)copy).Add(TryCopy(x, map, out object e) ? e : x);
            }
            if (!list) CopyFields(v, copy, map);
            return true;
        }
        copy = null;
        return false;
    }
}
