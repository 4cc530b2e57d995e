// Stand-in for the Unity engine API (not Unity): objects, game objects, components and transforms with a real hierarchy,
// activation, component lookup and destruction; the frame loop that drives them is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class DefaultExecutionOrderAttribute : Attribute { public DefaultExecutionOrderAttribute(int order) { this.order = order; } public int order { get; } }
    public sealed class DisallowMultipleComponentAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponentAttribute : Attribute { public RequireComponentAttribute(Type type) { m_Type0 = type; } public Type m_Type0; }
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { } public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; } public RuntimeInitializeLoadType loadType { get; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = ++s_NextId;
        internal bool m_Destroyed;
        string m_Name = "";
        public HideFlags hideFlags { get; set; }
        public string name
        {
            get => this is Component c ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c) c.m_GameObject.m_Name = value; else m_Name = value; }
        }
        internal Object Copy() { var o = (Object)MemberwiseClone(); o.m_InstanceID = ++s_NextId; o.m_Destroyed = false; return o; }

        // Unity's comparison: a destroyed object equals null; two live objects are equal only if they are the same.
        static bool Same(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an || bn) return an && bn || an && b.m_Destroyed || bn && a.m_Destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) => Same(a, b);
        public static bool operator !=(Object a, Object b) => !Same(a, b);
        public static implicit operator bool(Object o) => !Same(o, null);
        public override bool Equals(object other) => (other is Object || other == null) && Same(this, other as Object);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => World.Destroy(obj);
        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);
        public static T Instantiate<T>(T original) where T : Object => (T)World.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object => (T)World.Clone(original, parent, instantiateInWorldSpace);
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var o in World.Live<T>()) if (Active(o)) return o;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectsByType<T>(findObjectsInactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in World.Live<T>()) if (findObjectsInactive == FindObjectsInactive.Include || Active(o)) list.Add(o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }
        static bool Active(Object o) => !(o is Component c) || c.m_GameObject.activeInHierarchy;
        // The live components of type T in the loaded scene (any activity; callers check activeInHierarchy/enabled).
        internal static IEnumerable<T> Live<T>() where T : Object => World.Live<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true, m_Dying;
        internal int m_Scene;
        /// <summary>
        /// Any int is accepted as a layer here, while Unity only allows layers 0 to 31 and reports
        /// an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when a tag that is not
        /// defined in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, SceneManager.s_Active.m_Handle) { }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        // scene 0: a template outside the scene (a loaded prefab).
        internal GameObject(string name, int scene)
        {
            m_Scene = scene; this.name = name;
            World.objects.Add(this);
            m_Transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public Scene scene => SceneManager.Of(m_Scene);
        public bool activeSelf => m_ActiveSelf;
        internal bool ActiveChain { get { for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false; return true; } }
        public bool activeInHierarchy => m_Scene != 0 && ActiveChain;
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) World.Propagate(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponentAttribute r in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
                if (r.m_Type0 != null && Get(r.m_Type0) == null) AddComponent(r.m_Type0);
            if (type.IsDefined(typeof(DisallowMultipleComponentAttribute), true) && Get(type) != null)
            {
                Debug.LogWarning("The component " + type.Name + " can't be added to '" + name + "' because it already contains one, and it does not allow multiple instances.");
                return null;
            }
            var c = Attach(type);
            if (c is MonoBehaviour m && activeInHierarchy) World.Activate(m);
            return c;
        }
        internal Component Attach(Type type)
        {
            World.s_Owner = this;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            World.Register(c);
            return c;
        }
        internal Component Get(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c; return null; }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t) return t; return default; }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in m_Components) if (c is T t) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            if (includeInactive || ActiveChain) Walk(l, includeInactive, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); if (includeInactive || ActiveChain) Walk(result, includeInactive, false); }
        void Walk<T>(List<T> list, bool inactive, bool first)
        {
            foreach (var c in m_Components) if (c is T t) { list.Add(t); if (first) return; }
            foreach (var child in m_Transform.m_Children)
            {
                if (!inactive && !child.m_GameObject.m_ActiveSelf) continue;
                child.m_GameObject.Walk(list, inactive, first);
                if (first && list.Count > 0) return;
            }
        }

        // An active game object by name, or by a path of names ("Parent/Child"; a leading '/' means from a root).
        public static GameObject Find(string name)
        {
            string[] parts = name.Trim('/').Split('/');
            var objects = World.objects;
            for (int i = 0; i < objects.Count; i++)
            {
                var go = objects[i];
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                var t = go.m_Transform;
                int p = parts.Length - 1;
                for (; p >= 0 && t != null && t.m_GameObject.name == parts[p]; p--) t = t.m_Parent;
                if (p < 0 && (!name.StartsWith("/") || t == null)) return go;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public Component() { m_GameObject = World.s_Owner; World.s_Owner = null; }
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.m_Transform;
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour m) World.EnabledChanged(m); }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal World.Script m_Script;
        internal bool m_Awoken, m_Live, m_Queued, m_Started;
        public Coroutine StartCoroutine(IEnumerator routine) => World.StartCoroutine(this, routine);
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_Position; Quaternion m_Rotation = Quaternion.identity; Vector3 m_Scale = Vector3.one;
        // World values are cached until any transform changes.
        static int s_Version = 1;
        int m_Seen, m_SeenInverse; Matrix4x4 m_L2W, m_W2L; Quaternion m_World;
        static void Changed() => s_Version++;
        void Refresh()
        {
            if (m_Seen == s_Version) return;
            var local = Matrix4x4.TRS(m_Position, m_Rotation, m_Scale);
            if (m_Parent == null) { m_L2W = local; m_World = m_Rotation; }
            else { m_Parent.Refresh(); m_L2W = Mul(m_Parent.m_L2W, local); m_World = m_Parent.m_World * m_Rotation; }
            m_Seen = s_Version;
        }
        // The product of two affine matrices (bottom row 0 0 0 1).
        static Matrix4x4 Mul(in Matrix4x4 a, in Matrix4x4 b) => new Matrix4x4
        {
            m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20, m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21,
            m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22, m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03,
            m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20, m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21,
            m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22, m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13,
            m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20, m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21,
            m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22, m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23,
            m33 = 1f
        };
        Matrix4x4 Inverse()
        {
            if (m_SeenInverse == s_Version) return m_W2L;
            var back = Quaternion.Inverse(m_Rotation);
            var inv = Mul(Matrix4x4.Scale(new Vector3(Rcp(m_Scale.x), Rcp(m_Scale.y), Rcp(m_Scale.z))), Matrix4x4.TRS(-(back * m_Position), back, Vector3.one));
            m_W2L = m_Parent == null ? inv : Mul(inv, m_Parent.Inverse());
            m_SeenInverse = s_Version;
            return m_W2L;
        }
        static float Rcp(float v) => v == 0f ? 0f : 1f / v;

        public Vector3 localPosition { get => m_Position; set { m_Position = value; Changed(); } }
        public Quaternion localRotation { get => m_Rotation; set { m_Rotation = value; Changed(); } }
        public Vector3 localScale { get => m_Scale; set { m_Scale = value; Changed(); } }
        public Vector3 position
        {
            get { Refresh(); return new Vector3(m_L2W.m03, m_L2W.m13, m_L2W.m23); }
            set { m_Position = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); Changed(); }
        }
        public Quaternion rotation
        {
            get { Refresh(); return m_World; }
            set { m_Rotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; Changed(); }
        }
        public Vector3 lossyScale
        {
            get { Refresh(); var m = Mul(Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_World), Vector3.one), m_L2W); return new Vector3(m.m00, m.m11, m.m22); }
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix { get { Refresh(); return m_L2W; } }
        public Matrix4x4 worldToLocalMatrix => Inverse();
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { m_Position = localPosition; m_Rotation = localRotation; Changed(); }
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = m_Rotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public Vector3 TransformPoint(Vector3 position) { Refresh(); return m_L2W.MultiplyPoint3x4(position); }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformVector(Vector3 vector) { Refresh(); return m_L2W.MultiplyVector(vector); }
        public Vector3 InverseTransformPoint(Vector3 position) => Inverse().MultiplyPoint3x4(position);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => Inverse().MultiplyVector(vector);

        public Transform parent => m_Parent;
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true; return false; }
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
        // A descendant by a path of child names ("Child/Grandchild"), inactive ones included.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.m_Children) if (c.m_GameObject.name == part) { next = c; break; }
                if ((t = next) == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent || p != null && p.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = m_GameObject.activeInHierarchy;
            Attach(p);
            if (worldPositionStays)
            {
                if (p == null) { m_Position = wp; m_Rotation = wr; m_Scale = ws; }
                else
                {
                    Vector3 ps = p.lossyScale;
                    m_Position = p.InverseTransformPoint(wp); m_Rotation = Quaternion.Inverse(p.rotation) * wr;
                    m_Scale = new Vector3(ws.x * Rcp(ps.x), ws.y * Rcp(ps.y), ws.z * Rcp(ps.z));
                }
                Changed();
            }
            if (was != m_GameObject.activeInHierarchy) World.Propagate(m_GameObject, !was);
        }
        // Re-links without keeping the world pose or running activation; a child joins its parent's scene.
        internal void Attach(Transform p)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            if (p != null)
            {
                p.m_Children.Add(this);
                if (p.m_GameObject.m_Scene != m_GameObject.m_Scene) World.MoveToScene(m_GameObject, p.m_GameObject.m_Scene);
            }
            Changed();
        }
    }
}
