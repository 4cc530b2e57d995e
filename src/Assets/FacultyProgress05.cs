/*
 * Tracks a two-stage manufactory quest as a phase state machine: a bay battle, a brewing line
 * (burners, ordered recipe, lever), then a filling line (gears, thief, taste test, lever), ending
 * at Complete. Dialogue ids pass through CanBegin, OnPresented, OnAnswer and EndTalk, which either
 * move the phase on or, after Complete, hand id ranges to the packing, marking, warehouse and
 * dispatch objects, each opened once the one before reports Done. Sets of finished items are
 * stored as bitmasks filled by Take. Each step checks the current phase, so out-of-order calls
 * return false or do nothing.
 */
using System;

/// <summary>
/// Member order matters: LinesRunning and Gear compare phases with &gt;= and &lt;=, so reordering
/// members shifts those ranges.
/// </summary>
public enum FacultyPhase05 { Investigate, BrewBattle, BrewReveal, VictoriaIntro, Burners, Recipe, BrewLever, VictoriaResult, FillApproach, FillBattle, SeverinIntro, Gears, Taste, FillLever, SeverinResult, Complete }

[Serializable]
public sealed class FacultyProgress05 {
    public FacultyPhase05 phase;
    public bool worksReached;
    public ManufactoryArrivalState arrival;
    /// <summary>
    /// Bitmasks of the three enemies beaten in each bay; 7 means all three are down.
    /// </summary>
    public int brewDead, fillDead;
    /// <summary>
    /// burners is a two-bit mask that is full at 3, gears a three-bit mask that is full at 7, and
    /// recipe counts ingredients added in order, from 0 to 4.
    /// </summary>
    public int burners, recipe, gears;
    /// <summary>
    /// answered is a mask of the taste colours answered so far; both choices stay -1 until their
    /// question is answered.
    /// </summary>
    public int score, answered, victoriaChoice = -1, severinChoice = -1;
    public bool incendio, aromatus;
    public bool thiefDefeated;
    public WorkshopPacking08 packing = new WorkshopPacking08();
    public WorkshopMarking08 marking = new WorkshopMarking08();
    public WorkshopWarehouse09 warehouse = new WorkshopWarehouse09();
    public PresnomortFinaleState finale = new PresnomortFinaleState();
    /// <summary>
    /// DispatchReady, CanBegin and the routing methods use these objects without null checks, so
    /// this puts a new instance in any that is null.
    /// </summary>
    internal void EnsureLaterWorkshops() {
        if (packing == null) packing = new WorkshopPacking08();
        if (marking == null) marking = new WorkshopMarking08();
        if (warehouse == null) warehouse = new WorkshopWarehouse09();
        if (warehouse.dispatch == null) warehouse.dispatch = new WorkshopDispatch106();
    }
    internal bool DispatchReady { get { return phase == FacultyPhase05.Complete && packing.Done && marking.Done && warehouse.Done; } }
    internal bool DispatchCompleted { get { return DispatchReady && warehouse.dispatch.Completed; } }
    /// <summary>
    /// Ranges from 0 to 5: up to two main lines plus one each for packing, marking and a completed
    /// dispatch.
    /// </summary>
    internal int AllLinesRunning { get { return LinesRunning + (packing.Running ? 1 : 0) + (marking.Running ? 1 : 0) + (DispatchCompleted ? 1 : 0); } }
    public bool HasIncendio { get { return incendio; } }
    public bool HasAromatus { get { return aromatus; } }
    /// <summary>
    /// For example, phase Recipe gives 0, VictoriaResult through FillLever give 1, and
    /// SeverinResult or Complete give 2.
    /// </summary>
    public int LinesRunning { get { return phase >= FacultyPhase05.SeverinResult ? 2 : (phase >= FacultyPhase05.VictoriaResult ? 1 : 0); } }
    /// <summary>
    /// With filling false the bay opens from Investigate; with true it opens from FillApproach.
    /// </summary>
    public bool EnterBay(bool filling) {
        if (phase != (filling ? FacultyPhase05.FillApproach : FacultyPhase05.Investigate)) return false;
        phase = filling ? FacultyPhase05.FillBattle : FacultyPhase05.BrewBattle;
        return true;
    }
    public bool HitDown(int index) {
        // Hitting the same enemy twice fails in Take, so the battle ends only after three distinct
        // indices.
        if (index < 0 || index > 2) return false;
        if (phase == FacultyPhase05.BrewBattle) {
            if (!Take(ref brewDead, index)) return false;
            if (brewDead == 7) phase = FacultyPhase05.BrewReveal;
            return true;
        }
        if (phase == FacultyPhase05.FillBattle) {
            if (!Take(ref fillDead, index)) return false;
            if (fillDead == 7) phase = FacultyPhase05.SeverinIntro;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Sets bit i and returns true only if it was clear, so a repeated index never counts twice.
    /// </summary>
    static bool Take(ref int mask, int i) {
        int b = 1 << i;
        if ((mask & b) != 0) return false;
        mask |= b;
        return true;
    }
    /// <summary>
    /// The assignment sits inside the expression; VictoriaIntro is nonzero, so the result is true
    /// whenever the phase was BrewReveal.
    /// </summary>
    public bool Reveal() { return phase == FacultyPhase05.BrewReveal && (phase = FacultyPhase05.VictoriaIntro) != 0; }
    public bool CanBegin(int id) {
        if (id == 645 && phase == FacultyPhase05.VictoriaIntro) return true;
        if (id == 704 && phase == FacultyPhase05.VictoriaResult) return true;
        if (id == 734 && phase == FacultyPhase05.SeverinIntro) return true;
        if (id == 807 && phase == FacultyPhase05.Taste) return true;
        if (id == 828 && phase == FacultyPhase05.SeverinResult) return true;
        // After Complete the workshops open in sequence: marking needs packing.Done, and warehouse
        // needs marking.Done.
        if (phase == FacultyPhase05.Complete && ((id >= 900 && id < 930 && packing.CanBegin(id)) || (id >= 930 && id <= 969 && packing.Done && marking.CanBegin(id)) || (id >= 970 && id <= 1049 && marking.Done && warehouse.CanBegin(id)))) return true;
        return DispatchReady && warehouse.dispatch.CanBegin(id);
    }
    public void OnPresented(int id) {
        if (id >= 970 && id <= 1049) warehouse.OnPresented(id);
        else if (id >= 900 && id < 930) packing.OnPresented(id);
        else if (id >= 930 && id <= 969) marking.OnPresented(id);
        else if (id == 651 && phase == FacultyPhase05.VictoriaIntro) incendio = true;
        else if (id == 829 && phase == FacultyPhase05.SeverinResult) aromatus = true;
        else if (id == 807 && phase == FacultyPhase05.Taste) score = answered = 0;
    }
    public void OnAnswer(int id, int answer) {
        if (id >= 970 && id <= 1049) { warehouse.OnAnswer(id, answer); return; }
        if (id >= 930 && id <= 969) { marking.OnAnswer(id, answer); return; }
        if (id == 647 && phase == FacultyPhase05.VictoriaIntro) victoriaChoice = answer;
        if (id == 736 && phase == FacultyPhase05.SeverinIntro) severinChoice = answer;
        // The two choices are stored before this check, so any answer value is kept for them.
        if (phase != FacultyPhase05.Taste || answer < 0 || answer > 2) return;
        // For example, answer 0 to id 812 sets bit 1 and adds a point; a second answer to 812 is
        // ignored.
        int colour = id == 808 ? 0 : id == 812 ? 1 : id == 816 ? 2 : -1;
        if (colour >= 0 && Take(ref answered, colour) && answer == 0) score++;
    }
    public void EndTalk(int id) {
        if (id == 1051 || id == 1052) { if (DispatchReady) warehouse.dispatch.EndTalk(id); return; }
        if (id >= 970 && id <= 1049) { warehouse.EndTalk(id); return; }
        if (id >= 900 && id < 930) { packing.EndTalk(id); return; }
        if (id >= 930 && id <= 969) { marking.EndTalk(id); return; }
        if (id == 653 && phase == FacultyPhase05.VictoriaIntro && incendio) phase = FacultyPhase05.Burners;
        if (id == 707 && phase == FacultyPhase05.VictoriaResult) phase = FacultyPhase05.FillApproach;
        if (id == 740 && phase == FacultyPhase05.SeverinIntro) phase = FacultyPhase05.Gears;
        // Moves on once all three colours are answered, whatever the score.
        if (id == 820 && phase == FacultyPhase05.Taste && answered == 7) phase = FacultyPhase05.FillLever;
        if (id == 830 && phase == FacultyPhase05.SeverinResult && aromatus) phase = FacultyPhase05.Complete;
    }
    public bool Burn(int i) {
        if (phase != FacultyPhase05.Burners || !incendio || i < 0 || i > 1 || !Take(ref burners, i)) return false;
        if (burners == 3) phase = FacultyPhase05.Recipe;
        return true;
    }
    public bool Ingredient(int i) {
        // Ingredients must come in order 0, 1, 2, 3; with recipe at 2 only i = 2 is accepted.
        if (phase != FacultyPhase05.Recipe || recipe != i || i < 0 || i >= 4) return false;
        if (++recipe == 4) phase = FacultyPhase05.BrewLever;
        return true;
    }
    public bool Lever() {
        if (phase == FacultyPhase05.BrewLever && burners == 3 && recipe == 4) { phase = FacultyPhase05.VictoriaResult; return true; }
        if (phase == FacultyPhase05.FillLever && gears == 7 && answered == 7) { phase = FacultyPhase05.SeverinResult; return true; }
        return false;
    }
    /// <summary>
    /// The assignment yields true, so only the first call in the Gears phase succeeds.
    /// </summary>
    public bool ThiefDown() { return phase == FacultyPhase05.Gears && !thiefDefeated && (thiefDefeated = true); }
    public bool Gear(int i) {
        // Gears 0 and 1 can be set from FillApproach onward, but gear 2 only in the Gears phase
        // after the thief is down, so a full mask of 7 cannot come earlier.
        if (i < 0 || i > 2 || phase < FacultyPhase05.FillApproach || phase > FacultyPhase05.Gears || (i == 2 && (!thiefDefeated || phase != FacultyPhase05.Gears)) || !Take(ref gears, i)) return false;
        if (gears == 7) phase = FacultyPhase05.Taste;
        return true;
    }
    /// <summary>
    /// Builds progress at FillApproach with the brewing counters full; the Victoria choice stays
    /// -1.
    /// </summary>
    internal static FacultyProgress05 AtStage4() { return new FacultyProgress05 { phase = FacultyPhase05.FillApproach, brewDead = 7, burners = 3, recipe = 4, incendio = true }; }
}
