/*
 * Runs a visual proof of the opening's floating signs and entrance plaques when asked for on the
 * command line, and separately plays non-spatial footsteps from shuffled clip banks. The proof is
 * a coroutine started by Begin. It checks the scene setup and aims the opening camera at fixed
 * shots. Each shot is rendered twice into a temporary texture, with and without its subject, and
 * changed pixels are counted inside the subject's projected bounds. It then waits for the two
 * floating signs to move and confirms the plaques stay put, running every step through Check,
 * which quits with exit code 3 on the first exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>Development-only proof of the opening signs: fixed camera shots, pixel checks and sign motion.</summary>
public sealed class OpeningFloatingSignsProof : MonoBehaviour
{
    /// <summary>
    /// Each shot pairs a camera eye with a look-at point; Name becomes the jpg file name and Label
    /// is the sign FindSign looks up, so Overview and Back frame the same sign from front and rear.
    /// </summary>
    static readonly Shot Overview = new Shot("01-manufactory", new Vector3(82f, 34f, 41f), new Vector3(82f, 30f, 102f), "SEBERO");
    static readonly Shot Back = new Shot("08-rear-lettering", new Vector3(82f, 54f, 143f), new Vector3(82f, 38f, 104f), "SEBERO");
    static readonly Shot Spire = new Shot("09-castle-spire", new Vector3(-35f, 52f, 10f), new Vector3(-16f, 58f, 42f), "S");
    /// <summary>
    /// One entrance shot per plaque, each also giving the doorway centre (Gate), width and height
    /// for the Opening bounds, and an optional field of view that defaults to 56; the label is
    /// passed to FindPlaque.
    /// </summary>
    static readonly Portal[] Entrances = {
        new Portal("02-entrance-brew", "ВАРКА", new Vector3(40f, 16.75f, 92.55f), new Vector3(40f, 18.71f, 98.33f), new Vector3(40f, 18.22f, 98.25f), 3.88f, 4.52f, 59f),
        new Portal("03-entrance-filling", "ФАСОВКА", new Vector3(58f, 16.91f, 92.60f), new Vector3(58f, 18.39f, 99.76f), new Vector3(58f, 17.92f, 99.76f), 3.40f, 4.50f),
        new Portal("04-entrance-packing", "УПАКОВКА", new Vector3(74f, 17.47f, 92.55f), new Vector3(74f, 18.78f, 98.00f), new Vector3(74f, 18.19f, 99.76f), 3.40f, 3.83f, 56f),
        new Portal("05-entrance-labeling", "МАРКИРОВКА", new Vector3(90f, 17.44f, 92.60f), new Vector3(90f, 18.50f, 99.76f), new Vector3(90f, 17.92f, 99.76f), 3.40f, 4.50f),
        new Portal("06-entrance-shipping", "ОТГРУЗКА", new Vector3(106f, 17.48f, 92.15f), new Vector3(106f, 20.41f, 98.30f), new Vector3(106f, 19.27f, 99.76f), 7.40f, 5.75f, 76f),
        new Portal("07-entrance-warehouse", "СКЛАД СЕБЕРГОТТС", new Vector3(125f, 17.40f, 92.60f), new Vector3(125f, 18.43f, 99.76f), new Vector3(125f, 18.05f, 99.76f), 3.55f, 4.78f)
    };
    /// <summary>
    /// Lines gathered from each passing capture; written to the pass file, or after the exception
    /// in the failure file.
    /// </summary>
    readonly List<string> report = new List<string>();
    string dir;
    OpeningPlay play;
    OpeningFloatingSigns signs;
    Camera cam;

    internal static bool Requested
    {
        // True only when this exact argument appears among the process's command-line arguments.
        get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-opening-signs-proof") >= 0; }
    }

    /// <summary>
    /// Caches the camera and sign references used by every later step and hides the HUD before any
    /// capture; files are written straight into output, which is not created here.
    /// </summary>
    internal void Begin(OpeningPlay owner, OpeningFloatingSigns worldSigns, string output)
    {
        dir = output;
        play = owner;
        signs = worldSigns;
        cam = play.Lens.Cam;
        play.HUD.Hide = true;
        StartCoroutine(Run());
    }

    System.Collections.IEnumerator Run()
    {
        // Defers every check to the frame after Begin.
        yield return null;
        if (!Check(() =>
        {
            // Preconditions are the sign counts, a real graphics device and a large enough window,
            // an output folder with no save file, and no colliders or lights under the signs.
            if (!signs || signs.SignCount != 2 || signs.PlaqueCount != 6 || !signs.isActiveAndEnabled)
                throw new InvalidOperationException("Expected exactly two airborne landmarks and six mounted plates");
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                Screen.width < 960 || Screen.height < 540)
                throw new InvalidOperationException("Proof requires a rendered player window at least 960×540");
            // Repeated at the end, so a save written during the proof is caught.
            if (File.Exists(Path.Combine(dir, "campaign.json"))) throw new IOException("Use a fresh proof output directory; no save required");
            if (signs.GetComponentsInChildren<Collider>().Length != 0 ||
                signs.GetComponentsInChildren<Light>().Length != 0)
                throw new InvalidOperationException("Signs must not create collision or light volumes");
            // The plaques must be the single existing batch renderer, and the signs' hierarchy may
            // hold only three mesh renderers, exactly one of them under the emblem sign.
            if (!signs.PlaqueRenderer || !signs.PlaqueRenderer.enabled ||
                signs.PlaqueRenderer.transform.name != "ART_BaySigns" ||
                !signs.PlaqueRenderer.GetComponent<MeshFilter>().sharedMesh.name.StartsWith("ART_BaySigns / six", StringComparison.Ordinal) ||
                signs.GetComponentsInChildren<MeshRenderer>().Length != 3 ||
                signs.FindSign("S").GetComponentsInChildren<MeshRenderer>().Length != 1)
                throw new InvalidOperationException("Original plate renderer was not reused, or unexpected floating copies exist");
            TakeLandmark(Overview, Overview.Name);
        })) yield break;

        // Snapshot of the plaque batch's transform, compared for exact equality at the end.
        Matrix4x4 plateFrame = signs.PlaqueRenderer.localToWorldMatrix;
        foreach (Portal portal in Entrances)
        {
            if (!Check(() => TakeEntrance(portal))) yield break;
            // Lets a frame pass between entrance captures.
            yield return null;
        }
        if (!Check(() =>
        {
            TakeLandmark(Back, Back.Name);
            TakeLandmark(Spire, Spire.Name);
            TakeStaffPair();
        })) yield break;

        Transform main = signs.FindSign("SEBERO");
        Transform s = signs.FindSign("S");
        Vector3 mainBefore = main.position;
        Vector3 emblemBefore = s.position;
        Quaternion mainAngle = main.rotation;
        Quaternion emblemAngle = s.rotation;
        // Real time keeps the four-second wait independent of Time.timeScale.
        float expiry = Time.realtimeSinceStartup + 4.0f;
        // Yields until both signs have moved at least 0.09 m and turned at least 1° from the
        // snapshot, or the deadline passes; the same test below turns a timeout into a failure.
        while (Time.realtimeSinceStartup < expiry &&
               (Vector3.Distance(mainBefore, main.position) < 0.09f ||
                Vector3.Distance(emblemBefore, s.position) < 0.09f ||
                Quaternion.Angle(mainAngle, main.rotation) < 1f ||
                Quaternion.Angle(emblemAngle, s.rotation) < 1f)) yield return null;
        Check(() =>
        {
            if (Vector3.Distance(mainBefore, main.position) < 0.09f ||
                Vector3.Distance(emblemBefore, s.position) < 0.09f ||
                Quaternion.Angle(mainAngle, main.rotation) < 1f ||
                Quaternion.Angle(emblemAngle, s.rotation) < 1f)
                throw new InvalidOperationException("Main lettering or staff crown did not bob and rock");
            // Matrix equality covers position, rotation and scale, so any change to the batch
            // fails.
            if (plateFrame != signs.PlaqueRenderer.localToWorldMatrix)
                throw new InvalidOperationException("Entrance plaques moved");
            report.Add("Static original ART_BaySigns batch; only SEBERO and S move. Live displacement SEBERO " +
                       Vector3.Distance(mainBefore, main.position).ToString("F3") + " m; S " +
                       Vector3.Distance(emblemBefore, s.position).ToString("F3") + " m");
            // Second captures of the same shots after motion, saved under new names.
            TakeLandmark(Overview, "12-manufactory-motion");
            TakeLandmark(Spire, "13-castle-spire-motion");
            if (File.Exists(Path.Combine(dir, "campaign.json"))) throw new IOException("Proof unexpectedly wrote campaign.json");
            File.WriteAllLines(Path.Combine(dir, "SIGNS-PASSED.txt"), report);
            Debug.Log("WORLD_SIGNS_PASS six static entrance plaques, two airborne landmarks, live staff comparison and motion, no save");
            // Exit code 0 marks success; Check uses 3 for failure.
            UnityEngine.Application.Quit(0);
        });
    }

    /// <summary>
    /// Returns false after the first exception so the coroutine can yield break; the failure file
    /// holds the exception followed by the report lines gathered so far.
    /// </summary>
    bool Check(Action action)
    {
        try { action(); return true; }
        catch (Exception e)
        {
            File.WriteAllText(Path.Combine(dir, "SIGNS-FAILED.txt"), e + "\n" + string.Join("\n", report));
            Debug.LogError("WORLD_SIGNS_FAIL " + e);
            UnityEngine.Application.Quit(3);
            return false;
        }
    }

    void Aim(Shot shot, float fov)
    {
        cam.fieldOfView = fov;
        // Eye and Look must differ, otherwise the look direction is zero.
        cam.transform.SetPositionAndRotation(shot.Eye, Quaternion.LookRotation(shot.Look - shot.Eye, Vector3.up));
    }

    void TakeLandmark(Shot shot, string label)
    {
        // The clean render hides the found sign's whole GameObject, so it shows only what lies
        // behind that sign.
        Transform target = signs.FindSign(shot.Label);
        Renderer renderer = target.GetComponentInChildren<MeshRenderer>();
        Frame(shot, 56f, label, renderer.bounds, show => target.gameObject.SetActive(show), null);
    }

    void TakeEntrance(Portal portal)
    {
        Shot shot = portal.Shot;
        MeshRenderer plaque = signs.PlaqueRenderer;
        // The eye is taken as 1.6 m above the feet, and the floor must lie within 0.16 m of that
        // point, so each shot stands at eye height on the walkable surface.
        Vector3 foot = shot.Eye - Vector3.up * 1.6f;
        if (Mathf.Abs(foot.y - play.FloorAt(foot).y) > 0.16f)
            throw new InvalidOperationException(shot.Name + ": camera not over the entrance walking surface");
        Bounds local = signs.FindPlaque(shot.Label);
        Transform pivot = plaque.transform;
        // FindPlaque returns bounds in the batch renderer's local space; centre and size are
        // carried into world space.
        Bounds world = new Bounds(pivot.TransformPoint(local.center), pivot.TransformVector(local.size));
        // The plaque centre must sit within 0.03 m of the doorway's x, and no floating sign may
        // share the plaque's label.
        if (Mathf.Abs(world.center.x - portal.Gate.x) > 0.03f || signs.FindSign(shot.Label))
            throw new InvalidOperationException(shot.Name + ": plaque not centered above its own opening");
        // Hiding toggles the one batch renderer, so all six plaques vanish together in the clean
        // render, but pixels are counted only inside this plaque's rectangle.
        Frame(shot, portal.Fov, shot.Name, world, show => plaque.enabled = show, portal.Opening);
    }

    void TakeStaffPair()
    {
        Transform emblem = signs.FindSign("S");
        // Offset in the emblem's own space, 1.76 m along its negative z, so the detail shot
        // follows the sign's current pose.
        Vector3 local = new Vector3(-0.09f, -0.09f, -1.76f);
        Vector3 look = emblem.position;
        Shot shot = new Shot("10-castle-staff-detail", emblem.TransformPoint(local), look, "S");
        TakeLandmark(shot, shot.Name);

        OpeningHallView hall = play.Hall;
        Transform staff = null;
        // Includes inactive children so the bone is found even while the model is hidden.
        foreach (Transform child in hall.GetComponentsInChildren<Transform>(true))
            if (child.name == "staff") { staff = child; break; }
        if (!staff) throw new InvalidOperationException("Live Director's staff bone missing");
        // The hall view's parent is forced active for the capture and restored in the finally,
        // whatever its earlier state.
        GameObject model = hall.transform.parent.gameObject;
        bool wasActive = model.activeSelf;
        model.SetActive(true);
        try
        {
            Vector3 target = staff.TransformPoint(new Vector3(0.026f, 0.886f, 0.0175f));
            // Reuses the emblem offset scaled by 0.366 in the staff's space, so both shots
            // approach their emblem from the same local direction; this capture is saved without a
            // pixel check.
            Shot liveShot = new Shot("11-live-director-staff", target + staff.TransformVector(local * 0.366f), target, "S");
            float old = cam.fieldOfView;
            try
            {
                Aim(liveShot, 56f);
                using (Frames frames = new Frames(cam))
                {
                    Texture2D frame = frames.Capture();
                    File.WriteAllBytes(Path.Combine(dir, liveShot.Name + ".jpg"),
                        ImageConversion.EncodeToJPG(frame, 94));
                }
            }
            finally { cam.fieldOfView = old; }
        }
        finally { model.SetActive(wasActive); }
    }

    Rect Project(string label, Bounds bounds)
    {
        // Starts inverted so the first corner sets both ends.
        Vector2 min = new Vector2(1f, 1f), max = new Vector2(0f, 0f);
        // Bits 0, 1 and 2 of i pick min or max on x, y and z, giving all eight box corners.
        for (int i = 0; i < 8; i++)
        {
            Vector3 corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                             (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                             (i & 4) == 0 ? bounds.min.z : bounds.max.z);
            Vector3 view = cam.WorldToViewportPoint(corner);
            // Every corner must be in front of the camera and inside the viewport, which keeps the
            // returned rectangle within 0..1 and Frame's pixel loop inside the image.
            if (view.z <= 0f || view.x < 0f || view.y < 0f || view.x > 1f || view.y > 1f)
                throw new InvalidOperationException(label + ": opening or lettering outside the frame: " + view);
            min = Vector2.Min(min, view);
            max = Vector2.Max(max, view);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// Saves the shot, then proves the subject visible by diffing it against a render with the
    /// subject hidden, inside its projected rectangle; for entrances (door given) it also checks
    /// the doorway's size and position on screen and needs both letter and enamel colours.
    /// </summary>
    void Frame(Shot shot, float fov, string label, Bounds bounds, Action<bool> visible, Nullable<Bounds> door)
    {
        float old = cam.fieldOfView;
        try
        {
            Aim(shot, fov);
            using (Frames frames = new Frames(cam))
            {
                // Capture's textures are destroyed when frames is disposed, so all reading of them
                // stays inside this block.
                Texture2D captured = frames.Capture();
                File.WriteAllBytes(Path.Combine(dir, label + ".jpg"),
                    ImageConversion.EncodeToJPG(captured, 94));
                Rect r = Project(label, bounds);
                if (door.HasValue)
                {
                    Rect opening = Project(label, door.Value);
                    // Viewport y grows upward, so the plaque centre must be higher than the
                    // opening's, and the opening must fill at least 21% of the frame's height and
                    // 15% of its width.
                    if (r.center.y <= opening.center.y || opening.height < 0.21f || opening.width < 0.15f)
                        throw new InvalidOperationException(label + ": plaque and its entrance must share a useful frame");
                }
                // Hidden only for the clean render; the finally shows the subject again if
                // anything throws.
                visible(false);
                Texture2D clean = frames.Capture();
                visible(true);

                Color32[] foreground = captured.GetPixels32(), background = clean.GetPixels32();
                int count = 0, gold = 0, dark = 0, width = captured.width, height = captured.height;
                // Texture rows run bottom-up like viewport y, so the rectangle maps directly; e.g.
                // yMin 0.25 at height 1080 starts at row 270.
                for (int yy = Mathf.FloorToInt(r.yMin * height); yy < Mathf.CeilToInt(r.yMax * height); yy++)
                    for (int xx = Mathf.FloorToInt(r.xMin * width); xx < Mathf.CeilToInt(r.xMax * width); xx++)
                    {
                        int ii = yy * width + xx;
                        // A pixel counts when its summed RGB difference exceeds 36; e.g.
                        // (200,190,150) against (180,180,150) sums to 30 and does not count.
                        if (Math.Abs(foreground[ii].r - background[ii].r) +
                            Math.Abs(foreground[ii].g - background[ii].g) +
                            Math.Abs(foreground[ii].b - background[ii].b) > 36)
                        {
                            count++;
                            // Only changed pixels are classed, and a pixel may fall in neither
                            // colour band.
                            if (foreground[ii].r > 195 && foreground[ii].g > 182 && foreground[ii].b > 140) gold++;
                            if (foreground[ii].r < 125 && foreground[ii].g < 110 && foreground[ii].b < 115) dark++;
                        }
                    }
                // Landmarks need only 110 changed pixels; entrances also need 100 in each colour
                // band.
                if (count < 110 || (door.HasValue && (gold < 100 || dark < 100)))
                    throw new InvalidOperationException(label + ": weak or occluded " + shot.Label +
                        " pixels=" + count + " letters=" + gold + " enamel=" + dark);
                report.Add(label + " " + shot.Label + ": " + count + " changed pixels" +
                    (door.HasValue ? "; contrasting letter/enamel pixels " + gold + "/" + dark : ""));
            }
        }
        finally
        {
            visible(true);
            cam.fieldOfView = old;
        }
    }

    struct Shot
    {
        public readonly string Name, Label;
        public readonly Vector3 Eye, Look;
        public Shot(string name, Vector3 eye, Vector3 look, string label) { Name = name; Eye = eye; Look = look; Label = label; }
    }

    struct Portal
    {
        public readonly Shot Shot;
        public readonly Vector3 Gate;
        public readonly float Width, Height, Fov;
        public Portal(string name, string label, Vector3 eye, Vector3 look, Vector3 gate, float width, float height, float fov = 56f)
        { Shot = new Shot(name, eye, look, label); Gate = gate; Width = width; Height = height; Fov = fov; }
        /// <summary>
        /// Thin box, 0.11 m deep, centred on Gate; Frame projects it to check the doorway's size
        /// and position in the frame.
        /// </summary>
        public Bounds Opening
        { get { return new Bounds(Gate, new Vector3(Width, Height, 0.11f)); } }
    }

    /// <summary>
    /// Points the camera at a screen-sized temporary render texture and owns every texture it
    /// returns; Dispose restores the camera's target and the active render texture, releases the
    /// buffer and destroys the captures.
    /// </summary>
    sealed class Frames : IDisposable
    {
        readonly Camera cam;
        readonly RenderTexture buffer, savedTarget, savedActive;
        readonly List<Texture2D> captures = new List<Texture2D>();

        public Frames(Camera cam)
        {
            this.cam = cam;
            savedTarget = cam.targetTexture;
            savedActive = RenderTexture.active;
            // A 24-bit depth buffer lets the off-screen render depth-test.
            buffer = RenderTexture.GetTemporary(Screen.width, Screen.height, 24, RenderTextureFormat.Default);
            cam.targetTexture = buffer;
        }

        public Texture2D Capture()
        {
            // Renders on demand, then makes the buffer active so ReadPixels copies from it into
            // the new RGB texture.
            cam.Render();
            RenderTexture.active = buffer;
            Texture2D frame = new Texture2D(buffer.width, buffer.height, TextureFormat.RGB24, false);
            captures.Add(frame);
            frame.ReadPixels(new Rect(0, 0, buffer.width, buffer.height), 0, 0, false);
            return frame;
        }

        public void Dispose()
        {
            cam.targetTexture = savedTarget;
            RenderTexture.active = savedActive;
            RenderTexture.ReleaseTemporary(buffer);
            foreach (Texture2D t in captures) Destroy(t);
        }
    }
}

/// <summary>Footsteps drawn from eight banks (trail or hall, walk or run, right or left foot) of three takes each.</summary>
internal sealed class OpeningFootFoley
{
    /// <summary>
    /// A clip's resource path is this prefix, the bank name and a take number from 1 to Takes.
    /// </summary>
    const string Root = "Opening/Footsteps/";
    const int Takes = 3;

    int nextVoice;
    readonly Bank[] banks = new Bank[8];
    readonly AudioSource[] voices = new AudioSource[8];
    /// <summary>
    /// Fixed seed, so the same sequence of calls yields the same takes and jitter on every run.
    /// </summary>
    readonly System.Random random = new System.Random(37591);

    internal OpeningFootFoley(GameObject owner)
    {
        // Bank index bits: 4 picks hall over trail, 2 run over walk, 1 left over right; e.g. index
        // 6 builds HallRunR.
        for (int b = 0; b < banks.Length; b++)
            banks[b] = new Bank((b < 4 ? "Trail" : "Hall") + ((b & 2) == 0 ? "Walk" : "Run") + ((b & 1) == 0 ? "R" : "L"));
        for (int i = 0; i < voices.Length; i++)
        {
            // Eight voices let up to eight steps overlap; spatial blend 0 plays them fully 2D.
            AudioSource s = owner.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            voices[i] = s;
        }
    }

    /// <summary>
    /// foot is 0 for right and 1 for left, matching the bank index bit; any other foot, or a NaN or
    /// infinite speed, is ignored. played, if given, receives the clip and the final pitch and
    /// volume.
    /// </summary>
    internal void Plant(bool hall, int foot, float speed, bool landing, System.Action<AudioClip, float, float, int> played)
    {
        if ((foot != 0 && foot != 1) || float.IsNaN(speed) || float.IsInfinity(speed)) return;
        float vigor = Mathf.Clamp01(speed / 5.5f);
        // Landings always use the run bank, as do speeds of 4.59 and up.
        bool fast = landing || speed >= 4.59f;
        int chosen = -1;
        // Scans round-robin from nextVoice: the first enabled voice is a fallback, replaced by the
        // first idle one, so when every voice is busy the fallback is restarted.
        for (int index = 0; index < voices.Length; index++)
        {
            int candidate = (nextVoice + index) % voices.Length;
            if (!voices[candidate].isActiveAndEnabled) continue;
            if (chosen < 0) chosen = candidate;
            if (!voices[candidate].isPlaying) { chosen = candidate; break; }
        }
        if (chosen < 0) return;
        // The draw advances the bank's shuffle even if the clip is then rejected as not loaded.
        AudioClip clip = banks[(hall ? 4 : 0) + (fast ? 2 : 0) + foot].Draw(random);
        if (!clip || clip.loadState != AudioDataLoadState.Loaded) return;

        // Only a played step moves the rotation on.
        nextVoice = (chosen + 1) % voices.Length;
        AudioSource voice = voices[chosen];
        float jitter = (float)random.NextDouble();
        voice.clip = clip;
        // E.g. a walk at speed 2.75 gives vigor 0.5, pitch 0.9945 plus up to ±0.026 jitter, and
        // volume 0.48 times 0.95 to 1.04.
        voice.pitch = (landing ? 0.925f : fast ? 0.963f : 0.973f) + 0.043f * vigor + 0.052f * (jitter - 0.5f);
        voice.volume = (landing ? 0.87f : fast ? 0.66f + 0.11f * vigor : 0.38f + 0.2f * vigor) *
                       (0.95f + 0.09f * (float)random.NextDouble());
        voice.Play();
        if (played != null) played(clip, voice.pitch, voice.volume, foot);
    }

    /// <summary>
    /// Plays its loaded takes in shuffled rounds, each take once per round; a missing take is
    /// logged and skipped.
    /// </summary>
    sealed class Bank
    {
        int count, remaining;
        readonly AudioClip[] clips = new AudioClip[Takes];
        readonly int[] order = new int[Takes];
        int previous = -1;

        internal Bank(string prefix)
        {
            for (int i = 1; i <= Takes; i++)
            {
                AudioClip clip = UnityEngine.Resources.Load<AudioClip>(Root + prefix + i);
                if (!clip) { Debug.LogWarning("Missing footstep: " + Root + prefix + i); continue; }
                // Loaded takes are packed from index 0, so a missing take leaves no gap.
                order[count] = count;
                clips[count++] = clip;
            }
        }

        internal AudioClip Draw(System.Random rng)
        {
            if (count == 0) return null;
            if (remaining == 0)
            {
                // seeded Fisher-Yates; never repeat the last clip across a shuffle boundary
                for (int i = count - 1; i > 0; i--) Swap(i, rng.Next(i + 1));
                // Draws take order from the end, so a repeat in the last slot is swapped with a
                // random earlier slot.
                if (count > 1 && order[count - 1] == previous) Swap(count - 1, rng.Next(count - 1));
                remaining = count;
            }
            // Records the drawn take for the next shuffle's check.
            return clips[previous = order[--remaining]];
        }

        void Swap(int a, int b) { int swap = order[a]; order[a] = order[b]; order[b] = swap; }
    }
}
