/*
 * Drives the running game through a fixed 216-frame scripted walk, run and walk-again course at a
 * locked 30 fps. After each tick it saves the rendered screen as a JPEG and that frame's mixer
 * output as 16-bit PCM. A footstep event handler and the per-frame loop share the current frame
 * and the foot sounded during the tick, so each audible step can be matched against the foot the
 * skeleton reports in contact. At the end it writes CSV logs and checks speed, cadence, contacts,
 * duration and turning. It quits with code 0 on a pass, or writes FAILED.txt and quits with code 3
 * on any exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Unity.Collections;
using UnityEngine.Rendering;

/// <summary>Records the exact game camera and the exact live mixer buffer. No second gait replay.</summary>
public sealed class OpeningGaitProof : MonoBehaviour
{
    /// <summary>
    /// Collects footstep contacts and speed samples for one steady gait phase; both flags stick
    /// once set, so a single bad contact fails the whole phase.
    /// </summary>
    private sealed class Window
    {
        private readonly List<float> speeds = new List<float>();
        private int first = -1, last = -1, previous = -1;
        internal bool WrongBank, Repeated;

        internal int Hits { get; private set; }
        /// <summary>
        /// Median speed, taking the upper middle value on an even count: with four samples it
        /// returns the third smallest. Sorts the stored list in place and returns 0 when nothing
        /// was sampled.
        /// </summary>
        internal float Speed { get { speeds.Sort(); return speeds.Count > 0 ? speeds[speeds.Count / 2] : 0; } }
        /// <summary>
        /// Steps per second between the first and last contact: five contacts from frame 40 to
        /// frame 72 give 4 * 30 / 32 = 3.75.
        /// </summary>
        internal float Cadence { get { return Hits > 1 ? (Hits - 1) * Fps / (float)(last - first) : 0; } }
        internal void Sample(float speed) { speeds.Add(speed); }

        internal void Hit(int frame, int foot, string clip, bool running)
        {
            // A running phase must sound a clip whose name contains "Run", and a walking phase one
            // containing "Walk" (ordinal, case-sensitive).
            WrongBank |= clip.IndexOf(running ? "Run" : "Walk", StringComparison.Ordinal) < 0;
            // The same foot twice in a row within the phase marks a repeat.
            Repeated |= previous == foot;
            if (first < 0) first = frame;
            last = frame; previous = foot; Hits++;
        }

        internal void Check(string name, int min, float target)
        {
            // Throws with the measured values if contacts are below the minimum, either flag is
            // set, or the median speed is more than 0.16 from the target.
            if (Hits < min || WrongBank || Repeated || Mathf.Abs(Speed - target) > 0.16f)
                throw new InvalidDataException(name + ": speed=" + F(Speed) + ", contacts=" + Hits + ", wrong bank=" + WrongBank + ", repeated foot=" + Repeated);
        }
    }

    /// <summary>
    /// 216 frames at 30 fps is 7.2 seconds of capture.
    /// </summary>
    private const int Fps = 30, Count = 216;
    /// <summary>
    /// Input starts at MoveAt, the walk is measured from WalkSteady until the run starts at RunAt,
    /// and the run is measured from RunSteady, leaving settling frames after each change.
    /// </summary>
    private const int MoveAt = 15, WalkSteady = 35, RunAt = 84, RunSteady = 98;
    /// <summary>
    /// The walk resumes at WalkAgain and is measured from WalkAgainSteady until input is released;
    /// any footstep from Quiet onward counts as a ghost.
    /// </summary>
    private const int WalkAgain = 136, WalkAgainSteady = 151, Release = 174, Quiet = 200;
    private OpeningPlay g;
    private string folder;
    private BinaryWriter pcm;
    /// <summary>
    /// mixerMismatch counts disagreements between sounded steps and skeleton contacts;
    /// visibleSamples over poseSamples shows how often hips and both ankles stayed on screen during
    /// steady phases.
    /// </summary>
    private int frame, channels, hz, ghostHits, mixerMismatch, visibleSamples, poseSamples;
    private float peak, turnPeak;
    private bool recording;
    /// <summary>
    /// Foot sounded during the current tick, reset to -1 before each tick.
    /// </summary>
    private int playedFoot = -1;
    /// <summary>
    /// Per-channel sample frames written so far, compared against the frame clock at the end.
    /// </summary>
    private long capturedSamples;
    private readonly Window walk = new Window(), run = new Window(), backToWalk = new Window();
    private readonly List<string> hits = new List<string>();
    private readonly List<string> positions = new List<string>();
    private readonly List<string> joints = new List<string> { "frame,root_x,root_y,root_z,hip_x,hip_y,hip_z,right_x,right_y,right_z,left_x,left_y,left_z,right_rig_clearance,left_rig_clearance" };
    /// <summary>
    /// Reusable byte buffer for PCM conversion, grown only when a frame needs more room.
    /// </summary>
    private byte[] scratch;

    /// <summary>
    /// Measuring window for the current frame, or null during start-up, transitions, release and
    /// the stop.
    /// </summary>
    private Window Steady
    {
        get
        {
            if (frame >= WalkSteady && frame < RunAt) return walk;
            if (frame >= RunSteady && frame < WalkAgain) return run;
            return frame >= WalkAgainSteady && frame < Release ? backToWalk : null;
        }
    }

    private bool WithinFrame(Vector3 v)
    {
        // Visible means in front of the camera and inside the viewport with a 1% margin on each
        // side.
        Vector3 p = g.Lens.Cam.WorldToViewportPoint(v);
        return p.z > 0 && p.x > 0.01f && p.x < 0.99f && p.y > 0.01f && p.y < 0.99f;
    }

    private static string F(float x) { return x.ToString("F5", CultureInfo.InvariantCulture); }
    private static string XYZ(Vector3 v) { return F(v.x) + "," + F(v.y) + "," + F(v.z); }

    public void Begin(OpeningPlay game, string outdir)
    {
        g = game;
        folder = outdir;
        StartCoroutine(Run());
    }

    /// <summary>
    /// Handler for the footstep event, raised during the tick, which is why it can read the current
    /// frame.
    /// </summary>
    private void Foot(AudioClip clip, float pitch, float gain, int foot)
    {
        hits.Add(frame + "," + foot + "," + clip.name.Replace(",", " ") + "," + F(pitch) + "," + F(gain) + "," + F(g.Hero.Speed));
        // A second step in one tick cannot match the single contact foot checked after the tick.
        if (playedFoot != -1) mixerMismatch++;
        playedFoot = foot;
        // Passes whether the window is the run window, so the clip-name check expects "Run" only
        // there.
        Steady?.Hit(frame, foot, clip.name, Steady == run);
        // Steps after Quiet, or while the hero is airborne, rolling or on the broom, are ghosts;
        // any ghost fails the capture.
        if (frame >= Quiet || g.Hero.Airborne || g.Hero.RollPhase > 0 || g.Hero.Broom) ghostHits++;
    }

    private void Fail(Exception e)
    {
        // FAILED.txt keeps the full exception, and exit code 3 marks the failure for whatever
        // launched the game.
        File.WriteAllText(Path.Combine(folder, "FAILED.txt"), e.ToString());
        Debug.LogError("GAIT_CAPTURE_FAIL " + e.Message);
        Close();
        Application.Quit(3);
    }

    private void Close()
    {
        // Called on failure, on a normal finish and from OnDestroy; the cleared flag and nulled
        // writer keep a second call from stopping the renderer or disposing the stream again.
        if (recording) AudioRenderer.Stop();
        recording = false;
        pcm?.Dispose();
        pcm = null;
        if (g != null && g.Sound != null) g.Sound.FootPlayed -= Foot;
    }

    private void OnDestroy() { Close(); }

    private IEnumerator Run()
    {
        // Waits one frame before the precondition checks run.
        yield return null;
        try
        {
            // && binds tighter than ||, so the last test fails only when Faculty is null and the
            // gate flag is set.
            if (!g.Ready || !g.ProofInput || g.IsInside || g.Story.Talking || g.Faculty == null && g.Story.State.gate)
                throw new InvalidOperationException("Need a clean outdoor test profile");
            Vector3 spawn = g.FloorAt(new Vector3(5.95f, 11.75f, 2.45f));
            // The start facing points flat toward the fifth course marker.
            Vector3 face = OpeningPlay.Flat(g.Main[4].position - spawn).normalized;
            if (g.Faculty != null) g.Hero.Spawn(spawn, face);
            g.Lens.Orient(face, 8);
            Directory.CreateDirectory(Path.Combine(folder, "frames"));
            g.HUD.enabled = false;
            g.Sound.FootPlayed += Foot;
            // captureFramerate makes game time advance exactly 1/30 s per rendered frame
            // regardless of real time, keeping frames, ticks and mixer blocks on one clock.
            Time.captureFramerate = Fps;
            Application.targetFrameRate = Fps;
            QualitySettings.vSyncCount = 0;
            // Only mono and stereo are written; the channel count goes to PASSED.txt because the
            // raw PCM file has no header.
            if (AudioSettings.speakerMode == AudioSpeakerMode.Stereo) channels = 2;
            else if (AudioSettings.speakerMode == AudioSpeakerMode.Mono) channels = 1;
            else throw new InvalidDataException("Unsupported capture speaker format " + AudioSettings.speakerMode);
            hz = AudioSettings.outputSampleRate;
            // CreateNew throws if game.s16le already exists, so each run needs a fresh output
            // folder.
            pcm = new BinaryWriter(File.Open(Path.Combine(folder, "game.s16le"), FileMode.CreateNew));
            // AudioRenderer.Start switches the mixer to offline capture, where audio is pulled per
            // frame through Render.
            recording = AudioRenderer.Start();
            if (!recording) throw new IOException("Game mixer could not enter capture mode");
        }
        catch (Exception e) { Fail(e); yield break; }

        WaitForEndOfFrame end = new WaitForEndOfFrame();
        int mark = 0;
        float start = g.Hero.Dist;
        for (frame = 0; frame < Count; frame++)
        {
            try
            {
                OpeningInput input = default(OpeningInput);
                // Outside MoveAt..Release the default input holds the hero still.
                if (frame >= MoveAt && frame < Release)
                {
                    // Moves to the next marker once within 0.55 units; the last marker stays the
                    // goal.
                    if (mark < g.Main.Length - 1 && OpeningPlay.Dist(g.Hero.Pos, g.Main[mark].position) < 0.55f) mark++;
                    Vector3 want = OpeningPlay.Flat(g.Main[mark].position - g.Hero.Pos).normalized;
                    float course = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg;
                    // Offset added to the marker heading: it eases to -58 degrees over frames 12
                    // to 58, adds 27 over frames 83 to 114 and subtracts 23 over frames 139 to
                    // 163, so the path curves through each gait change.
                    float arc = -58f * Mathf.SmoothStep(0, 1, Mathf.Clamp01((frame - (MoveAt - 3)) / 46f))
                              + 27f * Mathf.SmoothStep(0, 1, Mathf.Clamp01((frame - 83) / 31f))
                              - 23f * Mathf.SmoothStep(0, 1, Mathf.Clamp01((frame - 139) / 24f));
                    // Camera turn is limited to 2.6 degrees per frame toward the offset course.
                    input.yaw = Mathf.Clamp(Mathf.DeltaAngle(g.Lens.Yaw, course + arc), -2.6f, 2.6f);
                    // Rotates the world heading into the camera's frame after this frame's turn,
                    // giving the stick direction.
                    Vector3 desire = Quaternion.Euler(0, -g.Lens.Yaw - input.yaw, 0) * want;
                    input.move = new Vector2(desire.x, desire.z);
                    input.run = frame >= RunAt && frame < WalkAgain;
                }
                // Cleared so Foot, raised inside Tick, records only this tick's step.
                playedFoot = -1;
                g.Tick(input, 1f / Fps);
                int foot = g.Harry.ContactFoot;
                // A contact with no matching sound, a sound with no contact, or a contact foot
                // whose sole is more than 0.001 above ground each count as a mismatch.
                if (foot != playedFoot || foot >= 0 && g.Harry.GaitSoleClearance(foot) > 0.001f) mixerMismatch++;
                Steady?.Sample(g.Hero.Speed);
                if (frame >= MoveAt && frame < Release) turnPeak = Mathf.Max(turnPeak, Mathf.Abs(g.Hero.Turn));
                if (Steady != null)
                {
                    poseSamples++;
                    if (WithinFrame(g.Harry.GaitHips) && WithinFrame(g.Harry.GaitAnkle(0)) && WithinFrame(g.Harry.GaitAnkle(1))) visibleSamples++;
                }
                positions.Add(frame + "," + F(g.Hero.Dist) + "," + F(g.Hero.Speed) + "," + g.Harry.ContactFoot + "," + (g.Hero.Airborne ? 1 : 0));
                joints.Add(frame + "," + XYZ(g.Hero.Pos) + "," + XYZ(g.Harry.GaitHips) + ","
                    + XYZ(g.Harry.GaitAnkle(0)) + "," + XYZ(g.Harry.GaitAnkle(1)) + ","
                    + F(g.Harry.GaitSoleClearance(0)) + "," + F(g.Harry.GaitSoleClearance(1)));
            }
            catch (Exception e) { Fail(e); yield break; }

            // After rendering ends, both the screen and this frame's mixer block can be read.
            yield return end;
            try
            {
                // Sample frames per channel for one 1/30 s capture frame; the buffer holds them
                // interleaved.
                int n = AudioRenderer.GetSampleCountForCaptureFrame();
                if (n <= 0) throw new IOException("No mixer samples on frame " + frame);
                NativeArray<float> buffer = new NativeArray<float>(n * channels, Allocator.Temp, NativeArrayOptions.ClearMemory);
                try
                {
                    if (!AudioRenderer.Render(buffer)) throw new IOException("Game mixer frame unreadable");
                    if (scratch == null || scratch.Length < buffer.Length * 2) scratch = new byte[buffer.Length * 2];
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        float v = buffer[i];
                        peak = Mathf.Max(peak, Mathf.Abs(v));
                        // Clamps and scales to signed 16-bit, written low byte first: -2 becomes
                        // bytes FE FF.
                        int x = Mathf.RoundToInt(Mathf.Clamp(v, -1, 1) * 32767);
                        scratch[i * 2] = (byte)x;
                        scratch[i * 2 + 1] = (byte)(x >> 8);
                    }
                    pcm.Write(scratch, 0, buffer.Length * 2);
                    capturedSamples += n;
                }
                finally { buffer.Dispose(); }
                Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
                if (!image) throw new IOException("No game-camera image");
                // Images are numbered from 00001, so frame 0 is 00001.jpg and the last is
                // 00216.jpg.
                try { File.WriteAllBytes(Path.Combine(folder, "frames", (frame + 1).ToString("D5") + ".jpg"), image.EncodeToJPG(82)); }
                finally { Destroy(image); }
            }
            catch (Exception e) { Fail(e); yield break; }
        }

        try
        {
            // Closing first stops capture and flushes the PCM file before the results are judged.
            Close();
            File.WriteAllLines(Path.Combine(folder, "contacts.csv"), hits);
            File.WriteAllLines(Path.Combine(folder, "movement.csv"), positions);
            File.WriteAllLines(Path.Combine(folder, "joints.csv"), joints);
            // Audio must match 7.2 s within one frame's worth: at 48000 Hz, 345600 samples are
            // expected and a gap over 1600 fails. The folder must also hold exactly 216 JPEGs, so
            // leftover images fail it.
            if (Math.Abs(capturedSamples * Fps - Count * (long)hz) > hz ||
                Directory.GetFiles(Path.Combine(folder, "frames"), "*.jpg").Length != Count)
                throw new InvalidDataException("Mixer duration or frame count did not match the capture clock");
            walk.Check("walk", 4, 3.68f);
            run.Check("run", 4, 5.5f);
            backToWalk.Check("run-to-walk", 2, 3.68f);
            // Run cadence must beat walk cadence by over 0.1 steps per second, the hero must have
            // covered at least 16 units and come to rest at speed 0.025 or less, the mixer peak
            // must reach 0.007, and the turn peak 0.08.
            if (run.Cadence <= walk.Cadence + 0.1f || ghostHits != 0 || mixerMismatch != 0 || g.Hero.Dist - start < 16 ||
                peak < 0.007f || g.Hero.Speed > 0.025f || turnPeak < 0.08f)
                throw new InvalidDataException("Invalid live gait: cadence " + F(walk.Cadence) + " / " + F(run.Cadence) + ", ghost " + ghostHits + ", audio edges mismatched " + mixerMismatch + ", turn " + F(turnPeak) + ", mixer peak " + F(peak));
            File.WriteAllText(Path.Combine(folder, "PASSED.txt"), "frames=" + Count + "\nrate=" + hz + "\nchannels=" + channels + "\nwalk_contacts=" + walk.Hits + "\nrun_contacts=" + run.Hits +
                "\nback_to_walk_contacts=" + backToWalk.Hits + "\nlate_or_air_contacts=" + ghostHits + "\naudio_edge_mismatch=" + mixerMismatch +
                "\ndistance=" + F(g.Hero.Dist - start) + "\npeak=" + F(peak) + "\nwalk_from=" + WalkSteady + "\nrun_from=" + RunAt +
                "\nwalk_again=" + WalkAgain + "\nrelease=" + Release + "\nquiet=" + Quiet +
                "\nwalk_target=" + F(3.68f) + "\nrun_target=" + F(5.5f) + "\nwalk_measured=" + F(walk.Speed) + "\nrun_measured=" + F(run.Speed) + "\nback_to_walk_measured=" + F(backToWalk.Speed) +
                "\nwalk_cadence=" + F(walk.Cadence) + "\nrun_cadence=" + F(run.Cadence) +
                "\nmax_turn=" + F(turnPeak) + "\nboth_ankles_in_frame=" + visibleSamples + "/" + poseSamples);
            Debug.Log("GAIT_CAPTURE_PASS " + folder);
            Application.Quit(0);
        }
        catch (Exception e) { Fail(e); }
    }
}
