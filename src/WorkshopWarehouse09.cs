/*
 * Serializable progress flags for the warehouse stage, plus the nested dispatch state. Talk
 * callbacks set flags and action methods check them, so progress runs: intro answer → briefed →
 * reveal → two contacts per mime → invoice → boxes picked in order → forklift talk grants leviosa
 * → repair → load → lever → finish talk grants the key → done. Each step returns false if a step
 * before it is missing.
 */
using UnityEngine;

[System.Serializable]
public sealed class WorkshopWarehouse09
{
    public const int Mimics = 3, Boxes = 3;
    public const int Intro = 970, Invoice = 985, Forklift = 995, Finish = 1005;

    public bool briefed, revealed, invoice, forkliftBriefed, leviosa, repaired, onForks, drove;
    public bool vaultKey, done;

    /// <summary>Биты задетых и побеждённых мимов.</summary>
    public int hitMask, defeatedMask;
    public int picked;
    public int Picked { get { return picked; } }

    /// <summary>
    /// -1 means no intro answer has been recorded yet.
    /// </summary>
    public int introChoice = -1;
    public WorkshopDispatch106 dispatch = new WorkshopDispatch106();

    public bool HasLeviosa { get { return leviosa; } }

    public bool HasVaultKey { get { return vaultKey; } }

    public bool Done { get { return done; } }

    /// <summary>Сколько мимов ещё не побеждено.</summary>
    public int Left
    {
        get
        {
            int left = 0;
            for (int i = 0; i < Mimics; i++)
            {
                if (!Defeated(i)) left++;
            }

            return left;
        }
    }

    /// <summary>
    /// Out-of-range indices give false, so Left counts only mimes 0..2.
    /// </summary>
    public bool Defeated(int i) { return i >= 0 && i < Mimics && (defeatedMask & (1 << i)) != 0; }
    internal bool Wounded(int i) { return i >= 0 && i < Mimics && (hitMask & (1 << i)) != 0; }

    public bool CanBegin(int id)
    {
        // Each talk can begin only once its prerequisites hold and only until its own flag is set.
        return (id == Intro && !briefed)
            || (id == Invoice && briefed && Left == 0 && !invoice)
            || (id == Forklift && invoice && picked == Boxes && !forkliftBriefed)
            || (id == Finish && drove && !done);
    }

    public void OnAnswer(int id, int choice)
    {
        // Only answers 0 and 1 are stored, and a later answer overwrites an earlier one until the
        // intro ends.
        if (id == Intro + 2 && !briefed && choice >= 0 && choice < 2) introChoice = choice;
    }

    public void OnPresented(int id)
    {
        // The grant happens only while the talk could still begin, so it cannot come before the
        // boxes are picked.
        if (id == Forklift + 2 && CanBegin(Forklift)) leviosa = true;
        if (id == Finish + 2 && CanBegin(Finish)) vaultKey = true;
    }

    public void EndTalk(int id)
    {
        // The else-if chain sets at most one flag per call. Finish ends at Finish + 3 once the key
        // is given (id 1008), and without the key no id completes it.
        if (id == Intro + 7 && introChoice >= 0) briefed = true;
        else if (id == Invoice + 2 && CanBegin(Invoice)) invoice = true;
        else if (id == Forklift + 2 && leviosa && CanBegin(Forklift)) forkliftBriefed = true;
        else if (id == Finish + (vaultKey ? 3 : 2) && vaultKey && CanBegin(Finish)) done = true;
    }

    internal bool TryBox(int i)
    {
        // Boxes are picked in order, and only after the invoice.
        if (!invoice || i < 0 || i >= Boxes || i != picked) return false;
        picked++;
        return true;
    }

    internal bool Repair()
    {
        if (!forkliftBriefed || repaired) return false;
        repaired = true;
        return true;
    }

    internal bool LoadPallet()
    {
        if (!repaired || !leviosa || onForks) return false;
        onForks = true;
        return true;
    }

    internal bool PullLever()
    {
        if (!onForks || drove) return false;
        drove = true;
        return true;
    }

    internal bool Reveal()
    {
        if (!briefed || revealed) return false;
        revealed = true;
        return true;
    }

    internal bool Contact(int i)
    {
        if (!revealed || i < 0 || i >= Mimics || Defeated(i)) return false;
        int bit = 1 << i;
        // The first contact wounds and the second defeats; the hit bit stays set afterwards.
        if ((hitMask & bit) == 0) hitMask |= bit;
        else defeatedMask |= bit;
        return true;
    }
}
