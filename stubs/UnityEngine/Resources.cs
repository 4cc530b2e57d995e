// Stand-in for the Unity engine API (not Unity): Resources, TextAsset, JsonUtility and PlayerPrefs.
// Resources.Load<T>(path) reads `Resources/<path><ext>` beside the program (AppContext.BaseDirectory); null when there is none.
// The same path and type give the same object until it is destroyed. Formats by type:
//   TextAsset                  .txt .json .bytes .csv .xml .yaml .html .htm .fnt   the file's bytes (text decoded as UTF-8)
//   GameObject (prefab)        .prefab.json, else .json: a tree of named nodes
//                              {"name":..., "position":[x,y,z], "rotation":[x,y,z] (Euler degrees), "scale":[x,y,z],
//                               "components":["MeshFilter","MeshRenderer","BoxCollider",...], "children":[...]};
//                              the root takes the file's name; a MeshFilter gets a blank mesh named after its node, or
//                              the node's "mesh": {"vertices":[[x,y,z],...], "triangles":[[sub-mesh 0],...]} (a MeshCollider
//                              beside it gets the same mesh); "material":"path" gives its renderer Resources.Load<Material>(path).
//                              The prefab is a template outside the scene: Instantiate copies it into the scene.
//   AudioClip                  .wav (PCM or float)
//   Texture2D                  .png
//   Shader                     .shader: the name its `Shader "Name" { ... }` declares, as Shader.Find knows it (blank: the file's)
//   Material                   .mat: blank, or the name of its shader on the first line (blank: "Standard")
//   Font                       .ttf or .otf (may be blank)
//   RuntimeAnimatorController  .controller (may be blank)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static Font s_Builtin;
        internal static void Reset() => loaded.Clear();

        public static T Load<T>(string path) where T : Object
        {
            if (loaded.TryGetValue((path, typeof(T)), out var hit) && hit) return (T)hit;
            var o = Read(path, typeof(T)) as T;
            if (o != null) loaded[(path, typeof(T))] = o;
            return o;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            return (T)(Object)(s_Builtin ? s_Builtin : s_Builtin = new Font(Path.GetFileNameWithoutExtension(path)));
        }

        static Object Read(string path, Type type)
        {
            string stem = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar)), name = Path.GetFileName(stem);
            byte[] File(params string[] extensions)
            {
                foreach (var e in extensions) if (System.IO.File.Exists(stem + e)) return System.IO.File.ReadAllBytes(stem + e);
                return null;
            }
            byte[] d;
            if (type.IsAssignableFrom(typeof(TextAsset)))
                return (d = File(".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".html", ".htm", ".fnt")) == null ? null : new TextAsset(d) { name = name };
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                if ((d = File(".prefab.json", ".json")) == null) return null;
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(d).TrimStart('\uFEFF'));
                return Prefab(doc.RootElement, null, name);
            }
            if (type.IsAssignableFrom(typeof(AudioClip)))
                return (d = File(".wav")) == null ? null : AudioClip.FromWav(name, d);
            if (type.IsAssignableFrom(typeof(Texture2D)))
                return (d = File(".png")) == null ? null : Texture2D.FromPng(name, d);
            if (type.IsAssignableFrom(typeof(Shader)))
                return (d = File(".shader")) == null ? null : Shader.FromFile(name, d);
            if (type.IsAssignableFrom(typeof(Material)))
            {
                if ((d = File(".mat")) == null) return null;
                string shader = Encoding.UTF8.GetString(d).Trim().Split('\n')[0].Trim();
                return new Material(Shader.Find(shader.Length > 0 ? shader : "Standard")) { name = name };
            }
            if (type.IsAssignableFrom(typeof(Font)))
                return File(".ttf", ".otf") == null ? null : new Font(name);
            if (type.IsAssignableFrom(typeof(RuntimeAnimatorController)))
                return File(".controller") == null ? null : new RuntimeAnimatorController(name);
            return null;
        }

        static GameObject Prefab(JsonElement node, Transform parent, string name)
        {
            var go = new GameObject(name ?? (node.TryGetProperty("name", out var n) ? n.GetString() : "GameObject"), 0);
            var t = go.transform;
            if (parent != null) t.Attach(parent);
            Vector3 V(string key, Vector3 fallback) => node.TryGetProperty(key, out var a) ? new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle()) : fallback;
            t.SetLocalPositionAndRotation(V("position", Vector3.zero), Quaternion.Euler(V("rotation", Vector3.zero)));
            t.localScale = V("scale", Vector3.one);
            var serialized = new List<(Component, JsonElement)>();
            if (node.TryGetProperty("components", out var components))
                foreach (var c in components.EnumerateArray())
                {
                    string type = c.ValueKind == JsonValueKind.Object ? c.GetProperty("type").GetString() : c.GetString();
                    var k = go.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + type) ?? Script(type)
                        ?? throw new InvalidDataException("Prefab " + go.name + ": unknown component " + type));
                    if (k is MeshFilter filter) filter.sharedMesh = new Mesh { name = go.name };
                    if (c.ValueKind == JsonValueKind.Object) serialized.Add((k, c));
                }
            if (node.TryGetProperty("material", out var paint) && go.GetComponent<Renderer>() is Renderer drawn) drawn.sharedMaterial = Load<Material>(paint.GetString());
            if (node.TryGetProperty("mesh", out var data) && go.GetComponent<MeshFilter>() is MeshFilter filter2)
            {
                var mesh = filter2.sharedMesh; var subs = data.GetProperty("triangles"); int sub = 0;
                var vertices = new List<Vector3>();
                foreach (var p in data.GetProperty("vertices").EnumerateArray()) vertices.Add(new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle()));
                mesh.vertices = vertices.ToArray(); mesh.subMeshCount = subs.GetArrayLength();
                foreach (var list in subs.EnumerateArray()) { var tris = new List<int>(); foreach (var i in list.EnumerateArray()) tris.Add(i.GetInt32()); mesh.SetTriangles(tris.ToArray(), sub++); }
                mesh.RecalculateBounds();
                if (go.GetComponent<MeshCollider>() is MeshCollider collider) collider.sharedMesh = mesh;
            }
            if (node.TryGetProperty("children", out var children))
                foreach (var c in children.EnumerateArray()) Prefab(c, t, null);
            foreach (var (k, c) in serialized)
                foreach (var p in c.EnumerateObject())
                {
                    if (p.Name == "type") continue;
                    var f = k.GetType().GetField(p.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidDataException("Prefab " + go.name + ": " + k.GetType().Name + " has no field " + p.Name);
                    Type ft = f.FieldType;
                    if (typeof(Object).IsAssignableFrom(ft))
                    {
                        var at = t.Find(p.Value.GetString()) ?? throw new InvalidDataException("Prefab " + go.name + ": no node " + p.Value.GetString());
                        f.SetValue(k, ft == typeof(GameObject) ? at.gameObject : ft == typeof(Transform) ? at : (object)Array.Find(at.GetComponents<Component>(), ft.IsInstanceOfType));
                    }
                    else f.SetValue(k, ft == typeof(string) ? p.Value.GetString() : Convert.ChangeType(p.Value.GetDouble(), ft));
                }
            return go;
        }
        static Type Script(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetType(name) is Type t && typeof(Component).IsAssignableFrom(t)) return t;
            return null;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public string text => new StreamReader(new MemoryStream(m_Bytes), Encoding.UTF8, true).ReadToEnd();
    }

    // Unity's rules: public and [SerializeField] fields (not static, readonly or [NonSerialized]) of the object and of
    // nested [Serializable] classes and structs (and Unity's own structs such as Vector3); arrays and List<T> of those;
    // enums as numbers. No properties, dictionaries or object references. A field missing from the JSON keeps its value.
    public static class JsonUtility
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Write(w, obj.GetType(), obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return (T)Read(doc.RootElement, typeof(T), Activator.CreateInstance(typeof(T), true), 0);
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static FieldInfo[] Fields(Type t)
        {
            if (fields.TryGetValue(t, out var fs)) return fs;
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType) chain.Insert(0, b);
            var list = new List<FieldInfo>();
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Supported(f.FieldType, true)) list.Add(f);
            return fields[t] = list.ToArray();
        }
        static Type Element(Type t) => t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static bool Supported(Type t, bool collection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (Element(t) is Type e) return collection && Supported(e, false);
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericTypeDefinition) return false;
            return t.IsValueType && t.Assembly == typeof(Object).Assembly
                || t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true && !typeof(Delegate).IsAssignableFrom(t);
        }

        static void Write(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else if (t.IsPrimitive || t.IsEnum) w.WriteNumberValue(Convert.ToInt64(v));
            else if (Element(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) Write(w, e, x, depth + 1);
                w.WriteEndArray();
            }
            else
            {
                w.WriteStartObject();
                if (depth < 10)
                {
                    v ??= Activator.CreateInstance(t, true);
                    foreach (var f in Fields(t)) { w.WritePropertyName(f.Name); Write(w, f.FieldType, f.GetValue(v), depth + 1); }
                }
                w.WriteEndObject();
            }
        }

        // The JSON value for a field of type t; a value of the wrong kind leaves the field as it was.
        static object Read(JsonElement j, Type t, object current, int depth)
        {
            switch (j.ValueKind)
            {
                case JsonValueKind.String when t == typeof(string): return j.GetString();
                case JsonValueKind.True: case JsonValueKind.False: return t == typeof(bool) ? j.GetBoolean() : current;
                case JsonValueKind.Number:
                    if (t == typeof(float)) return (float)j.GetDouble();
                    if (t == typeof(double)) return j.GetDouble();
                    if (!t.IsPrimitive && !t.IsEnum || t == typeof(bool)) return current;
                    long l = j.TryGetInt64(out var n) ? n : (long)j.GetDouble();
                    return t.IsEnum ? Enum.ToObject(t, l) : Convert.ChangeType(t == typeof(ulong) ? j.GetUInt64() : l, t);
                case JsonValueKind.Array when Element(t) is Type e:
                    var items = new List<object>();
                    foreach (var x in j.EnumerateArray()) items.Add(Read(x, e, e.IsValueType ? Activator.CreateInstance(e) : e == typeof(string) ? "" : null, depth + 1));
                    if (t.IsArray) { var a = Array.CreateInstance(e, items.Count); for (int i = 0; i < a.Length; i++) a.SetValue(items[i], i); return a; }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    return list;
                case JsonValueKind.Object when Element(t) == null && !t.IsPrimitive && t != typeof(string) && depth < 10:
                    var o = current ?? Activator.CreateInstance(t, true);
                    foreach (var f in Fields(t))
                        if (j.TryGetProperty(f.Name, out var p)) f.SetValue(o, Read(p, f.FieldType, f.GetValue(o), depth + 1));
                    return o;
            }
            return current;
        }
    }

    // A small JSON file, PlayerPrefs.json, in Application.persistentDataPath; read at first use, written by Save
    // (and when the application quits).
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }
        static Store s_Store;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Store Values => s_Store ??= File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();
        internal static void Reset() => s_Store = null;
        static void Forget(string key) { Values.ints.Remove(key); Values.floats.Remove(key); Values.strings.Remove(key); }

        public static int GetInt(string key, int defaultValue) => Values.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) { Forget(key); Values.ints[key] = value; }
        public static void SetFloat(string key, float value) { Forget(key); Values.floats[key] = value; }
        public static void SetString(string key, string value) { Forget(key); Values.strings[key] = value; }
        public static void Save() { if (s_Store != null) File.WriteAllText(FilePath, JsonSerializer.Serialize(s_Store)); }
    }
}
