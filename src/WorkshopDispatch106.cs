/*
 * A serializable state machine for the dispatch stage: phase moves Entry → Battle → Brief → Lever
 * → Loading → Report → Complete, and every step is a guarded call that returns false in the wrong
 * phase. Drop tokens live in non-serialized fields, so a drop in flight is forgotten across
 * serialization.
 */
using UnityEngine;

/// <summary>Этап отгрузки: бой, инструктаж, рычаг, погрузка ящиков и отчёт.</summary>
[System.Serializable]
public sealed class WorkshopDispatch106
{
    /// <summary>
    /// Talk ids checked by CanBegin and EndTalk.
    /// </summary>
    public const int Brief = 1050, BriefEnd = 1051, Result = 1052, WakeBark = 1060, LoadBark = 1061, SashaBark = 1062;
    /// <summary>Ящиков до отгрузки и попаданий для победы.</summary>
    public const int Pallets = 3, HitsToWin = 7;
    /// <summary>Радиус удара в метрах.</summary>
    public const float ImpactRadius = 2.5f;

    /// <summary>
    /// Public fields carry the saved state; the properties below are read-only views of them.
    /// </summary>
    public Dispatch106Phase phase;
    public int hits;
    public int loaded;

    public Dispatch106Phase Phase { get { return phase; } }
    public int Hits { get { return hits; } }
    public int Loaded { get { return loaded; } }
    public bool Completed { get { return phase == Dispatch106Phase.Complete; } }
    public bool HasWheel { get { return Completed; } }
    public bool CameoSeen { get { return cameoSeen; } }
    public bool BattlefieldReady { get { return Completed && cameoSeen; } }

    public bool cameoSeen;

    [System.NonSerialized]
    private int serial;
    [System.NonSerialized]
    private int active;

    internal bool Enter()
    {
        return Advance(Dispatch106Phase.Entry, Dispatch106Phase.Battle);
    }

    internal bool CanBegin(int id)
    {
        return (id == Brief && phase == Dispatch106Phase.Brief)
            || (id == Result && phase == Dispatch106Phase.Report);
    }

    internal void EndTalk(int id)
    {
        if (id == BriefEnd) Advance(Dispatch106Phase.Brief, Dispatch106Phase.Lever);
        if (id == Result) Advance(Dispatch106Phase.Report, Dispatch106Phase.Complete);
    }

    internal int StartDrop(int pallet)
    {
        // Only one drop may be in flight, and pallet must be 0..2.
        if (phase != Dispatch106Phase.Battle || active != 0 || pallet < 0 || pallet >= Pallets) return 0;
        // Pre-increment makes the first token 1, so 0 can still mean "rejected".
        return active = ++serial;
    }

    internal void CancelDrop() { active = 0; }

    internal bool LandDrop(int token, float distance)
    {
        if (phase != Dispatch106Phase.Battle || token == 0 || active != token) return false;
        // The token is cleared before the distance check, so a miss frees the slot as well.
        active = 0;
        // Written as a negation so NaN is rejected as well.
        if (!(distance >= 0f && distance <= ImpactRadius)) return false;
        // The seventh hit moves the phase to Brief; any later LandDrop then fails the phase check.
        if (++hits >= HitsToWin) phase = Dispatch106Phase.Brief;
        return true;
    }

    internal bool PullLever()
    {
        return Advance(Dispatch106Phase.Lever, Dispatch106Phase.Loading);
    }

    internal bool Load(int index)
    {
        // Pallets load strictly in order: 0, then 1, then 2.
        if (phase != Dispatch106Phase.Loading || index < 0 || index >= Pallets || index != loaded) return false;
        loaded++;
        return true;
    }

    internal bool Departed()
    {
        // Short-circuit: the phase changes only after all three pallets are loaded.
        return loaded == Pallets && Advance(Dispatch106Phase.Loading, Dispatch106Phase.Report);
    }

    internal bool FinishCameo()
    {
        // Can succeed only once, and only after the stage is complete.
        if (!Completed || cameoSeen) return false;
        cameoSeen = true;
        return true;
    }

    private bool Advance(Dispatch106Phase from, Dispatch106Phase to)
    {
        if (phase != from) return false;
        phase = to;
        return true;
    }
}
