/*
 * Drives a scripted finale run one frame at a time and checks each stage. Begin stores the game
 * and the output folder, then starts Guard. Guard steps the Run iterator by hand at a fixed 60 fps
 * capture rate, saves a PNG whenever Run yields a string, and writes a PASS or FAIL marker before
 * quitting with exit code 0 or 5. Run sends synthetic input into OpeningPlay through Tick and
 * asserts each phase transition with Need, which throws and ends the run. While subscribed,
 * OnContact counts Spark hits on the boss collider, and Checkpoint rereads campaign.json to
 * confirm what each phase saved.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

// Automated finale audit: accepted timing, prompts, HP, fixture, and every Spark contact on the boss.
public sealed class OpeningFinaleProof011 : MonoBehaviour
{
	/// <summary>
	/// Either switch selects this proof. Passing RiseFlag starts Run at the Rise phase instead of
	/// the yard, and passing both is rejected in Run.
	/// </summary>
	const string FullFlag = "-opening-finale-proof011";
	const string RiseFlag = "-opening-finale-rise-fixture011";
	/// <summary>
	/// Fixed step fed to every Tick. It matches the captureFramerate of 60 set in Guard, so each
	/// game update equals one captured frame.
	/// </summary>
	const float Dt = 1f / 60f;
	static readonly Vector3 Yard = new Vector3 (119f, 15.5f, 89.6f);
	static readonly Vector3 Approach = new Vector3 (118.5f, 15.5f, 93.4f);
	/// <summary>
	/// Fallback walk targets, used in turn when the aim ray keeps missing the boss during the Spark
	/// fight.
	/// </summary>
	static readonly Vector3[] Reaim = { Yard, Yard + Vector3.forward * 1.2f, Yard + Vector3.left * 1.25f };
	OpeningPlay play;
	SphereCollider boss;
	/// <summary>
	/// Counts SparkContact events on the boss collider. It stays zero until boss is assigned in
	/// Run, and the HP check uses it to predict boss health.
	/// </summary>
	int bossContacts;
	bool riseFixture;
	string output;

	static bool Has (string flag)
	{
		// Exact match against each argument, so a switch with an attached value such as "=x" would
		// not count.
		return System.Array.IndexOf (System.Environment.GetCommandLineArgs (), flag) >= 0;
	}

	// Selected only by an explicit, isolated proof command line.
	public static bool Requested {
		get { return Has (FullFlag) || Has (RiseFlag); }
	}
	PresnomortFinale Finale {
		get { return play.Finale; }
	}

	string Mode {
		get { return riseFixture ? "rise-fixture" : "full"; }
	}

	string Label {
		get { return "FINALE011 " + Mode; }
	}

	public void Begin (OpeningPlay game, string proofFolder)
	{
		play = game;
		output = proofFolder;
		// The mode is fixed here, before Guard starts Run.
		riseFixture = Has (RiseFlag);
		StartCoroutine (Guard ());
	}

	IEnumerator Guard () {
		// Waits one frame, so Begin returns and a frame renders before the run changes any state.
		yield return null;
		// Creating the iterator runs none of Run's body. Its first Need checks only execute inside
		// the guarded MoveNext below.
		var run = Run ();
		int oldRate = Time.captureFramerate;
		Time.captureFramerate = 60;
		play.Magic.SparkContact += OnContact;
		System.Exception failure = null;
		string marker = Path.Combine (output, "finale011-" + Mode + ".txt");
		// Removes an old marker first, so a leftover PASS cannot stand for this run. A failure
		// here skips the whole loop.
		try { File.Delete (marker); } catch (System.Exception dirty) { failure = dirty; }
		while (failure == null) {
			bool keep = false;
			// An exception from Run, including every failed Need, is kept here instead of escaping
			// Guard, so cleanup and the FAIL marker still happen.
			try { keep = run.MoveNext (); } catch (System.Exception error) { failure = error; }
			if (!keep || failure != null) { break; }
			// String yields name a screenshot. A null yield only advances one frame.
			string shot = run.Current as string;
			if (shot != null) {
				// Waits for end of frame, so the capture reads the fully rendered image.
				yield return new WaitForEndOfFrame ();
				try { Photo (shot); } catch (System.Exception error) { failure = error; }
			}
			yield return null;
		}
		(run as System.IDisposable)?.Dispose ();
		play.Magic.SparkContact -= OnContact;
		// Restores the global state changed during the run: the event handler, the shield input
		// and the capture rate.
		play.FinaleShieldInput = false;
		Time.captureFramerate = oldRate;
		try {
			File.WriteAllText (marker, failure == null ? "PASS " + Label + "\n" : "FAIL " + Label + "\n" + failure + "\n");
		} catch (System.Exception writeError) { failure = failure ?? writeError; }
		if (failure == null) { Debug.Log (Label + " PASS"); } else { Debug.LogError (Label + " FAIL " + failure); }
		// The exit code carries the result: 0 for pass, 5 for fail.
		Application.Quit (failure == null ? 0 : 5);
	}

	/// <summary>
	/// Every assertion goes through here. The thrown exception surfaces at Guard's next MoveNext
	/// and ends the run.
	/// </summary>
	static void Need (bool condition, string message) { if (!condition) throw new System.InvalidOperationException (message); }
	void OnContact (SphereCollider receiver) { if (boss && receiver == boss) bossContacts++; }

	/// <summary>
	/// The shield is a separate property on OpeningPlay, so it is set again on every tick. Calling
	/// Tick with no arguments means an idle frame with the shield lowered.
	/// </summary>
	void Tick (OpeningInput input = new OpeningInput (), bool shield = false)
	{
		play.FinaleShieldInput = shield;
		play.Tick (input, Dt);
	}
	/// <summary>
	/// Rejects frames of 100 px or less and empty encodings. The finally destroys the texture on
	/// both success and failure, so screenshots do not pile up in memory.
	/// </summary>
	void Photo (string name) {
		Texture2D frame = ScreenCapture.CaptureScreenshotAsTexture ();
		if (!frame) throw new IOException ("No rendered player frame: " + name);
		try {
			byte[] png = frame.EncodeToPNG ();
			Need (frame.width > 100 && frame.height > 100 && png != null && png.Length > 0, "Empty player frame: " + name);
			File.WriteAllBytes (Path.Combine (output, Mode + "-" + name + ".png"), png);
		} finally { Destroy (frame); }
	}

	/// <summary>
	/// Turns a world target into a stick vector. The flat offset is doubled and clamped to length
	/// 1, so the stick is at full deflection beyond 0.5 m. For example, a target 0.25 m away gives
	/// magnitude 0.5. The vector is then rotated by minus the camera yaw into camera-relative stick
	/// axes.
	/// </summary>
	Vector2 Walk (Vector3 to)
	{
		Vector3 away = OpeningPlay.Flat (to - play.Hero.Pos);
		Vector3 local = Quaternion.Euler (0f, -play.Lens.Yaw, 0f) * Vector3.ClampMagnitude (away * 2f, 1f);
		return new Vector2 (local.x, local.z);
	}

	/// <summary>
	/// Limits each tick's correction to ±16 yaw and ±10 pitch, so large turns spread over several
	/// frames.
	/// </summary>
	OpeningInput Aim (Vector3 at)
	{
		Vector2 look = play.Lens.InputToLook (at);
		return new OpeningInput { yaw = Mathf.Clamp (look.x, -16f, 16f), pitch = Mathf.Clamp (look.y, -10f, 10f) };
	}

	/// <summary>
	/// Triggers are included because the boss receiver is a trigger collider. The result is true
	/// only when the first hit within 45 m is the boss.
	/// </summary>
	bool OnBoss ()
	{
		RaycastHit hit;
		return boss && Physics.Raycast (play.Lens.Ray, out hit, 45f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide)
			&& hit.collider == boss;
	}

	static LineRenderer Line (string name)
	{
		GameObject layer = GameObject.Find (name);
		return layer ? layer.GetComponent<LineRenderer> () : null;
	}

	IEnumerator Run ()
	{
		// Run's first MoveNext executes this check, so a wrong launch fails before any input is
		// sent.
		Need (play.ProofInput && play.FullCampaign && !play.FacultyPhoto
			&& Finale != null && !play.IsInside && !play.Story.Talking,
			"Requires isolated exterior campaign (-opening-proof <fixture-dir>)");
		Need (!(Has (FullFlag) && Has (RiseFlag)), "Use exactly one finale proof mode");
		// The null-conditional chain compared to true turns any missing save data into a failure
		// instead of a null error.
		Need (play.Story.Faculty?.warehouse?.dispatch?.BattlefieldReady == true,
			"Fixture must include completed dispatch and Alexandra's visit");
		if (!riseFixture) {
			Need (Finale.Phase == FinalePhase.Waiting || Finale.Phase == FinalePhase.Yard,
				"Full run must start before yard entry, at unlock or the player-written yard checkpoint");
			// Spawns the hero at the approach point, facing the yard, then runs 20 idle ticks so
			// the phase can move to Yard while the hero stands grounded.
			Vector3 toward = OpeningPlay.Flat (Yard - Approach);
			play.Hero.Spawn (play.FloorAt (Approach), toward);
			play.Lens.Orient (toward, 2.5f);
			for (int i = 0; i < 20; i++) { Tick (); yield return null; }
			Need (Finale.Phase == FinalePhase.Yard
				&& !play.Hero.Airborne && !play.Hero.Broom,
				"Dispatch should unlock Yard without triggering Intro at the grounded apron: " + play.Hero.Pos);
			Checkpoint (FinalePhase.Yard, false);
			yield return "01-yard";

			// Baseline for walked distance. Reaching Intro must come from at least 0.35 m of
			// ground movement, not from flying or the broom.
			float movingDistance = play.Hero.Dist;
			for (int i = 0; i < 180 && Finale.Phase == FinalePhase.Yard; i++) {
				Tick (new OpeningInput { move = Walk (Yard) });
				yield return null;
			}
			Need (Finale.Phase == FinalePhase.Intro && play.Hero.Dist - movingDistance > 0.35f
				&& !play.Hero.Broom && !play.Hero.Airborne,
				"Ground crossing did not trigger Intro: " + play.Hero.Pos);
			Need (!Finale.BossCanBeHit, "Intro exposed an active Spark receiver");
			// Waits 30 idle frames, then presses talk at ticks 0, 30 and 60. Three presses must
			// leave the reply at -1, which shows talking cannot skip the choice.
			for (int i = 0; i < 30; i++) { Tick (); yield return null; }
			for (int i = 0; i < 61; i++) {
				Tick (new OpeningInput { talk = i % 30 == 0 });
				yield return null;
			}
			Need (Finale.Phase == FinalePhase.Intro
				&& play.Story.Faculty.finale.reply == -1,
				"Talk bypassed the choice gate");
			yield return "02-intro-choice";
			// Sending choice 2 is expected to store reply 1 on the next frame, and every later
			// Checkpoint expects reply 1.
			Tick (new OpeningInput { choice = 2 });
			yield return null;
			Need (play.Story.Faculty.finale.reply == 1,
				"Intro did not accept the second choice");
			// Advances the intro dialogue with a talk press every 24 frames, for at most 75
			// frames.
			for (int i = 0; i < 75 && Finale.Phase == FinalePhase.Intro; i++) {
				Tick (new OpeningInput { talk = i % 24 == 0 });
				yield return null;
			}
			GameObject lordObject = GameObject.Find ("Лорд Пресноморт");
			// boss stays null until here, so OnContact ignores any earlier Spark contacts.
			boss = lordObject ? lordObject.GetComponent<SphereCollider> () : null;
			Need (boss && boss.isTrigger && Finale.Phase == FinalePhase.Battle && Finale.BossCanBeHit
				&& Finale.BossHealth == PresnomortFinaleRules.MaxHealth, "Battle did not arm the boss receiver");
			Checkpoint (FinalePhase.Battle, false);
			yield return "03-battle";

			GameObject shieldObject = GameObject.Find ("Защитный купол · руны и мембрана");
			MeshRenderer shield = shieldObject ? shieldObject.GetComponent<MeshRenderer> () : null;
			// The shield must start disabled, so the 18 held frames below are what turns it on and
			// charges it above 0.95.
			Need (shield && shield.sharedMaterial.shader.isSupported && !shield.enabled,
				"Shield must start hidden and have a supported membrane shader");
			for (int i = 0; i < 18; i++) { Tick (Aim (Finale.BossAimPoint), true); yield return null; }
			Need (shield.enabled && shield.sharedMaterial.GetFloat ("_Charge") > .95f,
				"Holding R did not open the membrane");
			yield return "04a-shield-held";

			bool boltVisible = false, unlocked = false;
			// A bolt counts as traveling when its line points 0 and 4 are more than about 0.32 m
			// apart (squared distance over 0.1) and a hazard is active.
			for (int i = 0; i < 300 && !boltVisible && Finale.Phase == FinalePhase.Battle; i++) {
				Tick (Aim (Finale.BossAimPoint), true);
				yield return null;
				LineRenderer bolt = Line ("Серая молния");
				if (bolt && bolt.enabled && (bolt.GetPosition (0) - bolt.GetPosition (4)).sqrMagnitude > .1f && Finale.ActiveHazards > 0) {
					boltVisible = true;
					yield return "04-boss-bolt";
				}
			}
			Need (boltVisible, "Boss never produced a traveling hostile bolt");
			float healthBeforeDuel = Finale.Health;
			bool shieldBlock = false; bool shieldParry = false;
			// The shield stays raised except when the shot count is a multiple of three. In that
			// case it is raised only in the last 0.11 s before the third impact, so that shot
			// meets a freshly raised shield. The loop ends at the first returned hit or after 450
			// frames.
			for (int i = 0; i < 450 && Finale.DuelReturnedHits == 0; i++) {
				bool impactShield = Finale.DuelThirdImpactSeconds <= .11f;
				Tick (Aim (Finale.BossAimPoint), impactShield || Finale.DuelShotsFired % 3 != 0);
				yield return null;
				Vector4 shock = shield.sharedMaterial.GetVector ("_Shock");
				// In the shield's _Shock vector, z between 0.17 and 0.4 marks a recent impact. w
				// below 0.5 identifies the block effect and w above 0.5 the parry effect.
				if (!shieldBlock && shield.enabled && shock.z > .17f && shock.z < .4f && shock.w < .5f) {
					shieldBlock = true; yield return "04a-shield-block";
				}
				if (!shieldParry && shield.enabled && shock.z > .17f && shock.z < .4f && shock.w > .5f) {
					shieldParry = true; yield return "04a-shield-parry";
				}
				// While a reflected bolt line exists, a shot is taken every sixth frame.
				if (Finale.DuelReflections > 0 && Line ("Отражённая молния") && i % 6 == 0) { yield return "04b-reflection"; }
			}
			Need (shieldBlock && shieldParry, "The built shield did not show both impact effects");
			// Exactly one reflection and one return are required, with no HP lost on either side.
			Need (Finale.DuelReturnedHits == 1 && Finale.DuelReflections == 1
				&& Finale.Health == healthBeforeDuel && Finale.BossHealth == PresnomortFinaleRules.MaxHealth,
				"Timed shield failed: shots=" + Finale.DuelShotsFired + ", reflected=" + Finale.DuelReflections
				+ ", returns=" + Finale.DuelReturnedHits + ", HP=" + Finale.Health);

			int proofSparkBase = play.Magic.FiredCount;
			int casts = 0;
			int heldFor = 0;
			int attackCooldown = 0, lastHeldBossContact = -1, roundWindow = -1;
			// Damage per boss contact. For example, a multiplier of 1 gives 17.
			float contactDamage = 17f * play.Story.State.SparkMultiplier;
			for (int i = 0; i < 2700 && Finale.Phase == FinalePhase.Battle; i++) {
				OpeningInput input = Aim (Finale.BossAimPoint);
				bool onBoss = OnBoss ();
				// Re-aiming: on each 120th idle frame off the boss, the next Reaim point is
				// chosen. heldFor 120 gives index 0, 240 gives 1, 360 gives 2 and 480 gives 0
				// again. Getting back on the boss clears it.
				if (onBoss) {
					heldFor = 0;
					roundWindow = -1;
				} else if (play.CastPhase < 0f && attackCooldown == 0 && ++heldFor % 120 == 0) {
					roundWindow = (heldFor / 120 - 1) % Reaim.Length;
				}
				if (roundWindow >= 0) input.move = Walk (Reaim[roundWindow]);
				// After a cast, the next cast waits 78 frames, or less if a new boss contact
				// arrives first.
				if (attackCooldown > 0) {
					if (bossContacts <= lastHeldBossContact) {
						attackCooldown--;
					} else {
						attackCooldown = 0;
					}
				}
				// A cast needs a finished cooldown, the boss under the aim ray, no cast in
				// progress and at least 8 mana.
				if (attackCooldown == 0 && onBoss && play.CastPhase < 0f && play.Mana >= 8f) {
					input.cast = true;
					casts++;
					lastHeldBossContact = bossContacts;
					attackCooldown = 78;
				}
				// Rolls once the fissure timer is inside its last 0.14 s, and only if no roll is
				// already under way.
				input.roll = Finale.DuelFissureSeconds > 0f && Finale.DuelFissureSeconds < .14f
					&& play.Hero.RollPhase <= 0f;
				// The shield is held on every frame that is not a cast frame.
				Tick (input, !input.cast);
				yield return null;
				if (bossContacts == 0 && play.Magic.FiredCount > proofSparkBase && i % 4 == 0) {
					yield return "04c-spark";
				}
				// Expected HP is max minus (contacts + 1) × damage once any contact has landed.
				// For example, 2 contacts at 17 gives max − 51. The tolerance is 0.02.
				Need (Mathf.Abs (Finale.BossHealth - (PresnomortFinaleRules.MaxHealth
					- (bossContacts + (bossContacts > 0 ? 1 : 0)) * contactDamage)) < .02f,
					"Boss HP changed without its swept Spark contact, or contact did not land");
				// Looks for the ring telegraph once boss HP drops below 210, with at least 3
				// hazards active.
				if (!unlocked && Finale.Phase == FinalePhase.Battle && Finale.BossHealth < 210f) {
					LineRenderer ring = Line ("Предвестник взрыва");
					if (ring && ring.enabled && Finale.ActiveHazards >= 3) {
						unlocked = true;
						yield return "05-battle-rings";
					}
				}
			}
			Debug.Log (string.Format ("{0} Spark attempts={1} fired={2} bossContacts={3} HP={4:F2} heroHP={5:F2} feet={6}",
				Label, casts, play.Magic.FiredCount - proofSparkBase, bossContacts, Finale.BossHealth, Finale.Health, play.Hero.Pos));
			// The Beam phase must be reached with HP below 105, the receiver closed, and at least
			// as many Sparks fired as boss contacts.
			Need (Finale.Phase == FinalePhase.Beam && unlocked && !Finale.BossCanBeHit && bossContacts > 0
				&& play.Magic.FiredCount - proofSparkBase >= bossContacts
				&& Finale.BossHealth < 105f,
				"Real Spark battle failed to reach Beam with active ring telegraphs and a closed receiver");

			// 18 idle frames must lower the beam balance, which shows the beam drifts without
			// input.
			float beamBefore = Finale.BeamBalance;
			for (int i = 0; i < 18; i++) { Tick (); yield return null; }
			Need (Finale.Phase == FinalePhase.Beam && Finale.BeamBalance < beamBefore, "Idle beam did not lose ground");
			yield return "06-beam";
			// Presses cast on every sixth frame. The release frames in between make each press a
			// separate edge.
			for (int i = 0; i < 360 && Finale.Phase == FinalePhase.Beam; i++) {
				Tick (new OpeningInput { cast = i % 6 == 0 });
				yield return null;
			}
			Need (Finale.Phase == FinalePhase.Aromantum, "Beam did not advance on repeated cast edges");
			// Talk presses at ticks 30 and 60 speak the incantation. The 35 idle frames after that
			// let the dragon appear.
			for (int i = 0; i < 62; i++) {
				Tick (new OpeningInput { talk = i == 30 || i == 60 });
				yield return null;
			}
			for (int i = 0; i < 35; i++) { Tick (); yield return null; }
			Need (Finale.Phase == FinalePhase.Aromantum && GameObject.Find ("Аромантум · дымный дракон"),
				"No active Aromantum dragon after spoken incantation");
			yield return "07-aromantum";
			int waveFrames = 0;
			for (int i = 0; i < 420 && Finale.Phase == FinalePhase.Aromantum; i++) {
				Tick (new OpeningInput { talk = i % 24 == 0 });
				yield return null;
				if (Finale.DuelVictoryReturning) {
					Need (!Finale.OnPlain && !boss.gameObject.activeInHierarchy,
						"Color returned after the cut or before the boss vanished");
					// Counts frames of the returning-color wave. Shots are taken at frames 1, 30
					// and 75, and at least 35 frames are required before Rise.
					if (++waveFrames == 1 || waveFrames == 30 || waveFrames == 75) {
						yield return "07-victory-wave-" + waveFrames;
					}
				}
			}
			Need (Finale.Phase == FinalePhase.Rise
				&& play.Story.Faculty.finale.reply == 1 && waveFrames >= 35,
				"Aromantum did not render the color wave before Rise");
		} else {
			// A rise-fixture run skips everything above and only checks the loaded phase and
			// reply.
			Need (Finale.Phase == FinalePhase.Rise && play.Story.Faculty.finale.reply == 1,
				"Rise fixture must load at checkpoint 7 with reply 1");
		}

		Checkpoint (FinalePhase.Rise, false);
		for (int i = 0; i < 35; i++) { Tick (); yield return null; }
		GameObject horde = GameObject.Find ("Орда • пыль Пресноморта");
		Need (!Finale.BossCanBeHit && horde, "Rise left boss hittable or did not render the horde");
		Transform stand = horde.transform.parent;
		GameObject silverSword = GameObject.Find ("Меч Себерина");
		// Exactly 38 children with the shade name prefix must exist, and no cavalry object may
		// exist yet.
		Need (silverSword && !GameObject.Find ("Конница SEBERO") && horde.transform.Cast<Transform> ().Count (enemy => enemy.name.StartsWith ("Тень ", System.StringComparison.Ordinal)) == 38, "Solo stand must precede any cavalry");
		MeshFilter swordMesh = silverSword.GetComponentInChildren<MeshFilter> ();
		// The sword mesh length must be within 0.004 of 0.747, its first material must carry the
		// expected prefix, and it must sit within 2 cm of the hand grip.
		Need (swordMesh
			&& Mathf.Abs (swordMesh.sharedMesh.bounds.size.z - .747f) < .004f
			&& swordMesh.GetComponent<Renderer> ().sharedMaterials[0].name.StartsWith ("Серебро", System.StringComparison.Ordinal)
			&& Vector3.Distance (silverSword.transform.position, play.Harry.HandGrip.position) < .02f,
			"Harry requires the correctly sized silver sword, attached to his palm");
		Camera cam = play.Lens.Cam;
		// The viewport points are sampled on the same frame the 08 shot captures, so the
		// composition check below matches that image.
		Vector3 aimStand = cam.WorldToViewportPoint (play.Hero.Pos + Vector3.up * .92f);
		Vector3 aimSword = cam.WorldToViewportPoint (silverSword.transform.TransformPoint (Vector3.forward * .52f));
		yield return "08-rise";
		RaycastHit ground;
		// The separate battlefield is placed beyond x 2000. A downward ray from 0.8 m above the
		// hero, 1.6 m long, must hit the named plain collider.
		Need (Finale.OnPlain && Finale.PlainExtraCount >= 260 && play.Hero.Pos.x > 2000f
			&& Physics.Raycast (play.Hero.Pos + Vector3.up * .8f, Vector3.down, out ground, 1.6f)
			&& ground.collider.name == "WLK_PresnomortPlain",
			string.Format ("Missing physical separate battlefield and background army: {0}, extras={1}",
				play.Hero.Pos, Finale.PlainExtraCount));
		Need (aimStand.z > 0f && aimStand.y > .24f && aimStand.y < .64f
			&& aimSword.z > 0f && aimSword.x > .15f && aimSword.x < .88f && aimSword.y > .33f,
			string.Format ("Solo stand composition failed: Harry={0}, sword={1}", aimStand, aimSword));
		// Advances the Rise dialogue with a talk press every 30 frames. With the clip switch, a
		// frame is saved every six ticks up to tick 300.
		for (int i = 0; i < 440 && Finale.Phase == FinalePhase.Rise; i++) {
			Tick (new OpeningInput { talk = i % 30 == 0 });
			yield return null;
			if (Has ("-opening-cavalry-clip") && i <= 300 && i % 6 == 0) {
				yield return "solo-" + (i / 6).ToString ("D3");
			}
		}
		Need (Finale.Phase == FinalePhase.Stand && Finale.SwordMode
			&& Finale.StandRemaining > 7.8f && Finale.StandRemaining <= PresnomortFinaleRules.StandSeconds,
			"Rise did not start the eight-second sword stand");
		AudioSource music = Finale.FinaleMusic;
		AudioClip battleScore = music ? music.clip : null;
		// The battle score must be the looping clip loaded from Resources, started exactly once.
		Need (battleScore && battleScore == Resources.Load<AudioClip> ("Opening/LegacyScore/battle")
			&& music.loop && Finale.FinaleMusicStarts == 1, "Stand lacks the earlier battle score");
		int sparkBase = play.Magic.FiredCount;
		int kills = 0;
		int duelTick = 0;
		bool shadesSeen = false, rolled = false, animatedShade = false, followThrough = false;
		GameObject shadeTarget = null;
		int shadeTick = -1;
		Vector3 animatedStrike = Vector3.zero, animatedElbow = Vector3.zero;
		Quaternion animatedChest = Quaternion.identity;
		GameObject dissolving = null;
		int dissolveStart = -1;
		MaterialPropertyBlock dissolveProperty = new MaterialPropertyBlock ();
		int cutoff = Shader.PropertyToID ("_DeathCutoff");
		while (duelTick < 510 && Finale.Phase == FinalePhase.Stand) {
			GameObject target = null;
			float distance = float.PositiveInfinity;
			// Targets the nearest active foe among the five indexed names under the stand parent.
			for (int i = 0; i < 5; i++) {
				Transform candidate = stand.Find ("Боевой безвкусник " + i);
				if (candidate && candidate.gameObject.activeInHierarchy) {
					float candidateDistance = OpeningPlay.Dist (candidate.position, play.Hero.Pos);
					if (candidateDistance < distance) { target = candidate.gameObject; distance = candidateDistance; }
				}
			}
			OpeningInput input = target ? Aim (target.transform.position + Vector3.up * .32f) : new OpeningInput ();
			// A single scripted roll at tick 15, checked after the loop through the rolled flag.
			input.roll = duelTick == 15;
			// A swing starts within 1.59 m, with no stroke running, before tick 458, and only when
			// the look direction is within about 32° of the target (dot product above 0.85).
			if (target && distance < 1.59f && Finale.SwordStroke <= 0f && duelTick < 458) {
				Vector3 lookDirection = OpeningPlay.Flat (play.Lens.Ray.direction).normalized;
				Vector3 targetDirection = OpeningPlay.Flat (target.transform.position - play.Hero.Pos).normalized;
				input.cast = Vector3.Dot (targetDirection, lookDirection) > .85f;
				if (input.cast) {
					shadeTarget = target;
					shadeTick = duelTick;
					animatedShade = false;
				}
			}
			Tick (input);
			rolled |= play.Hero.RollPhase > 0f;
			float strike = Finale.SwordStroke;
			if (strike > 0f && Finale.Phase == FinalePhase.Stand) {
				Need (Vector3.Distance (silverSword.transform.position, play.Harry.HandGrip.position) < .02f
					&& Vector3.Dot (silverSword.transform.forward, play.Harry.SwordDirection) > .995f,
					"Sword left the real skinned palm");
			}
			// Records the windup pose while the stroke is between 0.24 and 0.31. Hand and elbow
			// are stored in play.Harry's local space, so the hero walking does not count as swing
			// motion.
			if (shadeTarget && strike >= .24f
				&& strike < .31f && !animatedShade) {
				Need (shadeTarget.activeInHierarchy, "Hit removed a shade in the sword windup");
				animatedStrike = HarryLocal (play.Harry.HandGrip.position);
				animatedElbow = HarryLocal (play.Harry.SwordElbow.position);
				animatedChest = play.Harry.SwordChest.localRotation;
				animatedShade = true;
				if (kills == 0) yield return "09c-harry-sword-windup";
			}
			if (kills > 0 && !followThrough
				&& strike > .64f && strike < .72f) {
				followThrough = true;
				yield return "09e-harry-sword-follow-through";
			}

			// A target turning inactive counts as the kill. It must happen 14 to 19 ticks after
			// the swing began, with the stroke between 0.48 and 0.54. Since the windup, the hand
			// must have moved more than 0.27, the elbow more than 0.14, and the chest must have
			// turned more than 28°.
			if (shadeTarget && !shadeTarget.activeInHierarchy && Finale.Phase == FinalePhase.Stand) {
				Need (animatedShade && duelTick - shadeTick >= 14
					&& duelTick - shadeTick <= 19
					&& strike >= .48f && strike < .54f,
					"Shade was not hit on the posed contact frame");
				Need (Vector3.Distance (HarryLocal (play.Harry.HandGrip.position), animatedStrike) > .27f
					&& Vector3.Distance (HarryLocal (play.Harry.SwordElbow.position), animatedElbow) > .14f
					&& Quaternion.Angle (play.Harry.SwordChest.localRotation, animatedChest) > 28f,
					"Harry's elbow and chest did not swing with the blade");
				shadeTarget = null;
				// Only the first kill is checked in detail: the dissolve object must render and
				// have no collider.
				if (++kills == 1) {
					dissolving = GameObject.Find ("Безвкусник • растворение");
					dissolveStart = duelTick;
					Need (dissolving && dissolving.GetComponentInChildren<MeshRenderer> ()
						&& !dissolving.GetComponentInChildren<Collider> (),
						"Lethal contact did not leave a visual-only dissolve immediately");
					yield return "09a-shade-dissolve-start";
					yield return "09d-harry-sword-impact";
				}
			}
			yield return null;

			// Four ticks after the kill, the _DeathCutoff value must be partway between 0.08 and
			// 1. By tick 18 the object must be gone.
			if (dissolveStart >= 0 && duelTick == dissolveStart + 4) {
				Need (dissolving && dissolving.activeInHierarchy, "Shade cut out in a single frame");
				dissolving.GetComponentInChildren<MeshRenderer> ().GetPropertyBlock (dissolveProperty);
				Need (dissolveProperty.GetFloat (cutoff) > .08f && dissolveProperty.GetFloat (cutoff) < 1f,
					"Shade cutoff did not advance");
				yield return "09b-shade-dissolve-mid";
			}
			if (dissolveStart >= 0 && duelTick == dissolveStart + 18) {
				Need (!dissolving || !dissolving.activeInHierarchy, "Shade still visible after dissolve");
			}
			if (!shadesSeen && Finale.ActiveShades > 0) {
				shadesSeen = true;
				yield return "09-stand";
			}
			duelTick++;
		}
		// The stand must hand over to Charge between ticks 478 and 483, with no Spark fired during
		// the sword stand.
		Need (Finale.Phase == FinalePhase.Charge && duelTick >= 478 && duelTick <= 483
			&& Finale.StandRemaining == 0f && shadesSeen && rolled && kills > 0 && followThrough
			&& play.Magic.FiredCount == sparkBase,
			string.Format ("Stand failed: phase={0}, ticks={1}, shades={2}, roll={3}, sword kills={4}, spark delta={5}",
				Finale.Phase, duelTick, shadesSeen, rolled, kills, play.Magic.FiredCount - sparkBase));
		Debug.Log (string.Format ("{0} STAND_SWORD_OK ticks={1} kills={2} HP={3:F2}", Label, duelTick, kills, Finale.Health));

		GameObject lead = GameObject.Find ("Александра · ведущая");
		Need (lead && Finale.PlainNamedRiders == 7, "The returning alliance did not mount on the plain");
		Vector3 leadStart = lead.transform.position;
		Transform brandish = lead.transform.Find (
			"Седло · всадник/Правая кисть · хват/Меч в правой руке");
		Need (brandish, "Alexandra's mounted sword is not attached to the palm");
		Transform skin = lead.transform.Find ("Седло · всадник/Alex • кожа");
		Need (skin && skin.GetComponent<MeshRenderer> ().sharedMaterial.shader.isSupported
			&& skin.GetComponent<MeshFilter> ().sharedMesh.HasVertexAttribute (UnityEngine.Rendering.VertexAttribute.TexCoord3),
			"Alexandra's mounted wrist weights did not reach a supported shader");
		// near and far track the lead rider's distance to the hero in two time windows. The wave
		// values record when mounted contacts begin and end.
		float near = float.MaxValue, far = 0f, closeupTime = 0f, framedTime = 0f,
			firstWave = -1f, lastWave = -1f, travelAfterWave = 0f;
		int lastContacts = 0;
		Transform rear = lead.transform.parent.Find ("Всадник SEBERO 4");
		Need (rear, "Rear rank is missing");
		Vector3 previousRear = rear.position;
		bool cue = false, farCue = false, nearCue = false;
		bool firstContact = false, secondContact = false, thirdContact = false;
		for (int i = 0; i < 1400 && Finale.Phase == FinalePhase.Charge; i++) {
			Tick ();
			yield return null;
			float chargeTime = Finale.CavalryTime;
			// When dspTime is not above zero, the audio clock is not running, so the isPlaying
			// check is skipped.
			Need (Finale.FinaleMusic == music && music.clip == battleScore && music.loop
				&& Finale.FinaleMusicStarts == 1 && (AudioSettings.dspTime <= 0d || music.isPlaying),
				"Cavalry restarted, stopped or replaced the battle score");
			if (Has ("-opening-cavalry-clip") && i % 6 == 0) {
				yield return "clip-" + (i / 6).ToString ("D3");
			}
			if (i == 74) { yield return "10-wide-gap"; }
			if (i == 303) { yield return "10-seat-side"; }
			// Close-up time counts every close-up frame. Framed time counts only frames with the
			// eye inside a 10% margin, the grip and a point 0.6 m along the blade inside a 5%
			// margin, and a field of view under 40.
			if (Finale.AlexandraCloseup) {
				closeupTime += Dt;
				if (InView (Finale.AlexandraEye, .1f) && InView (brandish.position, .05f)
					&& InView (brandish.TransformPoint (Vector3.forward * .6f), .05f)
					&& cam.fieldOfView < 40f) {
					framedTime += Dt;
				}
				if (!cue && chargeTime > 2.31f) { cue = true; yield return "10a1-alexandra-close-start"; }
				if (!farCue && chargeTime > 3.55f) { farCue = true; yield return "10a2-alexandra-close-mid"; }
				if (!nearCue && chargeTime > 4.73f) { nearCue = true; yield return "10a3-alexandra-close-end"; }
			}
			if (Finale.MountedContacts > lastContacts) {
				if (firstWave < 0f) firstWave = chargeTime;
				lastWave = chargeTime;
				lastContacts = Finale.MountedContacts;
				Need (GameObject.Find ("Безвкусник • растворение"), "Mounted blade did not produce the shade dissolve");
				if (!firstContact) { firstContact = true; yield return "10b-first-contact"; }
				if (!secondContact && lastContacts >= 14) { secondContact = true; yield return "10c-second-contact"; }
				if (!thirdContact && lastContacts >= 28) { thirdContact = true; yield return "10d-third-contact"; }
			}
			// Rear-rank movement after 18.5 s of charge time shows the riders keep moving after
			// the contact waves.
			if (chargeTime >= 18.5f) travelAfterWave += OpeningPlay.Dist (rear.position, previousRear);
			previousRear = rear.position;
			if (chargeTime >= 9f && chargeTime <= 14f) {
				far = Mathf.Max (far, OpeningPlay.Dist (lead.transform.position, play.Hero.Pos));
			}
			if (chargeTime >= 18f) {
				near = Mathf.Min (near, OpeningPlay.Dist (lead.transform.position, play.Hero.Pos));
			}
			if (i == 770) { yield return "10-turn"; }
			if (i == 936) { yield return "10-return"; }
			if (i == 1220) { yield return "10e-dawn"; }
			if (i == 329) {
				Need (OpeningPlay.Dist (lead.transform.position, leadStart) > 2f, "Lead rider did not advance in the charge");
				yield return "10-cavalry";
			}
		}
		Need (Finale.Phase == FinalePhase.Survivors, "Cavalry did not reach survivor dialogue");
		// The 38 contacts match the 38 shades counted at Rise. The contact waves must span more
		// than 3.5 s.
		Need (lastContacts == 38 && Finale.RemainingChargeShades == 0
			&& lastWave - firstWave > 3.5f && travelAfterWave > 1f,
			string.Format ("Missing extended moving attacks: contacts={0}, first={1:F2}, last={2:F2}, late travel={3:F2}",
				lastContacts, firstWave, lastWave, travelAfterWave));
		// A close-up of 2.55 to 2.85 s equals roughly 153 to 171 frames at Dt.
		Need (closeupTime >= 2.55f && closeupTime <= 2.85f && framedTime >= 2.4f,
			string.Format ("Alexandra's face or sword dropped out of the sustained close-up: {0:F2}/{1:F2}s",
				framedTime, closeupTime));
		Debug.Log (string.Format ("{0} CAVALRY_CUES_OK contacts={1} waves={2:F2}–{3:F2} close={4:F2}/{5:F2} scoreStarts={6}",
			Label, lastContacts, firstWave, lastWave, framedTime, closeupTime, Finale.FinaleMusicStarts));
		// The riders must first move at least 8 m away, then come within 4.2 m, which makes the
		// turn and return visible.
		Need (far >= 8f && near <= 4.2f && far - near > 5f
			&& Vector3.Distance (silverSword.transform.position, play.Harry.HandGrip.position) < .02f,
			string.Format ("Missing visible turn, reunion, or sword grip: distant={0:F2}, returned={1:F2}", far, near));
		UnityEngine.Debug.Log (string.Format (
			"FINALE_RETURN_OK far={0:F2} near={1:F2}", far, near));
		yield return "10f-reunion-dialogue";
		Checkpoint (FinalePhase.Survivors, false);
		// Advances the survivor dialogue with a talk press on the last frame of each 30-frame
		// block.
		for (int i = 0; i < 270 && Finale.Phase == FinalePhase.Survivors; i++) {
			Tick (new OpeningInput { talk = i % 30 == 29 });
			yield return null;
		}
		Need (Finale.Phase == FinalePhase.Feast, "Survivors did not progress to Feast");
		for (int i = 0; i < 30; i++) { Tick (); yield return null; }
		// The feast must move play inside, leave the plain and sword mode, and create the cup
		// object.
		Need (play.IsInside && !Finale.OnPlain && !Finale.SwordMode && GameObject.Find ("Кубок факультетов"),
			"Feast did not move to the interior and create the cup");
		Checkpoint (FinalePhase.Feast, true);
		yield return "11-feast";
		for (int i = 0; i < 420 && Finale.Phase == FinalePhase.Feast; i++) {
			Tick (new OpeningInput { talk = i % 30 == 0 });
			yield return null;
		}
		Need (Finale.Phase == FinalePhase.Credits, "Feast dialogue did not advance to credits");
		Checkpoint (FinalePhase.Credits, true);
		Tick ();
		yield return "12-credits";
		// The credits use a 28-frame talk rhythm. They must end in Complete, back inside with the
		// finale hidden.
		for (int i = 0; i < 340 && Finale.Phase == FinalePhase.Credits; i++) {
			Tick (new OpeningInput { talk = i % 28 == 27 });
			yield return null;
		}
		Need (Finale.Phase == FinalePhase.Complete && play.IsInside && !Finale.Visible && !Finale.SwordMode,
			"Credits did not return to completed free play");
		Checkpoint (FinalePhase.Complete, true);
		Tick ();
		yield return "13-complete";

		// Converts a world point into play.Harry's local space, so swing checks ignore movement of
		// the whole body.
		Vector3 HarryLocal (Vector3 point)
		{
			return play.Harry.transform.InverseTransformPoint (point);
		}

		// True only for points in front of the camera and at least pad inside each viewport edge.
		bool InView (Vector3 point, float pad)
		{
			Vector3 view = cam.WorldToViewportPoint (point);
			return view.z > 0f && view.x > pad && view.x < 1f - pad && view.y > pad && view.y < 1f - pad;
		}
	}

	/// <summary>
	/// Rereads campaign.json from the proof folder after the game saves. It requires the stored
	/// checkpoint to equal the phase number, the inside flag to match, the reply to be -1 at Yard
	/// and 1 afterwards, and dispatch to be ready. A missing or unreadable file throws and fails
	/// the run.
	/// </summary>
	void Checkpoint (FinalePhase phase, bool inside)
	{
		FacultySave05 saved = JsonUtility.FromJson<FacultySave05> (File.ReadAllText (Path.Combine (output, "campaign.json")));
		int expectedReply = phase == FinalePhase.Yard ? -1 : 1;
		Need (saved != null && saved.faculty?.finale?.checkpoint == (int)phase && saved.inside == inside
			&& saved.faculty.finale.reply == expectedReply
			&& saved.faculty.warehouse?.dispatch?.BattlefieldReady == true,
			"Expected persisted " + phase + " (inside=" + inside + ")");
	}
}
