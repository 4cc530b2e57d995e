/*
 * Builds the manufactory gate scene from primitive cubes and a generated gear mesh, then drives it
 * each frame from the story flags in play.Story.Arrival. When the hero reaches the gate, Tick
 * stages the keeper and Alexandra and starts the briefing and handoff talks on its own. After Act
 * spends mana, Tick flies the gear to the wand tip, and it lifts the grilles once State.gear is
 * set. Walk sets worksReached when the hero crosses an open doorway, and TickCameos then places
 * Alexandra beside the hero for short timed remarks. Reset, also run by the constructor,
 * re-derives the local animation state from the stored story.
 */
using System;
using UnityEngine;

/// <summary>
/// Arrival at the manufactory gate: six locked grilles, a golden gear on the flagpole that the hero
/// pulls down with Accio to open them, the meeting with Alexandra, and her later cameos on the road.
/// </summary>
internal sealed class OpeningManufactoryArrival
{
    /// <summary>
    /// These are the doorway centres along x. DoorHalf and DoorY give each doorway's half width and
    /// base height at the same index, so all three arrays must keep the six entries that grilles
    /// and barriers also hold.
    /// </summary>
    internal static readonly float[] DoorX = { 40, 58, 74, 90, 106, 125 };
    static readonly float[] DoorHalf = { 2.05f, 1.72f, 1.72f, 1.72f, 3.75f, 1.80f };
    static readonly float[] DoorY = { 15.84f, 15.72f, 16.35f, 15.72f, 16.36f, 15.79f };
    /// <summary>
    /// AtGate measures a 9-unit radius from this point, and RestoreVisitor spawns the hero on the
    /// floor below it.
    /// </summary>
    internal static readonly Vector3 Approach = new Vector3(40, 15.5f, 94.6f);
    static readonly Vector3 SashaSpot = new Vector3(42.4f, 15.6f, 95.8f);
    static readonly Vector3 KeeperSpot = new Vector3(41.55f, 15.6f, 93.45f);
    /// <summary>
    /// StandingSurface adds this small lift so Alexandra's soles sit just above the floor it found.
    /// </summary>
    const float SashaSoleClearance = 0.008f;
    readonly OpeningPlay play;
    readonly Transform root, gear, sasha, face;
    readonly LineRenderer tether;
    readonly Transform[] grilles = new Transform[6];
    readonly BoxCollider[] barriers = new BoxCollider[6];
    /// <summary>
    /// These 18 small cubes are reused by every Burst. Only one burst plays at a time, and a new
    /// Burst restarts them.
    /// </summary>
    readonly Transform[] sparks = new Transform[18];
    readonly Vector3 gearHome;
    /// <summary>
    /// This is gate progress from 0 (closed) to 1 (open). SyncGates eases it into a rise of up to
    /// 4.22 units and hides the grilles only at 1.
    /// </summary>
    float opening;
    float pulling = -1f;   // seconds of the gear's Accio flight; -1 means at rest
    /// <summary>
    /// burstAge starts above Tick's 1.05 limit so no sparks play until Burst sets it to 0.
    /// </summary>
    float cameoAge = 0f, burstAge = 10f;
    /// <summary>
    /// This counts seconds idle at the pull step before the reminder toast.
    /// </summary>
    float nag;
    /// <summary>
    /// This holds the index 0 to 3 of the cameo on show, or -1 when none is shown.
    /// </summary>
    int cameo = -1;
    Vector3 burstAt;
    /// <summary>
    /// Set once the keeper and Alexandra are placed, so Staging does its work only once until
    /// Reset.
    /// </summary>
    bool staged;

    ManufactoryArrivalState State { get { return play.Story.Arrival; } }
    /// <summary>
    /// The scene runs only outside and once the story's hall flag is set.
    /// </summary>
    bool Live { get { return !play.IsInside && play.Story.State.hall; } }
    /// <summary>
    /// The hero must be south of z 100.30, the gate side, and within 9 units of Approach.
    /// </summary>
    bool AtGate { get { return play.Hero.Pos.z < 100.30f && Vector3.Distance(play.Hero.Pos, Approach) < 9; } }
    bool OnGround { get { return !play.Hero.Broom && !play.Hero.Airborne; } }

    internal int Cameo { get { return cameo; } }
    internal bool Pulling { get { return pulling >= 0; } }
    internal Vector3 GearPoint { get { return gear.position; } }
    internal Vector3 TalkPoint { get { return sasha.position; } }
    internal Transform Face { get { return face; } }
    /// <summary>
    /// SyncGates toggles all barriers together, so the first one stands for the whole gate.
    /// </summary>
    internal bool Closed { get { return barriers[0].enabled; } }

    internal string Objective
    {
        get
        {
            // No objective shows until the hero is at the gate or the briefing or gear step is
            // done. After that, the first unmet step in the order briefing, gear, handoff,
            // introduction, entry picks the text.
            if (!Live || !(AtGate || State.gear || State.briefing)) return null;
            if (!State.briefing) return "Подойти к Хагриму у ворот мануфактуры";
            if (!State.gear) return "Притянуть шестерёнку с флагштока\nАкцио [E] — наведи прицел на ключ";
            if (!State.handoff) return "Поговорить с Хагримом";
            if (!State.introduced) return "Поговорить с Александрой, руководителем производства";
            if (!play.Story.Faculty.worksReached) return "Пройти пешком в цех варки";
            return null;
        }
    }

    internal Vector3 ObjectivePoint
    {
        get
        {
            // Markers follow the same order as Objective, and the keeper marker floats 2.12 above
            // their root. After the introduction, the marker points at the first grille's doorway.
            if (!State.briefing) return play.KeeperRoot.position + Vector3.up * 2.12f;
            if (!State.gear) return gearHome;
            if (!State.handoff) return play.KeeperRoot.position + Vector3.up * 2.12f;
            if (!State.introduced) return face.position;
            return new Vector3(40, 17.2f, 100.25f);
        }
    }

    internal string Hint
    {
        get
        {
            // Hints show only on foot. Talking to Alexandra wins over aiming at the gear when both
            // apply.
            if (!Live || !OnGround) return "";
            if (CanTalk()) return "Поговорить с Александрой";
            return (FocusGear()) ? "Акцио — притянуть золотую шестерёнку" : "";
        }
    }

    internal OpeningManufactoryArrival(OpeningPlay play, Transform parent)
    {
        this.play = play;
        // All objects go under one root: six grilles with a BoxCollider each as their barrier, the
        // flagpole, the gear mesh, the Accio line, Alexandra's mount and the spark pool.
        root = Child(parent, "Мануфактура • ключ на флагштоке");
        var iron = Paint(new Color(0.24f, 0.24f, 0.21f));
        var bronze = Paint(new Color(0.69f, 0.44f, 0.15f), .55f);
        var gold = Paint(new Color(0.98f, 0.71f, 0.25f), .57f, .28f);
        var silk = Paint(new Color(0.30f, 0.16f, 0.13f));
        for (int i = 0; i < DoorX.Length; i++)
        {
            var g = grilles[i] = Child(root, "Запорная решётка " + (i + 1));
            g.position = new Vector3(DoorX[i], DoorY[i], 100.24f);
            var c = barriers[i] = g.gameObject.AddComponent<BoxCollider>();
            c.center = Vector3.up * 2;
            c.size = new Vector3(DoorHalf[i] * 2 + .08f, 4.15f, .24f);
            // This gives about seven bars per unit of half width, spread evenly from -half to
            // +half inclusive. For example, a 2.05 half width gives round(14.35)=14 gaps, so 15
            // bars.
            int bars = Mathf.RoundToInt(DoorHalf[i] * 7);
            for (int b = 0; b <= bars; b++)
                Piece(g, "Стойка", iron, new Vector3(Mathf.Lerp(-DoorHalf[i], DoorHalf[i], b / (float)bars), 1.96f, 0), new Vector3(.077f, 3.96f, .085f));
            foreach (float y in new float[] { .41f, 1.77f, 2.89f, 3.96f })
                Piece(g, "Пояс", iron, new Vector3(0, y, 0), new Vector3(DoorHalf[i] * 2, .095f, .13f));
            Piece(g, "Замок", bronze, new Vector3(0, 1.77f, -.09f), new Vector3(.29f, .39f, .12f));
        }
        var pole = Child(root, "Флагшток слева от ворот");
        pole.position = play.FloorAt(new Vector3(37.35f, 15.6f, 97));
        Piece(pole, "Каменный цоколь", iron, new Vector3(0, .12f, 0), new Vector3(.38f, .24f, .38f));
        Piece(pole, "Древко", iron, new Vector3(0, 2.45f, 0), new Vector3(.052f, 4.76f, .052f));
        Piece(pole, "Наконечник", bronze, new Vector3(0, 4.91f, 0), new Vector3(.17f, .27f, .17f));
        Piece(pole, "Флаг мануфактуры", silk, new Vector3(-.47f, 4.32f, 0), new Vector3(.94f, .64f, .037f)).localRotation = Quaternion.Euler(0, -12, 0);
        Piece(pole, "Подвес ключа", bronze, new Vector3(.16f, 3.92f, 0), new Vector3(.32f, .047f, .055f));
        gear = Child(root, "Золотая шестерёнка — ключ Мануфактуры");
        // The gear rests here. Both the start of the flight and the aim check in FocusGear use
        // this point.
        gearHome = pole.position + new Vector3(.33f, 3.72f, -.025f);
        MakeGear(gear, gold);
        tether = Child(root, "Акцио • связь палочки с ключом").gameObject.AddComponent<LineRenderer>();
        // Eight points let Tick bend the line into an arc. The line stays hidden until a pull is
        // under way.
        tether.sharedMaterial = gold; tether.positionCount = 8; tether.widthMultiplier = .034f;
        tether.useWorldSpace = true; tether.enabled = false;
        sasha = Child(root, "Александра • руководитель производства");
        face = OpeningSashaArt.Mount(sasha);
        for (int i = 0; i < sparks.Length; i++) sparks[i] = Piece(root, "Искры Маховика", gold, Vector3.zero, Vector3.one * .04f);
        Reset();
    }

    internal void Reset()
    {
        // opening jumps straight to 1 when the gear was already taken, so a loaded game shows open
        // gates without replaying the lift.
        staged = false; pulling = -1f; opening = (State.gear) ? 1 : 0; cameo = -1; cameoAge = 0; burstAge = 10; nag = 0;
        gear.position = gearHome; tether.enabled = false; SyncGates();
        foreach (var s in sparks) s.gameObject.SetActive(false);
        sasha.gameObject.SetActive(false);
    }

    internal void RestoreVisitor()
    {
        // This runs only for a load between the briefing and entering the works. It puts the hero
        // back at Approach facing +z and snaps the camera and physics to that pose.
        if (!State.briefing || play.Story.Faculty.worksReached) return;
        Staging();
        var face = Vector3.forward;
        play.Hero.Spawn(play.FloorAt(Approach), face);
        play.Lens.Orient(face, 0);
        play.Lens.Frame(play.Hero, null, false, .1f, false);
        play.PhysicsSync();
    }

    void Staging()
    {
        if (staged) return;
        staged = true;
        // Before the handoff the keeper waits beside the gate. After it, the keeper goes to the
        // far spot that AfterLine also uses after dialogue id 1104.
        if (!State.handoff) play.PlaceGateKeeper(play.FloorAt(KeeperSpot));
        else play.PlaceGateKeeper(play.FloorAt(new Vector3(105.1f, 15.6f, 96)));
        sasha.position = StandingSurface(SashaSpot);
        sasha.rotation = Quaternion.Euler(0, 205, 0);
    }

    /// <summary>
    /// The floor point is raised to the highest walkable mesh top nearby. Nine short rays are cast
    /// downward, eight on a 0.22 ring every 45° plus one at the centre, each starting 0.3 up and
    /// reaching 0.34 down. Only hits on colliders named with WLK_, facing up (normal y over 0.6)
    /// and drawn by a MeshRenderer count, and x and z stay as given.
    /// </summary>
    Vector3 StandingSurface(Vector3 near)
    {
        var probe = play.FloorAt(near); float y = probe.y;
        for (int i = 0; i < 9; i++)
        {
            var o = (i == 8) ? Vector3.zero : Quaternion.Euler(0, i * 45, 0) * Vector3.forward * .22f;
            // The mask ~4 leaves out layer 2, and triggers are ignored.
            foreach (var h in Physics.RaycastAll(probe + o + Vector3.up * .3f, Vector3.down, .34f, ~4, QueryTriggerInteraction.Ignore))
                if (h.collider.name.StartsWith("WLK_", StringComparison.Ordinal) && h.normal.y > .6f && h.collider.GetComponent<MeshRenderer>() != null)
                    y = Mathf.Max(y, h.point.y);
        }
        return new Vector3(near.x, y + SashaSoleClearance, near.z);
    }

    /// <summary>
    /// Talking needs the state to allow the meeting and Alexandra's face to be unobstructed within
    /// 3.05 units of the hero's eye.
    /// </summary>
    bool CanTalk() { return State.CanBegin(ManufactoryArrivalState.Meeting) && VisiblePoint(face.position, 3.05f); }
    /// <summary>
    /// A pull needs state permission, no flight running, the hero at the gate, and the gear centred
    /// on screen within 13 units.
    /// </summary>
    bool FocusGear() { return State.CanPull && pulling < 0 && AtGate && VisiblePoint(gearHome, 13, true); }

    bool VisiblePoint(Vector3 target, float reach, bool aim = false)
    {
        // The ray from a point 1.38 above the hero stops 0.09 short so the target's own
        // surroundings do not count as a block. With aim set, the target must also be in front of
        // the camera, within 0.055 of centre across and 0.07 up or down in viewport units, with a
        // clear ray from the camera.
        var eye = play.Hero.Pos + Vector3.up * 1.38f;
        var d = target - eye;
        if (d.sqrMagnitude > reach * reach || Physics.Raycast(eye, d.normalized, d.magnitude - .09f, ~4, QueryTriggerInteraction.Ignore)) return false;
        if (!aim) return true;
        var v = play.Lens.Cam.WorldToViewportPoint(target);
        var seen = target - play.Lens.Cam.transform.position;
        return v.z > 0 && Mathf.Abs(v.x - .5f) < .055f && Mathf.Abs(v.y - .5f) < .07f
            && !Physics.Raycast(play.Lens.Cam.transform.position, seen.normalized, seen.magnitude - .09f, ~4, QueryTriggerInteraction.Ignore);
    }

    internal bool Act()
    {
        // Act returns true when the key press was used, even when mana runs short, and false so
        // other handlers can take the press.
        if (!Live || !OnGround || play.Story.Talking) return false;
        if (CanTalk()) return play.BeginArrival(ManufactoryArrivalState.Meeting);
        if (!FocusGear()) return false;
        // Too little mana uses up the press without starting the flight.
        if (!play.SpendFacultyMana(5)) return true;
        // Setting pulling to 0 starts the flight that Tick advances, and sparks mark the gear's
        // starting point.
        pulling = 0; play.BeginAccioGesture(); play.Sound.Note(false); Burst(gearHome);
        return true;
    }

    internal void AfterLine(int line)
    {
        if (line == 1104) play.PlaceGateKeeper(play.FloorAt(new Vector3(105.1f, 15.6f, 96)));
        // After the last meeting line Alexandra vanishes in a burst, and later appearances are
        // left to TickCameos.
        if (line == ManufactoryArrivalState.Last)
        {
            Burst(face.position - Vector3.up * .5f); play.Sound.Note(false);
            sasha.gameObject.SetActive(false);
        }
    }

    internal void Tick(float dt)
    {
        if (!Live) return;
        if (AtGate && !play.Story.Faculty.worksReached)
        {
            Staging();
            // Talks start on their own only on foot, outside a talk and with no flight running.
            // The briefing comes first, and the handoff follows once the gear is taken.
            if (OnGround && !play.Story.Talking && !State.briefing && pulling < 0)
                play.BeginArrival(ManufactoryArrivalState.Briefing);
            else if (OnGround && !play.Story.Talking && State.gear && !State.handoff && pulling < 0)
                play.BeginArrival(ManufactoryArrivalState.Handoff);
            else if (State.CanPull && pulling < 0 && !play.Story.Talking)
            {
                nag += dt;
                // After 12 idle seconds the reminder shows. Resetting nag to -3 spaces later
                // reminders 15 seconds apart.
                if (nag > 12)
                {
                    nag = -3;
                    play.Toast("Хагрим  ·  Наверх смотри, Гарри! На столб у ворот! Золотая шестерёнка — и жми E!", 5);
                }
            }
        }
        if (pulling >= 0)
        {
            pulling += dt;
            // Nothing moves for 0.22 s, then SmoothStep eases over 0.55 s, so m reaches 1 at 0.77
            // s.
            float m = Mathf.SmoothStep(0, 1, Mathf.Clamp01((pulling - .22f) / .55f));
            Vector3 tip = play.Harry.WandTip.position;
            // The gear moves on a straight lerp toward the moving wand tip, plus a sine arc that
            // peaks 0.55 high at m 0.5.
            gear.position = Vector3.Lerp(gearHome, tip, m) + Vector3.up * (Mathf.Sin(m * Mathf.PI) * .55f);
            gear.rotation = Quaternion.Euler(m * 512, m * 238, m * 230);
            // The line shows from 0.19 s until the gear arrives.
            tether.enabled = pulling >= .19f && m < 1;
            if (tether.enabled)
            {
                // strain rises from 0 at 0.19 s to 1 midway and falls back to 0 at 0.77 s. For
                // example, at 0.48 s InverseLerp gives 0.5 and the sine gives 1, so the width is
                // 0.012+0.022=0.034 and the bow is 0.12.
                float strain = Mathf.Sin(Mathf.PI * Mathf.InverseLerp(.19f, .77f, pulling));
                tether.widthMultiplier = .012f + .022f * strain;
                for (int i = 0; i < tether.positionCount; i++)
                {
                    float f = i / (float)(tether.positionCount - 1);
                    tether.SetPosition(i, Vector3.Lerp(tip, gear.position, f) + Vector3.up * (Mathf.Sin(Mathf.PI * f) * strain * .12f));
                }
            }
            // The flight ends on arrival either way. Only a pull that State.Pull accepts saves the
            // story and plays the effects.
            if (m >= 1)
            {
                pulling = -1;
                if (State.Pull()) { Burst(tip); play.Story.Store(); play.Sound.Note(false); }
            }
        }
        // Gates open at 1.75 per second, so a full lift takes about 0.57 s.
        if (State.gear && opening < 1) opening = Mathf.Min(1, opening + dt * 1.75f);
        SyncGates();
        // The gear sways only while it hangs on the pole.
        if (!State.gear && pulling < 0)
            gear.rotation = Quaternion.Euler(0, Mathf.Sin(Time.time * 1.7f) * 8, Mathf.Sin(Time.time * 2.1f) * 5);
        // Between the handoff and the introduction, Alexandra stays visible and turns toward the
        // hero.
        if (State.handoff && !State.introduced)
        {
            sasha.gameObject.SetActive(true); FaceHero(dt);
        }
        if (play.Story.Faculty.worksReached) TickCameos(dt);
        // A burst runs for about 1.05 s after Burst resets burstAge.
        if (burstAge <= 1.05f)
        {
            burstAge += dt;
            for (int i = 0; i < sparks.Length; i++)
            {
                var s = sparks[i];
                // Sparks drop out in three groups by i mod 3, at 0.91, 0.97 and 1.03 s.
                bool show = burstAge < .91f + (i % 3) * .06f;
                s.gameObject.SetActive(show);
                if (!show) continue;
                // Each spark gets its own start angle and an outward speed from 0.52 to 1.16 set
                // by i mod 5. It spirals, rises 0.77 per second and shrinks as it goes.
                float a = i * 2.399963f + burstAge * 3.8f;
                float radius = .13f + burstAge * (.52f + (i % 5) * .16f);
                s.position = burstAt + new Vector3(Mathf.Cos(a) * radius, (i % 6 - 2) * .12f + burstAge * .77f, Mathf.Sin(a) * radius);
                s.localScale = Vector3.one * (.065f * (1 - burstAge * .85f));
                s.rotation = Quaternion.Euler(a * 57, burstAge * 670, 45);
            }
        }
    }

    void SyncGates()
    {
        // Below 1 the grilles are raised but still active and blocking. At 1 they are hidden and
        // their colliders turned off.
        float lift = Mathf.SmoothStep(0, 1, opening) * 4.22f;
        for (int i = 0; i < grilles.Length; i++)
        {
            bool open = opening >= 1;
            barriers[i].enabled = !open;
            grilles[i].position = new Vector3(DoorX[i], DoorY[i] + lift, 100.24f);
            grilles[i].gameObject.SetActive(!open);
        }
        // The gear shows on the pole until it is taken and during its flight, then hides.
        gear.gameObject.SetActive(!State.gear || pulling >= 0);
    }

    internal void Walk(Vector3 from, Vector3 wish)
    {
        // This takes the hero's previous position and intended move. Once the gates are open and
        // entry is allowed, crossing any doorway plane at z 100.24 within its half width less 0.27
        // sets worksReached and saves. That clears the arrival objectives and enables cameos.
        if (!Live || Closed || !State.CanEnter || play.Story.Faculty.worksReached || !OnGround || play.Story.Talking) return;
        for (int i = 0; i < DoorX.Length; i++)
            if (OpeningHallThreshold.Crossed(from, play.Hero.Pos, wish, new Vector3(DoorX[i], DoorY[i], 100.24f), Vector3.forward, DoorHalf[i] - .27f))
            {
                play.Story.Faculty.worksReached = true;
                play.Story.Store();
                Debug.Log("CAMPAIGN entered Manufactory on foot after flagpole Accio and Alexandra");
                return;
            }
    }

    void TickCameos(float dt)
    {
        // There are two phases. While a cameo shows, its toast is kept up, Alexandra faces the
        // hero, and after 5 s she is dismissed and the cameo's bit is recorded in State.cameos.
        // Otherwise the code picks an unseen eligible cameo and looks for a spot to stand.
        if (play.Story.Talking) return;
        if (cameo >= 0)
        {
            // The line is shown again, for the time left, if the toast expired or another message
            // replaced it.
            if (play.MessageTime <= 0 || !play.Message.StartsWith("Александра,", StringComparison.Ordinal)) SayCameo();
            FaceHero(dt); cameoAge += dt;
            if (cameoAge < 5) return;
            Burst(face.position - Vector3.up * .45f); play.Sound.Note(false);
            sasha.gameObject.SetActive(false);
            State.cameos |= 1 << cameo; cameo = -1; play.Story.Store();
            return;
        }
        // New cameos start only on foot inside a district area.
        if (play.Hero.Broom || OpeningDistrictGuide.Area(play.Hero.Pos) == null) return;
        int pool = ManufactoryArrivalState.EligibleCameos(play.Story.Faculty) & ~State.cameos;
        if (pool == 0) return;
        // The lowest set bit of the four wins, so pool 0b1010 picks cameo 1.
        for (int i = 0; i < 4; i++) if ((pool & (1 << i)) != 0) { cameo = i; break; }
        if (cameo < 0) return;
        var motor = play.Hero;
        var fwd = Quaternion.Euler(0, play.Lens.Yaw, 0); var at = motor.Pos; var spot = at;
        // Candidate bearings lie around the camera yaw, 2.55 ahead, tried from slightly ahead to
        // behind. A spot needs floor within 0.35 of the hero's height, a free capsule of radius
        // 0.23, and visibility within 4.25.
        foreach (float deg in new float[] { 22, -22, 0, 48, -48, 75, -75, 165, -165 })
        {
            var p = play.FloorAt(at + Quaternion.Euler(0, deg, 0) * fwd * Vector3.forward * 2.55f);
            if (Mathf.Abs(p.y - at.y) > .35f || Physics.CheckCapsule(p + Vector3.up * .26f, p + Vector3.up * 1.49f, .23f, ~4, QueryTriggerInteraction.Ignore) || !VisiblePoint(p + Vector3.up * 1.38f, 4.25f)) continue;
            bool solidFour = true;
            // All eight samples on a 0.27 ring must lie within 0.016 of the spot's floor height.
            for (int h = 0; h < 8 && solidFour; h++)
            {
                var q = p + Quaternion.Euler(0, 45 * h, 0) * Vector3.forward * .27f;
                solidFour = Mathf.Abs(play.FloorAt(q).y - p.y) < .016f;
            }
            if (solidFour) { spot = p; break; }
        }
        // If no spot is found, cameo resets to -1, so the search runs again next frame.
        if (spot == at) { cameo = -1; return; }
        sasha.position = StandingSurface(spot); FaceHero(1);
        sasha.gameObject.SetActive(true); cameoAge = 0; Burst(face.position - Vector3.up * .45f); play.Sound.Note(false); SayCameo();
        Debug.Log("MANUFACTORY_ALEXANDRA_VISIT " + (cameo + 1));
    }

    void SayCameo()
    {
        var line = play.Story.ArrivalBook.cameos[cameo];
        // The toast lasts for what remains of the 5 s, with a 0.05 s minimum.
        play.Toast("Александра, руководитель производства  ·  " + line, Mathf.Max(.05f, 5 - cameoAge));
        play.Sound.Say("sasha", line);
    }

    void FaceHero(float dt)
    {
        // She turns on the horizontal plane at up to 420 degrees per second. She ignores the hero
        // when closer than about 0.28.
        var look = OpeningPlay.Flat(play.Hero.Pos - sasha.position);
        if (look.sqrMagnitude > .08f) sasha.rotation = Quaternion.RotateTowards(sasha.rotation, Quaternion.LookRotation(look), dt * 420);
    }

    /// <summary>
    /// This restarts the shared spark pool at p.
    /// </summary>
    void Burst(Vector3 p) { burstAt = p; burstAge = 0; }

    static Transform Child(Transform parent, string name)
    {
        var t = new GameObject(name).transform; t.SetParent(parent, false); return t;
    }
    static Material Paint(Color c, float metal = 0, float emission = 0)
    {
        var m = new Material(Shader.Find("Standard")) { color = c };
        m.SetFloat("_Metallic", metal); m.SetFloat("_Glossiness", .33f);
        if (emission > 0) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * emission); }
        return m;
    }
    static Transform Piece(Transform parent, string n, Material m, Vector3 p, Vector3 s)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = n;
        // The collider is disabled before the deferred Destroy so decorative cubes never block
        // movement or rays, not even this frame.
        var col = o.GetComponent<Collider>(); col.enabled = false; UnityEngine.Object.Destroy(col);
        var t = o.transform; t.SetParent(parent, false); t.localPosition = p; t.localScale = s;
        o.GetComponent<Renderer>().sharedMaterial = m; return t;
    }
    /// <summary>
    /// This builds a 48-segment ring 0.092 thick around a hole of radius 0.108. Segments where i
    /// mod 4 is 1 or 2 reach 0.30 and the rest stay at 0.234, which makes 12 teeth. Four vertex
    /// rings (front outer, front hub, back outer, back hub) are joined per segment by front, back,
    /// outer-rim and inner-rim quads of 6 indices each.
    /// </summary>
    static void MakeGear(Transform parent, Material gold)
    {
        const int n = 48;
        const float outer = .30f, rootD = .234f, hub = .108f, zf = .046f, zb = -zf;
        var v = new Vector3[n * 4];
        var tri = new int[n * 24];
        int w = 0;
        void Q(int a0, int k, int l, int d0) { tri[w++] = a0; tri[w++] = k; tri[w++] = l; tri[w++] = a0; tri[w++] = l; tri[w++] = d0; }
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2 / n;
            float r = (i % 4 == 1 || i % 4 == 2) ? outer : rootD;
            var u = new Vector3(Mathf.Cos(a), Mathf.Sin(a));
            v[i] = u * r + Vector3.forward * zf;
            v[n + i] = u * hub + Vector3.forward * zf;
            v[2 * n + i] = u * r + Vector3.forward * zb;
            v[3 * n + i] = u * hub + Vector3.forward * zb;
            int j = (i + 1) % n;
            Q(i, j, n + j, n + i); Q(2 * n + j, 2 * n + i, 3 * n + i, 3 * n + j);
            Q(j, i, 2 * n + i, 2 * n + j); Q(n + i, n + j, 3 * n + j, 3 * n + i);
        }
        var m = new Mesh { name = "Flagpole gear • tenon and ring", vertices = v, triangles = tri };
        m.RecalculateNormals();
        parent.gameObject.AddComponent<MeshFilter>().sharedMesh = m;
        parent.gameObject.AddComponent<MeshRenderer>().sharedMaterial = gold;
    }
}
