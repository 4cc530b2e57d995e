/// <summary>
/// Declares the ordered phases of the two opening sequences, each ending in Complete, plus internal
/// yard beats and contact outcomes. Explicit numbers fix each member's integer value.
/// </summary>
public enum Dispatch106Phase
{
    Entry = 0,
    Battle = 1,
    Brief = 2,
    Lever = 3,
    Loading = 4,
    Report = 5,
    Complete = 6,
}
public enum FinalePhase
{
    Waiting = 0,
    Yard = 1,
    Intro = 2,
    Battle = 3,
    Defeat = 4,
    Beam = 5,
    Aromantum = 6,
    Rise = 7,
    Stand = 8,
    Charge = 9,
    Survivors = 10,
    Feast = 11,
    Credits = 12,
    Complete = 13,
}
internal enum YardBeat
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 3,
    VolleyStart = 4,
    FissureWarning = 5,
    FissureRupture = 6,
}
internal enum YardContact
{
    Hurt = 0,
    Avoid = 1,
    Block = 2,
    Reflect = 3,
}
