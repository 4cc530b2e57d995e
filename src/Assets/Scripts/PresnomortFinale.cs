/*
 * Runs a scripted multi-phase finale as a state machine. PresnomortFinaleRules, built over the
 * saved PresnomortFinaleState, owns the phase, health, beam balance and timers, and this class
 * turns each phase change into staging through SyncPhase. Each frame the host calls BeforeInput
 * first, which rewrites or consumes the player's input, moves dialogue along and feeds the rules.
 * It then calls AfterFrame, which runs the yard duel, the sword stand, the crowds and the camera
 * shots, and Draw paints the IMGUI overlay. Spark hits reach the class through the SparkContact
 * event. Art, plain and combat objects are created lazily and torn down by ClearCombat,
 * LeavePlain, Reset or Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class PresnomortFinale : IDisposable {
    /// <summary>
    /// Bolts travel at 15 units/s and reflected bolts at 20. The hero's contact sphere has radius
    /// 0.58. A sword swing lasts 0.58 s, and SwordContact is the normalized stroke fraction at
    /// which the blade lands. The same 0.48 also serves as a cue volume in Reflect and as the gap
    /// kept in front of the boss in WarnFissure.
    /// </summary>
    const float BoltSpeed = 15f, ReturnSpeed = 20f, HeroBoltRadius = 0.58f, SwordSeconds = 0.58f, SwordContact = 0.48f;
    /// <summary>
    /// Centre of the yard arena. The player must stand here to begin. The hero respawns here for
    /// Battle and Beam, and it is the fallback aim and objective point whenever art is absent.
    /// </summary>
    static readonly Vector3 Yard = new Vector3(119f, 15.5f, 89.6f);
    /// <summary>
    /// Boss teleport positions. Index 0 is where every staged phase up to Beam places the boss, and
    /// Battle cycles through the rest.
    /// </summary>
    static readonly Vector3[] BlinkSpots = {
        new Vector3(125.0f, 15.5f, 89.3f), new Vector3(112.6f, 15.5f, 89.1f),
        new Vector3(118.2f, 15.5f, 86.2f), new Vector3(121.5f, 15.5f, 93.1f),
        new Vector3(114.1f, 15.5f, 92.9f)
    };
    /// <summary>
    /// Green marks ordinary bolts and the volley start, Gold marks strong, reflected and exposure
    /// effects, Ash marks boss smoke, and Red flashes when the hero is hurt unshielded.
    /// </summary>
    static readonly Color Green = new Color(.40f,.92f,.52f), Gold = new Color(1f,.77f,.41f), Ash = new Color(.48f,.55f,.49f), Red = new Color(1f,.29f,.19f);
    /// <summary>
    /// Shown as options 1 to 3 while Intro sits at dialogue 2. BeforeInput passes i.choice - 1, so
    /// rules.Choose receives a zero-based index, or -1 when nothing is pressed. State.reply == 1
    /// later adds an extra intro line and swaps the last feast line.
    /// </summary>
    static readonly string[] Choices = {"Никогда.", "А у вас хоть кальян есть?", "Вы просто никогда не пробовали дыню с мятой."};
    /// <summary>
    /// Each pair is a speaker key and a line of text, indexed directly by dialogue. The key goes to
    /// Name for the panel title and to Sound.Say together with the text.
    /// </summary>
    static readonly (string,string)[] Rise = {
        ("hero","Он рассыпался… но пыль не оседает."),
        ("hero","Из неё встают безвкусники. Сотни. Нет — тысячи."),
        ("hero","Палочка… пустая. Ни искры."),
        ("hero","Котёл, Ковш, Короб, Печать, Ключ и Колесо… они сложились в меч?!"),
        ("hero","Меч Себерина. Ну что ж. Кто первый?")
    };
    /// <summary>
    /// Single line, so one talk press in Survivors reaches the count and advances the phase.
    /// </summary>
    static readonly (string,string)[] Survivors = {
        ("sasha","Кажется, мы вовремя, Гарри Себеро? План выполнен. Спасибо за работу.")
    };
    /// <summary>
    /// Feast lines are read by dialogue index. The last entry is replaced in Line when state.reply
    /// == 1.
    /// </summary>
    static readonly (string,string)[] Feast = {
        ("albus","Друзья! Сегодня Себерхогг снова пахнет жизнью."),
        ("albus","Мануфактура дымит, фонари горят, а Тот-Кого-Нельзя-Раскурить... ну, вы слышали этот чих."),
        ("albus","Кубок факультетов в этом году получает... СЕБЕРИН!"),
        ("ron","УРА! Можно уже есть?"),
        ("severin","Себеро. Неплохо. Для первого раза."),
        ("victoria","Северин, это была высшая похвала из всех, что я от вас слышала. Запишите дату."),
        ("hermi","Я записала всё в книгу. Глава называется «Как Гарри спас вкус»."),
        ("sasha","План выполнен на сто процентов. Ну, на девяносто девять. Один процент съел Рон."),
        ("yuri","Пирог списан как бой при транспортировке. Остальное — на своих адресах."),
        ("ron","Это был не процент, это был пирог!"),
        ("hagrim","А теперь — кальяны! Как говорится, дым — к дружбе!"),
        ("albus","Садись, Гарри. Ты заслужил.")
    };
    /// <summary>
    /// Line returns no text during Credits, so Draw shows Credits[dialogue] directly and
    /// NextDialogue(Credits.Length) advances past the last one.
    /// </summary>
    static readonly string[] Credits = {
        "Пять цехов снова дымят. Вкус вернулся туда, где его хотели отменить.",
        "Пресноморт мечтал о мире без запаха — и чихнул от первой же дыни с мятой.",
        "А Мануфактура запомнит, кто тянул рычаги, когда всё стояло.",
        "Сценарий, мир, персонажи, код — своя сборка в Blender и Unity",
        "Анимации: Quaternius Universal Animation Library (CC0)",
        "Текстуры и небо: Poly Haven (CC0)",
        "Шрифты: Philosopher, Cormorant Garamond (OFL)",
        "Спасибо, что дошёл до конца!",
        "Дым — к дружбе. Вкус — к жизни. VELSABEX.",
        "Ты спас Себерхогг! Теперь можно погулять по замку."
    };
    /// <summary>
    /// One boss bolt. pos is the head of the bolt, dir is a unit direction, and time is the
    /// remaining lifetime in seconds. index is the volley beat, with 3 treated as the strong shot.
    /// returned marks a bolt already reflected and now homing on the boss.
    /// </summary>
    class Attack { internal LineRenderer line; internal Vector3 pos, dir; internal float time; internal int index; internal bool returned; }
    /// <summary>
    /// A warned ground rupture strip. start and forward run along the strip, and side is its
    /// perpendicular. lines holds the centre crack and the two edges. rupturedAt stays at positive
    /// infinity during the warning, which makes TickFissure's elapsed time negative until the strip
    /// bursts.
    /// </summary>
    class GroundFissure {
        internal const int Points = 23;
        internal Vector3 start, forward, side;
        internal float length;
        internal readonly LineRenderer[] lines = new LineRenderer[3];
        internal float rupturedAt = float.PositiveInfinity;
    }
    /// <summary>
    /// Pooled enemy. Dead shades are deactivated, not destroyed, so SpawnShade can reuse them. 34
    /// hp takes one sword hit of 34, or two base sparks of 17 when the story multiplier is 1.
    /// attack is the cooldown left before the shade can hurt the hero again.
    /// </summary>
    class Shade { internal Transform body; internal SphereCollider receiver; internal float hp = 34f, attack; }
    readonly OpeningPlay play;
    readonly Transform env;
    readonly PresnomortMonochrome monochrome;
    PresnomortPlain plain;
    PresnomortPlainHorde multitude;
    PresnomortPlainReinforcements allies;
    /// <summary>
    /// Read by Bind on first use; Bind throws if it returns null.
    /// </summary>
    readonly Func<PresnomortFinaleState> data;
    readonly Func<bool> eligible;
    readonly Action save, enterFeast;
    PresnomortFinaleRules rules;
    PresnomortFinaleState state;
    PresnomortFinaleArt art;
    /// <summary>
    /// The last phase SyncPhase staged. When it differs from Phase, the rules have moved on and the
    /// scene has not yet been rebuilt.
    /// </summary>
    FinalePhase visualPhase = FinalePhase.Waiting;
    /// <summary>
    /// age counts seconds since the current phase was staged and resets in SyncPhase. blink counts
    /// down to the next teleport. swing counts down the sword swing from SwordSeconds. invulnerable
    /// holds the hit immunity left. shieldAge blends the shield visual between 0 and 1.
    /// </summary>
    float age, blink, swing, invulnerable, shieldAge;
    int blinkIndex, dialogue;
    Vector3 swingAim;
    /// <summary>
    /// The age at which Stand may add its next shade.
    /// </summary>
    float nextStandShade;
    /// <summary>
    /// Set when Feast or Credits is staged while the hero is outdoors, so the next BeforeInput
    /// calls enterFeast once.
    /// </summary>
    bool shield, pendingFeast;
    /// <summary>
    /// The text of the last voiced line. Voice skips a line equal to it, which stops one line from
    /// replaying every frame.
    /// </summary>
    string voiceKey;
    /// <summary>
    /// The feet position from the previous frame and a smoothed horizontal velocity. LaunchBolt
    /// uses the velocity to lead its aim.
    /// </summary>
    Vector3 previousFeet, velocity;
    readonly List<Attack> bolts = new List<Attack>();
    readonly List<Shade> shades = new List<Shade>();
    /// <summary>
    /// Replaced with a fresh duel each time Battle is staged, together with the Duel* counters.
    /// </summary>
    PresnomortYardDuel duel = new PresnomortYardDuel();
    GroundFissure fissure;
    LineRenderer exposureHalo;
    /// <summary>
    /// The age window of the Aromantum beam, 2.6 s long, opened when dialogue reaches 2.
    /// </summary>
    float patronusStart, patronusEnd;
    /// <summary>
    /// Set once the last Aromantum line ends. From then on the boss is hidden and the monochrome
    /// victory return plays before the rules advance.
    /// </summary>
    bool victoryStarted;

    internal bool OnPlain => plain?.Active == true;
    internal int PlainExtraCount => multitude?.VisibleExtras ?? 0;
    internal int PlainNamedRiders => allies?.Count ?? 0;
    /// <summary>
    /// Centre of the plain once it is active, otherwise the yard. Hero placement, horde, cavalry
    /// and CapArena all work from it.
    /// </summary>
    Vector3 RescueCenter => OnPlain ? plain.Center : Yard;
    internal FinalePhase Phase => rules?.Phase ?? FinalePhase.Waiting;
    internal float BossHealth => rules?.BossHealth ?? 0f;
    /// <summary>
    /// With no rules bound these defaults read as full health, 100, and an even beam balance, .5.
    /// </summary>
    internal float Health => rules?.Health ?? 100f;
    internal float BeamBalance => rules?.Balance ?? .5f;
    internal float StandRemaining => rules?.Remaining ?? 0f;
    /// <summary>
    /// Converts the remaining swing time into stroke progress from 0 to 1. For example, swing = .29
    /// gives 1 - .29/.58 = .5. Returns 0 when no swing is active.
    /// </summary>
    internal float SwordStroke => swing > 0f ? 1f - swing / SwordSeconds : 0f;
    internal float CavalryTime => art?.CavalryTime ?? 0f;
    internal int MountedContacts => art?.MountedContacts ?? 0;
    internal int RemainingChargeShades => art?.RemainingChargeShades ?? 0;
    internal bool AlexandraCloseup => Phase == FinalePhase.Charge && PresnomortFinaleArt.InLeadCloseup(CavalryTime);
    internal Vector3 AlexandraEye => art?.AlexandraEye ?? Vector3.zero;
    internal AudioSource FinaleMusic => art?.Score;
    internal int FinaleMusicStarts => art?.ScoreStarts ?? 0;
    /// <summary>
    /// The world-space centre of the boss sphere collider. Reflected bolts steer at it and test
    /// contact against its radius.
    /// </summary>
    internal Vector3 BossAimPoint => art != null ? art.Boss.TransformPoint(art.BossReceiver.center) : Yard;
    internal bool BossCanBeHit => art != null && art.BossReceiver.enabled && art.BossReceiver.gameObject.activeInHierarchy;
    /// <summary>
    /// Counts live bolts, plus all three fissure lines whenever a fissure exists.
    /// </summary>
    internal int ActiveHazards => bolts.Count + (fissure?.lines.Length ?? 0);
    internal int ActiveShades => AliveShades();
    internal int DuelShotsFired { get; private set; }
    internal int DuelReflections { get; private set; }
    internal int DuelReturnedHits { get; private set; }
    internal int DuelFissures { get; private set; }
    /// <summary>
    /// Seconds of boss exposure left after a reflected bolt lands; 0 outside Battle.
    /// </summary>
    internal float DuelVulnerabilityRemaining => Phase == FinalePhase.Battle ? duel.ExposureLeft(age) : 0f;
    internal float DuelFissureSeconds => Phase == FinalePhase.Battle ? duel.FissureTimeLeft : -1f;
    internal bool DuelVictoryReturning => Phase == FinalePhase.Aromantum && victoryStarted && monochrome && monochrome.VictoryReturnActive;
    /// <summary>
    /// Time until an unreflected third bolt would touch the hero's contact sphere. Returns infinity
    /// when there is no such bolt, when it would miss, when contact lies beyond its remaining range
    /// of time * BoltSpeed, or when geometry blocks the straight path. Battle only lets the boss
    /// blink while this is infinite.
    /// </summary>
    internal float DuelThirdImpactSeconds {
        get {
            if (Phase == FinalePhase.Battle) {
                foreach (var b in bolts) { if (b.index == 3 && !b.returned) {
                    var d = ContactDistance(b, play.Hero.Pos + Vector3.up * 0.99f, HeroBoltRadius);
                    // Example: contact at d = 7.5 with time = 3 gives a range of 45, so with a
                    // clear line the result is 7.5 / 15 = .5 s.
                    if (d <= b.time * BoltSpeed && !Physics.Linecast(b.pos, b.pos + b.dir * d, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                        return d / BoltSpeed;
                } }
            }
            return float.PositiveInfinity;
        }
    }

    internal bool Visible => Phase != FinalePhase.Waiting && Phase != FinalePhase.Complete;
    /// <summary>
    /// Grounded and SwordMode compare enum values, so they depend on the declaration order of
    /// FinalePhase running from Intro through Survivors.
    /// </summary>
    internal bool Grounded => Phase >= FinalePhase.Intro && Phase <= FinalePhase.Survivors;
    internal bool Aiming => Phase == FinalePhase.Beam;
    internal bool SwordMode => Phase >= FinalePhase.Stand && Phase <= FinalePhase.Survivors;
    internal bool OwnsScore => Visible && Phase >= FinalePhase.Intro;
    /// <summary>
    /// In Yard the marker floats 1.25 above the yard centre. In later phases it sits 2 above the
    /// boss while art and the boss exist, and falls back to the yard otherwise.
    /// </summary>
    internal Vector3 ObjectivePoint => Phase == FinalePhase.Yard ? Yard + Vector3.up * 1.25f : (art?.Boss ? art.Boss.position + Vector3.up * 2f : Yard);
    internal string Objective {
        get { switch (Phase) {
            case FinalePhase.Yard: return "Выйти во двор Мануфактуры";
            case FinalePhase.Intro: return "Тот-Кого-Нельзя-Раскурить";
            case FinalePhase.Battle: return "Победить Пресноморта";
            case FinalePhase.Defeat: return "Пресноморт отбил атаку";
            case FinalePhase.Beam: return "Вкус сильнее пустоты";
            case FinalePhase.Aromantum: return "Экспекто Аромантум";
            case FinalePhase.Rise: return "Пыль не оседает…";
            case FinalePhase.Stand: return "Продержись до рассвета";
            case FinalePhase.Charge: return "Конница VELSABEX";
            case FinalePhase.Survivors: return "Безвкусники рассеяны";
            case FinalePhase.Feast: return "Эпилог · Пир в Большом зале";
            case FinalePhase.Credits: return "Гарри Себеро и Дымная Мануфактура";
            case FinalePhase.Complete: return "Себерхогг спасён";
            default: return null; } }
    }

    /// <summary>
    /// Only subscribes to spark contacts and attaches the monochrome grade to the camera. Binding
    /// the saved state waits until Restore or the first BeforeInput.
    /// </summary>
    internal PresnomortFinale(OpeningPlay play, Transform environment, Func<PresnomortFinaleState> stateGetter, Func<bool> eligibleGetter, Action saveAction, Action enterFeastAction) {
        this.play = play; env = environment; data = stateGetter; eligible = eligibleGetter; save = saveAction; enterFeast = enterFeastAction;
        play.Magic.SparkContact += Spark;
        monochrome = PresnomortMonochrome.Attach(play.Lens.Cam, play.Harry.transform);
    }
    /// <summary>
    /// Rebuilds the rules over a freshly fetched state object, so any earlier rules instance is
    /// dropped.
    /// </summary>
    void Bind() { state = data() ?? throw new InvalidOperationException("Finale save must be initialized"); rules = new PresnomortFinaleRules(state); }
    void EnsureArt() { if (art == null) art = new PresnomortFinaleArt(play, env); }
    /// <summary>
    /// Rebinds after a load and restages a finale that was saved mid-way. SyncPhase does nothing if
    /// visualPhase already equals the loaded phase.
    /// </summary>
    internal void Restore() { Bind(); if (Phase == FinalePhase.Waiting || Phase == FinalePhase.Complete) return; SyncPhase(); }
    /// <summary>
    /// Returns everything to an unbound Waiting state: grade, combat objects, plain and art are
    /// released, and the next BeforeInput binds again.
    /// </summary>
    internal void Reset() { if (monochrome) monochrome.ResetGrade(); ClearCombat(); LeavePlain(); art?.Dispose(); art = null; state = null; rules = null; visualPhase = FinalePhase.Waiting; pendingFeast = false; voiceKey = null; age = 0f; }
    /// <summary>
    /// Unhooks the spark handler before Reset, so sparks cannot reach a torn-down finale.
    /// </summary>
    public void Dispose() { if (play.Magic) play.Magic.SparkContact -= Spark; Reset(); }
    /// <summary>
    /// Snaps a point to the plain's ground while the plain is active, otherwise to the castle
    /// floor.
    /// </summary>
    Vector3 At(Vector3 p) => OnPlain ? plain.GroundAt(p) : play.FloorAt(p);
    /// <summary>
    /// Idempotent. Builds the plain at pre-dawn light .12 and a horde that rushes from 28 to 6.9
    /// units from the hero's charge spot over 7.6 s. Physics.SyncTransforms makes raycasts in the
    /// same frame see the new colliders.
    /// </summary>
    void EnterPlain() {
        if (OnPlain) return;
        art.SetMood(0f);
        plain = new PresnomortPlain(play.transform);
        plain.SetDawn(.12f); plain.SetActive(true);
        var subject = plain.Center + PresnomortFinaleArt.ChargeHeroOffset;
        multitude = new PresnomortPlainHorde(subject, Vector3.right, plain.GroundAt,
            new PresnomortPlainHorde.Settings { StartDistance = 28f, StopDistance = 6.9f, RushSeconds = 7.6f });
        multitude.MountRenderedCrowd(plain.Root);
        Physics.SyncTransforms();
    }
    /// <summary>
    /// Disposes the reinforcements and the horde before the plain whose root they were parented
    /// under.
    /// </summary>
    void LeavePlain() {
        allies?.Dispose(); allies = null;
        multitude?.Dispose(); multitude = null;
        plain?.Dispose(); plain = null;
    }
    /// <summary>
    /// seconds is the horde's rush clock, from 0 to 7.6. A dispersal of -1 means no dispersal, as
    /// Charge passes before age 4. The last argument drives crowd animation at .35 of phase time.
    /// </summary>
    void Crowd(float seconds, float dispersal = -1f) {
        if (multitude == null) return;
        multitude.SetFrame(seconds, play.Hero.Pos, dispersal, age * .35f);
        multitude.Draw(play.Lens.Cam);
    }
    /// <summary>
    /// Places the hero on the ground facing the look point. When the flat offset is nearly zero,
    /// under about .32 units, it falls back to +x. Resetting previousFeet and velocity keeps the
    /// teleport from reading as a huge velocity that would skew bolt leading.
    /// </summary>
    void Spawn(Vector3 p, Vector3 look) {
        var forward = OpeningPlay.Flat(look - p);
        if (forward.sqrMagnitude < .1f) forward = Vector3.right;
        play.Hero.Spawn(At(p), forward);
        play.Lens.Orient(forward, 2.5f);
        previousFeet = play.Hero.Pos;
        velocity = Vector3.zero;
    }
    /// <summary>
    /// Only acts during Battle on an enabled collider. Base damage is 17 times the story's
    /// multiplier. For the boss, duel.BossSpark may return more than the base while the boss is
    /// exposed; that case gets the larger burst, 27 against 13, hides the halo and shows a toast.
    /// SyncPhase follows because a boss hit can end the battle.
    /// </summary>
    void Spark(SphereCollider collider) {
        if (Phase != FinalePhase.Battle || !collider || !collider.enabled || art == null) return;
        float damage = 17f * play.Story.State.SparkMultiplier;
        if (collider == art.BossReceiver) {
            float actual = duel.BossSpark(damage, age, play.Magic.FiredCount);
            rules.HitBoss(actual);
            art.Burst(art.Boss.position + Vector3.up * 1.48f, Gold, actual > damage ? 27 : 13);
            if (actual > damage) {
                if (exposureHalo) exposureHalo.enabled = false;
                play.Toast("Усиленная Искра!", 1.1f);
            }
            SyncPhase();
            return;
        }
        // Damages only the first active shade owning this collider, then stops.
        foreach (var shade in shades) if (shade.receiver == collider && shade.body.gameObject.activeSelf) {
            shade.hp -= damage;
            if (shade.hp <= 0f) Kill(shade);
            break;
        }
    }
    /// <summary>
    /// Turns the collider off first so later sparks ignore the shade. The dissolve starts from the
    /// body while it is still active.
    /// </summary>
    void Kill(Shade s) {
        s.receiver.enabled = false;
        PresnomortShadeDissolve.Play(s.body);
        s.body.gameObject.SetActive(false);
    }
    /// <summary>
    /// Destroys bolt and fissure lines and the halo. Unregisters and hides every shade and empties
    /// the pool, so the next spawn builds fresh colliders. Disables the boss hit sphere and hides
    /// the beam and the shield.
    /// </summary>
    void ClearCombat() {
        foreach (var b in bolts) ClearBoltVisual(b);
        bolts.Clear();
        ClearFissure();
        if (exposureHalo) {
            PresnomortMonochrome.ForgetColor(exposureHalo);
            UnityEngine.Object.Destroy(exposureHalo.gameObject);
        }
        exposureHalo = null;
        foreach (var s in shades) {
            if (s.receiver && play.Magic) play.Magic.RemoveSparkReceiver(s.receiver);
            if (s.body) s.body.gameObject.SetActive(false);
        }
        shades.Clear();
        if (art != null) { art.BossReceiver.enabled = false; art.HideBeam(); art.HideShield(); }
    }
    /// <summary>
    /// Stages a phase only when it differs from visualPhase. Every change resets age, the dialogue
    /// index and the voice key. Complete releases the art and stops. Combat is cleared for every
    /// phase except Battle, which clears it in its own case, and Stand, which keeps whatever combat
    /// objects exist.
    /// </summary>
    void SyncPhase() {
        if (Phase == visualPhase) return;
        if (monochrome) monochrome.SetPhase(Phase);
        var previous = visualPhase; visualPhase = Phase; age = 0f; dialogue = 0; voiceKey = null;
        if (Phase == FinalePhase.Complete) { art?.Dispose(); art = null; return; }
        EnsureArt();
        if (Phase != FinalePhase.Battle && Phase != FinalePhase.Stand) ClearCombat();
        switch (Phase) {
        case FinalePhase.Yard:
            // The boss appears at the first blink spot, turned toward the yard, with a smoke
            // burst.
            art.ShowBoss(true); art.Boss.position = At(BlinkSpots[0]);
            art.AimBoss(Yard + Vector3.up * 1.35f, .2f);
            art.Burst(art.Boss.position + Vector3.up, Ash, 53); break;
        case FinalePhase.Intro:
            art.ShowBoss(true); art.Boss.position = At(BlinkSpots[0]);
            play.Hero.SetFlight(false); art.SetMood(.85f); art.Cue("thunder", .85f);
            art.Burst(art.Boss.position + Vector3.up, Ash, 48); break;
        case FinalePhase.Battle:
            ClearCombat(); art.ShowBoss(true); art.Boss.position = At(BlinkSpots[0]); art.BossReceiver.enabled = true;
            // The first teleport is allowed 6 s into the duel. Immunity, shield and blink index
            // start fresh.
            Spawn(Yard, art.Boss.position); blink = 6f; invulnerable = shieldAge = 0f; shield = false; blinkIndex = 0;
            duel = new PresnomortYardDuel(); DuelShotsFired = DuelReflections = DuelReturnedHits = DuelFissures = 0; art.SetMood(.85f); art.Music("battle"); break;
        case FinalePhase.Beam:
            art.ShowBoss(true); art.Boss.position = At(BlinkSpots[0]); Spawn(Yard, art.Boss.position); break;
        case FinalePhase.Aromantum:
            victoryStarted = false; art.ShowBoss(true); break;
        case FinalePhase.Rise:
            // The boss leaves, the plain is built, and the hero is placed with the sword before
            // the horde is prepared around the rescue centre.
            art.ShowBoss(false); EnterPlain(); PlaceRescueHero(); art.PrepareHorde(RescueCenter, At);
            art.EquipSword(true); art.Cue("thunder", .85f); art.Music("battle"); break;
        case FinalePhase.Stand:
            // The first shade is allowed .16 s into the stand.
            PlaceRescueHero(); swing = 0f; nextStandShade = .16f; invulnerable = 0f; art.EquipSword(true); break;
        case FinalePhase.Charge:
            art.EquipSword(true);
            EnterPlain(); PlaceRescueHero(); art.PrepareCavalry(RescueCenter, At);
            allies = new PresnomortPlainReinforcements(play, plain.Root, RescueCenter, At);
            art.Cue("horn", .85f); break;
        case FinalePhase.Survivors:
            art.ShowBoss(false); EnterPlain(); plain.SetDawn(1f);
            // When Survivors is reached without Charge, as after a load, the hero and sword still
            // need placing. Allies are ticked to route time 22.15, the same time AfterFrame frames
            // the cavalry at.
            if (previous != FinalePhase.Charge) { PlaceRescueHero(); art.EquipSword(true); }
            art.PrepareCavalry(RescueCenter, At); art.RestoreCavalry();
            if (allies == null) allies = new PresnomortPlainReinforcements(play, plain.Root, RescueCenter, At);
            allies.Tick(PresnomortChargeClock.RouteTime(22.15f)); break;
        // pendingFeast defers the scene change to the next BeforeInput, and only when the hero is
        // not already inside.
        case FinalePhase.Feast: case FinalePhase.Credits: art.EquipSword(false); art.SetMood(0f); art.ClearHostiles(); LeavePlain(); pendingFeast = !play.IsInside; break;
        }
    }
    /// <summary>
    /// Saves only when the rules moved the checkpoint, then restages.
    /// </summary>
    void Advance() { int checkpoint = state.checkpoint; if (!rules.Advance()) return; if (state.checkpoint != checkpoint) save(); SyncPhase(); }

    /// <summary>
    /// Runs before the hero consumes input and may rewrite or clear the input struct by reference.
    /// No phase work runs while the story is talking. Unlock may move Waiting into the finale, and
    /// that is saved at once.
    /// </summary>
    internal void BeforeInput(ref OpeningInput i, float dt, bool shield = false) {
        if (rules == null) Bind();
        if (play.Story.Talking) return;
        if (rules.Unlock(eligible())) { save(); SyncPhase(); }
        if (Phase == FinalePhase.Waiting || Phase == FinalePhase.Complete) return;
        age += dt;
        if (pendingFeast) { pendingFeast = false; enterFeast(); }
        if (Phase == FinalePhase.Feast || Phase == FinalePhase.Credits) { art.PrepareFeast(); art.Music("feast"); }
        // The duel begins only on foot and outdoors, within 3.15 horizontally and 1.25 vertically
        // of the yard floor. The input is cleared on that frame.
        if (Phase == FinalePhase.Yard) {
            if (rules.Begin(!play.IsInside && !play.Hero.Broom && !play.Hero.Airborne &&
                OpeningPlay.Dist(Yard, play.Hero.Pos) < 3.15f && Mathf.Abs(At(Yard).y - play.Hero.Pos.y) < 1.25f)) {
                SyncPhase(); i = default;
            }
            return;
        }
        // Every phase from Intro to Survivors forbids the broom and dismounts the hero if needed.
        if (Grounded) { i.broom = false; if (play.Hero.Broom) play.Hero.SetFlight(false); }
        // Combat phases strip talk, light, hint and choice input. The shield comes from the
        // argument or from holding R, unless ProofInput is set. While shielding, casting is
        // blocked and movement drops to 64%.
        if (Phase == FinalePhase.Battle || Phase == FinalePhase.Stand) {
            i.talk = i.light = i.hint = false; i.choice = 0;
            this.shield = Phase == FinalePhase.Battle && (shield || (!play.ProofInput && Input.GetKey(KeyCode.R)));
            if (this.shield) { i.cast = false; i.move *= .64f; }
            if (Phase == FinalePhase.Battle) {
                // The duel is fed the frame's start time, age - dt, because age was already
                // advanced above. A cast registers only when no cast is already in progress, which
                // CastPhase < 0 marks.
                duel.ReadShield(this.shield, age - dt);
                if (i.cast && play.CastPhase < 0f) duel.BeginSpark(age - dt, play.Magic.FiredCount);
            }
            // A swing starts only when idle and not rolling. Cast is always consumed here, so the
            // sword replaces sparks in Stand.
            if (Phase == FinalePhase.Stand) { if (i.cast && swing <= 0f && !i.roll && play.Hero.RollPhase <= 0f) swing = SwordSeconds; i.cast = false; }
            return;
        }
        // Dialogue phases read talk and push from several buttons, make choice zero-based (-1 when
        // none), then clear the input so the hero stays still.
        bool talk = i.talk || i.jump;
        bool push = i.cast || i.jump;
        int choice = i.choice - 1;
        if (Phase == FinalePhase.Beam && !play.ProofInput) push |= Input.GetKeyDown(KeyCode.JoystickButton7);
        i = default;
        switch (Phase) {
        case FinalePhase.Beam:
            rules.Push(dt, push); if (push) art.Cue("duel_push", .4f); SyncPhase(); break;
        case FinalePhase.Intro:
            // At the reply prompt only a valid choice moves on and talk is ignored. Other lines
            // need .3 s of phase time, so the press that began the phase cannot skip a line.
            if (dialogue == 2) { if (rules.Choose(choice)) { dialogue = 3; voiceKey = null; } }
            else if (talk && age > .3f) NextDialogue(IntroCount());
            break;
        case FinalePhase.Aromantum:
            // After the victory begins, the monochrome return is stepped until it ends, and only
            // then does Advance run. At dialogue 2 the line moves on by itself when the beam
            // window closes. The talk that lands on 2 opens that window, provided the phase did
            // not change.
            if (victoryStarted) {
                if (DuelVictoryReturning) monochrome.StepVictoryReturn(dt);
                else Advance();
            } else if (dialogue == 2) { if (age >= patronusEnd) NextDialogue(5); }
            else if (talk && age > .15f) { NextDialogue(5); if (Phase == visualPhase && dialogue == 2) { patronusStart = age; patronusEnd = age + 2.6f; art.Cue("patronus", .85f); } }
            break;
        case FinalePhase.Rise:
            // Earlier lines skip after .85 s, but the last Rise line holds until 5.8 s of phase
            // time.
            if (talk && age > .85f && (dialogue < Rise.Length - 1 || age >= 5.8f)) NextDialogue(Rise.Length);
            break;
        case FinalePhase.Charge:
            if (art.ChargeComplete) Advance();
            break;
        case FinalePhase.Survivors:
            if (talk && age > .3f) NextDialogue(Survivors.Length); break;
        case FinalePhase.Feast:
            if (talk && age > .4f) NextDialogue(Feast.Length); break;
        case FinalePhase.Credits:
            if (talk && age > .35f) NextDialogue(Credits.Length); break;
        case FinalePhase.Defeat:
             if (talk && age > .35f) Advance(); break;
        }
        // Voices the current line once after any dialogue change.
        Voice();
    }
    /// <summary>
    /// Moves to the next line. Past the last one it advances the phase, except in Aromantum, where
    /// it starts the victory: smoke, a sneeze cue, the boss hidden and the monochrome return
    /// centred on the hero.
    /// </summary>
    void NextDialogue(int count) {
        voiceKey = null;
        if (++dialogue < count) return;
        if (Phase != FinalePhase.Aromantum) { Advance(); return; }
        art.Burst(art.Boss.position + Vector3.up, Ash, 65);
        art.Cue("sneeze", .85f); art.ShowBoss(false); art.HideBeam();
        victoryStarted = true;
        if (monochrome) {
            monochrome.SetVictoryOrigin(play.Hero.Pos);
            monochrome.BeginVictoryReturn();
        }
    }
    /// <summary>
    /// Reply 1 adds a fifth voiced line, the hero's retort that Line gives at dialogue 4.
    /// </summary>
    int IntroCount() => state.reply == 1 ? 6 : 5;
    void Voice() { var v = Line(); if (v.Item1 == null || voiceKey == v.Item2) return; voiceKey = v.Item2; play.Sound.Say(v.Item1, v.Item2); }

    /// <summary>
    /// Per-frame staging after the hero moves. Cameras are set directly on the lens camera,
    /// overriding its own framing for that frame.
    /// </summary>
    internal void AfterFrame(float dt) {
        if (!Visible || art == null) return;
        switch (Phase) {
        case FinalePhase.Intro:
            FaceActors(); art.AimBoss(play.Hero.Pos + Vector3.up * 1.37f, .33f); CloseBoss(); break;
        case FinalePhase.Battle:
            Battle(dt); break;
        case FinalePhase.Beam:
            FaceActors(); art.AimBoss(play.Hero.Pos + Vector3.up * 1.4f, 1f);
            // The beam runs from wand tip to boss tip, and rules.Balance sets where the two sides
            // meet.
            art.Beam(play.Harry.WandTip.position, art.Tip.position, rules.Balance, age); SideShot(); break;
        case FinalePhase.Aromantum:
            if (victoryStarted) { VictoryShot(); break; }
            art.AimBoss(play.Hero.Pos + Vector3.up * 1.4f, .25f);
            if (dialogue == 2) {
                // Beam progress over the 2.6 s window: 1.3 s after it opens the value is .5.
                art.Aromantum(play.Harry.WandTip.position, art.Boss.position + Vector3.up * 1.42f, Mathf.Clamp01((age - patronusStart) / 2.6f));
                SideShot();
            }
            else { art.HideBeam(); if (dialogue >= 3) CloseBoss(); else SideShot(); }
            break;
        case FinalePhase.Rise:
            SoloStandShot(); Crowd(Mathf.Clamp(age - .7f, 0f, 4.5f));
            break;
        case FinalePhase.Stand:
            // The horde clock runs from 4.5 to 7.6 as the stand's remaining time falls to zero.
            Stand(dt); Crowd(Mathf.Lerp(4.5f, 7.6f, 1f - rules.Remaining / PresnomortFinaleRules.StandSeconds)); break;
        case FinalePhase.Charge:
            // Dawn rises from .62 to 1 over 3 s. The first .9 s hold a fixed two-shot before
            // cavalry framing. After 4 s the horde disperses by age - 4.
            PoseSword(0f); art.MoveCavalry(age); allies.Tick(PresnomortChargeClock.RouteTime(age)); plain.SetDawn(Mathf.Lerp(.62f, 1f, Mathf.SmoothStep(0,1,age / 3f)));
            if (age < .9f) { var h = play.Hero.Pos; TogetherShot(h + new Vector3(-3.1f, 2.1f, -2.1f), h + new Vector3(6f, .87f, .52f), 60f); }
            else art.FrameCavalry(play.Lens.Cam, play.Hero.Pos, age);
            Crowd(7.6f, age < 4f ? -1f : age - 4f); break;
        case FinalePhase.Survivors:
            PoseSword(0f); art.FrameCavalry(play.Lens.Cam, play.Hero.Pos, 22.15f); break;
        case FinalePhase.Feast:
            // Indoors, the camera frames the hall face chosen by the current speaker key, with a
            // default face for everyone else.
            if (play.IsInside) { var v = Line(); var t = v.Item1 == "hermi" ? play.Hall.HermiFace : v.Item1 == "ron" ? play.Hall.RonFace : play.Hall.DirectorFace; play.Hall.Pose(v.Item1, play.Hero.Pos, dt); play.Lens.Frame(play.Hero, t, true, dt); }
            break;
        }
    }
    /// <summary>
    /// The hero stands at the charge offset from the rescue centre and faces +x, toward where the
    /// horde comes from.
    /// </summary>
    void PlaceRescueHero() { var spot = RescueCenter + PresnomortFinaleArt.ChargeHeroOffset; Spawn(spot, spot + Vector3.right); art.AttachHeroSword(); }
    void PoseSword(float stroke, float amount = 1f) { play.Harry.PoseSword(stroke, amount); art.AttachHeroSword(); }
    /// <summary>
    /// The horde distance grows as 3.8 + 1.12 * min(age, 8), reaching 12.76 at 8 s. The eye offset
    /// blend saturates after about 4.5 s, since .22 * age reaches 1.
    /// </summary>
    void SoloStandShot() {
        art.MoveHorde(RescueCenter, 3.8f + Mathf.Min(age, 8f) * 1.12f, 0);
        var h = play.Hero.Pos;
        float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age * .22f));
        PoseSword(0f);
        var eye = h + new Vector3(-5.65f - .22f * blend, 2.27f + .22f * blend, 1.8f - .54f * blend);
        var subject = h + new Vector3(6.6f, .87f, -.2f);
        TogetherShot(eye, subject, 54f);
    }
    void FaceActors() => play.Hero.Face(art.Boss.position, 1f);
    /// <summary>
    /// Skips frames where eye and subject nearly coincide, so LookRotation never receives a zero
    /// vector.
    /// </summary>
    void TogetherShot(Vector3 eye, Vector3 subject, float fov) { var c = play.Lens.Cam; var dir = subject - eye; if (dir.sqrMagnitude < .01f) return; c.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(dir)); c.fieldOfView = fov; }
    void CloseBoss() { var b = art.Boss.position; var f = art.Boss.forward; TogetherShot(b + f * 3.5f + art.Boss.right * .47f + Vector3.up * 1.43f, b + Vector3.up * 1.13f, 42f); }
    /// <summary>
    /// Places the camera 6.4 units to the side of the hero-boss midpoint, perpendicular to the line
    /// between them.
    /// </summary>
    void SideShot() { var h = play.Hero.Pos; var b = art.Boss.position; var side = Vector3.Cross(Vector3.up, OpeningPlay.Flat(b - h).normalized); var mid = (h + b) * .5f + Vector3.up * 1.31f; TogetherShot(mid + side * 6.4f + Vector3.up * .82f, mid, 49f); }
    void VictoryShot() {
        var h = play.Hero.Pos; var b = art.Boss.position;
        var forward = OpeningPlay.Flat(b - h).normalized;
        var side = Vector3.Cross(Vector3.up, forward);
        var mid = (h + b) * .5f;
        TogetherShot(mid + side * 8.6f + Vector3.up * 2.7f, mid + Vector3.up * 2f + forward * .55f, 55f);
    }
    /// <summary>
    /// Keeps the hero inside the yard box or a box around the plain centre. An out-of-bounds hero
    /// is respawned at the clamped point only while grounded, so a jump is corrected after landing.
    /// </summary>
    void CapArena() {
        var h = play.Hero.Pos;
        var center = RescueCenter;
        var corrected = OnPlain
            ? new Vector3(Mathf.Clamp(h.x, center.x - 9f, center.x + 8f), h.y, Mathf.Clamp(h.z, center.z - 9f, center.z + 5f))
            : new Vector3(Mathf.Clamp(h.x, 110.5f, 127.2f), h.y, Mathf.Clamp(h.z, 85.3f, 94.1f));
        if ((corrected - h).sqrMagnitude > .0001f && !play.Hero.Airborne) Spawn(corrected, corrected + play.Hero.Root.forward);
    }

    /// <summary>
    /// Order matters here. Clamping comes first, then velocity smoothing at 25% per frame, then
    /// spark bookkeeping and timers. The shield blend moves at 7 per second, so it goes from 0 to 1
    /// in about .14 s.
    /// </summary>
    void Battle(float dt) {
        CapArena();
        var feet = play.Hero.Pos;
        velocity = Vector3.Lerp(velocity, OpeningPlay.Flat(feet - previousFeet) / Mathf.Max(dt, .001f), .25f);
        previousFeet = feet;
        duel.ReleaseSpark(play.Magic.FiredCount, play.Magic.ImpactCount + play.Magic.MissCount);
        invulnerable = Mathf.Max(0f, invulnerable - dt); shieldAge = Mathf.MoveTowards(shieldAge, shield ? 1f : 0f, dt * 7f);
        blink -= dt;
        // The boss teleports only when the timer has run out, the duel is between patterns, it is
        // not exposed, no reflected bolt is in flight and no third bolt is closing in. This keeps
        // homing bolts and the reflection window valid.
        if (blink <= 0f && duel.BetweenPatterns && DuelVulnerabilityRemaining <= 0f &&
            !bolts.Exists(a => a.returned) && float.IsPositiveInfinity(DuelThirdImpactSeconds)) {
            blink = 6f + UnityEngine.Random.value * 3f;
            Vector3 last = art.Boss.position;
            art.Burst(last + Vector3.up, Ash, 37); art.Cue("blink", .6f);
            // Steps to the next spot, skipping spots within 3.7 of the hero. If all five are that
            // close, the loop ends on the spot it started from. Half the teleports top up shades
            // to two, on alternating sides.
            for (int i = 0; i < BlinkSpots.Length; i++) { blinkIndex = (blinkIndex + 1) % BlinkSpots.Length; if (OpeningPlay.Dist(BlinkSpots[blinkIndex], feet) > 3.7f) break; }
            art.Boss.position = At(BlinkSpots[blinkIndex]); Physics.SyncTransforms();
            art.Burst(art.Boss.position + Vector3.up, Ash, 37);
            if (UnityEngine.Random.value < .5f) while (AliveShades() < 2) SpawnShade(feet, shades.Count % 2 == 0 ? 1 : -1);
        }
        // The boss turns at full rate while a bolt is being prepared or on the third beat, and at
        // .56 otherwise.
        var beat = duel.Step(dt, rules.Rings);
        var toBoss = OpeningPlay.Flat(art.Boss.position - feet);
        art.AimBoss(feet + Vector3.up * 1.16f, duel.PreparingBolt || beat == YardBeat.Third ? 1 : .56f);
        art.Shield(feet + Vector3.up * 1.21f,
            toBoss.sqrMagnitude > .001f ? toBoss.normalized : play.Hero.Root.forward, shieldAge, dt);
        switch (beat) {
        case YardBeat.VolleyStart: art.Burst(art.Tip.position, Green, 8); break;
        // The beat's integer value becomes the bolt index. LaunchBolt and PaintBolt treat index 3
        // as the strong shot.
        case YardBeat.First: case YardBeat.Second: case YardBeat.Third: LaunchBolt((int)beat, feet); break;
        case YardBeat.FissureWarning: WarnFissure(feet, toBoss); break;
        case YardBeat.FissureRupture: RuptureFissure(feet); break;
        }
        // A hit above can end the duel through SyncPhase, which clears combat, so processing stops
        // when the phase changed.
        if (Phase != FinalePhase.Battle) return;
        TickFissure(); FlyBolts(feet, dt); if (Phase != FinalePhase.Battle) return; DrawExposure(); TickShades(dt);
    }
    /// <summary>
    /// Aims at chest height plus a quarter second of lead. A hero moving at 4 units/s is led by 1
    /// unit. A 3 s lifetime caps the range at 45 units.
    /// </summary>
    void LaunchBolt(int index, Vector3 feet) {
        bool strong = index == 3; Vector3 a = art.Tip.position;
        Vector3 b = feet + Vector3.up * 1.12f + velocity * .25f;
        var bolt = new Attack { pos = a, dir = (b - a).normalized, time = 3f, index = index, line = art.Line("Серая молния", strong ? Gold : Green, strong ? .115f : .065f, 5, false) };
        bolts.Add(bolt); DuelShotsFired++; PaintBolt(bolt);
        art.Cue("cast_dark", strong ? .8f : .6f);
        if (index == 2) play.Toast("Третий удар: нажми R перед попаданием", 1.28f);
        if (strong) art.Burst(a, Gold, 9);
    }
    /// <summary>
    /// Measures the distance along the bolt ray to the sphere's surface, worked out by
    /// PresnomortYardDuel from the projection and the squared distance.
    /// </summary>
    static float ContactDistance(Attack bolt, Vector3 center, float radius) {
        var toCenter = center - bolt.pos;
        return PresnomortYardDuel.ContactDistance(Vector3.Dot(toCenter, bolt.dir), toCenter.sqrMagnitude, radius);
    }
    /// <summary>
    /// Walks backward so removal keeps earlier indices valid. The step is capped by remaining
    /// lifetime. Contact is tested against the hero's chest or the boss sphere, and
    /// BeforeObstruction decides whether that contact comes within this step before any world hit.
    /// </summary>
    void FlyBolts(Vector3 feet, float dt) {
        for (int i = bolts.Count - 1; i >= 0; i--) {
            var b = bolts[i]; float speed = b.returned ? ReturnSpeed : BoltSpeed;
            float step = speed * Mathf.Min(dt, b.time);
            float contact = ContactDistance(
                b, b.returned ? BossAimPoint : feet + Vector3.up * .99f,
                b.returned ? art.BossReceiver.radius : HeroBoltRadius);
            var next = b.pos + b.dir * step;
            RaycastHit hit;
            float world = Physics.Linecast(b.pos, next, out hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                ? hit.distance : float.PositiveInfinity;
            b.time -= dt;
            if (PresnomortYardDuel.BeforeObstruction(contact, step, world)) {
                var impact = b.pos + b.dir * contact;
                if (b.returned) {
                    duel.ReturnLanded(age);
                    DuelReturnedHits++;
                    art.Burst(impact, Gold, 26);
                    play.Toast("Пресноморт уязвим · Искра сейчас!", 2.1f);
                    RemoveBolt(i);
                } else switch (duel.Incoming(b.index, age - dt + contact / speed,
                                             shield, play.Hero.RollPhase > 0f)) {
                    case YardContact.Reflect: Reflect(b, impact); break;
                    case YardContact.Block: art.ShieldImpact(impact, false); art.Burst(impact, Gold, 10); RemoveBolt(i); break;
                    case YardContact.Avoid: RemoveBolt(i); break;
                    case YardContact.Hurt: RemoveBolt(i); Hurt(14f, false); break;
                }
            } else if (world <= step || b.time <= 0f) { art.Burst(world <= step ? hit.point : next, b.returned ? Gold : Green, 9); RemoveBolt(i); }
            else { b.pos = next; PaintBolt(b); }
            // Hurt can switch to Defeat, which empties bolts through ClearCombat, so the loop must
            // stop before indexing again.
            if (Phase != FinalePhase.Battle) return;
        }
    }
    /// <summary>
    /// Lays trail points .25 apart behind the head, with a sideways wiggle that grows by point
    /// index. Strong bolts wiggle wider, .1 against .055.
    /// </summary>
    void PaintBolt(Attack a) {
        var side = Vector3.Cross(a.dir, Vector3.up);
        float amplitude = a.index == 3 ? .1f : .055f;
        for (int i = 0; i < a.line.positionCount; i++)
            a.line.SetPosition(i, a.pos - a.dir * (i * .25f) + side * (Mathf.Sin(age * 33f + i * 2f) * amplitude * i));
    }
    /// <summary>
    /// Reflected bolts were registered with KeepColor, so they are unregistered before the object
    /// is destroyed.
    /// </summary>
    static void ClearBoltVisual(Attack bolt) {
        if (!bolt.line) return;
        if (bolt.returned) PresnomortMonochrome.ForgetColor(bolt.line);
        UnityEngine.Object.Destroy(bolt.line.gameObject);
    }
    void RemoveBolt(int index) { ClearBoltVisual(bolts[index]); bolts.RemoveAt(index); }
    /// <summary>
    /// Redirects from the impact point to the boss with a fresh 2 s lifetime. The bolt becomes gold
    /// and wider, and KeepColor keeps it coloured under the monochrome grade.
    /// </summary>
    void Reflect(Attack a, Vector3 impact) {
        a.returned = true; a.pos = impact; a.dir = (BossAimPoint - impact).normalized; a.time = 2f;
        a.line.name = "Отражённая молния";
        a.line.startColor = a.line.endColor = Gold; a.line.widthMultiplier = .16f;
        PresnomortMonochrome.KeepColor(a.line);
        PaintBolt(a); DuelReflections++;
        art.ShieldImpact(impact, true); art.Burst(impact, Gold, 16); art.Cue("duel_push", SwordContact);
    }
    /// <summary>
    /// The halo is created lazily and reused. Alpha fades over the last ~.29 s of exposure, since
    /// left * 3.5 drops below 1, and pulses on top.
    /// </summary>
    void DrawExposure() {
        float left = DuelVulnerabilityRemaining;
        if (left <= 0f) {
            if (exposureHalo) exposureHalo.enabled = false;
            return;
        }
        if (!exposureHalo) {
            exposureHalo = art.Line("Уязвимость Пресноморта", Gold, 0.095f, 32, true);
            PresnomortMonochrome.KeepColor(exposureHalo);
        }
        exposureHalo.enabled = true;
        var color = Gold; color.a = Mathf.Clamp01(left * 3.5f) * (.79f + .20f * Mathf.Sin(age * 19f));
        art.Ring(exposureHalo, BossAimPoint - Vector3.up * .18f, .77f + .10f * Mathf.Sin(age * 9f), color, 32);
    }
    /// <summary>
    /// Casts down from 1.4 above the point over 2.9 units. Only fairly flat ground, normal.y &gt;
    /// .42, is accepted; otherwise the point is used unchanged.
    /// </summary>
    Vector3 FissureGround(Vector3 p) { RaycastHit hit;
        return Physics.Raycast(p + Vector3.up * 1.4f, Vector3.down, out hit, 2.9f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && hit.normal.y > .42f ? hit.point : p; }
    /// <summary>
    /// The strip starts .48 short of the boss and runs away from it past the hero by an extra 1.55.
    /// With the boss 6 away, length is 5.52 and the strip is 7.07 long. The centre crack zigzags up
    /// to .21, tapered to zero at both ends, and the edges sit ±.87 to either side.
    /// </summary>
    void WarnFissure(Vector3 feet, Vector3 toward) {
        ClearFissure(); DuelFissures++;
        var outward = toward.sqrMagnitude > .01f ? -toward.normalized : art.Boss.forward;
        float length = Mathf.Max(.35f, toward.magnitude - SwordContact);
        fissure = new GroundFissure {
            start = feet - outward * length, forward = outward, side = Vector3.Cross(outward, Vector3.up),
            length = length + 1.55f
        };
        for (int row = 0; row < fissure.lines.Length; row++) {
            var line = fissure.lines[row] = art.Line(row == 0 ? "Предвестник взрыва" : row == 1 ? "Разлом · левый край" : "Разлом · правый край",
                Color.white, .045f, GroundFissure.Points);
            for (int i = 0; i < GroundFissure.Points; i++) {
                float t = i / 22f;
                float lateral = row == 0 ? Mathf.Sin(i * 2.39f) * .21f * Mathf.Sin(t * Mathf.PI)
                                         : (row == 1 ? 1 : -1) * .87f;
                var p = fissure.start + fissure.forward * (fissure.length * t) + fissure.side * lateral;
                line.SetPosition(i, FissureGround(p) + Vector3.up * .065f);
            }
        }
        play.Toast("Белый разлом · уйди в сторону или кувырок", 1.4f); art.Cue("cast_dark", .4f);
    }
    /// <summary>
    /// Bursts every fourth point from index 3. Damage depends on the hero's position along and
    /// across the strip, height above the ground and rolling. The shield is not allowed to block
    /// it.
    /// </summary>
    void RuptureFissure(Vector3 feet) {
        if (fissure == null) return; fissure.rupturedAt = age; art.Cue("thunder", .38f);
        for (int i = 3; i < GroundFissure.Points; i += 4) art.Burst(fissure.lines[0].GetPosition(i) + Vector3.up * .06f, Color.white, 4);
        var rel = feet - fissure.start;
        float groundY = FissureGround(feet).y;
        float damage = PresnomortYardDuel.FissureDamage(
            Vector3.Dot(rel, fissure.forward), Vector3.Dot(rel, fissure.side), feet.y - groundY,
            fissure.length, play.Hero.RollPhase > 0f);
        Hurt(damage, false);
    }
    /// <summary>
    /// During the warning, the elapsed time is negative infinity, so lines brighten and thicken
    /// with charge. After the rupture they fade and thin over .22 s and are then destroyed.
    /// </summary>
    void TickFissure() {
        if (fissure == null) return;
        float since = age - fissure.rupturedAt;
        if (since >= .22f) { ClearFissure(); return; }
        float charge = 1f - Mathf.Clamp01(DuelFissureSeconds / PresnomortYardDuel.FissureSeconds);
        for (int row = 0; row < fissure.lines.Length; row++) {
            var ln = fissure.lines[row]; var c = Color.white;
            c.a = since >= 0f ? 1f - since / .22f
                              : Mathf.Lerp(.51f, .98f, charge) * (row == 0 ? 1f : .79f);
            ln.startColor = ln.endColor = c;
            ln.widthMultiplier = since >= 0f ? Mathf.Lerp(row == 0 ? .42f : .17f, .025f, since / .22f)
                                             : Mathf.Lerp(row == 0 ? .09f : .039f, row == 0 ? .18f : .067f, charge);
        }
    }
    void ClearFissure() {
        if (fissure == null) return;
        foreach (var ln in fissure.lines) if (ln) UnityEngine.Object.Destroy(ln.gameObject);
        fissure = null;
    }
    /// <summary>
    /// Ignores zero damage and hits during immunity. When the rules apply the hit, .42 s of
    /// immunity starts, and SyncPhase picks up a possible defeat.
    /// </summary>
    void Hurt(float damage, bool allowShield = true) {
        if (damage <= 0f || invulnerable > 0f) return;
        bool blocked = allowShield && shield && Phase == FinalePhase.Battle;
        if (rules.Hurt(damage, play.Hero.RollPhase > 0f, blocked)) {
            invulnerable = .42f; art.Burst(play.Hero.Pos + Vector3.up, blocked ? Gold : Red, 10);
            SyncPhase();
        }
    }
    int AliveShades() { int n = 0; foreach (var s in shades) if (s.body.gameObject.activeSelf) n++; return n; }
    /// <summary>
    /// On the plain, shades appear 5.85 ahead on +x and spread .61 sideways per living shade. In
    /// the yard, x is clamped and z is taken from the side of the yard opposite the spot passed in.
    /// An inactive shade is reused, otherwise a new one gets a trigger collider registered for
    /// sparks. The collider is live only in Battle, because Stand damages shades with SwordStrike.
    /// </summary>
    void SpawnShade(Vector3 near, int sign) {
        bool live = Phase == FinalePhase.Battle;
        var p = OnPlain
            ? At(play.Hero.Pos + new Vector3(5.85f, 0f, sign * (.8f + AliveShades() * .61f)))
            : At(new Vector3(Mathf.Clamp(near.x + sign * 4.5f, 112f, 126.7f), Yard.y, near.z > 89.8f ? 87f : 93f));
        var s = shades.Find(x => !x.body.gameObject.activeSelf);
        if (s == null) {
            Transform body = art.Shade(shades.Count); var col = body.gameObject.AddComponent<SphereCollider>(); col.isTrigger = true; col.radius = .51f; col.center = Vector3.zero;
            play.Magic.AddSparkReceiver(col); s = new Shade { body = body, receiver = col }; shades.Add(s);
        }
        s.hp = 34f; s.attack = 1.1f; s.receiver.enabled = live; s.body.position = p + Vector3.up * .91f; s.body.gameObject.SetActive(true); Physics.SyncTransforms();
    }
    /// <summary>
    /// Shades face the hero and close in: to 1.1 at 2.85 units/s in Stand, to 1.5 at 1.75 in
    /// Battle, bobbing as they go. Within 1.85 they hit for 8 every 1.45 s. A defeat clears the
    /// list mid-loop, so iteration stops there.
    /// </summary>
    void TickShades(float dt) {
        var player = play.Hero.Pos;
        foreach (var s in shades) { if (!s.body.gameObject.activeSelf) continue;
            var to = OpeningPlay.Flat(player - s.body.position); var d = to.magnitude; if (d > .04f) s.body.rotation = Quaternion.LookRotation(to);
            bool closing = Phase == FinalePhase.Stand;
            if (d > (closing ? 1.1f : 1.5f)) { var p = s.body.position + to.normalized * dt * (closing ? 2.85f : 1.75f); s.body.position = At(p) + Vector3.up * (.91f + .1f * Mathf.Sin(age * 3f + s.hp)); }
            s.attack -= dt; if (d < 1.85f && s.attack <= 0f) { s.attack = 1.45f; Hurt(8f); if (Phase == FinalePhase.Defeat) return; }
        }
    }
    /// <summary>
    /// A roll cancels the swing. The aim is captured on the swing's first frame, when swing still
    /// equals SwordSeconds exactly, from the camera ray.
    /// </summary>
    void Stand(float dt) {
        CapArena();
        invulnerable = Mathf.Max(0, invulnerable - dt);
        bool retreating = play.Hero.RollPhase > 0; if (retreating) swing = 0f;
        float previous = SwordStroke;
        if (swing == SwordSeconds) { swingAim = OpeningPlay.Flat(play.Lens.Ray.direction).normalized; if (swingAim.sqrMagnitude < .01f) swingAim = play.Hero.Root.forward; }
        if (swing > 0f) play.Hero.Face(play.Hero.Pos + swingAim, dt * 1.35f);
        // Contact is the frame on which progress crosses .48. Example: previous .46 with dt .02
        // gives .4945, so that frame strikes and the pose is pinned at .48.
        float current = swing > 0f ? Mathf.Clamp01(previous + dt / SwordSeconds) : 0f;
        bool contact = previous < SwordContact && current >= SwordContact;
        PoseSword(contact ? SwordContact : current, retreating ? 0f : 1f);
        // Keeps at most five live shades, adding one every .52 s.
        if (AliveShades() < 5 && age >= nextStandShade) {
            nextStandShade = age + .52f; SpawnShade(Yard, AliveShades() % 2 == 0 ? 1 : -1);
        }
        if (contact) SwordStrike();
        swing = Mathf.Max(0f, swing - dt);
        art.MoveHorde(RescueCenter, 10f + age * 3.2f, 0);
        plain.SetDawn(Mathf.Lerp(.12f, .62f, Mathf.SmoothStep(0, 1, age / PresnomortFinaleRules.StandSeconds)));
        TickShades(dt); rules.StandTick(dt); SyncPhase();
    }
    /// <summary>
    /// A shade is struck when it is within about 1.63 flat distance (sqrt 2.66), within about 63°
    /// of the blade's facing (dot &gt; .46) and within .57 of the blade segment. One 34-point hit
    /// kills a fresh shade.
    /// </summary>
    void SwordStrike() {
        Transform blade = art.SwordProp;
        var origin = play.Hero.Pos;
        var forward = OpeningPlay.Flat(blade.forward).normalized;
        Vector3 near = blade.TransformPoint(Vector3.forward * .085f);
        Vector3 far = blade.TransformPoint(Vector3.forward * .6f);
        foreach (var s in shades) {
            if (!s.body.gameObject.activeSelf) continue;
            var toEnemy = OpeningPlay.Flat(s.body.position - origin);
            Vector3 hit;
            if (toEnemy.sqrMagnitude < 2.66f && Vector3.Dot(toEnemy.normalized, forward) > .46f &&
                PresnomortFinaleArt.BladeContact(near, far, s.body.position + Vector3.up * .2f, .57f, out hit)) {
                art.Burst(hit, Gold, 10); s.hp -= 34f; if (s.hp <= 0f) Kill(s);
            }
        }
    }
    (string,string) Line() {
        // Returns the speaker key and text for the current phase and index, or (null, null) when
        // nothing is voiced, such as Aromantum dialogue 2 or Credits.
        switch (Phase) {
        case FinalePhase.Intro:
            switch (dialogue) {
            case 0: return ("voldy", "Гарри Себеро. Мальчик, который выдохнул.");
            case 1: return ("voldy", "Ты вернул им дым. Запахи. Вкусы. Всё это — шум. Мир будет пресным, гладким и тихим.");
            case 2: return ("voldy", "Присоединяйся. Вместе мы сделаем всё... одинаковым.");
            case 3: return ("voldy", state.reply == 0 ? "Предсказуемо." : state.reply == 1 ? "...Что такое «кальян»?" : "Замолчи!");
            default: return dialogue == 4 && state.reply == 1 ? ("hero", "Вот поэтому вы и злой.") : ("voldy", "Безвкусники! Взять его!");
            }
        case FinalePhase.Aromantum:
            switch (dialogue) {
            case 0: return ("hero", "Шесть реликвий... Котёл, Ковш, Короб, Печать, Ключ и Колесо. Основатели, помогите!");
            case 1: return ("hero", "ЭКСПЕКТО АРОМАНТУМ!");
            case 3: return ("voldy", "Что... что это за запах?.. Это... дыня?.. С МЯТОЙ?!..");
            case 4: return ("voldy", "А-а-а... АПЧХИ!!!");
            default: return default;
            }
        case FinalePhase.Rise: return Rise[dialogue];
        case FinalePhase.Survivors: return Survivors[dialogue];
        case FinalePhase.Feast:
            return dialogue == Feast.Length - 1 && state.reply == 1 ? ("albus", "А ты, Гарри, спрашивал про кальян. Обещания надо выполнять.") : Feast[dialogue];
        default: return default;
        }
    }
    /// <summary>
    /// Maps speaker keys to display names. Unknown keys are shown as they stand.
    /// </summary>
    static string Name(string who) { switch (who) {case "voldy": return "Лорд Пресноморт"; case "hero": return "Гарри Себеро"; case "albus": return "Альбус Дымблдор"; case "sasha": return "Александра"; case "yuri": return "Юрий"; case "severin": return "Северин"; case "victoria": return "Виктория"; case "worker_forge": return "Сержио"; case "hermi": return "Герми"; case "ron": return "Рон"; case "hagrim": return "Хагрим"; default: return who; } }
    void Panel(Rect r) { var old = GUI.color; GUI.color = new Color(.035f,.055f,.05f,.96f); GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
    void Label(Rect r, string value, int size, Color color, TextAnchor at = TextAnchor.MiddleLeft) { var s = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = at, wordWrap = true }; s.normal.textColor = color; GUI.Label(r, value, s); }
    /// <summary>
    /// Draws a dark track, then the same rect scaled by the clamped value in the given colour.
    /// </summary>
    static void Bar(Rect r, float value, Color color) { var old = GUI.color; GUI.color = new Color(.14f,.22f,.19f); GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = color; r.width *= Mathf.Clamp01(value); GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
    /// <summary>
    /// Draws in unscaled screen pixels. The finally block restores the caller's GUI matrix even
    /// when the text branch returns early.
    /// </summary>
    internal void Draw() {
        if (!Visible) return;
        var saved = GUI.matrix; GUI.matrix = Matrix4x4.identity;
        try {
            float w = Screen.width, h = Screen.height; var bright = new Color(.97f,.92f,.83f);
            Panel(new Rect(22,20,Mathf.Min(w-44,416),63)); Label(new Rect(35,21,Mathf.Min(w-68,390),23), OnPlain ? "РАВНИНА  /  ФИНАЛ" : "МАНУФАКТУРА  /  ФИНАЛ", 12, Green); Label(new Rect(35,44,Mathf.Min(w-68,390),32), Objective, 19, Gold);
            if (Phase == FinalePhase.Yard) {
                // The marker shows only when the point is in front of the camera and inside the
                // margins. Y is flipped because screen coordinates grow upward and GUI coordinates
                // grow downward.
                var mark=play.Lens.Cam.WorldToScreenPoint(ObjectivePoint); if(mark.z>0&&mark.x>20&&mark.x<w-20&&mark.y>18&&mark.y<h-20) Label(new Rect(mark.x-14,h-mark.y-15,28,30),"◆",19,Gold,TextAnchor.MiddleCenter);
            } else if (Phase == FinalePhase.Battle || Phase == FinalePhase.Stand) {
                bool duel = Phase == FinalePhase.Battle;
                Panel(new Rect(22,h-(duel ? 108 : 83), duel ? 327 : 306, duel ? 86 : 61));
                Label(new Rect(35,h-(duel ? 105 : 80),280,28),
                    duel ? "ЛКМ Искра · R щит · Ctrl кувырок"
                         : "ЛКМ удар мечом · Ctrl кувырок", 14, bright);
                if (duel) Label(new Rect(35,h-81,306,28), DuelVulnerabilityRemaining>0 ? "Пресноморт уязвим · Искра сейчас!" : "Третий выстрел · нажми R перед ударом", 13, DuelVulnerabilityRemaining>0?Gold:bright);
                Bar(new Rect(35,h-45,278,5), Health/100, Red);
                if (Phase == FinalePhase.Battle) { Label(new Rect(w/2-13,h/2-15,26,30),"+",18,Gold,TextAnchor.MiddleCenter); Label(new Rect(w/2-155,22,310,30),"Лорд Пресноморт",18,bright,TextAnchor.MiddleCenter); Bar(new Rect(w/2-137,52,274,6), BossHealth/PresnomortFinaleRules.MaxHealth, Green); }
                else Label(new Rect(w/2-150,24,300,35), Mathf.CeilToInt(StandRemaining) + " с до рассвета", 21, Gold, TextAnchor.MiddleCenter);
            } else if (Phase == FinalePhase.Beam) { float pw = Mathf.Min(490, w-40); Panel(new Rect((w-pw)/2,h-117,pw,91)); Label(new Rect((w-pw)/2,h-110,pw,40), "Дымблдор (эхом): Жми ЛКМ! Чаще!", 19, Gold, TextAnchor.MiddleCenter); Bar(new Rect((w-pw)/2+24,h-57,pw-48,9), BeamBalance, Gold); }
            else {
                // Without a voiced line, the text falls back to credits, the defeat prompt or the
                // two timed Charge shouts. With none of these nothing is drawn.
                var line = Line(); string text = line.Item2 ?? (Phase==FinalePhase.Credits ? Credits[dialogue] : Phase==FinalePhase.Defeat ? "Соберись и попробуй снова." : Phase==FinalePhase.Charge && age<5.12f ? (age<2.2f ? "Рог?.. Это… с холма?" : "VELSABEX! План — на сто процентов! ВПЕРЁ-Ё-ЁД!") : null); if (text==null) return;
                bool choices = Phase==FinalePhase.Intro && dialogue==2;
                // The panel grows from 128 to 223 pixels to fit the three reply options.
                float width = Mathf.Min(805,w-36), x=(w-width)/2, height=choices?223:128, y=h-height-18;
                Panel(new Rect(x,y,width,height));
                Label(new Rect(x+20,y+9,width-40,25), line.Item1 != null ? Name(line.Item1) : Phase == FinalePhase.Charge ? (age < 2.2f ? "Гарри Себеро" : "Александра · Конница VELSABEX") : Objective, 16, Gold);
                Label(new Rect(x+20,y+38,width-40,55), text, 19, bright);
                if (choices) { for(int c=0;c<3;c++) Label(new Rect(x+22,y+95+c*36,width-44,34), (c+1)+".  "+Choices[c], 17, Gold); }
                else if (Phase!=FinalePhase.Charge) Label(new Rect(x+18,y+96,width-40,21), "E / ПРОБЕЛ   ДАЛЬШЕ  ›", 12, Green, TextAnchor.MiddleRight);
            }
        } finally { GUI.matrix = saved; }
    }
}
