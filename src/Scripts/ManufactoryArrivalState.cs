using System;

/// <summary>
/// Progress of the arrival at the manufactory gate: Hagrim's briefing, the gear pulled from the flagpole,
/// Hagrim's handoff, the meeting with Alexandra (her reply and the map), and her four visits on the road.
/// </summary>
[Serializable]
public sealed class ManufactoryArrivalState
{
    public const int Briefing = 1100, Handoff = 1103, Meeting = 1110, Last = 1119;
    public bool briefing, gear, handoff, introduced, map;
    /// <summary>Bits of the road visits already made, one per finished stage.</summary>
    public int cameos;
    public int reply = -1;

    public bool CanEnter { get { return briefing && gear && handoff && introduced; } }
    public bool CanPull { get { return briefing && !gear; } }

    public bool CanBegin(int id)
    {
        return (id == Briefing && !briefing)
            || (id == Handoff && gear && !handoff)
            || (id == Meeting && handoff && !introduced);
    }

    public void End(int id)
    {
        if (id >= Briefing && id < Handoff) briefing = true;
        else if (id >= Handoff && id < Meeting && gear) handoff = true;
        else if (id >= Meeting && id <= Last && handoff && map) introduced = true;
    }

    public bool Pull()
    {
        if (!CanPull) return false;
        gear = true;
        return true;
    }

    /// <summary>Visits earned: brewing and filling, packing, marking and the warehouse each finished.</summary>
    public static int EligibleCameos(FacultyProgress05 faculty)
    {
        return (faculty.phase == FacultyPhase05.Complete ? 1 : 0) | (faculty.packing.Done ? 2 : 0)
            | (faculty.marking.Done ? 4 : 0) | (faculty.warehouse.Done ? 8 : 0);
    }

    /// <summary>A save from before the gate scene that already reached the works keeps the gate open.</summary>
    public static ManufactoryArrivalState Migrate(FacultyProgress05 faculty, ManufactoryArrivalState old)
    {
        var state = old ?? new ManufactoryArrivalState();
        if (faculty.worksReached) state.briefing = state.gear = state.handoff = state.introduced = state.map = true;
        return state;
    }
}
