/*
 * Tracks a workshop encounter as a phase machine: Approach, Battle, Intro, Puzzle, Ready, Result,
 * Complete. Each action returns false and changes nothing in the wrong phase or with an index out
 * of range. In Battle, each of four targets needs two contacts, and all four done (mask 15) opens
 * Intro. Dialogue callbacks move the story from Intro to Puzzle and from Result to Complete.
 */
using UnityEngine;

[System.Serializable]
public sealed class WorkshopPacking08
{
    public const int Approach = 0, Battle = 1, Intro = 2, Puzzle = 3, Ready = 4, Result = 5, Complete = 6;
    public int phase, firstMask, deadMask, switchMask;
    public bool reparo, repaired;
    public const int IntroNode = 900, LearnNode = 902, IntroEnd = 903, ResultNode = 910, ResultEnd = 911;

    public bool Done => phase == Complete;
    public bool Running => phase == Result || Done;
    public bool Routed => switchMask == 7;
    public int Remaining => 4 - Bits(deadMask);
    public int CorrectCount => Bits(switchMask);

    /// <summary>
    /// Counts the set bits among the low four; for example 0b1011 gives 3.
    /// </summary>
    static int Bits(int v) => (v & 1) + (v >> 1 & 1) + (v >> 2 & 1) + (v >> 3 & 1);

    public bool Enter()
    {
        if (phase != Approach) return false;
        phase = Battle; return true;
    }

    public bool Contact(int i)
    {
        if (phase != Battle || i < 0 || i >= 4) return false;
        var bit = 1 << i;
        if ((deadMask & bit) != 0) return false;
        if ((firstMask & bit) == 0) firstMask |= bit;
        else { deadMask |= bit; if (deadMask == 15) phase = Intro; }
        return true;
    }

    public bool CanBegin(int id) => id == IntroNode && phase == Intro || id == ResultNode && phase == Result;
    public void OnPresented(int id) { if (id == LearnNode && phase == Intro) reparo = true; }
    public void EndTalk(int id)
    {
        // The intro ends the phase only if the learn node was shown, which sets reparo; otherwise
        // Intro repeats.
        if (id == IntroEnd && phase == Intro && reparo) phase = Puzzle;
        else if (id == ResultEnd && phase == Result) phase = Complete;
    }

    public bool Correct(int i) => i >= 0 && i < 3 && (switchMask & 1 << i) != 0;
    /// <summary>
    /// Both the repair and all three switches on (mask 7) are needed, in either order; once Ready,
    /// Toggle refuses, so the routing is frozen.
    /// </summary>
    void CheckReady() { if (repaired && Routed) phase = Ready; }
    public bool Toggle(int i)
    {
        if (phase != Puzzle || i < 0 || i >= 3) return false;
        switchMask ^= 1 << i; CheckReady(); return true;
    }
    public bool Repair()
    {
        if (phase != Puzzle || !reparo || repaired) return false;
        repaired = true; CheckReady(); return true;
    }
    public bool Lever()
    {
        if (phase != Ready || !repaired || !Routed) return false;
        phase = Result; return true;
    }
}
