/*
 * Runtime pieces of wandcraft, including a seal bitmask, contact ordering, path setup and flight
 * timing. WandWorkshop records the materials and meshes it creates, so Dispose destroys them along
 * with its root. WandAudio spreads cues over eight pooled sources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Belnora.Opening.Wandcraft
{
    /// <summary>
    /// Holds four seals as bits 0 to 3 of Mask.
    /// </summary>
    internal struct WandSeals
    {
        internal int Mask { get; private set; }
        /// <summary>
        /// The uint cast turns negative ids into large values, so one compare rejects both ends of
        /// the range.
        /// </summary>
        internal static bool IsId(int id) { return (uint)id < 4u; }
        internal bool Has(int id) { return IsId(id) && (Mask & (1 << id)) != 0; }
        internal void Restore(int mask) { Mask = mask & 15; }
        /// <summary>
        /// Returns false for an invalid or already spent id. Spending 2 on mask 1 gives mask 5.
        /// </summary>
        internal bool TrySpend(int id)
        {
            if (!IsId(id) || Has(id)) return false;
            Mask |= 1 << id; return true;
        }
    }
    internal static class WandContact
    {
        /// <summary>
        /// Turns a distance measured from the far end of a reverse ray into a forward distance less
        /// Radius, clamped at 0.
        /// </summary>
        internal static float BackDistance(float span, float fromFarEnd)
        { return Math.Max(0f, span - fromFarEnd - WandPath.Radius); }
        /// <summary>
        /// Nearer wins, and ties go to the smaller id, so World (-1) beats a dial at the same
        /// distance.
        /// </summary>
        internal static bool Order(float distance, int id, float bestDistance, int bestId)
        { return distance < bestDistance || (distance == bestDistance && id < bestId); }
    }
    internal struct WandPath
    {
        internal const float MaxRange = 36f, Radius = 0.052f, MaxTime = 0.6f;
        internal float X, Y, Z, Range;
        internal static bool Valid(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Works in double and rejects non-finite input or points under 0.012 apart. From (0,0,0)
        /// aiming at (0,0,50), it gives direction (0,0,1) and Range 36.
        /// </summary>
        internal static bool TryMake(float ox, float oy, float oz, float ax, float ay, float az, out WandPath path)
        {
            path = default(WandPath);
            if (!Valid(ox) || !Valid(oy) || !Valid(oz) || !Valid(ax) || !Valid(ay) || !Valid(az)) return false;
            double dx = (double)ax - ox, dy = (double)ay - oy, dz = (double)az - oz;
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (length < 0.012) return false;
            path.X = (float)(dx / length); path.Y = (float)(dy / length); path.Z = (float)(dz / length);
            path.Range = (float)Math.Min(length, MaxRange);
            return true;
        }
        /// <summary>
        /// Gives 0.28 at distance 0 and 0.56 at MaxRange. Distance 9 gives sqrt(0.25), so 0.42.
        /// </summary>
        internal static float TimeTo(float distance)
        {
            return 0.28f + (0.28f *
                (float)Math.Sqrt(Math.Min(1f, Math.Max(0f, distance / MaxRange))));
        }
        /// <summary>
        /// Moves linearly to prediction by TimeTo(prediction), then on to limit by MaxTime. TimeTo
        /// never exceeds 0.56, so the second divisor stays positive. With prediction 9, limit 36
        /// and age 0.51, the result is 9 + 27 × 0.5 = 22.5.
        /// </summary>
        internal static float Travel(float age, float prediction, float limit)
        {
            if (age >= MaxTime) return limit;
            float reach = TimeTo(prediction);
            if (age <= reach) return prediction * Math.Max(0f, age / reach);
            return prediction + ((limit - prediction) * Math.Min(1f, (age - reach) / (MaxTime - reach)));
        }
    }
    internal sealed class WandWorkshop
    {
        internal const string Shelf = "SHOpeningWandcraft/";
        internal readonly GameObject Root;
        internal readonly Material Stone, Ink;
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>(32);
        internal WandWorkshop(Scene scene)
        {
            Root = new GameObject("SHOpening · Worldspace wandcraft");
            // Moves the root only when a valid scene is given. Otherwise it stays in whatever
            // scene Unity created it in.
            if (scene.IsValid() && Root.scene != scene) SceneManager.MoveGameObjectToScene(Root, scene);
            Stone = MaterialFor("PigmentedStone"); Ink = MaterialFor("LightInk");
        }
        private Material MaterialFor(string key)
        {
            Shader shader = Resources.Load<Shader>(Shelf + key);
            // Throws when a shader cannot be loaded, so a workshop never exists without both
            // materials.
            if (!shader) throw new InvalidOperationException("OpeningMagicView is missing its bundled shader: " + Shelf + key);
            Material material = new Material(shader);
            material.name = "SHOpening.Wandcraft." + key;
            // DontSave keeps generated objects out of saved scenes, so they must be destroyed
            // through Dispose.
            material.hideFlags = HideFlags.DontSave;
            owned.Add(material); return material;
        }
        internal Mesh Mesh(string name)
        {
            Mesh mesh = new Mesh();
            mesh.name = "SHOpening.Wandcraft." + name;
            mesh.hideFlags = HideFlags.DontSave;
            owned.Add(mesh); return mesh;
        }
        internal static GameObject Node(string name, Transform parent)
        {
            GameObject node = new GameObject(name);
            node.transform.SetParent(parent, false); return node;
        }
        internal static bool Finite(Vector3 p)
        {
            // Also rejects coordinates of magnitude 1000000 or more.
            return WandPath.Valid(p.x) && WandPath.Valid(p.y) && WandPath.Valid(p.z) &&
                Mathf.Abs(p.x) < 1000000f && Mathf.Abs(p.y) < 1000000f && Mathf.Abs(p.z) < 1000000f;
        }
        private static void Release(UnityEngine.Object o)
        {
            if (o == null) return;
            // Destroy is not allowed outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }
        internal void Dispose()
        {
            // Destroy is deferred to the end of the frame, so deactivating first hides the root at
            // once.
            if (Root != null) Root.SetActive(false);
            Release(Root);
            for (int a = owned.Count - 1; a >= 0; a--) Release(owned[a]);
            owned.Clear();
        }
    }
    internal sealed class WandAudio
    {
        private static readonly string[] Names = { "QuillSwish", "NeedleLaunch", "SealAwake", "StoneTap", "SealAsleep" };
        private static readonly float[] Gain = { 0.35f, 0.52f, 0.55f, 0.32f, 0.36f };
        private int cursor;
        private readonly AudioClip[] clips = new AudioClip[5];
        private readonly AudioSource[] voices = new AudioSource[8];
        internal WandAudio(Transform parent)
        {
            // A missing clip stays null, and Play then returns silently for that cue.
            for (int i = 0; i < clips.Length; i++) clips[i] = Resources.Load<AudioClip>(WandWorkshop.Shelf + "Audio/" + Names[i]);
            for (int i = 0; i < voices.Length; i++)
            {
                AudioSource source = WandWorkshop.Node("Wandcraft · voice " + i, parent).AddComponent<AudioSource>();
                source.playOnAwake = false; source.loop = false; source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Linear; source.priority = 168;
                source.minDistance = 2.3f; source.spread = 25f; voices[i] = source;
            }
        }
        /// <summary>
        /// Searches from cursor for an idle voice. If all are busy, it reuses the voice at cursor,
        /// then moves cursor past the chosen one. Swish and Launch (index under 2) are less
        /// spatial. With variant 4, the pitch changes by 2 × 0.012, giving 1.024 outdoors.
        /// </summary>
        internal void Play(WandCue which, Vector3 p, bool indoors, int variant)
        {
            int index = (int)which;
            if (!clips[index]) return;
            int chosen = cursor;
            for (int t = 0; t < voices.Length; t++)
            {
                int candidate = (cursor + t) % voices.Length;
                if (!voices[candidate].isPlaying) { chosen = candidate; break; }
            }
            cursor = (chosen + 1) % voices.Length;
            AudioSource source = voices[chosen]; source.Stop();
            source.transform.position = p; source.clip = clips[index];
            source.spatialBlend = index < 2 ? 0.53f : 0.78f;
            source.maxDistance = indoors ? 27f : 40f;
            source.volume = Gain[index] * (indoors ? 0.89f : 1f);
            source.pitch = (indoors ? 0.98f : 1f) + ((variant % 5) - 2) * 0.012f;
            source.Play();
        }
    }
}
