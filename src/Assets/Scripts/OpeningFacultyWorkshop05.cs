/*
 * Runs a two-bay workshop stage: a brewing bay (x 34 to 50) and a filling bay (x 50 to 66), both
 * on the floor at height 15.729. Lasting progress lives in play.Story.Faculty; this class keeps
 * only animation, combat and timer state in fields. Sync maps that progress onto prop and actor
 * visibility, and Save runs Sync and then stores the story. Each frame, Tick advances animations,
 * fires proximity and timer triggers, moves the shades and drains hero health. Focus picks the
 * current interaction target as a banded id, and Hint and Act both dispatch on it; Dispose must
 * run to drop the spark subscription.
 */
using System.Collections;
using System;
using UnityEngine;

public sealed partial class OpeningFacultyWorkshop05
{
    /// <summary>
    /// Interaction ids are a band base plus an index, so Ingredient + 2 = 32 is the third source.
    /// Gear (50) also serves as the x boundary between the two bays in InBay.
    /// </summary>
    const int Npc = 10;
    const int Burn = 20;
    const int Ingredient = 30;
    const int Lever = 40;
    const int Gear = 50;
    /// <summary>
    /// Indexed by recipe step. Objective clamps the index because p.recipe reaches 4 once all four
    /// are in.
    /// </summary>
    static readonly string[] Food = { "табачный лист", "патока", "глицерин", "аромат" };
    static readonly string[] PullHint = { "Акцио — мешок табачного листа", "Акцио — бочонок патоки", "Акцио — бутыль глицерина", "Акцио — банка аромата «Дыня с мятой»" };
    /// <summary>
    /// Indexed by (int)Phase, so the entries follow the FacultyPhase05 values in order; a phase
    /// value above 15 would index past the end.
    /// </summary>
    static readonly string[] Tasks = { "Осмотреть цех варки", "Отбиться от Безвкусников", "Осмотреть цех варки", "Поговорить с Макваргалл", "Разжечь обе топки", "Заложить по рецепту", "Запустить варку рычагом", "Профессор Макваргалл", "Осмотреть цех фасовки", "Отбиться от Безвкусников", "Поговорить со Снайпом", "Найти шестерни", "Отдать шестерни Снайпу", "Запустить дозатор рычагом", "Профессор Снайп", "Фасовка запущена" };
    readonly OpeningPlay play;
    readonly OpeningFaculty05 victoria;
    readonly OpeningFaculty05 severin;
    readonly FacultyProps05 art;
    /// <summary>
    /// gearPullAge of -1 means no shelf-gear pull is animating; zero or more is the seconds
    /// elapsed.
    /// </summary>
    float clock, revealAge, resultAge, thiefAge, dropAge, aromaCooldown, puffAge, puffScale, gearPullAge = -1, pullAge;
    Vector3 shelfHome, pullFrom, pullTo;
    bool returnFood;
    Transform puff, flight;
    float health = 100;
    /// <summary>
    /// -1 means no ingredient is in flight; otherwise it is the source index being animated.
    /// </summary>
    int flyingItem = -1;
    /// <summary>
    /// Per-foe arrays for the four shades; index 3 is the thief that carries gear 2.
    /// </summary>
    readonly float[] hp = new float[4], stun = new float[4];
    /// <summary>
    /// Starts at an impossible phase, so the first Sync treats whatever phase is current as a
    /// change.
    /// </summary>
    FacultyPhase05 visualPhase = (FacultyPhase05)(-1);
    /// <summary>
    /// Walking pickup range for ground gears 0 and 2. Gear 1 is pulled by aim instead.
    /// </summary>
    const float GroundGearReach = 3.1f;
    const float SparkDamage = 17;

    public OpeningFacultyWorkshop05(OpeningPlay g, GameObject env, OpeningFaculty05[] actors)
    {
        play = g;
        victoria = Array.Find(actors, a => a.npcId == "victoria");
        severin = Array.Find(actors, a => a.npcId == "severin");
        // Throws unless the array holds exactly these two actors; the Unity object bool checks
        // catch a missing id.
        if (actors.Length != 2 || !victoria || !severin) throw new InvalidOperationException("Stage 05 requires exactly Victoria and Severin");
        victoria.Bind(this); severin.Bind(this);
        art = new FacultyProps05(env.transform, g.Magic, !victoria.HasCat);
        // Captured before Reset runs, because Reset and the pull animation both send gear 1 back
        // here.
        shelfHome = art.gear[1].position;
        victoria.SupplyCat(art.cat);
        // Subscribed here and removed in Dispose.
        g.Magic.SparkContact += Spark;
        Reset();
    }

    public void Dispose()
    {
        // Checks that Magic still exists before unsubscribing, since it may be gone at teardown.
        if (play.Magic) play.Magic.SparkContact -= Spark;
        art.Dispose(play.Magic);
    }

    public Transform Face(string who) { return who == "victoria" ? victoria.Eyes : who == "severin" ? severin.Eyes : null; }
    public bool BurnerFireVisible(int index, Camera camera) { return art.boil.FireVisible(index, camera); }
    public float BurnerSteamOutput(int index) { return art.boil.SteamOutput(index); }
    public bool Available
    {
        get
        {
            // Hero is outdoors, the game is unpaused, the journal is shut, the hero is off the
            // broom, the curtain is fully open, and the hero stands within 2.5 of the workshop
            // floor height.
            return play.Ready && !play.IsInside && !play.Paused && !play.Journal && !play.Hero.Broom && play.Curtain < 0.001f &&
                Mathf.Abs(play.Hero.Pos.y - 15.729f) < 2.5f;
        }
    }
    bool Idle { get { return Available && !play.Story.Talking; } }
    public string Objective
    {
        get
        {
            FacultyProgress05 p = State;
            switch (Phase)
            {
                case FacultyPhase05.BrewBattle:
                case FacultyPhase05.FillBattle:
                    // Shows shades left out of three. For example, a dead mask of 0b011 gives Bits
                    // 2, so 1 is shown.
                    return "Искра: Безвкусники · " + (3 - Bits(Phase == FacultyPhase05.BrewBattle ? p.brewDead : p.fillDead));
                case FacultyPhase05.Burners:
                    return Tasks[(int)Phase] + " · " + Bits(p.burners) + "/2";
                case FacultyPhase05.Recipe:
                    // p.recipe is shown raw as the count, but it is clamped to index the name.
                    return "Акцио [ЛКМ / E] · " + Food[Mathf.Clamp(p.recipe, 0, 3)] + " (" + p.recipe + "/4)";
                case FacultyPhase05.Gears:
                    return Tasks[(int)Phase] + " · " + Bits(p.gears) + "/3";
                default:
                    return Tasks[(int)Phase];
            }
        }
    }
    /// <summary>
    /// Null hides the cast prompt, which appears only during Recipe inside the brewing bay.
    /// </summary>
    public string CastLabel { get { return Phase == FacultyPhase05.Recipe && InBay(false) ? "АКЦИО  ·  ЛКМ / E" : null; } }
    public float CombatHealth { get { return health; } }
    public bool InCombat { get { return Idle && InBay(FillStage) && (Phase == FacultyPhase05.BrewBattle || Phase == FacultyPhase05.FillBattle); } }
    public FacultyPhase05 Phase { get { return State.phase; } }
    internal FacultyFillingLine07 FillingLine { get { return art.filling; } }
    public string Timeline
    {
        get
        {
            return "Варка и фасовка · " + State.LinesRunning + " / 2\n" +
                "Акцио" + (State.HasIncendio ? "  ·  Инсендио" : "") +
                (State.HasAromatus ? "  ·  Ароматус [1]" : "") +
                (State.LinesRunning > 0 ? "\nКотёл Основательницы" : "") +
                (State.LinesRunning > 1 ? "  ·  Ковш Основателя" : "");
        }
    }

    FacultyProgress05 State { get { return play.Story.Faculty; } }
    /// <summary>
    /// Counts only bits 0 to 2, matching three shades or three gears. For example, 5 (binary 101)
    /// gives 2.
    /// </summary>
    static int Bits(int x) { return (x & 1) + ((x >> 1) & 1) + ((x >> 2) & 1); }
    /// <summary>
    /// Toggles only on a real change and ignores a null transform.
    /// </summary>
    static void Show(Transform t, bool b) { if (t && t.gameObject.activeSelf != b) t.gameObject.SetActive(b); }
    bool InBay(bool fill)
    {
        Vector3 p = play.Hero.Pos;
        // fill true tests x in [50, 66), false tests x in [34, 50). The z band and the height
        // check are shared.
        return p.x >= (fill ? Gear : 34) && p.x < (fill ? 66 : Gear) && p.z >= 100.3f && p.z <= 115.8f &&
            Mathf.Abs(p.y - 15.729f) < 2.5f;
    }
    bool FillStage { get { return Phase >= FacultyPhase05.FillApproach; } }
    void Bark(int id, string ingredient = null, bool already = false)
    {
        FacultyBark05 b = Array.Find(play.Story.FacultyBook.barks, a => a.id == id);
        // Bark 686 splices the ingredient name between text and suffix. already swaps in the
        // alternate line.
        string text = already ? b.already : id == 686 ? b.text + ingredient + b.suffix : b.text;
        play.Toast(b.who + "  ·  " + text, 4.5f);
        // The voice is picked by bark id: two ids use an unknown speaker, two use severin, the
        // rest victoria.
        play.Sound.Say(id == 632 || id == 726 ? "???" : id == 773 || id == 797 ? "severin" : "victoria", text);
    }
    public void Reset()
    {
        // Clears timers and transient animation only. Phase and progress in State are left as they
        // are.
        clock = thiefAge = dropAge = resultAge = revealAge = aromaCooldown = 0;
        // The filling line resets in its running state only when both lines are already running.
        art.filling.Reset(State.LinesRunning >= 2); health = 100; flyingItem = -1; gearPullAge = -1; art.gear[1].position = shelfHome; flight = null;
        if (puff) UnityEngine.Object.Destroy(puff.gameObject); puff = null; visualPhase = (FacultyPhase05)(-1);
        for (int i = 0; i < 4; i++) { hp[i] = 34; stun[i] = 0; art.source[i].position = art.sourceHome[i]; }
        // Gear 2 waits at a fixed spot until the thief's defeat moves it.
        art.gear[2].position = FacultyProps05.W(56.4f, .34f, 105.7f);
        art.ResetShadeVisuals();
        // restoreHeat lets the burners come back at full state instead of warming up.
        Sync(true);
    }
    public void PlaceVisitor()
    {
        if (play.IsInside) return;
        if (Phase == FacultyPhase05.Recipe)
        {
            // In Recipe the hero is put at the brewing entrance facing the objective. The six
            // passes each convert the target to pointer input from the current camera and reframe.
            Vector3 from = FacultyProps05.W(40.1f, 0, 104.45f), look = ObjectivePoint;
            Place(from, look - from);
            for (int i = 0; i < 6; i++)
            {
                Vector2 pointer = play.Lens.InputToLook(look);
                play.Lens.Look(pointer.x, pointer.y);
                play.Lens.Frame(play.Hero, null, false, .1f, false);
            }
        }
        else
        {
            bool fill = FillStage;
            // Other phases use a fixed entrance spot and facing, picked by whether the filling
            // stage has begun.
            Vector3 f = fill ? FacultyProps05.W(51.75f, 0, 105.9f) : FacultyProps05.W(40.1f, 0, 101.85f),
                t = fill ? FacultyProps05.W(57, 0, 106) : FacultyProps05.W(39, 0, 108);
            Place(f, t - f);
        }
    }
    void Place(Vector3 feet, Vector3 toward)
    {
        // The direction is flattened so the spawn facing and camera orientation stay level.
        toward = OpeningPlay.Flat(toward).normalized;
        play.Hero.Spawn(play.FloorAt(feet), toward);
        play.Lens.Orient(toward, 2.5f); play.Lens.Frame(play.Hero, null, false, .1f, false);
    }
    void Sync(bool restoreHeat = false)
    {
        FacultyProgress05 p = State; FacultyPhase05 ph = Phase;
        victoria.Display(ph >= FacultyPhase05.VictoriaIntro);
        severin.Display(true);
        Show(art.shield, ph < FacultyPhase05.SeverinIntro);
        // The work inside runs once per phase change, so foes are respawned only on entering a
        // fight or Gears.
        if (ph != visualPhase)
        {
            if (ph == FacultyPhase05.BrewBattle || ph == FacultyPhase05.FillBattle || ph == FacultyPhase05.Gears)
            {
                bool fill = ph != FacultyPhase05.BrewBattle;
                for (int i = 0; i < 4; i++)
                {
                    hp[i] = 34; stun[i] = 0;
                    // Shades 0 to 2 sit 4.4 apart in x and alternate z. Brewing gives x 36.15,
                    // 40.55 and 44.95; filling gives 52.3, 56.7 and 61.1. The thief has a fixed
                    // spot.
                    art.spawn[i] = i == 3 ? FacultyProps05.W(57f, 1.23f, 105.5f) :
                        FacultyProps05.W((fill ? 52.3f : 36.15f) + 4.4f * i, 1.33f, i % 2 == 0 ? 105.8f : 107.15f);
                    art.foe[i].position = art.spawn[i];
                }
            }
            if (ph == FacultyPhase05.BrewReveal) { revealAge = 0; Puff(victoria.CatPoint + Vector3.up * .16f, .65f, new Color(.81f, .78f, .67f)); }
            if (ph == FacultyPhase05.VictoriaResult || ph == FacultyPhase05.SeverinResult) resultAge = 0;
            visualPhase = ph;
        }
        for (int i = 0; i < 4; i++)
        {
            // The thief shows only in Gears until defeated. Each other shade shows during its
            // battle while its bit in the dead mask is clear.
            bool shade = i == 3 ? ph == FacultyPhase05.Gears && !p.thiefDefeated :
                (ph == FacultyPhase05.BrewBattle && (p.brewDead & (1 << i)) == 0) ||
                (ph == FacultyPhase05.FillBattle && (p.fillDead & (1 << i)) == 0);
            art.targets[i].enabled = shade; Show(art.foe[i], shade);
            // A source stays visible until the recipe has passed its index, or while it is the
            // item in flight.
            Show(art.source[i], i >= p.recipe && ph <= FacultyPhase05.Recipe || flyingItem == i);
        }
        for (int i = 0; i < 3; i++)
        {
            // Gear 2 appears only after the thief falls and until it is collected. Gear 1 also
            // stays visible during its pull animation. The others show from FillApproach until
            // collected.
            Show(art.gear[i], i == 2 ? ph == FacultyPhase05.Gears && p.thiefDefeated && (p.gears & 4) == 0 :
                (i == 1 && gearPullAge >= 0) || (ph >= FacultyPhase05.FillApproach && (p.gears & (1 << i)) == 0));
            // Slot wheels appear only once all three gear bits are set (7).
            Show(art.slots[i], p.gears == 7);
        }
        art.boil.SetState(p.burners, p.LinesRunning >= 1, restoreHeat);
        for (int i = 0; i < 2; i++) art.SetLever(i, p.LinesRunning > i);
        art.filling.SetRunning(p.LinesRunning >= 2);
    }
    void Save() { Sync(); play.Story.Store(); }
    /// <summary>
    /// Blocks talk for 1.5 s after a result phase starts, so the scripted auto-dialogue in Tick
    /// goes first. It also needs range 2.65 and a height gap under .85.
    /// </summary>
    internal bool CanTalk(OpeningFaculty05 npc)
    {
        if (!Idle || !npc.HumanVisible || ((Phase == FacultyPhase05.VictoriaResult || Phase == FacultyPhase05.SeverinResult) && resultAge < 1.5f) ||
            OpeningPlay.Dist(play.Hero.Pos, npc.transform.position) > 2.65f || Mathf.Abs(play.Hero.Pos.y - npc.transform.position.y) > .85f) return false;
        return npc == victoria && (Phase == FacultyPhase05.VictoriaIntro || Phase == FacultyPhase05.VictoriaResult) ||
            npc == severin && (Phase == FacultyPhase05.SeverinIntro || Phase == FacultyPhase05.Taste || Phase == FacultyPhase05.SeverinResult);
    }
    internal bool Talk(OpeningFaculty05 npc)
    {
        if (!CanTalk(npc)) return false;
        // The dialogue id is chosen by actor and phase; victoria's result id matches the one Tick
        // auto-starts.
        int id = npc == victoria ? (Phase == FacultyPhase05.VictoriaResult ? 704 : 645) :
            Phase == FacultyPhase05.Taste ? 807 : Phase == FacultyPhase05.SeverinResult ? 828 : 734;
        return play.BeginFaculty(id);
    }
    /// <summary>
    /// Returns a banded id or -1. Talkable NPCs win outright unless aimOnly. Otherwise each
    /// candidate is scored by P or G and the lowest score wins.
    /// </summary>
    int Focus(bool aimOnly = false)
    {
        if (!Idle) return -1;
        if (!aimOnly && CanTalk(victoria)) return Npc; if (!aimOnly && CanTalk(severin)) return Npc + 1;
        int best = -1; float metric = 999; Vector3 p = play.Hero.Pos;
        if (InBay(false))
        {
            // Only unlit burners are offered.
            if (Phase == FacultyPhase05.Burners) for (int i = 0; i < 2; i++) if ((State.burners & (1 << i)) == 0) P(Burn + i, art.burner[i], 2.7f);
            // Only sources from the current recipe step onward are offered, and none while one is
            // already flying.
            if (Phase == FacultyPhase05.Recipe && flyingItem < 0) for (int i = State.recipe; i < 4; i++) P(Ingredient + i, art.source[i].position, 1.9f, 18f);
            if (Phase == FacultyPhase05.BrewLever) P(Lever, art.lever[0].position, 2.4f);
        }
        if (InBay(true))
        {
            if (Phase == FacultyPhase05.FillLever) P(Lever + 1, art.lever[1].position, 2.4f);
            if (Phase >= FacultyPhase05.FillApproach && Phase <= FacultyPhase05.Gears)
                for (int i = 0; i < 3; i++) if ((State.gears & (1 << i)) == 0 && art.gear[i].gameObject.activeSelf)
                    { if (i == 1) P(Gear + i, art.gear[i].position, 1.6f, 16f); else G(Gear + i, art.gear[i].position); }
        }
        return best;
        void P(int id, Vector3 point, float near, float far = 0)
        {
            float distance = OpeningPlay.Dist(p, point);
            bool proximity = distance <= near && Mathf.Abs(p.y - point.y) < 3;
            Vector3 view = play.Lens.Cam.WorldToViewportPoint(point);
            float alignment = new Vector2(view.x - .5f, view.y - .5f).magnitude;
            // Ranged needs the point in front, within .1 of screen centre, and a clear line from
            // eye height. Mask ~4 leaves out layer 2 (Ignore Raycast).
            bool ranged = far > 0 && distance < far && view.z > 0 && alignment < .1f &&
                !Physics.Linecast(p + Vector3.up * 1.5f, point, ~4, QueryTriggerInteraction.Ignore);
            // In aimOnly mode only a ranged hit counts, never plain proximity.
            if (!(ranged || !aimOnly && proximity)) return;
            // An aimed target scores at most .5, while proximity scores distance + 1 (at least 1),
            // so aim beats nearness. For example, alignment .04 gives .2, and standing 1.2 away
            // gives 2.2.
            float option = ranged ? alignment * 5 : distance + 1;
            if (option < metric) { metric = option; best = id; }
        }
        void G(int id, Vector3 point)
        {
            if (aimOnly) return;
            float distance = OpeningPlay.Dist(p, point);
            if (distance > GroundGearReach || Mathf.Abs(p.y - point.y) >= 3) return;
            Vector3 view = play.Lens.Cam.WorldToViewportPoint(point);
            // A ground gear must be on screen and unblocked, not just within reach.
            if (view.z <= 0 || view.x < 0 || view.x > 1 || view.y < 0 || view.y > 1) return;
            if (Physics.Linecast(p + Vector3.up * 1.5f, point, ~4, QueryTriggerInteraction.Ignore)) return;
            float alignment = new Vector2(view.x - .5f, view.y - .5f).magnitude;
            // A centred gear scores low with a small distance tiebreak. For example, alignment .05
            // at distance 2 gives .27; off centre it falls back to distance + 1.
            float option = alignment < .1f ? alignment * 5 + distance * .01f : distance + 1;
            if (option < metric) { metric = option; best = id; }
        }
    }
    public string Hint
    {
        get
        {
            int i = Focus();
            if (i == Npc) return "Поговорить с профессором Макваргалл";
            if (i == Npc + 1) return (Phase == FacultyPhase05.Taste ? "Отдать шестерни" : "Поговорить со Снайпом");
            if (i >= Burn && i < Burn + 2) return "Инсендио — разжечь топку";
            if (i >= Ingredient && i < Ingredient + 4) return PullHint[i - Ingredient];
            if (i >= Lever && i < Lever + 2) return "Потянуть рычаг";
            if (i == Gear) return "Подобрать шестерню у ящиков";
            if (i == Gear + 1) return "Акцио — притянуть шестерню";
            if (i == Gear + 2) return "Подобрать выпавшую шестерню";
            return "";
        }
    }
    public bool Act()
    {
        int i = Focus(); if (i < 0) return false;
        if (i == Npc || i == Npc + 1) return Talk(i == Npc ? victoria : severin);
        // Burners, levers and gears act only when the State method accepts the step. Save still
        // runs at the end either way.
        if (i >= Burn && i < Burn + 2 && State.Burn(i - Burn)) { play.Sound.Note(false); if (Phase == FacultyPhase05.Recipe) Bark(664); }
        else if (i >= Ingredient && i < Ingredient + 4) { PullIngredient(i - Ingredient); return true; }
        else if (i >= Lever && i < Lever + 2 && State.Lever()) { play.Sound.Note(false); play.Toast("Линия запущена: " + State.LinesRunning + "/5  ·  Реликвия: " + (i == Lever ? "Котёл Основательницы" : "Ковш Основателя"), 2.5f); }
        else if (i >= Gear && i < Gear + 3)
        {
            int which = i - Gear;
            // Only the shelf gear costs mana (5). Without enough mana the input is consumed and
            // nothing is saved.
            if (which == 1 && !play.SpendFacultyMana(5)) return true;
            // Starts gear 1 flying to the hero; Tick hides it when it arrives.
            if (State.Gear(which)) { play.Sound.Note(false); if (which == 1) { gearPullAge = 0; Puff(art.gear[which].position, .52f, new Color(.81f, .69f, .39f)); } }
        }
        Save(); return true;
    }
    internal bool TryRecipeCast()
    {
        // Aim-only path for the cast button. It returns true anywhere in the Recipe bay, even when
        // nothing is hit, so the input is consumed.
        if (!Idle || Phase != FacultyPhase05.Recipe || !InBay(false)) return false;
        int i = Focus(true);
        if (i >= Ingredient && i < Ingredient + 4) PullIngredient(i - Ingredient);
        else if (flyingItem < 0) play.Toast("Акцио: наведи прицел на ингредиент  ·  ЛКМ или E", 2);
        return true;
    }
    void PullIngredient(int i)
    {
        // Mana is spent before the step is judged, so a wrong pick still costs 5.
        if (!play.SpendFacultyMana(5)) return;
        bool correct = State.Ingredient(i);
        flyingItem = i; flight = art.source[i]; pullAge = 0;
        pullFrom = flight.position; pullTo = FacultyProps05.W(43, 2.82f, 112.85f);
        // A wrong ingredient flies to the cauldron and then returns to its shelf.
        returnFood = !correct;
        play.Sound.Note(false);
        // Reads State.recipe after State.Ingredient has run, so it names the step now expected.
        if (!correct) Bark(686, Food[State.recipe]);
        else if (Phase == FacultyPhase05.BrewLever) Bark(697);
        else play.Toast("В котле: " + Food[i] + "  ·  Дальше — " + Food[State.recipe], 2);
        Save();
    }
    public void AfterLine(int last)
    {
        if (last == 740) { thiefAge = 0; Bark(773); }
        if (last == 820 && State.score == 3) play.Toast("Идеально!  ·  Снайп почти улыбнулся", 3.5f);
        Sync();
    }
    void Puff(Vector3 where, float scale, Color c)
    {
        // Only one puff exists at a time; a new one replaces the old.
        if (puff) UnityEngine.Object.Destroy(puff.gameObject);
        puff = art.Puff(where, scale, c); puffAge = 0; puffScale = scale;
    }
    public bool Aroma()
    {
        // Needs the Aromatus ability, a finished 6 s cooldown and 30 mana.
        if (!Idle || !State.HasAromatus || aromaCooldown > 0 || !play.SpendFacultyMana(30)) return false;
        Vector3 where = play.Lens.Aim();
        // Falls back to a point 8 ahead of the hero when the aim lands more than 18 away.
        if (Vector3.Distance(play.Hero.Pos, where) > 18) where = play.Hero.Pos + play.Hero.Root.forward * 8 + Vector3.up;
        Puff(where, 4.2f, new Color(.67f, .76f, .59f));
        // Each active shade within 6 is stunned for 4 s and takes 15 damage.
        for (int i = 0; i < 4; i++) if (art.foe[i].gameObject.activeInHierarchy && Vector3.Distance(art.foe[i].position, where) < 6)
        { stun[i] = 4; Damage(i, 15); }
        aromaCooldown = 6; play.Sound.Note(false);
        return true;
    }
    void Spark(SphereCollider target)
    {
        if (!Idle) return;
        // Maps the hit collider back to a foe index; colliders from outside this stage are
        // ignored.
        int i = Array.IndexOf(art.targets, target);
        if (i < 0 || !target.gameObject.activeInHierarchy) return;
        Damage(i, SparkDamage * play.Story.State.SparkMultiplier);
    }
    /// <summary>
    /// Shades start at 34 hp, so two sparks of 17 defeat one at multiplier 1. If State refuses the
    /// defeat, the shade stays at zero or below with no visual change.
    /// </summary>
    void Damage(int i, float amount)
    {
        hp[i] -= amount;
        if (hp[i] > 0) return;
        if (i == 3)
        {
            if (!State.ThiefDown()) return;
            // The gear drops at the thief's ground position, and the 30 s roll-to-hero timer
            // starts.
            Vector3 p = art.foe[i].position; art.gear[2].position = FacultyProps05.W(p.x, .35f, p.z); dropAge = 0;
            play.Toast("Шестерня упала!  ·  Подбери её — E", 2.8f);
        }
        else if (!State.HitDown(i)) return;
        art.DefeatShade(i);
        Save();
    }
    public void Tick(float dt)
    {
        if (!play.Ready || play.IsInside || play.Paused || play.Journal) return;
        clock += dt; aromaCooldown = Mathf.Max(0, aromaCooldown - dt);
        if (puff)
        {
            puffAge += dt;
            if (puffAge > 1.12f) { UnityEngine.Object.Destroy(puff.gameObject); puff = null; }
            else
            {
                puff.position += Vector3.up * (dt * .47f);
                // The puff pulses in size and fades out over about the last .23 s. The clamp stays
                // at 1 until age .893 and reaches 0 at 1.12.
                puff.localScale = Vector3.one * puffScale * (1 + .33f * Mathf.Sin(puffAge * 2.8f)) * Mathf.Clamp01((1.12f - puffAge) * 4.4f);
            }
        }
        if (gearPullAge >= 0)
        {
            gearPullAge += dt;
            float u = Mathf.Clamp01(gearPullAge / .55f);
            // Arcs from the shelf to the hero's chest over .55 s, rising up to .55 at mid-flight.
            art.gear[1].position = Vector3.Lerp(shelfHome, play.Hero.Pos + Vector3.up * 1.15f, u) + Vector3.up * (Mathf.Sin(u * Mathf.PI) * .55f);
            if (u >= 1) { gearPullAge = -1; Show(art.gear[1], false); }
        }
        if (flyingItem >= 0 && flight)
        {
            pullAge += dt; float u = Mathf.Clamp01(pullAge / .6f);
            flight.position = Vector3.Lerp(pullFrom, pullTo, u) + Vector3.up * (Mathf.Sin(Mathf.PI * u) * 1.22f);
            // A correct item settles at the cauldron after .6 s. A wrong one hangs there until 1.2
            // s, then snaps back to where it started.
            if (u == 1 && (!returnFood || pullAge >= 1.2f))
            {
                if (returnFood) flight.position = pullFrom;
                // Stays visible only if the recipe has not passed it, so returned wrong items
                // remain on the shelf.
                int consumed = flyingItem; flyingItem = -1; Show(flight, consumed >= State.recipe); flight = null;
            }
        }
        // Catches phase changes made elsewhere, such as by dialogue.
        if (visualPhase != Phase) Sync();
        art.boil.Tick(dt); art.filling.Tick(dt);
        if (State.LinesRunning >= 2) foreach (Transform slot_wheel in art.slots) slot_wheel.localRotation = Quaternion.Euler(0, 0, clock * 87);
        if (!Idle) return;
        // Walking within 9 of a bay's centre during its approach phase starts that bay's
        // encounter.
        if ((Phase == FacultyPhase05.Investigate && InBay(false) && OpeningPlay.Dist(play.Hero.Pos, FacultyProps05.W(42f, 0, 108f)) < 9f) ||
            (Phase == FacultyPhase05.FillApproach && InBay(true) && OpeningPlay.Dist(play.Hero.Pos, FacultyProps05.W(58f, 0, 108f)) < 9f))
        {
            bool fill = FillStage;
            State.EnterBay(fill); Bark(fill ? 726 : 632); Save();
        }
        if (Phase == FacultyPhase05.BrewReveal)
        {
            // The reveal commits .7 s after the BrewReveal phase starts.
            if ((revealAge += dt) >= .7f) { State.Reveal(); Puff(victoria.transform.position + Vector3.up, 1.7f, new Color(.76f, .83f, .77f)); Save(); }
            return;
        }
        if (Phase == FacultyPhase05.VictoriaResult || Phase == FacultyPhase05.SeverinResult)
        {
            // After 1.5 s in the bay, the result dialogue is started without input.
            if ((resultAge += dt) >= 1.5f && InBay(FillStage)) play.BeginFaculty(Phase == FacultyPhase05.VictoriaResult ? 704 : 828);
            return;
        }
        bool combat = Phase == FacultyPhase05.BrewBattle || Phase == FacultyPhase05.FillBattle || Phase == FacultyPhase05.Gears;
        if (!combat || !InBay(FillStage)) return;
        int attacks = 0;
        for (int i = 0; i < 4; i++)
        {
            Transform t = art.foe[i]; if (!t.gameObject.activeSelf) continue;
            if (stun[i] > 0) { stun[i] -= dt; continue; }
            Vector3 p = t.position; Vector3 away = OpeningPlay.Flat(play.Hero.Pos - p); float d = away.magnitude;
            // The thief drifts around x 57.6 ± 4.7 at speed 2.5. After 40 s, if the hero is more
            // than 10 away, it jumps to the hero's clamped x; resetting the timer to 10 repeats
            // this every 30 s.
            if (i == 3)
            {
                thiefAge += dt;
                float speed = 2.5f;
                p.x = Mathf.MoveTowards(p.x, 57.6f + 4.7f * Mathf.Sin(clock * .65f), dt * speed);
                p.z = 105.45f + .28f * Mathf.Cos(clock * .82f);
                if (thiefAge >= 40 && d > 10)
                {
                    p.x = Mathf.Clamp(play.Hero.Pos.x, 52.1f, 63.5f);
                    Bark(797); thiefAge = 10;
                }
            }
            else if (d > 1.7f)
            {
                // Shades creep toward the hero at .43 when Lit and .94 otherwise, stopping at 1.7
                // and staying inside the current bay.
                float x = play.Lit ? .43f : .94f; Vector3 step = away.normalized * (x * dt);
                p.x = Mathf.Clamp(p.x + step.x, FillStage ? 51.4f : 35.45f, FillStage ? 64.15f : 48.2f);
                p.z = Mathf.Clamp(p.z + step.z, 104.3f, 107.4f);
            }
            // Only the three shades deal damage, within 2.25, and not while the hero is rolling.
            if (i < 3 && d < 2.25f && play.Hero.RollPhase <= 0) attacks++;
            p.y = 16.979f + .13f * Mathf.Sin(clock * 1.8f + i * 1.4f);
            t.position = p; if (away.sqrMagnitude > .01f) t.rotation = Quaternion.LookRotation(away);
        }
        if (attacks > 0)
        {
            // Each attacker drains 6 per second; two attackers empty 100 health in about 8.3 s.
            // Health then refills to 100 and the hero is sent back to the entrance. With no
            // attackers, health regains 3 per second.
            health -= attacks * dt * 6; play.Lens.Kinetic = Mathf.Max(play.Lens.Kinetic, .07f);
            if (health <= 0) { health = 100; PlaceVisitor(); play.Toast("Снова у входа в цех", 2.5f); }
        }
        else health = Mathf.Min(100, health + dt * 3);
        // If the dropped gear sits uncollected for 30 s and more than 5 away, it moves next to the
        // hero, clamped to the filling floor.
        if (Phase == FacultyPhase05.Gears && State.thiefDefeated && (State.gears & 4) == 0 && (dropAge += dt) > 30 && OpeningPlay.Dist(art.gear[2].position, play.Hero.Pos) > 5)
        { Vector3 near = play.Hero.Pos; art.gear[2].position = FacultyProps05.W(Mathf.Clamp(near.x, 52, 64), .35f, Mathf.Clamp(near.z, 104.4f, 107f)); dropAge = 0; play.Toast("Шестерня подкатилась к тебе  ·  Подбери её — E", 2.5f); }
    }
    internal IEnumerator Photo(OpeningFaculty05 npc, bool enterTalk)
    {
        // Automates play up to the chosen actor's intro and then sets up an interaction, failing
        // if it takes more than 65 s of real time.
        if (!play.ProofInput || !play.FacultyPhoto || !play.Ready || play.IsInside) throw new InvalidOperationException("-faculty-photo and active exterior required");
        bool fill = npc == severin;
        play.Story.PhotoChapter(fill);
        play.Sound.StopVoice();
        Reset(); PlaceVisitor(); play.Tick(default(OpeningInput), .03f); yield return null;
        float limit = Time.realtimeSinceStartup + 65, nextCast = 0;
        while (Phase != (fill ? FacultyPhase05.SeverinIntro : FacultyPhase05.VictoriaIntro))
        {
            if (Time.realtimeSinceStartup > limit) throw new InvalidOperationException("Photo: no genuine post-fight checkpoint in " + Phase);
            if ((Phase == FacultyPhase05.FillBattle || Phase == FacultyPhase05.BrewBattle))
            {
                int t = Array.FindIndex(art.targets, c => c && c.gameObject.activeInHierarchy);
                // During a battle, every .59 s it moves the hero 2.22 in front of the first active
                // target and fires a spark at it for 8 mana.
                if (t >= 0 && Time.time >= nextCast && play.SpendFacultyMana(8))
                {
                    SphereCollider c = art.targets[t]; Vector3 p = c.transform.TransformPoint(c.center);
                    Vector3 world = c.transform.position, from = FacultyProps05.W(world.x, .01f, world.z - 2.22f);
                    Place(from, p - from);
                    play.Tick(default(OpeningInput), .032f);
                    play.Magic.BeginCast(play.Harry.WandTip); play.Magic.Fire(play.Harry.WandTip.position, p, false); nextCast = Time.time + .59f;
                }
            }
            play.Tick(default(OpeningInput), Mathf.Clamp(Time.deltaTime, .008f, .045f)); yield return null;
        }
        Vector3 facing = npc.transform.forward, side = Vector3.Cross(Vector3.up, -facing).normalized;
        // Stands the hero 1.86 in front of the actor, offset .57 to the side, facing it. The 20
        // ticks let the scene settle before the talk check.
        Place(npc.transform.position + facing * 1.86f - side * .57f, -facing);
        for (int i = 0; i < 20; i++) play.Tick(default(OpeningInput), .03f);
        if (!npc.CanTalk(play)) throw new InvalidOperationException("Photo: not at a legal E interaction for " + npc.npcId);
        if (enterTalk && !npc.TryTalk(play)) throw new InvalidOperationException("Photo: could not open " + npc.npcId);
        yield return null;
    }
}
