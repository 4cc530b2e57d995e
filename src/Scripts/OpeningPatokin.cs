/*
 * Holds the boiler NPC's greeting range and visitor placement, plus a scripted capture that places
 * the hero and camera around him, writes three JPG screenshots and quits the application.
 */
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Patokin is the production's old boiler hand.
/// </summary>
public sealed class OpeningPatokin : MonoBehaviour
{
    public Vector3 eyeLocal = new Vector3(0, 1.64f, .10f);

    public Vector3 Eyes { get { return transform.TransformPoint(eyeLocal); } }

    public bool CanGreet(OpeningPlay g)
    {
        if (g.IsInside || g.Story.Talking || g.Hero.Broom || !isActiveAndEnabled) return false;
        Vector3 d = g.Hero.Pos - transform.position;
        // Within 0.65 vertically and 2.65 horizontally, since 7.0225 is 2.65 squared.
        return Mathf.Abs(d.y) < 0.65f && OpeningPlay.Flat(d).sqrMagnitude < 7.0225f;
    }

    public void Greet(OpeningPlay g)
    {
        const string line = "Дед Патокин, старший варщик. Я этот котёл помню ещё вот таким... ну, таким же. Котлы не растут.";
        g.Toast(line, 7);
        g.Sound.Say("patokin", line);
    }

    public void PlaceVisitor(OpeningPlay g)
    {
        // The hero is placed 1.85 along the NPC's forward and 1.08 to one side, and faces back
        // along -forward toward him.
        Vector3 patokinFront = -transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, patokinFront).normalized;
        Vector3 p = g.FloorAt(transform.position + transform.forward * 1.85f - right * 1.08f);
        g.Hero.Spawn(p, patokinFront);
        g.Lens.Orient(patokinFront, 3.4f);
        g.Lens.Frame(g.Hero, null, false, .1f);
    }
}

public sealed class OpeningPatokinPhoto : MonoBehaviour
{
    OpeningPlay play;
    string folder;

    public void Begin(OpeningPlay game, string output)
    {
        play = game;
        folder = output;
        // Mutes all audio for the capture run.
        AudioListener.volume = 0f;
        StartCoroutine(Album());
    }

    void Snap(string name)
    {
        Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
        // JPG quality 96; the texture is destroyed even if the write throws.
        try { File.WriteAllBytes(Path.Combine(folder, name + ".jpg"), shot.EncodeToJPG(96)); }
        finally { if (shot) Destroy(shot); }
    }

    void Frame(Vector3 position, Vector3 target, float fov)
    {
        Camera cam = play.Lens.Cam;
        cam.transform.SetPositionAndRotation(position,
            Quaternion.LookRotation(target - position, Vector3.up));
        cam.fieldOfView = fov;
    }

    System.Collections.IEnumerator Album()
    {
        yield return null;
        var actor = play.Patokin;
        // Exit code 2 marks a save without the NPC or one that starts inside.
        if (actor == null || play.IsInside)
        {
            Debug.LogError("PATOKIN_PHOTO requires the stage-04 workshop and exterior save");
            Application.Quit(2);
            yield break;
        }
        // 150 ticks of 1/30 s advance the simulation 5 seconds within one frame; the 16 later
        // ticks are spread over frames.
        for (int i = 0; i < 150; i++) play.Tick(default, 1f / 30f);
        actor.PlaceVisitor(play);
        for (int i = 0; i < 16; i++) { play.Tick(default, 1f / 30f); yield return null; }

        // Waiting for the end of the frame lets the capture include the finished render.
        yield return new WaitForEndOfFrame();
        Snap("01-Гарри-у-котлов");

        Vector3 front = actor.transform.forward, right = Vector3.Cross(Vector3.up, -front).normalized;
        // The hero goes 4.75 out along forward, beyond the camera's 3.22, so it stands behind the
        // lens for the portrait shots.
        Vector3 point = play.FloorAt(actor.transform.position + front * 4.75f + right * .95f);
        play.Hero.Spawn(point, -front);
        play.HUD.Hide = true;
        yield return null;

        Vector3 at = actor.transform.position;
        Vector3 eyes = actor.Eyes;
        Frame(at + front * 3.22f + right * .40f + Vector3.up * 1.12f,
            at + Vector3.up * .91f, 38f);
        yield return new WaitForEndOfFrame();
        Snap("02-Патокин-в-полный-рост");
        yield return null;

        // Close-up from 0.98 in front of the eyes, aimed slightly below them with a narrower field
        // of view.
        Frame(eyes + front * .98f + right * .095f + Vector3.up * .022f,
            eyes - Vector3.up * .035f, 25.8f);
        yield return new WaitForEndOfFrame();
        Snap("03-Лицо-Патокина");

        Debug.Log("PATOKIN_PHOTO saved " + folder);
        Application.Quit(0);
    }
}
