/*
 * Holds campaign progress as a stage from 0 to 10 plus a four-bit mask of collected tins, and
 * picks the single next step to send to the server. When the game is launched with
 * "-opening-cast-capture", a proof folder and a real graphics device, OpeningCastCapture also
 * records numbered end-of-frame screenshots. On set moments it renders fixed-angle stills of the
 * live characters through a separate camera that copies the game camera's settings. Start waits
 * for the play to be ready and prepares folders and joints; LateUpdate decides when to call Take,
 * which renders into a temporary texture, writes a PNG and appends to a camera log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using System.Reflection;
using System.Collections;

// One stable, fixed-size, four-bit identity: no growing score, still not a
// time value.
[System.Serializable]
internal struct OpeningCampaignProgress
{
	internal const int LastStage = 10, AllTins = 0xF, TinTotal = 4;
	internal int Stage { get; private set; }
	internal int Mask { get; private set; }
	/// <summary>
	/// Counts only bits 0 to 3, so mask 0b1011 gives 3.
	/// </summary>
	internal int Count {
		get {
			int n = 0;
			for (int i = 0; i < TinTotal; i++) if ((Mask & (1 << i)) != 0) n++;
			return n;
		}
	}

	/// <summary>
	/// Bits above the fourth are dropped, so FromMask(0x1F) holds mask 15 at stage 0.
	/// </summary>
	internal static OpeningCampaignProgress FromMask(int mask)
	{
		return new OpeningCampaignProgress { Mask = mask & AllTins };
	}

	internal OpeningCampaignProgress Advance(bool gate, bool hall, bool crossed, bool brewAndFill,
		bool packing, bool marking, bool warehouse, bool dispatch, int finale)
	{
		// The stage is the number of leading conditions that hold: gate and hall true with crossed
		// false gives 2. With all eight flags true, the finale phase picks 8, 9 or LastStage.
		Stage = !gate ? 0 : !hall ? 1 : !crossed ? 2 :
			!brewAndFill ? 3 : !packing ? 4 : !marking ? 5 : !warehouse ? 6 : !dispatch ? 7 :
			finale < (int)FinalePhase.Survivors ? 8 : finale < (int)FinalePhase.Complete ? 9 : LastStage;
		return this;
	}

	internal bool Collect(int index)
	{
		// An index out of range or a bit that is already set returns false and leaves the mask
		// unchanged.
		if (index < 0 || index >= TinTotal || (Mask & (1 << index)) != 0) return false;
		Mask |= 1 << index;
		return true;
	}

	// Exactly one server action: advance that same Game ID/token to the next
	// stage (never skipping one over a lost response), or own one local tin
	// still missing from the server's sender-integrity descent counter.
	internal static (string step, int stage, int jar) Next(int localStage, int localMask,
		int sentStage, int sentMask)
	{
		// Sends checkpoints one stage at a time up to LastStage − 1 first: local 6 and sent 3 give
		// ("checkpoint", 4, 0).
		if (sentStage < Math.Min(localStage, LastStage - 1))
			return ("checkpoint", sentStage + 1, 0);
		// Missing tins are sent lowest index first: local 0b0110 and sent 0b0010 give ("jar", 0,
		// 2).
		int missing = localMask & ~sentMask & AllTins;
		for (int i = 0; i < TinTotal; i++)
			if ((missing & (1 << i)) != 0) return ("jar", 0, i);
		// The final stage is sent only after every missing tin has been sent.
		if (localStage == LastStage && sentStage == LastStage - 1)
			return ("checkpoint", LastStage, 0);
		// A default tuple with a null step means there is nothing to send.
		return default;
	}
}

/// <summary>
/// A high order value means this LateUpdate runs after components with lower values.
/// </summary>
[DefaultExecutionOrder(31000)]
public sealed class OpeningCastCapture : MonoBehaviour
{
	OpeningPlay g;
	Camera inspection;
	string folder;
	Transform head;
	Transform wrist;
	int ticks, frames;
	bool heads, pair, stopFilm;
	[RuntimeInitializeOnLoadMethod]
	static void Install()
	{
		if (Array.IndexOf(Environment.GetCommandLineArgs(), "-opening-cast-capture") < 0 ||
			string.IsNullOrEmpty(OpeningPlay.ProofFolder()) ||
			SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
		new GameObject("QA • ракурсы живых актёров").AddComponent<OpeningCastCapture>();
	}

	IEnumerator Start()
	{
		g = FindAnyObjectByType<OpeningPlay>();
		while (g && !g.Ready) yield return null;
		// Capture stops if the play object is gone or its ProofInput flag is off.
		if (!g || !g.ProofInput) yield break;
		folder = Path.Combine(OpeningPlay.ProofFolder(), "cast");
		Directory.CreateDirectory(folder);
		Directory.CreateDirectory(Path.Combine(folder, "frames"));
		head = Joint(g.Harry.transform, "Head");
		wrist = Joint(g.KeeperRoot, "Wrist_R");
		inspection = new GameObject("QA • детали модели в исходном игровом свете").AddComponent<Camera>();
		inspection.enabled = false;
		// The movie frames and the comparison cameras share the completed frame.
		var end = new WaitForEndOfFrame();
		while (g && !stopFilm && frames < 260) {
			yield return end;
			if (!g || !g.Ready) continue;
			var shot = ScreenCapture.CaptureScreenshotAsTexture();
			try { File.WriteAllBytes(Path.Combine(folder, "frames", (++frames).ToString("D5") + ".jpg"),
				shot.EncodeToJPG(88)); }
			finally { Destroy(shot); }
			if (g.Story.Talking && g.Story.Line.id == 438 && pair) stopFilm = true;
		}
	}

	/// <summary>
	/// Inactive children are searched too, and a missing joint throws, so capture fails at once
	/// rather than aiming at a wrong point.
	/// </summary>
	static Transform Joint(Transform root, string label)
	{
		var joint = root.GetComponentsInChildren<Transform>(true)
			.FirstOrDefault(x => x.name == label);
		if (!joint) throw new InvalidDataException("Missing live actor joint: " + label);
		return joint;
	}

	void LateUpdate()
	{
		if (!inspection || !g || !g.Ready || g.IsInside) return;
		// Only counts frames where the play is ready and outside; the four head shots are taken
		// once, on the fifth such frame.
		++ticks;
		if (!heads && ticks >= 5) {
			var actor = g.Harry.transform;
			Vector3 forward = actor.forward, side = actor.right;
			Vector3 high = head.position + Vector3.up * 0.106f;
			Vector3 body = actor.position + Vector3.up * 0.91f;
			Take("Harry-front", high + forward * 0.88f + side * 0.12f +
				Vector3.up * 0.04f, high, 31, 700, 720);
			Take("Harry-rear", high - forward * 0.88f - side * 0.12f +
				Vector3.up * 0.07f, high, 31, 700, 720);
			// Own the final left/right call from the live perspective rig: this
			// proves that the visible face is on camera's right.
			Take("Harry-profile", high + side * 0.87f - forward * 0.06f +
				Vector3.up * 0.035f, high, 31, 700, 720);
			Take("Harry-full", body + 3.4f * forward + .58f * side +
				Vector3.up * .06f, body, 32, 720, 960);
			heads = true;
		}
		var keeper = g.KeeperRoot;
		float distance = OpeningPlay.Dist(g.Hero.Pos, keeper.position);
		// Capture the lifted wrist, not a nearby rest pose.  Looking opposite
		// the keeper's forward vector keeps the camera positively on her
		// perspective right while its height alone separates wave from speech.
		if (!g.Story.State.gate && distance < 7.1f) {
			float lift = wrist.position.y - keeper.position.y;
			// A new shot is taken only when the wrist rises at least 0.042 above the best so far.
			// Because bestHand starts at −10, the first eligible frame always shoots, and each
			// later shot overwrites the same files.
			if (lift > bestHand + .042f) {
				bestHand = lift;
				Vector3 bodyAim = keeper.position + Vector3.up * 1.16f;
				Take("Hagrim-wave", bodyAim + keeper.forward * 2.9f +
					keeper.right * .46f + Vector3.up * .08f, bodyAim, 48, 800, 920);
				Vector3 face = g.Keeper.Face.position + Vector3.up * -.14f;
				Take("Hagrim-face", face + keeper.forward * 1.56f +
					keeper.right * .18f + Vector3.up * .03f, face, 37, 740, 770);
			}
		}
		if (!pair && g.Story.Talking && g.Story.Line.id == 436) {
			Vector3 hero = g.Hero.Pos, keeperPos = keeper.position;
			Vector3 toKeeper = Vector3.ProjectOnPlane(keeperPos - hero, Vector3.up).normalized;
			// Frame both actors from the side, with Harry readable on screen-right.
			Vector3 side = Vector3.Cross(Vector3.up, toKeeper);
			Vector3 aim = (hero + keeperPos) * .5f + Vector3.up * 1.1f;
			Take("Gate-pair", aim + side * 3.32f - toKeeper * 1.65f +
				Vector3.up * .19f, aim, 42, 1100, 770);
			pair = true;
		}
	}

	/// <summary>
	/// The camera is rendered by hand, so it stays disabled and never draws by itself. The finally
	/// block restores the previously active render texture and releases the temporary one, even
	/// when rendering or writing fails. cameras.txt is rewritten in full after each shot with every
	/// line recorded so far.
	/// </summary>
	void Take(string name, Vector3 eye, Vector3 target, float fov, int width, int height)
	{
		inspection.CopyFrom(g.Lens.Cam);
		inspection.enabled = false;
		inspection.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye, Vector3.up));
		inspection.fieldOfView = fov;
		inspection.aspect = (float)width / height;
		inspection.rect = new Rect(0, 0, 1, 1);
		var oldTarget = RenderTexture.active;
		var render = RenderTexture.GetTemporary(width, height, 24, RenderTextureFormat.ARGB32);
		Texture2D copy = null;
		try {
			inspection.targetTexture = render;
			inspection.Render();
			RenderTexture.active = render;
			copy = new Texture2D(width, height, TextureFormat.RGB24, false);
			copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
			copy.Apply(false, false);
			File.WriteAllBytes(Path.Combine(folder, name + ".png"), copy.EncodeToPNG());
			record.AppendLine(name + " frame=" + Time.frameCount + " camera=" + eye.ToString("F3") +
				" aim=" + target.ToString("F3") + " fov=" + fov + " hand=" + bestHand.ToString("F3"));
			File.WriteAllText(Path.Combine(folder, "cameras.txt"), record.ToString());
		} finally {
			inspection.targetTexture = null;
			RenderTexture.active = oldTarget;
			RenderTexture.ReleaseTemporary(render);
			if (copy) Destroy(copy);
		}
	}

	void OnDestroy()
	{
		if (inspection) Destroy(inspection.gameObject);
	}

	/// <summary>
	/// Holds one line per shot taken during the run.
	/// </summary>
	readonly System.Text.StringBuilder record = new System.Text.StringBuilder();
	/// <summary>
	/// A sentinel below any real wrist lift, so the first eligible frame is always recorded.
	/// </summary>
	float bestHand = -10f;
}
