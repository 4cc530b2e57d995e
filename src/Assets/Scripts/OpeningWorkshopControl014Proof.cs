/*
 * Takes proof screenshots of workshop levers and route switches whenever their on-screen state
 * matches the game logic, but only when the game is launched with a capture flag. Install adds the
 * component after the scene loads. Start waits until OpeningPlay is ready, then checks every
 * target at the end of each frame. For each target it resolves scene objects through Target.Find,
 * works out the expected on/off state from faculty progress, and requires both the handle rotation
 * and the lens emission to agree with that state. The first agreement for each state renders two
 * views through a private camera and appends a line to states.txt; a player-view screenshot is
 * taken once when the lever is framed and the hero is near.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class OpeningWorkshopControl014Proof : MonoBehaviour {
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Install() {
		// Spawns nothing unless the flag is present, ProofFolder returns a non-empty path, and a
		// real graphics device exists, because every capture path needs rendering.
		if (Array.IndexOf(Environment.GetCommandLineArgs(), "-opening-control014-capture") < 0 || string.IsNullOrEmpty(OpeningPlay.ProofFolder()) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
		new GameObject("QA • Control014").AddComponent<OpeningWorkshopControl014Proof>();
	}
	/// <summary>
	/// Each entry holds an id, a scene object name, the expected handle angle when wrong (cold) and
	/// when right (run), a front yaw, and a route. Route -1 is a lever that rotates about X; routes
	/// 0 to 2 are switches that rotate about Y and are checked with packing.Correct.
	/// </summary>
	readonly Target[] targets = { new Target("brew","Рычаг варки",-32,37), new Target("fill","Рычаг фасовки",-32,37), new Target("pack","Рычаг упаковщика",-33,39), new Target("mark","Пусковой рычаг маркировки",-34,43), new Target("jack","Пусковой рычаг погрузчика",-35,49,135), new Target("router1","Стрелка-переключатель 1",0,90,0,0), new Target("router2","Стрелка-переключатель 2",90,180,0,1), new Target("router3","Стрелка-переключатель 3",0,90,0,2) };
	readonly MaterialPropertyBlock paint = new MaterialPropertyBlock();
	/// <summary>
	/// Every state id and "-player" id already written goes here, so each image is saved at most
	/// once per run.
	/// </summary>
	readonly HashSet<string> views = new HashSet<string>();
	Camera inspection;
	string folder;
	IEnumerator Start() {
		OpeningPlay game = null;
		while (!game || !game.Ready) { game = FindAnyObjectByType<OpeningPlay>(); yield return null; }
		if (!game.ProofInput) { yield break; }
		folder = Path.Combine(OpeningPlay.ProofFolder(), "control014"); Directory.CreateDirectory(folder);
		// The camera stays disabled so it draws only when Shot calls Render.
		inspection = new GameObject("QA • осмотр заводского пульта").AddComponent<Camera>(); inspection.enabled = false;
		var frame = new WaitForEndOfFrame();
		while (game) {
			// Waiting for end of frame lets ScreenCapture read the finished frame.
			yield return frame;
			if (!game || game.IsInside || game.Curtain > .01f) { continue; }
			var s = game.Story.Faculty;
			foreach (var item in targets) {
				if (!item.Find()) { continue; }
				// Example: fill is correct only with two or more lines running, which gives an
				// expected angle of 37; otherwise the expected angle is -32.
				bool correct = item.route < 0 ? Power(s, item.id) : s.packing.Correct(item.route);
				float angle = correct ? item.run : item.cold;
				var pose = item.route < 0 ? Quaternion.Euler(angle, 0, 0) : Quaternion.Euler(0, angle, 0);
				// Frames where the handle is more than 2 degrees from the expected pose are
				// skipped, so mid-animation states are never recorded.
				if (Quaternion.Angle(item.handle.localRotation, pose) > 2) { continue; }
				item.lens.GetPropertyBlock(paint); var glow = paint.GetColor("_EmissionColor");
				// An on state needs emission green of at least 0.5. An off state needs green at
				// most 0.12 and blue at least 0.05. Any other frame means the lens has not caught
				// up yet.
				if (correct ? glow.g < .5f : glow.g > .12f || glow.b < .05f) { continue; }
				string id = item.id + (correct ? "-on" : "-off");
				if (views.Add(id)) {
					// front is world back turned by faceYaw; across is the horizontal
					// perpendicular, used to shift the camera sideways.
					var at = item.handle.position; var front = Quaternion.Euler(0, item.faceYaw, 0) * Vector3.back; var across = Vector3.Cross(front, Vector3.up);
					var target = at + Vector3.up * (item.route < 0 ? .12f : .035f);
					// The detail view sits 1.5 m out with a 40 degree field of view, and the aisle
					// view sits 4.25 m out with 56.5 degrees. Levers are aimed 0.12 m above the
					// handle and switches 0.035 m above it.
					Shot(game.Lens.Cam, id + "-detail", at + front * 1.5f + across * .57f + Vector3.up * (item.route < 0 ? .82f : .9f), target, 40);
					Shot(game.Lens.Cam, id + "-aisle", at + front * 4.25f + across * .61f + Vector3.up * (item.route < 0 ? 1.67f : 1.55f), target, 56.5f);
					File.AppendAllText(Path.Combine(folder, "states.txt"), $"{id} anchor={at:F4} angle={angle} emission={glow:F3} frame={Time.frameCount}\n");
				}
				var screen = game.Lens.Cam.WorldToViewportPoint(item.handle.position);
				// views.Add is evaluated last, so the player id is claimed only after every
				// framing and distance test passes. Until then the shot can still happen on a
				// later frame.
				if (!game.Story.Talking && screen.z > 0 && screen.x > .26f && screen.x < .74f && screen.y > .2f && screen.y < .75f && OpeningPlay.Dist(game.Hero.Pos, item.station.position) < 2.65f && views.Add(id + "-player")) {
					var texture = ScreenCapture.CaptureScreenshotAsTexture();
					try { File.WriteAllBytes(Path.Combine(folder, id + "-player.png"), texture.EncodeToPNG()); }
					finally { Destroy(texture); }
				}
			}
		}
	}
	/// <summary>
	/// Any id not listed, including jack, falls through to warehouse.drove.
	/// </summary>
	static bool Power(FacultyProgress05 s, string id) {
		switch (id) {
			case "brew": return s.LinesRunning > 0;
			case "fill": return s.LinesRunning > 1;
			case "pack": return s.packing.Running;
			case "mark": return s.marking.Running;
			default: return s.warehouse.drove;
		}
	}
	/// <summary>
	/// Copies the game camera, aims it from eye to at, renders 1024x640 to match aspect 1.6, reads
	/// the pixels back and writes a PNG. The finally block restores the active render texture and
	/// frees every temporary.
	/// </summary>
	void Shot(Camera source, string name, Vector3 eye, Vector3 at, float fov) {
		inspection.CopyFrom(source); inspection.enabled = false; inspection.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(at - eye));
		inspection.fieldOfView = fov; inspection.aspect = 1.6f;
		var previous = RenderTexture.active; var target = RenderTexture.GetTemporary(1024, 640, 24, RenderTextureFormat.ARGB32); Texture2D texture = null;
		try {
			inspection.targetTexture = target; inspection.Render(); RenderTexture.active = target;
			texture = new Texture2D(1024, 640, TextureFormat.RGB24, false); texture.ReadPixels(new Rect(0, 0, 1024, 640), 0, 0); texture.Apply(false, false);
			File.WriteAllBytes(Path.Combine(folder, name + ".png"), texture.EncodeToPNG());
		} finally { inspection.targetTexture = null; RenderTexture.active = previous; RenderTexture.ReleaseTemporary(target); if (texture) { Destroy(texture); } }
	}
	void OnDestroy() { if (inspection) { Destroy(inspection.gameObject); } }
	sealed class Target {
		internal readonly string id; internal readonly string name; internal readonly float cold; internal readonly float run; internal readonly int faceYaw; internal readonly int route;
		internal Transform station; internal Transform handle; internal Renderer lens;
		internal Target(string id, string name, float cold, float run, int faceYaw = 0, int route = -1) { this.id=id; this.name=name; this.cold=cold; this.run=run; this.faceYaw=faceYaw; this.route=route; }
		/// <summary>
		/// The station is looked up by exact name once and then cached. If its handle or lens is
		/// missing, the cache is kept and later calls keep returning false without searching again.
		/// </summary>
		internal bool Find() {
			if (station == null) {
				var item = GameObject.Find(name);
				if (item == null) { return false; }
				station = item.transform; handle = station.Find(route < 0 ? "Рукоять" : "Ход стрелки");
				foreach (var renderer in station.GetComponentsInChildren<Renderer>(true)) { if (renderer.name == "Опаловый рассеиватель") { lens = renderer; break; } }
			}
			return station.gameObject.activeInHierarchy && handle != null && lens != null;
		}
	}
}
