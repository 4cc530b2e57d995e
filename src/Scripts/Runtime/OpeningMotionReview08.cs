/*
 * Runs a scripted capture pass at a locked 30 frames per second and writes the results as JPEG
 * files under the given folder. Begin stores the game and the folder and then starts the Review
 * coroutine. That coroutine feeds fixed inputs into the game's Tick, places the camera relative to
 * the hero, and saves the screen after each rendered frame. The first pass walks, runs and stops
 * the hero for 168 numbered frames. The second pass respawns the hero, mounts the broom and saves
 * three stills, then checks the frame count, writes a marker file and quits.
 */
using System.Collections;
using System.IO;
using UnityEngine;

public sealed class OpeningMotionReview08 : MonoBehaviour
{
    /// <summary>
    /// Matches only an argument exactly equal to the flag, so a flag with a value attached to it
    /// does not count.
    /// </summary>
    public static bool Requested => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-opening-motion-review") >= 0;
    OpeningPlay game;
    string folder;
    /// <summary>
    /// Fixed step passed to Tick; it equals the capture frame rate set below, so each saved frame
    /// covers the same simulated time.
    /// </summary>
    const float Dt = 1f / 30f;

    public void Begin(OpeningPlay play, string output)
    {
        game = play;
        folder = output;
        StartCoroutine(Review());
    }

    /// <summary>
    /// The offset goes through TransformPoint, so it is in the hero's local space and the framing
    /// turns with the hero; the camera aims at a point height metres above the root.
    /// </summary>
    void CameraAt(Vector3 offset, float height, float fov)
    {
        var h = game.Hero.Root;
        var p = h.TransformPoint(offset);
        var look = h.position + Vector3.up * height;
        game.Lens.Cam.transform.SetPositionAndRotation(p, Quaternion.LookRotation(look - p, Vector3.up));
        game.Lens.Cam.fieldOfView = fov;
    }

    /// <summary>
    /// The name may contain a subfolder, as the locomotion frames do; the texture is destroyed in
    /// finally even when the write throws.
    /// </summary>
    void Save(string name)
    {
        var tex = ScreenCapture.CaptureScreenshotAsTexture();
        if (!tex) throw new IOException("No view captured for the motion review.");
        try { File.WriteAllBytes(Path.Combine(folder, name + ".jpg"), tex.EncodeToJPG(88)); }
        finally { Destroy(tex); }
    }

    IEnumerator Review()
    {
        yield return null;
        var end = new WaitForEndOfFrame();
        var start = game.FloorAt(new Vector3(5.95f, 11.75f, 2.45f));
        var look = OpeningPlay.Flat(start - game.Main[4].position);
        var direction = look.normalized;
        // captureFramerate makes Unity's time advance by exactly 1/30 s per frame however long the
        // capture takes.
        Time.captureFramerate = 30;
        Application.targetFrameRate = 30;
        game.HUD.enabled = false;
        var frames = Path.Combine(folder, "locomotion");
        Directory.CreateDirectory(frames);

        game.Hero.Spawn(start, direction);
        game.Lens.Orient(direction, 3f);
        // Schedule: frames 0–9 idle, 10–133 forward (124 frames), run held on 65–110 (46 frames),
        // 134–167 released so braking is filmed; files are named 00001 to 00168.
        for (var i = 0; i < 168; i++)
        {
            var move = i >= 10 && i < 134;
            game.Tick(new OpeningInput { move = move ? Vector2.up : Vector2.zero, run = i >= 65 && i < 111 }, Dt);
            CameraAt(new Vector3(-3.1f, 1.2f, 1.32f), 0.87f, 38);
            // The capture waits for the end of the frame so the screenshot holds the frame just
            // rendered.
            yield return end;
            Save(Path.Combine("locomotion", (i + 1).ToString("D5")));
        }

        game.Hero.Spawn(start, direction);
        game.Lens.Orient(direction, 3f);
        if (!game.Story.State.broom) throw new System.InvalidOperationException("The review fixture needs the broom unlocked");
        for (var i = 0; i < 92; i++)
        {
            // The broom is pressed only on frame 0, forward starts at 16, lift stays at 1, and yaw
            // 3 is added from frame 72 for the bank shot.
            game.Tick(new OpeningInput
            {
                broom = i == 0,
                move = i >= 16 ? Vector2.up : Vector2.zero,
                lift = 1,
                yaw = i >= 72 ? 3 : 0
            }, Dt);
            // From frame 45 on the hero must be flying; otherwise the exception stops the
            // coroutine before any still is saved.
            if (i >= 45)
            {
                if (!game.Hero.Broom) throw new System.InvalidOperationException("Flight toggle failed");
                if (i == 49 || i == 67 || i == 89)
                {
                    CameraAt(i == 49 ? new Vector3(2.63f, .95f, 2.65f) : i == 67 ? new Vector3(-3.65f, .95f, .15f) : new Vector3(-2.65f, .95f, 2.65f), .91f, 36f);
                    yield return end;
                    Save(i == 49 ? "broom-front" : i == 67 ? "broom-side" : "broom-bank");
                }
            }
        }
        // Any exception here ends the coroutine, so the marker is written and the app quits only
        // after this count passes.
        if (Directory.GetFiles(frames, "*.jpg").Length != 168) throw new IOException("Incomplete motion review");
        File.WriteAllText(Path.Combine(folder, "REVIEW_DONE.txt"), "168 locomotion frames; 3 flight angles\n");
        Application.Quit(0);
    }
}
