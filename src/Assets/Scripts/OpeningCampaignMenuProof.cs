/*
 * Runs a scripted check of the title menu and campaign flows when the game is started with
 * "-opening-menu-check <mode>". It attaches itself to the OpeningPlay object and drives Run
 * through Guard as a coroutine. Run first checks that the title shows without a world loaded and
 * without touching the save slot, then branches on the mode: broom tin collection, prize form, or
 * continue/new game. Any failed Check throws; Guard catches it, writes CAMPAIGN_FAILED.txt and
 * quits with code 3, while a full pass writes CAMPAIGN_PASSED.txt and quits with 0. Movement is
 * fed in as synthetic input through Pilot and play.Tick at a fixed step.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.UI;

internal sealed class OpeningCampaignMenuProof : MonoBehaviour
{
	OpeningPlay play;
	string root;
	string mode;
	bool rendered;
	/// <summary>
	/// Fixed timestep for every play.Tick call, so 30 ticks equal one second of game time whatever
	/// the real frame rate.
	/// </summary>
	const float Step = 1f / 30f;

	/// <summary>
	/// Does nothing unless the flag is present, and takes the next argument as the mode, so
	/// "-opening-menu-check tins" gives mode "tins". A flag at the end of the argument list with no
	/// mode after it throws.
	/// </summary>
	internal static void BeginIfRequested(OpeningPlay play, string root)
	{
		var args = System.Environment.GetCommandLineArgs();
		int at = System.Array.IndexOf(args, "-opening-menu-check");
		if (at < 0) return;
		if (at + 1 >= args.Length)
			throw new System.ArgumentException("Missing -opening-menu-check mode");
		var proof = play.gameObject.AddComponent<OpeningCampaignMenuProof>();
		proof.play = play;
		proof.root = root;
		proof.mode = args[at + 1];
		// Batchmode has no GPU.  A renderer still must use the same Canvas/menu,
		// so don't bypass the player with a proof-only canvas.
		proof.rendered = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
		proof.StartCoroutine(proof.Guard(proof.Run()));
	}

	void Check(bool yes, string what)
	{
		if (!yes) throw new System.InvalidOperationException(what);
	}

	/// <summary>
	/// Steps the inner iterator by hand because C# allows no yield return inside a try that has a
	/// catch. Only MoveNext and Current sit inside the try, so exceptions from Run and from
	/// iterators Run steps itself, such as FlyTins, are all caught here.
	/// </summary>
	IEnumerator Guard(IEnumerator run)
	{
		while (true) {
			object current;
			try {
				if (!run.MoveNext()) yield break;
				current = run.Current;
			} catch (System.Exception exception) {
				File.WriteAllText(Path.Combine(root, "CAMPAIGN_FAILED.txt"),
					exception.ToString());
				Debug.LogException(exception);
				Application.Quit(3);
				yield break;
			}
			yield return current;
		}
	}

	/// <summary>
	/// Without a graphics device this returns at once, so a batchmode run can still pass and simply
	/// produces no images.
	/// </summary>
	void Snap(string file)
	{
		if (!rendered) return;
		var shot = ScreenCapture.CaptureScreenshotAsTexture();
		Check(shot != null, "No frame for " + file);
		File.WriteAllBytes(Path.Combine(root, file), shot.EncodeToJPG(90));
		Object.Destroy(shot);
	}

	/// <summary>
	/// Turns a world target and an aim point into one tick of input. The yaw is clamped to ±8 and
	/// the pitch to ±6 per tick. The offset is rotated into camera space and scaled by 0.36, capped
	/// at 0.72: a target 1 unit ahead gives 0.36, and one 3 units ahead gives 1.08, which is capped
	/// to 0.72. Lift is 0.85 per unit of height, clamped to ±1.
	/// </summary>
	void Pilot(Vector3 destination, Vector3 aim)
	{
		// Real mouse deltas; not logic calls.  The first move-away frame gets
		// past the interaction deadzone if the toy began directly beneath it.
		Vector2 look = play.Lens.InputToLook(aim);
		float yaw = Mathf.Clamp(look.x, -8f, 8f);
		Vector3 flat = destination - play.Hero.Pos;
		Vector3 local = Quaternion.Euler(0f, -(play.Lens.Yaw + yaw), 0f) * OpeningPlay.Flat(flat);
		Vector2 move = Vector2.ClampMagnitude(new Vector2(local.x, local.z) * 0.36f, 0.72f);
		play.Tick(new OpeningInput {
			yaw = yaw,
			pitch = Mathf.Clamp(look.y, -6f, 6f),
			move = move,
			lift = Mathf.Clamp(flat.y * 0.85f, -1f, 1f),
		}, Step);
	}

	/// <summary>
	/// Entry i in BroomStart pairs with entry i in BroomPickup and with tin site i.
	/// </summary>
	static readonly Vector3[] BroomStart = {
		// In the workshops but still out in daylight, not inside the threshold.
		new Vector3(40.04f, 17.55f, 95.35f), new Vector3(90.04f, 17.55f, 95.35f),
		new Vector3(6.35f, 25.9f, 1.8f), new Vector3(-16f, 25.5f, 55f) };
	static readonly Vector3[] BroomPickup = {
		// Each tin is only reachable by crossing that workshop's doorway.
		new Vector3(40.04f, 17.1f, 101.35f), new Vector3(90.04f, 17.08f, 101.35f),
		new Vector3(6.35f, 15.4f, 10.45f), new Vector3(-16f, 16.1f, 61.65f) };

	/// <summary>
	/// With reload set, it only checks that all four tins stay collected and hidden after a
	/// restart. Otherwise it collects the four sites in order, starting from a continue checkpoint
	/// that has the broom but no tins.
	/// </summary>
	IEnumerator FlyTins(bool reload)
	{
		Check(play.ContinueAvailable, "The tins proof needs an isolated open-workshops checkpoint");
		play.StartCampaign(true);
		OpeningMotor actor = play.Hero;
		OpeningFounderTins tins = play.FounderTins;
		Check(play.Ready && tins != null && !play.IsInside && !play.ArrivalScene.Closed &&
			play.Story.State.broom, "Active world with open workshops and broom required");
		// AllTins is 0xF, so a reload run expects mask 15 and a fresh run expects 0.
		Check(play.Story.State.founderMask == (reload ? OpeningCampaignProgress.AllTins : 0), "Unexpected starting tin mask");
		if (reload) {
			for (int i = 0; i < 4; i++)
				Check(!tins.TinRoot(i).gameObject.activeSelf,
					"Collected tin respawned across process restart");
			yield break;
		}
		for (int i = 0; i < 4; i++) {
			Vector3 center = tins.Center(i);
			Vector3 start = BroomStart[i], dest = BroomPickup[i];
			Check(tins.TinRoot(i).gameObject.activeInHierarchy, "No live tin at site " + i);
			Vector3 direction = OpeningPlay.Flat(center - start).normalized;
			actor.Spawn(start, direction);
			play.Lens.Orient(direction, 10f);
			play.Lens.Frame(actor, null, false, .1f);
			play.Tick(new OpeningInput { broom = true }, Step);
			Check(actor.Broom, "B did not mount the broom at " + i);

			// Distance-bounded flight to the discovery marker. E must not fire
			// merely because the marker is visible from outside.
			for (int frame = 0; frame < 28; frame++) {
				// Hovers at the start point for 28 ticks while aiming 48% of the way from the site
				// center toward the marker, so the actor stays outside the doorway.
				Pilot(start, Vector3.Lerp(center, tins.MarkerPoint(i), .48f));
				yield return null;
			}
			// The marker itself must be on screen and not hidden behind a wall.
			Camera look = play.Lens.Cam;
			var view = look.WorldToViewportPoint(tins.MarkerPoint(i));
			Check(view.z > 0f && view.x > .05f && view.x < .95f && view.y > .05f && view.y < .95f &&
				!Physics.Linecast(look.transform.position, tins.MarkerPoint(i),
				Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore),
				"Broom discovery marker not clear at " + i + " cam=" + look.transform.position +
				" view=" + view);
			Check(tins.FocusedIndex == -1, "Remote pickup before descent");
			if (rendered) yield return new WaitForEndOfFrame();
			Snap((i + 1) + "-broom-discovery.jpg");

			// Real flight into and past the relevant workshop doorway.
			for (int frame = 0; frame < 240 &&
				(tins.FocusedIndex != i || Vector3.Distance(actor.Pos, dest) > .75f); frame++) {
				Pilot(dest, center);
				yield return null;
			}
			Check(actor.Broom && tins.FocusedIndex == i && play.Hint.Contains(OpeningFounderTins.Names[i]),
				"No mounted E hint for " + i + " pos=" + actor.Pos + " target=" + center +
				" focus=" + tins.FocusedIndex + " hint=" + play.Hint);
			// For sites 0 and 1 the start (z 95.35) and the pickup (z 101.35) lie on opposite
			// sides of this z value.
			if (i < 2)
				Check(actor.Pos.z > 100.24f, "Collection attempt did not physically cross the workshop door");
			if (rendered) yield return new WaitForEndOfFrame();
			Snap((i + 1) + "-broom-close.jpg");

			// Ordinary E, not the reserved broom-only key: one collection pulse.
			int before = play.Story.State.founderMask;
			play.Tick(new OpeningInput { talk = true }, Step);
			int after = play.Story.State.founderMask;
			Check(after == (before | 1 << i) && !tins.TinRoot(i).gameObject.activeSelf,
				"Ordinary E did not persist just this tin and remove its geometry");
			Check(!tins.TryCollect() && play.Story.State.founderMask == after,
				"Duplicate E changed tin count");
			Debug.Log("CAMPAIGN_TIN_PASS index=" + i + " name=" + OpeningFounderTins.Names[i] +
				" feet=" + actor.Pos.ToString("F2") + " mask=" + after);
		}
		// Reads the save file back, so the four bits are confirmed on disk and not only in memory.
		Check(OpeningStory.ReadCheckpoint(Path.Combine(root, "campaign.json"), true)?.founderMask == OpeningCampaignProgress.AllTins,
			"Four actual finds were not saved to disk");
	}

	IEnumerator Run()
	{
		Directory.CreateDirectory(root);
		string save = Path.Combine(root, "campaign.json");
		// The slot is copied before anything else runs, so later checks can prove that the title
		// left it byte-for-byte unchanged.
		string old = File.Exists(save) ? File.ReadAllText(save) : null;
		for (int i = 0; i < 6; i++) yield return null;
		Check(play.Title && !play.Ready && play.Hero == null && play.Story == null,
			"Loaded the player/world scene progress before a menu decision");
		Check(Cursor.lockState == CursorLockMode.None, "Title cursor is locked");
		// Continue must be offered exactly when a save file existed before launch.
		Check(play.ContinueAvailable == (old != null), "Expected valid fixture / fresh slot difference");
		Check(old == null ? !File.Exists(save) : File.ReadAllText(save) == old,
			"Title mutated the slot without permission");
		if (play.Campaign) {
			// One automatic read is the real Continue precondition; only wait for it.
			float deadline = Time.realtimeSinceStartup + 15f;
			while (!play.Campaign.StatusKnown && Time.realtimeSinceStartup < deadline) yield return null;
			Check(play.Campaign.StatusKnown, "Title didn't receive campaign metadata");
		}
		if (rendered) yield return new WaitForEndOfFrame();
		Snap("title.jpg");

		if (mode == "tins" || mode == "tins-reload") {
			IEnumerator found = FlyTins(mode == "tins-reload");
			while (found.MoveNext()) yield return found.Current;
		} else if (mode == "prize" || mode == "ineligible") {
			Check(play.Campaign, "Need a disposable real API and token");
			play.Campaign.InspectPrize();
			float deadline = Time.realtimeSinceStartup + 15f;
			while (!play.PrizeOpen && Time.realtimeSinceStartup < deadline) yield return null;
			Check(play.PrizeOpen, "Prize status did not open");
			Check(play.Campaign.CanClaim == (mode == "prize"), "The form didn't respect the server's reservation");
			if (rendered) yield return new WaitForEndOfFrame();
			Snap("prize.jpg");
			if (mode == "prize") {
				play.Campaign.SubmitPrize(
					"Тестовый Получатель", "+79000001347", "Тестград, пункт TEST 0134",
					true, true);
				deadline = Time.realtimeSinceStartup + 15f;
				while (!play.Campaign.Claimed && Time.realtimeSinceStartup < deadline) yield return null;
				Check(play.Campaign.Claimed, "Server didn't save the synthetic claim");
				if (rendered) yield return new WaitForEndOfFrame();
				Snap("claim-received.jpg");
			}
		} else {
			// "continue" resumes the saved game, "new" and "empty" start a fresh one, and any
			// other mode throws.
			bool resume = mode == "continue";
			Check(resume || mode == "new" || mode == "empty", "Unknown menu check mode");
			play.StartCampaign(resume);
			for (int i = 0; i < 6; i++) yield return null;
			Check(play.Ready && !play.Title && play.Story != null, "Playable scene did not start");
			if (resume) {
				Check(play.IsManufacture && play.Story.State.gate &&
					play.Story.Faculty.worksReached,
					"Continue lost the real advanced checkpoint");
				// Campaign=null is not a valid Continue, but if one escapes this
				// still must not turn boot into a slot-0 progress write.
				if (play.Campaign == null) Check(File.ReadAllText(save) == old, "Continuing without stats mutated the checkpoint at boot");
			} else {
				Check(!play.IsManufacture && !play.Story.State.gate &&
					!play.Story.State.hall && !play.Story.Faculty.worksReached && !play.IsInside,
					"New Game started in the manufactory");
				// A new game must place the hero within 3 units of the fixed gate start point.
				Check(Vector3.Distance(play.Hero.Pos, new Vector3(5.95f, 11.75f, 2.45f)) < 3f,
					"New Game did not start at the gate");
				Check(File.Exists(save) && OpeningStory.ReadCheckpoint(save, true)?.gate == false,
					"New Game did not create its own usable checkpoint");
				Vector3 before = play.Hero.Pos;
				// Thirty forward ticks, one second of game time, must move the hero more than 1
				// unit.
				for (int i = 0; i < 30; i++) {
					play.Tick(new OpeningInput { move = Vector2.up }, Step);
					yield return null;
				}
				Check(OpeningPlay.Dist(before, play.Hero.Pos) > 1f,
					"New Game does not accept normal movement");
			}
			if (rendered) yield return new WaitForEndOfFrame();
			Snap("after-choice.jpg");
		}

		// The pass file and log line record the mode and whether screenshots were taken.
		string result = "CAMPAIGN_MENU_PASS " + mode + " rendered=" + rendered;
		File.WriteAllText(Path.Combine(root, "CAMPAIGN_PASSED.txt"), result + "\n");
		Debug.Log(result);
		Application.Quit(0);
	}
}
