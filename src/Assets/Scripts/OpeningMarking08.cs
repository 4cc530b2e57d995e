/*
 * Builds and runs a workshop bay scene: a marking line with conveyor, press head, drive drum,
 * lever and signal lamp, three disguised jars that turn into chasing enemies, and a stamp roll on
 * a high shelf. Story progress lives in the WorkshopMarking08 reached through State. This class
 * reads it, mirrors it into visibility through Sync, and calls play.Story.Store after each change
 * it makes. Input arrives through Act, Spell and ContextCast, and spark hits arrive through the
 * SparkContact event handled by Spark. Tick must run every frame to animate the lever, line, roll
 * flight, reveal wave, enemy chase and bites; Reset re-poses everything from State.
 */
using UnityEngine;

internal sealed class OpeningMarking08
{
    /// <summary>
    /// Health for this bay's fight only. Tick takes 14 per bite and refills it, and reaching zero
    /// respawns the hero at BayEntry with the value back at 100.
    /// </summary>
    internal float CombatHealth { get; private set; } = 100f;

    /// <summary>
    /// Every position built with W is a height above Floor rather than a world height.
    /// </summary>
    static readonly Vector3 SergioAt = W(85.05f, 0.00f, 106.55f);
    static readonly Vector3 BayEntry = W(83.75f, 0.00f, 105.45f);
    static readonly Vector3 RollAt = W(92.65f, 2.38f, 103.35f);
    static readonly Vector3 LoadAt = W(88.35f, 2.33f, 110.49f);
    static readonly Vector3 LeverAt = W(94.08f, 0.00f, 108.58f);
    /// <summary>
    /// Resting point of each enemy slot. Tick also uses it as the chase bound: x may move ±.86 from
    /// home, and z must stay between 105.55 and the home z.
    /// </summary>
    static readonly Vector3[] Homes =
    {
        W(87.70f, 0.50f, 108.44f),
        W(90.30f, 0.50f, 108.73f),
        W(93.17f, 0.50f, 108.44f)
    };

    /// <summary>
    /// World y and z of the conveyor deck. Unlike the W points, these are used directly, so line
    /// jars and belt slats sit at fixed world height.
    /// </summary>
    const float JarDeck = 16.879f;
    const float JarLane = 110.06f;
    const float Floor = 15.729f;
    /// <summary>
    /// Number of enemy slots looped over everywhere. The per-enemy arrays are sized with a literal
    /// 3, so this has to match them.
    /// </summary>
    const int Count = 3;
    const string TalkHint = "Поговорить с Сержио";
    const string Worker = "worker_kodov";
    const string Cleared =
        "Ни одного контрафактника. Можно и кофе выпить. Бдительно.";
    const string Relic = "Печать Основателя";

    static readonly Color Iron = new Color(.170f, .225f, .220f);
    static readonly Color Brass = new Color(.570f, .400f, .210f);
    static readonly Color Wood = new Color(.290f, .200f, .135f);
    static readonly Color Paper = new Color(.720f, .660f, .520f);
    static readonly Color Linen = new Color(.510f, .510f, .410f);
    static readonly Color Clay = new Color(.420f, .370f, .290f);
    static readonly Color Lid = new Color(.550f, .470f, .340f);
    static readonly Color Black = new Color(.081f, .065f, .083f);
    static readonly Color Violet = new Color(.710f, .350f, .830f);
    static readonly Color Green = new Color(.300f, .940f, .470f);
    static readonly Color Amber = new Color(.910f, .340f, .120f);

    readonly OpeningPlay play; readonly Transform root;
    readonly Transform roll, installed, lever, ram, drum, tape, wave;
    readonly WorkshopControls014.Control leverControl;
    readonly Renderer lamp; readonly Material material, glaze;
    readonly ProductionJar013 jars;
    /// <summary>
    /// Six jars that travel along the line. ProductionJar013Spec.MarkPosition works out each jar's
    /// offset and visibility from lineDistance.
    /// </summary>
    readonly ProductionJar013.View[] product = new ProductionJar013.View[6];
    readonly MaterialPropertyBlock paint = new MaterialPropertyBlock();
    readonly Transform face;
    readonly Transform[] masked = new Transform[3], live = new Transform[3];
    readonly Transform[] jaw = new Transform[3], crack = new Transform[3];
    /// <summary>
    /// Sixteen slats spaced evenly along a 5.28-long loop by FrameLine.
    /// </summary>
    readonly Transform[] burst = new Transform[3], belt = new Transform[16];
    readonly SphereCollider[] receiver = new SphereCollider[3];
    readonly Light lampLight;
    /// <summary>
    /// Start point of each enemy's burst. popAge is -1 while no burst plays; recoil is the seconds
    /// of knock-back left, which stops chasing and lifts the body.
    /// </summary>
    readonly Vector3[] popFrom = new Vector3[3];
    readonly float[] recoil = new float[3];
    readonly float[] popAge = new float[3];
    /// <summary>
    /// clock drives bobbing. lineDistance is how far the line has advanced. pullAge and revealAge
    /// are -1 when idle and otherwise the seconds since the roll pull or reveal wave began.
    /// </summary>
    float clock, lineDistance, biteCooldown, pullAge = -1f, revealAge = -1f;
    /// <summary>
    /// Lever pitch in degrees: -34 when stopped, 43 when running. Tick eases it toward the target.
    /// </summary>
    float leverAngle = -34f;
    /// <summary>
    /// Middle control point of the roll's flight, taken 1.4 above the hero when the pull starts.
    /// </summary>
    Vector3 pullVia;
    /// <summary>
    /// Set once the spell hint toast has shown. Reset sets it to State.briefed, so a reloaded,
    /// already briefed state does not repeat the toast.
    /// </summary>
    bool announcedRevelio;

    WorkshopMarking08 State => play.Story.Faculty.marking;
    internal bool Done { get { return State.Done; } }
    internal bool Running { get { return State.Running; } }
    internal bool MarkedOutput
    { get { return Running && ProductionJar013Spec.MarkHasOutput(lineDistance); } }
    internal int MovingJarCount { get { return product.Length; } }
    internal Transform LineJar(int i) { return product[i].Root; }
    internal Transform Face { get { return face; } }
    /// <summary>
    /// Gate for every interaction: the game is running in the open with no overlay or broom, the
    /// curtain has lifted, the faculty phase is Complete and packing is done.
    /// </summary>
    bool Available
    {
        get
        {
            return play.Ready && !play.IsInside && !play.Paused && !play.Journal
                && !play.Hero.Broom && play.Curtain < .001f
                && play.Story.Faculty.phase == FacultyPhase05.Complete
                && play.Story.Faculty.packing.Done;
        }
    }
    bool Idle { get { return Available && !play.Story.Talking; } }
    /// <summary>
    /// Axis-aligned box over the bay floor, plus a vertical check within 1.25 of Floor, so a hero
    /// on a level above or below is not counted.
    /// </summary>
    bool Bay
    {
        get
        {
            Vector3 h = play.Hero.Pos;
            return h.x >= 82.5f && h.x <= 97.55f && h.z >= 102.0f && h.z <= 111.95f
                && Mathf.Abs(h.y - Floor) < 1.25f;
        }
    }
    /// <summary>
    /// True only while the disguises are revealed and at least one enemy remains.
    /// </summary>
    internal bool InCombat
    { get { return Idle && Bay && State.revealed && State.Left > 0; } }
    /// <summary>
    /// Distance checks count only inside the bay, so standing close from outside the box fails.
    /// </summary>
    bool Within(Vector3 p, float d)
    { return Bay && OpeningPlay.Dist(play.Hero.Pos, p) <= d; }
    bool CanPullRoll
    {
        get
        {
            return Idle && Bay && State.briefed && !State.rollTaken
                && pullAge < 0f;
        }
    }
    /// <summary>
    /// Range is limited to 10 and needs a clear line from eye height. ~4 masks out only layer 2,
    /// and trigger colliders are ignored. With aimOnly false, standing within 1.88 is enough.
    /// Otherwise the roll must be in front of the camera and within .089 viewport units of screen
    /// centre; for example, a viewport point (.55,.52) gives .0029, which is below .0079 and
    /// passes.
    /// </summary>
    bool RollFocus(bool aimOnly)
    {
        if (!CanPullRoll) { return false; }
        Vector3 h = play.Hero.Pos;
        float d = OpeningPlay.Dist(h, RollAt);
        if (d > 10f) { return false; }
        if (Physics.Linecast(h + Vector3.up * 1.4f, RollAt, ~4,
            QueryTriggerInteraction.Ignore)) { return false; }
        if (!aimOnly && d <= 1.88f) { return true; }
        Vector3 v = play.Lens.Cam.WorldToViewportPoint(RollAt);
        return v.z > 0f && new Vector2(v.x - .5f, v.y - .5f).sqrMagnitude < .089f * .089f;
    }
    /// <summary>
    /// The lever works only after every enemy is gone and the roll has finished landing on the
    /// spindle, with the line stopped and the hero within 2.12.
    /// </summary>
    bool CanPullLever
    {
        get
        {
            return Idle && State.Left == 0 && State.rollTaken && !Running
                && pullAge < 0f && Within(LeverAt, 2.12f);
        }
    }
    /// <summary>
    /// Intro takes priority over Result. 0 means there is nothing to talk about.
    /// </summary>
    static int TalkId(WorkshopMarking08 s)
    {
        if (s.CanBegin(WorkshopMarking08.Intro)) { return WorkshopMarking08.Intro; }
        return s.CanBegin(WorkshopMarking08.Result) ? WorkshopMarking08.Result : 0;
    }

    /// <summary>
    /// Checks run in story order, so the first unmet step decides the text. The fight line shows
    /// the live count from State.Left.
    /// </summary>
    internal string Objective
    {
        get
        {
            WorkshopMarking08 s = State;
            if (!s.briefed) { return "Цех маркировки\n• Найти Сержио"; }
            if (s.Left > 0)
            {
                return "Цех маркировки\n• Найти подделки «Ревелио» (3)\n• Уничтожить Контрафактников: "
                    + s.Left;
            }
            if (!s.rollTaken)
            { return "Цех маркировки\n• Притянуть рулон марок «Акцио» с верхней полки"; }
            if (!Running) { return "Цех маркировки\n• Запустить маркировщик рычагом"; }
            return Done ? "Маркировка запущена  ·  " + Relic
                : "Цех маркировки\n• Поговорить с Сержио";
        }
    }

    /// <summary>
    /// Points at Sergio's face before briefing and while the line runs until Done. During the fight
    /// it picks the remaining enemy nearest by 3D squared distance. Before the reveal it points at
    /// a fixed spot among the jars.
    /// </summary>
    internal Vector3 ObjectivePoint
    {
        get
        {
            WorkshopMarking08 s = State;
            if (!s.briefed || (Running && !Done)) { return Face.position; }
            if (s.Left > 0)
            {
                if (!s.revealed) { return W(90.0f, 1.25f, 107.35f); }
                int pick = -1;
                float near = float.MaxValue;
                for (int i = 0; i < Count; i = i + 1)
                {
                    if (s.Defeated(i)) { continue; }
                    float d = (play.Hero.Pos - live[i].position).sqrMagnitude;
                    if (d < near) { pick = i; near = d; }
                }
                // If the loop finds no undefeated enemy, pick stays -1 and control falls through
                // to the roll and lever checks.
                if (pick >= 0) { return live[pick].position + Vector3.up * .5f; }
            }
            if (!s.rollTaken) { return RollAt; }
            return !Running ? LeverAt + Vector3.up : W(94.35f, 1.52f, 110.16f);
        }
    }

    /// <summary>
    /// Priority matches Act: talking, then the lever, then the roll. The roll hint accepts the
    /// close-range case.
    /// </summary>
    internal string Hint
    {
        get
        {
            if (!Idle || !Bay) { return ""; }
            if (TalkId(State) != 0 && Within(SergioAt, 2.65f)) { return TalkHint; }
            if (CanPullLever) { return "Потянуть рычаг"; }
            return RollFocus(false) ? ("Акцио — притянуть рулон марок") : "";
        }
    }

    /// <summary>
    /// Returns true only when something consumed the input.
    /// </summary>
    internal bool Act()
    {
        if (!Idle || !Bay) { return false; }
        int talk = TalkId(State);
        if (talk != 0 && Within(SergioAt, 2.65f))
        { return play.BeginFaculty(talk); }
        // PullLever changes State first, so Sync turns the lamp green. lineDistance restarts at 0
        // and FrameLine places the jars at once, without waiting for the next Tick.
        if (CanPullLever && State.PullLever())
        {
            lineDistance = 0f;
            Sync();
            FrameLine();
            play.Sound.Note(false);
            play.Toast("Линия запущена: 4/5  ·  Реликвия: " + Relic, 3.2f);
            play.Story.Store();
            return true;
        }
        return RollFocus(false) && PullRoll();
    }

    /// <summary>
    /// Only spell 3 is handled, and only after briefing while enemies remain. It returns true even
    /// when mana is short, so the press still counts as handled.
    /// </summary>
    internal bool Spell(int number)
    {
        if (number != 3 || !Idle || !Bay || !State.briefed || State.Left == 0)
        { return false; }
        if (!play.SpendFacultyMana(6f)) { return true; }
        // The wave plays on every paid cast, whether or not Reveal changes anything. The first
        // successful reveal gives each enemy .43 s of recoil, so it hops and holds still.
        revealAge = 0f;
        wave.position = new Vector3(play.Hero.Pos.x, Floor + .032f, play.Hero.Pos.z);
        play.Sound.Note(true);
        if (State.Reveal())
        {
            for (int i = 0; i < Count; i = i + 1) { recoil[i] = .43f; }
            Sync();
            play.Story.Store();
        }
        return true;
    }

    /// <summary>
    /// Context casting needs the roll aimed near screen centre; being close is not enough.
    /// </summary>
    internal bool ContextCast() { return RollFocus(true) && PullRoll(); }

    /// <summary>
    /// Costs 5 mana. A short balance still returns true with nothing happening, and false comes
    /// back only when State refuses the roll. pullAge 0 starts the flight in Tick, and Sync keeps
    /// the shelf roll visible while the spindle roll and tape stay hidden until it lands.
    /// </summary>
    bool PullRoll()
    {
        if (!play.SpendFacultyMana(5f)) { return true; }
        if (!State.TakeRoll()) { return false; }
        pullAge = 0f;
        pullVia = play.Hero.Pos + Vector3.up * 1.4f;
        play.Sound.Note(false);
        play.Story.Store();
        Sync();
        return true;
    }

    /// <summary>
    /// Handles a spark hitting any registered receiver. Hits on colliders that are not one of this
    /// bay's receivers, or on disabled ones, are ignored. State.Contact decides whether the hit
    /// counts.
    /// </summary>
    void Spark(SphereCollider target)
    {
        if (!InCombat) { return; }
        int i = System.Array.IndexOf(receiver, target);
        if (i < 0 || !target.enabled || !State.Contact(i)) { return; }
        recoil[i] = .30f;
        // A defeat starts the burst .39 above the body. Sync then hides the body and disables its
        // receiver. The last defeat also plays Sergio's line as a toast and as voice.
        if (State.Defeated(i))
        {
            popFrom[i] = live[i].position + Vector3.up * .39f;
            popAge[i] = 0f;
            if (State.Left == 0)
            {
                play.Toast("Сержио  ·  " + Cleared, 4.0f);
                play.Sound.Say(Worker, Cleared);
            }
        }
        Sync();
        play.Story.Store();
    }

    /// <summary>
    /// The core cylinder is turned 90° about z so its axis lies along x. The flanges and hubs sit
    /// at ±.14 and ±.152. Sixteen plates wrap the rim every 22.5° at radius .324, alternating
    /// colours.
    /// </summary>
    void BuildReel(Transform p)
    {
        Drum(p, Vector3.zero, .326f, .27f, Paper).localRotation =
            Quaternion.Euler(0f, 0f, 90f);
        for (int side = -1; side <= 1; side += 2)
        {
            Drum(p, new Vector3(side * .14f, 0f, 0f), .316f, .021f, Linen)
                .localRotation = Quaternion.Euler(0f, 0f, 90f);
            Drum(p, new Vector3(side * .152f, 0f, 0f), .094f, .020f, Wood)
                .localRotation = Quaternion.Euler(0f, 0f, 90f);
        }
        for (int k = 0; k < 16; k = k + 1)
        {
            float a = k * 22.5f; Vector3 ap = Quaternion.Euler(a, 0f, 0f) * new Vector3(0f, 0f, .324f);
            Box(p, ap, new Vector3(.216f, .118f, .013f),
                k % 2 == 0 ? Linen : Paper).localRotation = Quaternion.Euler(a, 0f, 0f);
        }
    }

    /// <summary>
    /// Four strokes make the mark. The authentic one uses 0, 90, 180 and 270°. The fake adds
    /// i*13-17, giving -17, 86, 189 and 292°.
    /// </summary>
    Transform InspectionJar(string name, Vector3 at, bool authentic)
    {
        ProductionJar013.View view = jars.Create(root, name, true);
        view.Root.position = at; view.State(1f, true, true, 0f);
        Transform mark = Node(view.Root, authentic ? "Честный знак" : "Кривая имитация знака",
            new Vector3(0f, .06f, -.078f));
        Color c = authentic ? new Color(.91f, .86f, .69f) : new Color(.24f, .13f, .24f);
        for (int i = 0; i < 4; i = i + 1)
        {
            float a = (i * 90 + (authentic ? 0 : i * 13 - 17));
            Quaternion q = Quaternion.Euler(0f, 0f, a);
            Box(mark, q * new Vector3(0f, .010f, -.001f), new Vector3(.013f,.004f,.003f), c)
                .localRotation = q * Quaternion.Euler(0f, 0f, 45f);
        }
        return view.Root;
    }

    /// <summary>
    /// Builds the enemy body under m and returns the upper-jaw node, which Tick rotates to make it
    /// bite.
    /// </summary>
    Transform Mimic(Transform m)
    {
        Drum(m, new Vector3(0f, .21f, 0f), .29f, .37f, Clay);
        Drum(m, new Vector3(0f, .42f, 0f), .31f, .078f, Lid);
        Ball(m, new Vector3(0f, .49f, .043f), new Vector3(.57f, .30f, .51f), Black);
        Transform jaw = Node(m, "Верхняя челюсть", new Vector3(0f, .56f, -.14f));
        Drum(jaw, new Vector3(0f, .020f, .14f), .31f, .10f, Clay);
        Drum(jaw, new Vector3(0f, .090f, .14f), .33f, .065f, Lid);
        for (int side = -1; side <= 1; side += 2)
        {
            Ball(jaw, new Vector3(side * .113f, .025f, .408f),
                new Vector3(.076f, .058f, .038f), Violet, true);
            for (int k = 0; k <= 2; k = k + 1)
            {
                Box(m, new Vector3(side * (.058f + k * .064f), .463f, .283f - k * .025f),
                    new Vector3(.027f, .079f, .035f), Paper)
                    .localRotation = Quaternion.Euler(6f, 0f, side * (5 + k * 7));
            }
            for (int t = 0; t < 3; t = t + 1)
            {
                Ball(m, new Vector3(side * (.280f + t * .033f), .086f, -.19f + t * .178f),
                    new Vector3(.24f, .12f, .105f), Black).localRotation =
                    Quaternion.Euler(0f, side * (t - 1) * 22f, side * 12);
            }
        }
        return jaw;
    }

    /// <summary>
    /// Only the main body keeps its collider. Bands sit at .08 and h-.04. Three straps go on the
    /// front face at -z*.507, just past the half-depth, so they show in front of it.
    /// </summary>
    void Crate(Transform n, float w, float h, float z)
    {
        Box(n, new Vector3(0f, h * .48f, 0f), new Vector3(w, h * .96f, z), Wood, true);
        foreach (float y in new[] { .08f, h - .04f })
        {
            Box(n, new Vector3(0f, y, 0f), new Vector3(w + .045f, .082f, z + .04f), Linen);
        }
        for (int i = -1; i <= 1; i = i + 1)
        {
            Box(n, new Vector3(i * w * .29f, h * .53f, -z * .507f),
                new Vector3(w * .08f, h * .66f, .035f), Brass);
        }
    }

    /// <summary>
    /// direction -1 builds the intake cover and +1 the output cover. The end wall goes at x ±.28 on
    /// that same side.
    /// </summary>
    void TransferCover(float x, int direction)
    {
        Transform t = Node(root, direction < 0 ? "Приём закрытых банок"
            : "Выдача промаркированных банок", new Vector3(x, JarDeck, JarLane));
        Box(t, new Vector3(0f, .202f, 0f), new Vector3(.59f, .044f, .39f), Iron);
        foreach (int s in new[] { -1, 1 })
        { Box(t, new Vector3(0f, .092f, s * .18f), new Vector3(.59f, .19f, .032f), Iron); }
        Box(t, new Vector3(direction * .28f, .092f, 0f), new Vector3(.028f, .19f, .36f), Iron);
    }

    /// <summary>
    /// Every pose here depends only on lineDistance, so it can be called at any time. The drum
    /// turns 240° and the spindle roll 180° for every .88 of travel. Slat i sits at 87.32 +
    /// Repeat(i*.33 + d, 5.28), so slats wrap around the loop.
    /// </summary>
    void FrameLine()
    {
        float d = lineDistance;
        drum.localRotation = Quaternion.Euler(0f, 0f, -(d / .88f) * 240f);
        installed.localRotation = Quaternion.Euler((d / .88f) * 180f, 0f, 0f);
        float period = 5.28f / belt.Length;
        for (int i = 0; i < belt.Length; i = i + 1)
        {
            belt[i].position = new Vector3(87.32f + Mathf.Repeat(i * period + d, 5.28f),
                Floor + 1.143f, JarLane);
        }
        // pump is 1 when d-2.90 lands on a multiple of .88 and falls to 0 within .111 either side.
        // For d=2.95, phase is .05 and pump is .55, which lowers the ram part of the way from .2
        // toward .061.
        float phase = Mathf.Repeat(d - 2.90f, .88f);
        float pump = Running ? Mathf.Clamp01(1f - Mathf.Min(phase, .88f - phase) * 9f) : 0f;
        ram.localPosition = new Vector3(0f, Mathf.Lerp(.2f, .061f, pump), 0f);
        for (int i = 0; i < product.Length; i = i + 1)
        {
            ProductionJar013.View view = product[i]; float offset;
            bool visible = ProductionJar013Spec.MarkPosition(d, i, out offset);
            view.Root.position = new Vector3(offset, JarDeck, JarLane);
            // A jar shows a label only while the line runs, the jar is visible, and the spec says
            // its offset has passed the marking point.
            view.SetLabelled(Running && visible && ProductionJar013Spec.Marked(offset));
            Show(view.Root, visible);
        }
    }

    /// <summary>
    /// Shards fly out in directions stepped 2.39996 rad apart, at 1.8 per second. Their height is
    /// age*(1.9-3.8*age), which peaks at .24 around age .25 and is back to zero at .5. They shrink
    /// to nothing at .54, when the burst hides and popAge returns to -1.
    /// </summary>
    void FrameBurst(int i, float dt)
    {
        float age = popAge[i] += dt; Transform b = burst[i];
        bool visible = age < .54f; Show(b, visible);
        if (!visible) { popAge[i] = -1f; return; }
        b.position = popFrom[i];
        for (int k = 0; k < b.childCount; k = k + 1)
        {
            float a = k * 2.39996f; Transform shard = b.GetChild(k);
            shard.localPosition = new Vector3(Mathf.Cos(a) * age * 1.8f,
                age * (1.9f - age * 3.8f), Mathf.Sin(a) * age * 1.8f);
            shard.localScale = new Vector3(.13f, .084f, .095f) * (1f - age / .54f);
        }
    }

    /// <summary>
    /// Mirrors State into the scene. The jar disguises show until the reveal. A body, and its spark
    /// receiver, are live only while revealed and not defeated. The shelf roll stays visible during
    /// the flight, and the spindle roll and tape appear once pullAge is back to -1.
    /// </summary>
    void Sync()
    {
        leverControl.SetPilot(Running);
        for (int i = 0; i < Count; i = i + 1)
        {
            bool alien = State.revealed && !State.Defeated(i);
            Show(masked[i], !State.revealed); Show(live[i], alien);
            Show(crack[i], alien && State.Wounded(i));
            receiver[i].enabled = alien;
        }
        Show(roll, !State.rollTaken || pullAge >= 0f);
        Show(installed, State.rollTaken && pullAge < 0f);
        Show(tape, State.rollTaken && pullAge < 0f);
        Color c = Running ? Green : Amber; Tint(lamp, c, true);
        lampLight.color = c; lampLight.intensity = Running ? 1.35f : .27f;
    }

    /// <summary>
    /// Throws InvalidOperationException if the shared material can't be loaded. Every built part
    /// uses either that material or its emissive copy, glaze.
    /// </summary>
    internal OpeningMarking08(OpeningPlay game, Transform env)
    {
        play = game;
        root = Node(null, "Цех маркировки • Сержио и рабочая линия", Vector3.zero);
        root.SetParent(env, true);
        material = Resources.Load<Material>("Opening/Tone_Standard");
        if (!material) { throw new System.InvalidOperationException("Missing Opening/Tone_Standard"); }
        jars = new ProductionJar013(material);
        glaze = new Material(material) { name = "Marking08 • opal and spell glints" };
        glaze.EnableKeyword("_EMISSION");
        // Atan2(x,z) gives Sergio a yaw facing BayEntry. Here look is (-1.30, -1.10), so the yaw
        // is about -130°.
        Vector3 look = BayEntry - SergioAt;
        face = OpeningSergio08.Create(root, SergioAt, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
        Transform post = Node(root, "Ящик у контрольного поста", W(85.15f, 0f, 107.6f));
        Crate(post, .98f, .68f, .71f);
        for (int i = 0; i < Count; i = i + 1)
        {
            Transform stand = Node(root, "Площадка банок", Homes[i] - Vector3.up * .5f);
            Crate(stand, 1.48f, .5f, .61f);
            masked[i] = InspectionJar("Банка в покое", Homes[i], false);
            // The control sample goes .49 to the right of each jar, except the middle one, which
            // goes .49 to the left.
            InspectionJar("Контрольный образец",
                Homes[i] + Vector3.right * (i == 1 ? -.49f : .49f), true);
            live[i] = Node(root, "Контрафактник " + (i + 1), Homes[i]);
            jaw[i] = Mimic(live[i]);
            crack[i] = Node(live[i], "Трещина после удара", new Vector3(0f, .17f, .3f));
            Box(crack[i], new Vector3(-.032f, .083f, -.008f), new Vector3(.02f, .135f, .017f),
                Violet, false, true).localRotation = Quaternion.Euler(0f, 0f, 33f);
            Box(crack[i], new Vector3(-.022f, -.018f, -.006f), new Vector3(.023f, .118f, .016f),
                Violet, false, true).localRotation = Quaternion.Euler(0f, 0f, -45f);
            Box(crack[i], new Vector3(-.04f, -.102f, -.008f), new Vector3(.019f, .075f, .018f),
                Violet, false, true).localRotation = Quaternion.Euler(0f, 0f, 35f);
            // The trigger sphere has radius .47 and is raised .42. Registering it with play.Magic
            // is what lets spark contacts reach Spark.
            SphereCollider hit = live[i].gameObject.AddComponent<SphereCollider>();
            hit.isTrigger = true; hit.radius = .47f; hit.center = Vector3.up * .42f;
            receiver[i] = hit;
            play.Magic.AddSparkReceiver(hit);
            burst[i] = Node(root, "Распалась подделка", Homes[i]);
            // Seven shards alternate between glowing violet and plain lid colour. FrameBurst moves
            // and scales them.
            for (int k = 0; k < 7; k = k + 1)
            {
                Ball(burst[i], Vector3.zero, new Vector3(.13f, .084f, .095f),
                    k % 2 == 0 ? Violet : Lid, k % 2 == 0);
            }
        }
        // The shelf's origin sits on the floor below RollAt. Its boards are at .49, 1.21 and 1.99.
        Transform shelf = Node(root, "Верхняя полка", RollAt - Vector3.up * 2.38f);
        for (int side = -1; side <= 1; side += 2)
        { Box(shelf, new Vector3(side * .66f, 1f, 0f), new Vector3(.085f, 2f, .34f), Wood); }
        foreach (float y in new[] { .49f, 1.21f, 1.99f })
        { Box(shelf, new Vector3(0f, y, 0f), new Vector3(1.43f, .09f, .56f), Wood, true); }
        for (int side = -1; side <= 1; side += 2)
        {
            ProductionJar013.View spare = jars.Create(shelf, "Запасная тара", false);
            spare.Root.localPosition = new Vector3(side * .37f, 1.255f, 0f);
            spare.State(0f, true, false, 0f);
        }
        roll = Node(root, "Рулон марок • полка", RollAt); BuildReel(roll);
        installed = Node(root, "Рулон марок • шпиндель", LoadAt); BuildReel(installed);
        Box(root, new Vector3(90.02f, 16.79f, JarLane), new Vector3(5.78f, .12f, .39f), Iron);
        Box(root, new Vector3(89.96f, 16.863f, JarLane), new Vector3(5.64f, .026f, .35f),
            new Color(.12f, .17f, .155f));
        // Slats are created at the origin; FrameLine puts them in place.
        for (int i = 0; i < belt.Length; i = i + 1)
        { belt[i] = Box(root, Vector3.zero, new Vector3(.055f, .012f, .334f), Brass); }
        for (int i = 0; i < product.Length; i = i + 1)
        {
            (product[i] = jars.Create(root, "Тара на маркировке · " + i, true))
                .State(1f, true, false, 0f);
        }
        TransferCover(87.22f, -1);
        TransferCover(92.7f, 1);
        Transform head = Node(root, "Маркировочная головка", new Vector3(90.22f, JarDeck, JarLane));
        for (int side = -1; side <= 1; side += 2)
        { Box(head, new Vector3(side * .22f, .3f, .22f), new Vector3(.09f, .6f, .1f), Iron); }
        Box(head, new Vector3(0f, .59f, .07f), new Vector3(.56f, .09f, .46f), Iron);
        Box(head, new Vector3(0f, .631f, -.102f), new Vector3(.11f, .17f, .11f), Iron);
        ram = Node(head, "Ход пресса", Vector3.zero);
        Box(ram, new Vector3(0f, .27f, -.102f), new Vector3(.063f, .496f, .043f), Brass);
        Box(ram, new Vector3(0f, 0f, -.103f), new Vector3(.102f, .063f, .048f), Iron);
        drum = Node(root, "Приводной барабан", new Vector3(94.39f, 17.5f, 109.75f));
        Drum(drum, Vector3.zero, .27f, .14f, Iron).localRotation = Quaternion.Euler(90f, 0f, 0f);
        for (int t = 0; t < 8; t = t + 1)
        {
            Box(drum, Quaternion.Euler(0f, 0f, t * 45) * new Vector3(0f, .2f, -.09f),
                new Vector3(.066f, .092f, .036f), t % 2 == 0 ? Brass : Wood)
                .localRotation = Quaternion.Euler(0f, 0f, t * 45);
        }
        tape = Node(root, "Лента от шпинделя", new Vector3(89.12f, 18.07f, 110.39f));
        Box(tape, Vector3.zero, new Vector3(1.18f, .09f, .13f), Paper).localRotation =
            Quaternion.Euler(0f, 0f, -21f);
        // The lever handle is rotated only by Reset and Tick. SetPilot in Sync tracks Running.
        leverControl = WorkshopControls014.Lever(root, "Пусковой рычаг маркировки", LeverAt,
            .89f, .5f, 0f, false);
        lever = leverControl.Handle;
        Transform signal = Node(root, "Сигнальная лампа маркировки", new Vector3(94.77f, 18.44f, 110.3f));
        Box(signal, new Vector3(0f, -.19f, 0f), new Vector3(.15f, .35f, .14f), Iron);
        Drum(signal, new Vector3(0f, -.02f, 0f), .17f, .11f, Brass);
        lamp = Ball(signal, new Vector3(0f, .14f, 0f), new Vector3(.23f, .25f, .23f), Amber, true)
            .GetComponent<Renderer>();
        lampLight = signal.gameObject.AddComponent<Light>();
        lampLight.type = LightType.Point;
        lampLight.range = 2.15f;
        lampLight.shadows = LightShadows.None;
        // Forty-eight segments on a unit circle. Tick grows the ring by scaling wave.
        wave = Node(root, "Волна Ревелио", W(90f, .02f, 106f));
        for (int u = 0; u < 48; u = u + 1)
        {
            float a = u * 2 * Mathf.PI / 48f;
            Box(wave, new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)), new Vector3(.081f, .041f, .027f),
                Violet, false, true).localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
        }
        // Subscribed before Reset, which then poses everything to match the loaded State.
        play.Magic.SparkContact += Spark;
        Reset();
    }

    /// <summary>
    /// Clears transient animation and places every part to match State. When the line is already
    /// running, lineDistance restarts at 5.385 instead of 0, and the lever snaps straight to its
    /// end angle.
    /// </summary>
    internal void Reset()
    {
        clock = 0f; lineDistance = Running ? 5.385f : 0f;
        pullAge = revealAge = -1f; biteCooldown = 0f; CombatHealth = 100f;
        announcedRevelio = State.briefed;
        leverAngle = Running ? 43 : -34; lever.localRotation =
            Quaternion.Euler(leverAngle, 0f, 0f);
        roll.position = RollAt; roll.rotation = Quaternion.identity;
        for (int i = 0; i < Count; i = i + 1)
        {
            live[i].position = Homes[i]; live[i].rotation = Quaternion.identity;
            jaw[i].localRotation = Quaternion.identity;
            popAge[i] = -1f; recoil[i] = 0f; Show(burst[i], false);
        }
        Show(wave, false); Sync(); FrameLine();
    }

    /// <summary>
    /// Returns early when the game isn't running in the open, which freezes clock and every
    /// animation.
    /// </summary>
    internal void Tick(float dt)
    {
        if (!play.Ready || play.IsInside || play.Paused || play.Journal) { return; }
        clock = clock + dt;
        if (Idle && Bay && State.briefed && !announcedRevelio)
        {
            announcedRevelio = true; play.Sound.Note(false);
            play.Toast("Ревелио [3] — найти подделки", 3.5f);
        }
        // At 340° per second, the full 77° swing takes about .23 s.
        leverAngle = Mathf.MoveTowards(leverAngle, Running ? 43f : -34f, dt * 340f);
        lever.localRotation = Quaternion.Euler(leverAngle, 0f, 0f);
        if (Running) { lineDistance = ProductionJar013Spec.MarkAdvance(lineDistance, dt); FrameLine(); }
        // The roll follows a quadratic Bézier from RollAt through pullVia to LoadAt over .94 s. A
        // sine arc up to .92 is added at the midpoint. At p=1, Sync swaps the flying roll for the
        // installed one.
        if (pullAge >= 0f)
        {
            pullAge = pullAge + dt; float p = Mathf.Clamp01(pullAge / .94f);
            Vector3 toAim = Vector3.Lerp(RollAt, pullVia, p);
            Vector3 toLoad = Vector3.Lerp(pullVia, LoadAt, p);
            roll.position = Vector3.Lerp(toAim, toLoad, p)
                + Vector3.up * (.92f * Mathf.Sin(p * Mathf.PI));
            roll.rotation = Quaternion.Euler(0f, p * 355f, p * 265f);
            if (p >= 1f) { pullAge = -1f; Sync(); }
        }
        if (revealAge >= 0f)
        {
            // The ring scale grows from .46 at 10.6 per second and hides at .74 s, when it reaches
            // about 8.3.
            revealAge = revealAge + dt; Show(wave, revealAge < .74f);
            wave.localScale = new Vector3(.46f + revealAge * 10.6f, 1f,
                .46f + revealAge * 10.6f);
            if (revealAge >= .74f) { revealAge = -1f; }
        }
        bool inFight = InCombat;
        biteCooldown = Mathf.Max(0f, biteCooldown - dt);
        // Health refills at 12 per second outside the fight. Inside the fight it refills at 2 per
        // second, and only once the bite cooldown has run out.
        if (!inFight || biteCooldown <= 0f)
        { CombatHealth = Mathf.Min(100f, CombatHealth + dt * (inFight ? 2f : 12f)); }
        for (int i = 0; i < Count; i = i + 1)
        {
            if (popAge[i] >= 0f) { FrameBurst(i, dt); }
            if (!live[i].gameObject.activeSelf) { continue; }
            recoil[i] = Mathf.Max(0f, recoil[i] - dt);
            Vector3 at = live[i].position;
            Vector3 chase = OpeningPlay.Flat(play.Hero.Pos - at);
            // Chasing happens only without recoil and at a flat squared distance between 1.55 and
            // 43, about 1.25 to 6.6 units. Speed is .91, or 1.27 when wounded. The clamps keep
            // each enemy near its home.
            if (inFight && recoil[i] <= 0f
                && chase.sqrMagnitude > 1.55f
                && chase.sqrMagnitude < 43f)
            {
                Vector3 next = at + chase.normalized
                    * dt * (State.Wounded(i) ? 1.27f : .91f);
                at.x = Mathf.Clamp(next.x, Homes[i].x - .86f, Homes[i].x + .86f);
                at.z = Mathf.Clamp(next.z, 105.55f, Homes[i].z);
            }
            // A bite needs a squared distance under 1.94, the hero not rolling, and the shared
            // cooldown at zero, so only one enemy bites per .85 s. At 14 damage, the eighth bite
            // from 100 takes health below zero.
            if (inFight && chase.sqrMagnitude < 1.94f && play.Hero.RollPhase <= 0f
                && biteCooldown <= 0f)
            {
                biteCooldown = .85f; CombatHealth = CombatHealth - 14; play.Lens.Kinetic =
                    Mathf.Max(play.Lens.Kinetic, .17f);
                // Respawns the hero at BayEntry facing +x with full health. The return ends this
                // Tick, so the remaining enemies skip their update this frame.
                if (CombatHealth <= 0f)
                {
                    CombatHealth = 100f; play.Hero.Spawn(
                        play.FloorAt(BayEntry), Vector3.right);
                    play.Lens.Orient(Vector3.right, 2.5f);
                    play.Lens.Frame(play.Hero, null, false, dt, false);
                    play.Toast("Снова у входа в цех", 2.5f); return;
                }
            }
            // at.y is rebuilt every frame, so the bob never drifts. The base height 16.259 is
            // Floor+.53, and recoil adds up to .35 on top. The i*1.37 term puts the enemies out of
            // step.
            float f = clock * (State.Wounded(i) ? 7f : 5.6f) + i * 1.37f;
            at.y = 16.259f + .22f * Mathf.Abs(Mathf.Sin(f))
                + .35f * recoil[i];
            live[i].position = at;
            if (chase.sqrMagnitude > .02f)
            { live[i].rotation = Quaternion.LookRotation(chase); }
            jaw[i].localRotation = Quaternion.Euler(-6f - 24f * Mathf.Abs(Mathf.Sin(f)),
                -7f * recoil[i], 5f * Mathf.Sin(f));
        }
    }

    /// <summary>
    /// Adds Floor to y, so scene points are written as heights above the bay floor.
    /// </summary>
    static Vector3 W(float x, float y, float z)
    { return new Vector3(x, Floor + y, z); }
    /// <summary>
    /// With a null parent, the local position is the world position.
    /// </summary>
    static Transform Node(Transform p, string name, Vector3 pos)
    { Transform t = new GameObject(name).transform; t.SetParent(p, false); t.localPosition = pos; return t; }
    /// <summary>
    /// SetActive is called only when the state actually changes.
    /// </summary>
    static void Show(Transform t, bool visible)
    { if (t.gameObject.activeSelf != visible) { t.gameObject.SetActive(visible); } }
    Transform Box(Transform p, Vector3 at, Vector3 size, Color c, bool solid = false, bool lit = false)
    { return Part(p, PrimitiveType.Cube, at, size, c, solid, lit); }
    Transform Ball(Transform p, Vector3 at, Vector3 size, Color c, bool lit = false)
    { return Part(p, PrimitiveType.Sphere, at, size, c, false, lit); }
    /// <summary>
    /// The cylinder primitive is one unit wide and two tall, so the scale is radius*2 across and
    /// h*.5 in height.
    /// </summary>
    Transform Drum(Transform p, Vector3 at, float radius, float h, Color c)
    { return Part(p, PrimitiveType.Cylinder, at, new Vector3(radius*2, h*.5f, radius*2), c); }
    Transform Part(Transform p, PrimitiveType type, Vector3 at, Vector3 size,
        Color c, bool solid = false, bool lit = false)
    {
        GameObject o = GameObject.CreatePrimitive(type);
        // Non-solid parts lose their collider. It is disabled first because Destroy only takes
        // effect at the end of the frame.
        Collider col = o.GetComponent<Collider>(); if (!solid && col) { col.enabled = false; Object.Destroy(col); }
        Transform t = o.transform; t.SetParent(p, false); t.localPosition = at; t.localScale = size;
        Tint(o.GetComponent<Renderer>(), c, lit); return t;
    }
    /// <summary>
    /// Every part shares material or glaze, and the per-renderer colour comes from a reused
    /// property block that is cleared each call. Emission at .86 of the colour is set only for
    /// glaze.
    /// </summary>
    void Tint(Renderer r, Color c, bool lit)
    {
        r.sharedMaterial = lit ? glaze : material; paint.Clear();
        paint.SetColor("_Color", c);
        if (lit) { paint.SetColor("_EmissionColor", c * .86f); }
        r.SetPropertyBlock(paint);
    }
    /// <summary>
    /// Spark unsubscription and receiver removal are skipped when play.Magic is already gone. Then
    /// the scene root, the jar resources and the glaze copy are released.
    /// </summary>
    internal void Dispose()
    {
        if (play.Magic)
        {
            play.Magic.SparkContact -= Spark;
            foreach (SphereCollider item in receiver) { play.Magic.RemoveSparkReceiver(item); }
        }
        if (root) { Object.Destroy(root.gameObject); } jars.Dispose();
        if (glaze) { Object.Destroy(glaze); }
    }
}
