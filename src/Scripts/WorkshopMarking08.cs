/*
 * Serialisable flags track the workshop quest in a set order. A talk teaches Revelio and briefs
 * the player, and Reveal then allows hits. Contact marks each of three mimics wounded, then
 * defeated, in bit masks. The lever needs the roll and all three defeats, and the result talk then
 * ends the quest. Each step method returns false and changes nothing when its precondition is
 * unmet.
 */
using System;
using UnityEngine;

/// <summary>
/// Progress of the workshop quest: the Revelio lesson, three mimics that each need two hits,
/// the roll, the lever, and the closing result conversation.
/// </summary>
[Serializable]
public sealed class WorkshopMarking08
{
    public const int Intro = 930;
    public const int Result = 950;
    public const int Mimics = 3;
    /// <summary>
    /// Bits 0 to 2 are set here, one per mimic.
    /// </summary>
    const int All = 7;
    public bool learned, briefed, revealed, rollTaken, running, done;
    public int hitMask, defeatedMask;

    public bool HasRevelio { get { return learned; } }
    public bool Done { get { return done; } }
    public bool Running { get { return running; } }
    public int Left
    {
        get
        {
            int n = 0;
            for (int i = 0; i < Mimics; i++) if (!Defeated(i)) n++;
            return n;
        }
    }
    public bool Defeated(int i) { return i >= 0 && i < Mimics && (defeatedMask & (1 << i)) != 0; }
    internal bool Wounded(int i) { return (hitMask & (1 << i)) != 0; }

    /// <summary>
    /// Intro is allowed only before the briefing, and Result only while running and not done.
    /// </summary>
    public bool CanBegin(int id) { return id == Intro && !briefed || id == Result && running && !done; }

    public void OnPresented(int id)
    {
        // Dialogue ids 934 and 935 teach Revelio only before the briefing ends.
        if (id == 934 || id == 935) { if (!briefed) learned = true; }
    }
    public void OnAnswer(int id, int choice)
    {
        if (choice < 0 || choice > 1) return;
        if (id == 933 && !briefed) introChoice = choice;
    }
    public void EndTalk(int id)
    {
        if (id == 934 || id == 935) { if (learned) briefed = true; }
        else if (id == 952 && running) done = true;
    }

    internal bool Reveal()
    {
        if (!briefed || !learned || revealed) return false;
        revealed = true;
        return true;
    }
    internal bool Contact(int i)
    {
        if (!revealed || i < 0 || i >= Mimics || Defeated(i)) return false;
        int bit = 1 << i;
        // The first hit sets the wounded bit and the second sets defeated. For example, mimic 2
        // hit twice gives hitMask 4 and defeatedMask 4.
        if ((hitMask & bit) != 0) defeatedMask |= bit; else hitMask |= bit;
        return true;
    }
    internal bool TakeRoll()
    {
        if (!briefed || rollTaken) return false;
        rollTaken = true;
        return true;
    }
    internal bool PullLever()
    {
        // The lever works only once, after the roll and with all three defeated bits set.
        if (!rollTaken || running || (defeatedMask & All) != All) return false;
        running = true;
        return true;
    }

    public int introChoice = -1;
}
