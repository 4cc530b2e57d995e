/*
 * Tracks how strongly the monochrome grade applies: full strength during Beam, Aromantum, Rise,
 * Stand and Charge, and none in other phases. A victory return started in Aromantum then spreads
 * color out over ReturnSeconds.
 */
using System;

internal sealed class PresnomortMonochromeFade
{
    internal const float ReturnSeconds = 1.75f;
    private float elapsed;
    private FinalePhase phase;
    internal float Strength { get; private set; }
    // World-space radius of the returning color.
    internal float Radius { get; private set; }
    internal bool Returning { get; private set; }

    internal void SetPhase(FinalePhase phase)
    {
        // Repeating the current phase keeps an ongoing return; any new phase resets it.
        if (this.phase == phase) return;
        Clear();
        this.phase = phase;
        if (phase == FinalePhase.Beam || phase == FinalePhase.Aromantum ||
            phase == FinalePhase.Rise || phase == FinalePhase.Stand ||
            phase == FinalePhase.Charge) Strength = 1f;
    }

    internal bool BeginVictoryReturn()
    {
        if (phase != FinalePhase.Aromantum || Returning || Strength == 0f) return false;
        Returning = true;
        return true;
    }

    internal void Step(float dt)
    {
        if (!Returning || dt <= 0f) return;
        elapsed += dt;
        if (elapsed >= ReturnSeconds)
        {
            Clear();
            // The phase is restored after Clear so that a repeated SetPhase(Aromantum) sees no
            // change and strength stays 0.
            phase = FinalePhase.Aromantum;
            return;
        }
        float t = elapsed / ReturnSeconds;
        // Example: halfway through, t .5 gives a radius of about 176 * .39 = 69, so growth starts
        // slowly and speeds up.
        Radius = 176f * (float)Math.Pow(t, 1.35);
    }

    internal void Clear()
    {
        phase = FinalePhase.Waiting;
        Strength = elapsed = Radius = 0f;
        Returning = false;
    }
}
