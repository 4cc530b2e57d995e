/*
 * Runs the dispatch-dock sequence as a phase machine. The lasting phase, hit count and load count
 * live in the workshop state object, while this class keeps only per-session timers and flags and
 * rebuilds the visuals from that state in Reset. Tick is the per-frame driver: it dispatches on
 * the current phase to the battle, loading or cameo routines. Act and Spell take input, ask the
 * state to advance, then store the story. The constructor's spark and camera subscriptions are
 * undone in Dispose, which must run when this object goes away.
 */
using System;
using UnityEngine;

// Dispatch dock 1.06. A pallet troll guards the bay; Harry lifts pallets with Levioso [4]
// and drops them onto it until it collapses. The keeper then briefs him, the lever opens
// the dock gate, three cases are loaded onto the truck and it drives out. Sasha's cameo
// follows before the way out to the courtyard opens.
internal sealed class OpeningDispatch106 {
    /// <summary>
    /// Dock floor height. At adds it to every y it is given, so positions built with At are offsets
    /// above this floor.
    /// </summary>
    internal const float Floor = 15.72f;
    /// <summary>
    /// Pallet drop timeline: it rises for LiftTime, is steered for HoldTime, then falls for
    /// FallTime, 2.34 seconds in all from the cast.
    /// </summary>
    private const float LiftTime = 0.56f, HoldTime = 1.30f, FallTime = 0.48f;
    private const float CollapseTime = 0.78f;
    private const float LoadTime = 1.6f;
    private const float GateTime = 1.05f;
    /// <summary>
    /// The truck drives along z from TruckStart to TruckEnd, 9.08 units toward negative z, over
    /// DriveTime seconds after a short idle.
    /// </summary>
    private const float DriveTime = 4.7f, TruckStart = 103.43f, TruckEnd = 94.35f;
	private const string Title = "Склад отгрузки";
    private const string Wheel = "Колесо Основателя";
    private const string TrollName = "Тролль Паллетник";

    // -- the boss, his lever, and the dock ---------------------------------
    private static readonly Vector3 BossHome = At(106f, 0f, 108f);
    private static readonly Vector3 LeverAt = At(110.8f, 0f, 103.1f);
    private static readonly Vector3 KeeperAt = At(110.8f, 0f, 104.15f);
    private static readonly Vector3 SashaAt = At(111.9f, 0f, 104.7f);
    /// <summary>
    /// An absolute height, unlike the At positions around it.
    /// </summary>
    private static readonly Vector3 DockAt = new Vector3(106f, 16.365f, 100.51f);
    internal static readonly Vector3 Entry = At(110.3f, 0f, 106f);
    internal static readonly Vector3 Checkpoint = At(112.8f, 0f, 106f);
    internal static readonly Vector3 Courtyard = At(106f, 0f, 93.4f);
    internal static readonly Vector3 BattlefieldApron = At(118.5f, 0f, 93.4f);
    /// <summary>
    /// The three pallets the spell can lift. Index i matches art.SpellPallets[i] and is the index
    /// passed to State.StartDrop.
    /// </summary>
    private static readonly Vector3[] SpellHomes =
        { At(102.4f, 0f, 107.9f), At(106f, 0f, 107.9f), At(109.7f, 0f, 107.9f) };
    /// <summary>
    /// Where the three cases wait before loading; case i is loaded into truck slot i.
    /// </summary>
    private static readonly Vector3[] LoadHomes =
        { At(101.2f, 0f, 102.85f), At(101.37f, 0f, 103.99f), At(101.54f, 0f, 105.13f) };

    private readonly OpeningPlay play;
    private readonly OpeningDispatch106Art art;
    private readonly OpeningNode[] cues;

    /// <summary>
    /// carry is the ground point under the steered pallet; blowAt is where the pending troll attack
    /// lands.
    /// </summary>
    private Vector3 carry, blowAt;
    /// <summary>
    /// The keeper's pose before StageKeeper moved him, restored by ReleaseKeeper.
    /// </summary>
    private Vector3 formerKeeper;
    private Quaternion formerKeeperRotation;
    private float elapsed, liftAge, phaseAge, recoil, attackCD, clangCD, cameoAge, driveAge;
    private float loadingAge, dockAge, collapseAge;
    /// <summary>
    /// alarm counts down an attack wind-up and is negative while no attack is pending. health is
    /// the hero's dock-fight health out of 100, kept apart from mana.
    /// </summary>
    private float alarm = -1f, health = 100f;
    /// <summary>
    /// lifted is the index of the airborne pallet, or -1. ticket is the id the state issued for
    /// that drop, 0 when there is none.
    /// </summary>
    private int lifted = -1, ticket;
	private bool guard;
    /// <summary>
    /// reported and loadingCall stop the completion toast and the loading bark from repeating.
    /// Reset seeds them from saved progress so a reload does not replay them.
    /// </summary>
    private bool rumble, keeperStaged, reported, cameoActive, loadingCall;
    /// <summary>
    /// Phase seen on the last tick; a mismatch restarts phaseAge.
    /// </summary>
    private Dispatch106Phase previous;

    // ---------------------------------------------------------------------
    internal OpeningDispatch106(OpeningPlay play, Transform parent, OpeningNode[] nodes) {
        this.play = play;
        this.cues = nodes;
        // The art is built once here; Reset only re-poses it.
        this.art = new OpeningDispatch106Art(parent, BossHome, DockAt, LeverAt, SpellHomes, LoadHomes);
		play.Magic.AddSparkReceiver(art.Receiver);
        // Spark hits on the troll's receiver reach Spark, which only explains that sparks do not
        // work on it.
        play.Magic.SparkContact += Spark;
        // Truncate the visual truck against the warehouse wall.
        Camera.onPreCull += ClipTruckCamera;
        // Brings every visual into line with the saved phase.
        Reset();
    }

    /// <summary>
    /// Lasting progress. Phase changes go through its methods and are then stored.
    /// </summary>
    private WorkshopDispatch106 State { get { return play.Story.Faculty.warehouse.dispatch; } }
    private bool Active { get { return play.Story.Faculty.DispatchReady; } }
    /// <summary>
    /// Talking, pulling the lever and casting all need the hero on foot, neither airborne nor on a
    /// broom.
    /// </summary>
    private bool Grounded { get { return !play.Hero.Airborne && !play.Hero.Broom; } }
    /// <summary>
    /// True only when no dialogue, pause, map or journal is open.
    /// </summary>
    private bool Idle { get { return !play.Story.Talking && !play.Paused && !play.Map && !play.Journal; } }

    private bool InBay {
        get {
            Vector3 p = play.Hero.Pos;
            // An axis-aligned box over the bay floor. The height test rejects any position 1.2 or
            // more above or below dock level.
            return p.x >= 99.4f && p.x <= 112.45f && p.z >= 102.15f && p.z <= 109.3f
                && Mathf.Abs(p.y - Floor) < 1.2f;
        }
    }

    /// <summary>
    /// The back of the bay, from z 104.65, where the troll fights; while the hero is outside it,
    /// the troll walks home.
    /// </summary>
    private bool FightFloor { get { return InBay && play.Hero.Pos.z >= 104.65f; } }

    private void ClipTruckCamera(Camera camera) {
        // Only the gameplay camera gets the truck clipping; other cameras render the truck whole.
        if (camera == play.Lens.Cam) art.ClipTruckCamera(camera, play.Hero.Pos);
    }

    // --- world state -------------------------------------------------------
    internal void Reset() {
        // Returns the keeper to the pose saved by StageKeeper, if he still stands at the staged
        // spot.
        ReleaseKeeper();
        // Any drop in flight is discarded; lifted is cleared below to match.
        State.CancelDrop();
        elapsed = phaseAge = recoil = attackCD = clangCD = cameoAge = driveAge = loadingAge = 0f;
        alarm = -1f; lifted = -1; ticket = 0; health = 100f;
        rumble = guard = cameoActive = false;
        reported = State.Completed;
        loadingCall = State.Loaded > 0;
        previous = State.Phase;
        art.ShowRoot(Active);
        art.ShowCameo(false, default);
        art.ShowShield(false);
        art.ShowDanger(false);
        art.ShowLift(false);
        art.Boss.SetPositionAndRotation(BossHome, Quaternion.identity);
		art.BossPose(0f, 0f, 0f, State.Phase == Dispatch106Phase.Entry);
        // collapseAge starts at its end so Tick does not replay the collapse. From the briefing
        // phase on, the troll is posed fallen outright instead.
        collapseAge = CollapseTime;
        if (State.Phase >= Dispatch106Phase.Brief) { art.Fall(1f, true); }
        // The spark receiver only listens during the fight.
        art.Receiver.enabled = State.Phase == Dispatch106Phase.Battle;
        // From the loading phase on, the gate is shown fully open; before it, shut.
        dockAge = (State.Phase >= Dispatch106Phase.Loading ? GateTime : 0f);
        art.SetDock(Smooth(dockAge / GateTime));
        // Puts the truck back at its start; this call skips the hero-fit check.
        TruckFrame(TruckStart);
        for (int i = 0; i < SpellHomes.Length; i++) {
            art.SpellPallets[i].SetPositionAndRotation(SpellHomes[i], Quaternion.identity);
            art.SpellPallets[i].gameObject.SetActive(State.Phase < Dispatch106Phase.Brief);
        }
        bool loaded = State.Phase >= Dispatch106Phase.Report;
        for (int i = 0; i < LoadHomes.Length; i++) {
            Transform c = art.Cargo[i];
            // Cases already loaded are parented to the truck in their slots, and the rest return
            // to their waiting spots. With Loaded at 2, cases 0 and 1 ride the truck and case 2
            // waits.
            c.SetParent(i < State.Loaded ? art.Truck : art.Root, false);
            c.SetPositionAndRotation(i < State.Loaded ? Slot(i) : LoadHomes[i],
                i < State.Loaded ? art.Truck.rotation : Quaternion.identity);
        }
        // From the report phase on the truck has left, so it stays hidden.
        art.Truck.gameObject.SetActive(!loaded);
        // Pushes the moved transforms to physics so this frame's linecasts see them.
        Physics.SyncTransforms();
    }

    internal void Dispose() {
        // Camera.onPreCull is a static delegate, so an unpaired subscriber would outlive
        // this faculty.
        Camera.onPreCull -= ClipTruckCamera;
        // play.Magic is a Unity object, so this test fails once it is destroyed, and then nothing
        // is removed from it.
        if (play.Magic) {
            play.Magic.SparkContact -= Spark;
            play.Magic.RemoveSparkReceiver(art.Receiver);
        }
        art.Dispose();
    }


    // --- talk and lever ----------------------------------------------------
	internal bool Act() {
		// Talking takes priority over the lever. The dialogue opened depends on whether this is
		// the briefing or the report.
		if (CanTalk) return play.BeginFaculty(State.Phase == Dispatch106Phase.Brief ? WorkshopDispatch106.Brief : WorkshopDispatch106.Result);
        // The pull only counts if the state accepts it; the change is then stored.
        if (CanLever && State.PullLever()) { play.Sound.Note(false); play.Story.Store(); return true; }
        return false;
    }



    /// <summary>
    /// The fight is live only on the back floor during the battle phase. Stepping forward off
    /// FightFloor stops the troll's attacks and disables casting.
    /// </summary>
    internal bool InCombat { get { return Active && FightFloor && State.Phase == Dispatch106Phase.Battle; } }

	internal float Health { get { return health; } }


    // --- the world's words -------------------------------------------------
    internal string Objective {
        get {
            switch (State.Phase) {
                case Dispatch106Phase.Entry:
                    return Title + "\n• Войти на склад отгрузки";
                case Dispatch106Phase.Battle:
                    // The troll bar shows 400 less 60 per hit, floored at 0. Three hits show 220 /
                    // 400; seven show 0.
                    return Title + "\n• " + TrollName + "  ·  " + Mathf.Max(0, 400 - 60 * State.Hits).ToString() + " / 400\n"
                        + (lifted < 0 ? "Левиоса [4] на паллету  ·  Ctrl — перекат, R — щит"
                            : "Наведи прицел на тролля, пока паллета в воздухе");
                case Dispatch106Phase.Brief:
                    return Title + "\n• Поговорить с Хагримом";
                case Dispatch106Phase.Lever:
                    return Title + "\n• Открыть ворота рычагом";
                case Dispatch106Phase.Loading:
                    return Title + "\n• " + (State.Loaded < WorkshopDispatch106.Pallets
                        ? string.Format("Погрузка первого заказа: {0}/3", State.Loaded)
                        : "Первая партия выезжает со склада");
                case Dispatch106Phase.Report:
                    return Title + "\n• Поговорить с Хагримом";
                default:
                    // After completion, the text changes once the state reports the battlefield
                    // ready.
                    if (!State.BattlefieldReady) return Title + "\n✓ Отгрузка запущена  ·  " + Wheel;
                    return "Пресноморт\n• Выйти во двор Мануфактуры";
            }
        }
    }

    internal Vector3 ObjectivePoint {
        get {
            // Marker priority: the exit route first, then the cameo spot, then the bay entrance
            // when outside the bay, then the phase's own target.
            if (State.BattlefieldReady) return ExitWaypoint(play.Hero.Pos);
            if (State.Completed) return SashaAt + Vector3.up * 1.35f;
            // Outside the bay the marker leads to the entrance, or to the gate threshold when z is
            // below 101.5. Loading is exempt because its marker follows the truck.
            if (!InBay && State.Phase != Dispatch106Phase.Loading)
                return (play.Hero.Pos.z < 101.5f ? At(106f, 0.64f, 101.2f) : Entry) + Vector3.up * 0.85f;
            switch (State.Phase) {
                case Dispatch106Phase.Battle:
                    // With a pallet in the air, the marker sits above the troll so it can be
                    // steered onto him.
                    if (lifted >= 0) return art.Boss.position + Vector3.up * 1.95f;
                    // Otherwise the marker picks the pallet nearest the troll; ties keep the lower
                    // index.
                    int nearest = 0;
                    for (int i = 1; i < SpellHomes.Length; i++)
                        if (OpeningPlay.Dist(SpellHomes[i], art.Boss.position) < OpeningPlay.Dist(SpellHomes[nearest], art.Boss.position))
                            nearest = i;
                    return SpellHomes[nearest] + Vector3.up * 0.46f;
                case Dispatch106Phase.Brief:
                case Dispatch106Phase.Report: return KeeperAt + Vector3.up * 2.15f;
                case Dispatch106Phase.Lever: return LeverAt + Vector3.up * 1.18f;
                case Dispatch106Phase.Loading: return art.Truck.position + Vector3.up * 1.45f;
                default:
				return Entry + Vector3.up * 0.83f;
            }
        }
    }

    internal string Hint {
        get { return CanTalk ? "Поговорить с Хагримом" : CanLever ? "Потянуть рычаг" : ""; }
    }

    private bool CanTalk {
		get {
			// Matching previous with the phase and requiring phaseAge over 0.6 keep talking
			// unavailable for 0.6 seconds after a phase change. The linecast needs a free line
			// from the hero's head to the keeper's face.
			return Active && InBay && Idle && Grounded && play.Keeper
				&& previous == State.Phase && phaseAge > 0.6f
				&& (State.Phase == Dispatch106Phase.Brief || State.Phase == Dispatch106Phase.Report)
				&& Near(KeeperAt, 2.5f)
				&& Clear(play.Hero.Pos + Vector3.up * 1.37f, play.Keeper.Face.position);
		}
	}

    private bool CanLever {
        get { return Active && InBay && Idle && Grounded && State.Phase == Dispatch106Phase.Lever
				&& Near(LeverAt, 1.66f) && Clear(play.Hero.Pos + Vector3.up * 1.36f, LeverAt + Vector3.up * 1.15f); }
    }

    private bool Near(Vector3 p, float r) { return OpeningPlay.Dist(play.Hero.Pos, p) <= r; }

    private static bool Clear(Vector3 from, Vector3 to) {
        // The mask ~4 leaves out layer 2 only, and triggers never block.
        return !Physics.Linecast(from, to, ~4, QueryTriggerInteraction.Ignore);
    }

    internal static Vector3 At(float x, float y, float z) { return new Vector3(x, Floor + y, z); }
    /// <summary>
    /// In Ground, any surface at or below this height counts as no drivable surface.
    /// </summary>
    private const float ApronTop = 14.5f;
    // Harry's position is his feet: from the bay out through the dock gate, then on to the
    // courtyard or the battlefield apron.
    internal static Vector3 ExitWaypoint(Vector3 feet) {
        // Still in the bay and more than 1.05 off the x = 106 centre line: first head for the gate
        // centre.
        if (feet.z > 102.35f && Mathf.Abs(feet.x - 106f) > 1.05f) return At(106f, 1.05f, 103.12f);
        // In line with the gate but not yet through it: the gate point.
        if (feet.z > 100.8f) return new Vector3(106f, 17.42f, 100.51f);
        // Past the gate, the route leads to the courtyard. If the hero is already beyond z 93.85
        // or east of x 108.5, it leads to the battlefield apron.
        if (feet.z > 93.85f && feet.x < 108.5f) return Courtyard + Vector3.up * 0.7f;
        return BattlefieldApron + Vector3.up * 0.7f;
    }

    // --- the fight ---------------------------------------------------------
    private float Focus(Vector3 at, float range, float radius) {
        // Returns infinity when the point is out of range or hidden from the hero; otherwise the
        // squared distance from screen centre.
        if (!Near(at, range) || !Clear(play.Hero.Pos + Vector3.up * 1.4f, at)) return float.PositiveInfinity;
        Camera cam = play.Lens.Cam;
        Vector3 view = cam.WorldToViewportPoint(at);
        // The point is behind the camera.
        if (view.z <= 0f) return float.PositiveInfinity;
        // Viewport x is scaled by aspect so the radius is round on screen. A point at viewport
        // (0.6, 0.55) on 16:9 gives (0.178, 0.05), an offset of 0.034, outside the spell's 0.153
        // radius (0.023 squared).
        float offset = new Vector2((view.x - 0.5f) * cam.aspect, view.y - 0.5f).sqrMagnitude;
        // The !(<=) form also rejects NaN. The linecast checks that the camera sees the point, as
        // the first one checked the hero.
        if (!(offset <= radius * radius) || !Clear(cam.transform.position, at)) return float.PositiveInfinity;
        return offset;
    }

    internal bool Spell(int number) {
        // Only spell 4, only during the live fight, and one pallet at a time.
        if (number != 4 || !InCombat || !Idle || !Grounded || lifted >= 0) return false;
        int best = -1;
        float bestFocus = float.PositiveInfinity;
        // Chooses the pallet nearest screen centre among those Focus accepts.
        for (int i = 0; i < SpellHomes.Length; i++) {
            float focus = Focus(SpellHomes[i] + Vector3.up * 0.46f, 8.7f, 0.153f);
            if (focus < bestFocus) { bestFocus = focus; best = i; }
        }
        if (best < 0) return false;
        // Without enough mana, the cast is reported as handled though nothing lifts.
        if (!play.SpendFacultyMana(15f)) return true;
        // The state may refuse the drop by returning ticket 0.
        ticket = State.StartDrop(best);
        if (ticket == 0) return false;
        liftAge = 0f;
        lifted = best;
        carry = SpellHomes[best];
        play.Sound.Note(true);
        return true;
    }

    private void Spark(SphereCollider c) {
        if (c != art.Receiver || !InCombat || clangCD > 0f) return;
        // Allows one explanation per 2.2 seconds however many sparks land.
        clangCD = 2.2f;
        if (play.MessageTime < 0.1f) play.Toast("Искра не пробивает броню. Паллета + Левиоса [4].", 2.2f);
    }

    internal void Tick(float dt) {
        // Until the dock is unlocked nothing updates, not even visibility.
        if (!Active) return;
        art.ShowRoot(true);
        elapsed += dt;
        if (previous != State.Phase) { previous = State.Phase; phaseAge = 0f; }
        else phaseAge += dt;
        // Plays the troll's collapse once the winning hit has reset collapseAge to 0.
        if (State.Phase >= Dispatch106Phase.Brief && collapseAge < CollapseTime) {
            collapseAge = Mathf.Min(CollapseTime, collapseAge + dt);
            art.Fall(collapseAge / CollapseTime, false);
        }
        clangCD = Mathf.Max(0f, clangCD - dt);
        // Reaching the fight floor on foot wakes the troll; State.Enter decides whether the phase
        // moves on.
        if (State.Phase == Dispatch106Phase.Entry && Idle && FightFloor && Grounded && State.Enter()) {
            art.Receiver.enabled = true;
            play.Sound.Note(true);
            Bark(WorkshopDispatch106.WakeBark, 7f);
            play.Story.Store();
            Debug.Log("DISPATCH106_WAKE");
        }
        switch (State.Phase) {
            case Dispatch106Phase.Entry: art.BossPose(elapsed, 0f, 0f, true); break;
            case Dispatch106Phase.Battle: TickBattle(dt); break;
            case Dispatch106Phase.Brief:
            case Dispatch106Phase.Lever:
            case Dispatch106Phase.Report:
                // The keeper is held at his post only while the hero is in the bay.
                if (InBay) StageKeeper();
                break;
            case Dispatch106Phase.Loading: TickLoading(dt); break;
            case Dispatch106Phase.Complete: TickCameo(dt); break;
        }
    }

    private void TickBattle(float dt) {
        Vector3 boss = art.Boss.position;
        recoil = Mathf.Max(0f, recoil - dt);
        attackCD = Mathf.Max(0f, attackCD - dt);
        // Health regains 1.15 per second on the fight floor and 12 per second off it.
        health = Mathf.Min(100f, health + dt * (FightFloor ? 1.15f : 12f));
        // Guarding needs R held and at least 8 mana, the cost of one block.
        guard = FightFloor && Idle && Grounded && !play.ProofInput && Input.GetKey(KeyCode.R) && play.Mana >= 8f;
        art.ShowShield(guard);
        if (guard) art.PlaceShield(play.Hero.Pos, boss, elapsed);
        float walk = 0f;
        // Wind-up runs 0 to 1 over the 0.72-second telegraph; with 0.36 seconds left it is 0.5.
        float windup = alarm < 0f ? 0f : Mathf.Clamp01(1f - alarm / 0.72f);
        // The troll stands still while recoiling from a hit or while the game is not idle.
        if (Idle && recoil == 0f) {
            // Chases the hero on the fight floor; otherwise walks back home.
            Vector3 toward = OpeningPlay.Flat((FightFloor ? play.Hero.Pos : BossHome) - boss);
            float distance = toward.magnitude;
            if (alarm < 0f && distance > 0.05f)
                art.Boss.rotation = Quaternion.RotateTowards(art.Boss.rotation, Quaternion.LookRotation(toward), dt * 250f);
            // Stops 1.92 short of the hero, or within 0.2 of home, and never moves during a
            // wind-up.
            if (alarm < 0f && (FightFloor ? distance > 1.92f : distance > 0.2f)) {
                Vector3 next = boss + toward.normalized * dt * (FightFloor ? 2.45f : 1.55f);
                // Clamped to the troll's part of the bay, at floor height.
                next = At(Mathf.Clamp(next.x, 101.6f, 110.5f), 0f, Mathf.Clamp(next.z, 105.85f, 108.65f));
                if ((next - boss).sqrMagnitude > 1e-06f) {
                    art.Boss.position = next;
                    walk = 1f;
                }
            }
            // Starts an attack within 3.35 when the line is clear. The blow lands 1.3 to 2.72
            // ahead, so a hero standing closer is still targeted at 1.3.
            if (FightFloor && alarm < 0f && attackCD <= 0f && distance <= 3.35f
                && Clear(boss + Vector3.up * 1.5f, play.Hero.Pos + Vector3.up * 1.1f)) {
                blowAt = boss + toward.normalized * Mathf.Clamp(distance, 1.3f, 2.72f);
                alarm = 0.72f;
                art.PlaceDanger(blowAt);
                art.ShowDanger(true);
            }
        }
        if (alarm >= 0f) {
            alarm -= dt;
            // The telegraph has ended, so the blow is resolved.
            if (alarm < 0f) {
                art.ShowDanger(false);
                attackCD = 1.5f;
                // The hero is hit only if within 1.73 of the marked spot, in the troll's view and
                // not mid-roll.
                if (Idle && InCombat && Near(blowAt, 1.73f)
                    && Clear(art.Boss.position + Vector3.up * 1.28f, play.Hero.Pos + Vector3.up * 1.1f)
                    && play.Hero.RollPhase <= 0f) {
                    // A block costs 8 mana; if that cannot be paid, the blow deals 28. From full
                    // health, four blows go 100, 72, 44, 16, 0.
                    if (guard && play.SpendFacultyMana(8f)) {
                        play.Sound.Note(false);
                    } else {
                        health = Mathf.Max(0f, health - 28f);
                        play.Lens.Kinetic = 0.24f;
                    }
                    // On defeat the fight resets and the hero respawns at the checkpoint.
                    // ResetFight leaves State.Hits untouched.
                    if (health <= 0f) {
                        ResetFight();
                        play.Hero.Spawn(play.FloorAt(Checkpoint), Vector3.left);
                        play.Lens.Orient(Vector3.left, 2.5f);
                        play.Toast("Снова у входа на склад отгрузки", 2.7f);
                        // Returning skips the pose and the drop update for this frame.
                        return;
                    }
                }
            }
        }
        // Recoil leans the troll back by up to 0.44, fading over the last 0.32 seconds; otherwise
        // the wind-up drives the pose.
        art.BossPose(elapsed, walk, recoil > 0f ? -0.44f * Mathf.Clamp01(recoil / 0.32f) : windup, false);
        if (lifted >= 0) TickDrop(dt);
    }

    private void ResetFight() {
        recoil = 0f;
        health = 100f;
        alarm = -1f;
        attackCD = 1.2f;
        guard = false;
        art.ShowDanger(false);
        art.ShowShield(false);
        art.ShowLift(false);
        // A pallet in the air snaps home before the drop is cancelled.
        if (lifted >= 0) art.SpellPallets[lifted].SetPositionAndRotation(SpellHomes[lifted], Quaternion.identity);
        State.CancelDrop();
        lifted = -1;
        art.Boss.SetPositionAndRotation(BossHome, Quaternion.identity);
    }

    private void TickDrop(float dt) {
        int index = lifted;
        Vector3 home = SpellHomes[index];
        Transform pallet = art.SpellPallets[index];
        liftAge += dt;
        // Rise: eased up to 3.92 above its home.
        if (liftAge <= LiftTime) {
            pallet.position = home + Vector3.up * (3.92f * Smooth(liftAge / LiftTime));
            art.PlaceLift(home, elapsed);
            return;
        }
        if (liftAge < LiftTime + HoldTime) {
            // Hold: steered only while the fight is live; otherwise it hovers where it is.
            if (InCombat) {
                Vector3 target = carry;
                Vector3 boss = art.Boss.position;
                // If the troll is inside the aim circle, the pallet homes on him. Otherwise it
                // homes on the floor point under the crosshair, if that lies within 17.
                if (!float.IsPositiveInfinity(Focus(boss + Vector3.up * 1.98f, 10f, 0.185f))) {
                    target = boss;
                } else {
                    Ray aim = play.Lens.Cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                    float hit;
                    if (new Plane(Vector3.up, At(0f, 0f, 0f)).Raycast(aim, out hit) && hit < 17f)
                        target = aim.GetPoint(hit);
                }
                // The target stays inside the fight area of the bay.
                target = At(Mathf.Clamp(target.x, 101.1f, 111.1f), 0f, Mathf.Clamp(target.z, 105.4f, 108.65f));
                Vector3 next = Vector3.MoveTowards(carry, target, dt * 5.8f);
                // Moves at 5.8 per second and stays put when something blocks the path at carrying
                // height.
                if (Clear(carry + Vector3.up * 4.05f, next + Vector3.up * 4.05f)) carry = next;
            }
            pallet.position = carry + Vector3.up * (3.92f + Mathf.Sin(liftAge * 7f) * 0.09f);
            pallet.rotation = Quaternion.Euler(0f, liftAge * 56f, 0f);
            art.PlaceLift(carry, elapsed);
            return;
        }
        // Fall: quadratic ease-in with height 3.92·(1 − f²), so halfway through the fall the
        // pallet is still 2.94 up.
        float fall = Mathf.Clamp01((liftAge - LiftTime - HoldTime) / FallTime);
        pallet.position = carry + Vector3.up * (3.92f * (1f - fall * fall));
        art.PlaceLift(carry, elapsed);
        if (fall < 1f) return;
        // Passes the pallet-to-troll distance, or infinity when the fight is off or the line is
        // blocked; the state decides whether it counts.
        bool aimed = InCombat && Clear(carry + Vector3.up * 2.7f, art.Boss.position + Vector3.up * 2.15f);
        bool hitBoss = State.LandDrop(ticket, aimed ? OpeningPlay.Dist(carry, art.Boss.position) : float.PositiveInfinity);
        art.ShowLift(false);
        lifted = -1;
        ticket = 0;
        // The pallet returns home for the next lift.
        pallet.SetPositionAndRotation(home, Quaternion.identity);
        if (!hitBoss) {
            if (InCombat) play.Toast("Паллета упала мимо. Веди её прицелом над троллем.", 2.4f);
            return;
        }
        // On a hit the troll recoils for 1.05 seconds and its pending attack is cancelled.
        recoil = 1.05f;
        attackCD = 1.15f;
        alarm = -1f;
        art.ShowDanger(false);
        play.Sound.Note(false);
        play.Lens.Kinetic = 0.22f;
        // If this hit moved the state to the briefing, the collapse starts, the shield and
        // receiver switch off, and the pallets are hidden.
        if (State.Phase == Dispatch106Phase.Brief) {
            art.ShowShield(false);
            art.Receiver.enabled = false;
            collapseAge = 0f;
            art.Fall(0f, false);
            foreach (Transform t in art.SpellPallets) t.gameObject.SetActive(false);
        }
        play.Story.Store();
        Debug.Log(string.Format("DISPATCH106_IMPACT {0}/{1}", State.Hits, WorkshopDispatch106.HitsToWin));
    }

    // --- loading and departure ---------------------------------------------
    private void TickLoading(float dt) {
        // The keeper's loading line plays once; Reset sets loadingCall if loading had already
        // begun.
        if (!loadingCall) {
            loadingCall = true;
            Bark(WorkshopDispatch106.LoadBark, 4f);
        }
        StageKeeper();
        // The gate opens over GateTime before any case moves.
        dockAge = Mathf.Min(GateTime, dockAge + dt);
        art.SetDock(Smooth(dockAge / GateTime));
        if (dockAge < GateTime) return;
        int next = State.Loaded;
        if (next < WorkshopDispatch106.Pallets) {
            // Each case arcs from its spot to its slot over LoadTime, peaking 2.35 above the
            // straight path at mid-flight.
            float t = Smooth((loadingAge += dt) / LoadTime);
            Transform c = art.Cargo[next];
            Vector3 slot = Slot(next);
            c.position = Vector3.Lerp(LoadHomes[next], slot, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 2.35f);
            c.rotation = Quaternion.Slerp(Quaternion.identity, art.Truck.rotation, t);
            // The case is attached only after the state confirms the load; loadingAge then
            // restarts for the next case.
            if (t >= 1f && State.Load(next)) {
                c.SetParent(art.Truck, true);
                c.SetPositionAndRotation(slot, art.Truck.rotation);
                loadingAge = 0f;
                play.Sound.Note(false);
                play.Story.Store();
                Debug.Log(string.Format("DISPATCH106_CARGO {0}/{1}", State.Loaded, WorkshopDispatch106.Pallets));
            }
            return;
        }
        // After the last case comes a 0.42-second pause, then the engine sound, then the drive.
        driveAge += dt;
        if (driveAge < 0.42f) return;
        if (!rumble) {
            rumble = true;
            play.Sound.Note(true);
        }
        float drive = Mathf.Clamp01((driveAge - 0.42f) / DriveTime);
        // Position eases in as drive squared, so at half the time the truck is at z 101.16. If the
        // truck cannot fit around the hero, driveAge is rolled back and the truck waits in place.
        if (!TruckFrame(Mathf.Lerp(TruckStart, TruckEnd, drive * drive), true)) {
            driveAge -= dt;
            return;
        }
        if (drive >= 1f && State.Departed()) {
            art.Truck.gameObject.SetActive(false);
            play.Story.Store();
            Debug.Log("DISPATCH106_DEPARTED");
        }
    }

    private Vector3 Slot(int i) {
        // Truck-local slots at z -1.47, -0.51 and 0.45, each 1.04 up.
        return art.Truck.TransformPoint(new Vector3(0f, 1.04f, -1.47f + i * 0.96f));
    }

    private float Ground(float z) {
        float top = ApronTop;
        // Casts down from y 18 for 3.55, to 14.45, keeping only hits on upward-facing colliders
        // whose names start with WLK_.
        foreach (RaycastHit hit in Physics.RaycastAll(new Vector3(106f, 18f, z), Vector3.down, 3.55f,
                     ~4, QueryTriggerInteraction.Ignore))
            if (hit.collider.name.StartsWith("WLK_", StringComparison.Ordinal) && hit.normal.y > 0.35f)
                top = Mathf.Max(top, hit.point.y);
        // If no such surface rises above ApronTop, the dock floor height is used.
        return top <= ApronTop ? Floor : top;
    }
    private bool TruckFrame(float z, bool checkHarry = false) {
        float front = Ground(z + 1.02f);
        float back = Ground(z - 1.02f);
        // Drive over the floor, pitch and all: the truck rests on the ground under its
        // hood and its tail.
		Vector3 p = new Vector3(106f, (front + back) * 0.5f, z);
		// Pitch comes from the height gap between the two samples 2.04 apart; forward points
		// toward −z, the driving direction.
		Quaternion rotation = Quaternion.LookRotation(new Vector3(0f, back - front, -2.04f));
		// If art.TruckFits rejects the pose, nothing moves and false is returned.
		if (checkHarry && !art.TruckFits(p, rotation, play.Hero)) return false;
		art.Truck.SetPositionAndRotation(p, rotation);
        // Wheel spin in degrees is the distance from the start over a 0.34 radius: 1.07 units
        // driven turns the wheels 180°.
        art.RollWheels((TruckStart - z) * 180f / (Mathf.PI * 0.34f));
        if (checkHarry) Physics.SyncTransforms();
        return true;
    }

    private void StageKeeper() {
        // The keeper's own pose is saved only the first time, so repeated staging keeps the
        // original.
        if (!keeperStaged) {
			keeperStaged = true;
			formerKeeper = play.KeeperRoot.position;
			formerKeeperRotation = play.KeeperRoot.rotation;
        }
        Vector3 look = OpeningPlay.Flat(play.Hero.Pos - KeeperAt);
        play.KeeperRoot.position = KeeperAt;
        // Turns to face the hero unless he is within 0.4 horizontally.
        if (look.sqrMagnitude > 0.16f) play.KeeperRoot.rotation = Quaternion.LookRotation(look);
    }

    private void ReleaseKeeper() {
        // Restores the pose only while the keeper still stands within 0.11 of the staged spot, so
        // a move made elsewhere is kept.
        if (keeperStaged && OpeningPlay.Dist(play.KeeperRoot.position, KeeperAt) < 0.11f)
			play.KeeperRoot.SetPositionAndRotation(formerKeeper, formerKeeperRotation);
        keeperStaged = false;
    }

    private void TickCameo(float dt) {
        // Once the cameo has been seen, the keeper is released and nothing else runs.
        if (State.CameoSeen) { ReleaseKeeper(); return; }
        if (!reported) {
			reported = true;
            play.Sound.Note(false);
            play.Toast("Линия запущена: 5/5  ·  Реликвия: " + Wheel, 4.5f);
        }
        if (!cameoActive) {
            // The cameo starts when the hero is idle and on foot within 5 of its spot, at least
            // 0.7 seconds into the phase.
            if (!Idle || !Grounded || !Near(SashaAt, 5f) || phaseAge < 0.7f) return;
            cameoActive = true;
            cameoAge = 0f;
            art.ShowCameo(true, SashaAt);
            Bark(WorkshopDispatch106.SashaBark, 5f);
        }
        Vector3 face = OpeningPlay.Flat(play.Hero.Pos - SashaAt);
        if (face.sqrMagnitude > 0.12f) art.FaceCameo(face, dt);
        // The cameo runs for 5 seconds, then hides and hands over to the state.
        if ((cameoAge += dt) < 5f) return;
        art.ShowCameo(false, default);
        cameoActive = false;
        ReleaseKeeper();
        if (State.FinishCameo()) {
            play.Sound.Note(false);
            play.Story.Store();
            Debug.Log("DISPATCH106_BATTLEFIELD_READY");
		}
	}

    private void Bark(int id, float time) {
		// Looks up the line by id among the nodes given at construction; a missing id shows
		// nothing.
		OpeningNode line = Array.Find(cues, n => n.id == id);
		if (line == null) return;
		// The speaker label depends on the node's who field.
		play.Toast((line.who == "sasha" ? "Александра, руководитель производства" : "Хагрим")
			+ "  ·  " + line.text, time);
		play.Sound.Say(line.who, line.text);
    }

    /// <summary>
    /// Clamped smoothstep used for every eased 0-to-1 timing here.
    /// </summary>
    private static float Smooth(float t) { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t)); }
}
