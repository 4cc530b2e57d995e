/*
 * Runs the finale as a phase machine. Callers report events such as unlock, proximity, a reply,
 * hits, beam presses and timer ticks, and each method acts only in its own phase, otherwise
 * returning false or doing nothing. Checkpoint writes phases into the shared
 * PresnomortFinaleState; a reload restores Yard, Battle, Rise, Survivors, Feast, Credits or
 * Complete, and any other saved value becomes Waiting. Intro, Beam, Aromantum, Stand, Charge and
 * Defeat are set directly and never saved. PresnomortChargeClock separately slows a time value
 * over a fixed window.
 */
using System;

[Serializable]
public sealed class PresnomortFinaleState
{
    public int checkpoint;
    /// <summary>
    /// -1 means no reply chosen yet; Advance out of Intro waits until Choose stores 0, 1 or 2.
    /// </summary>
    public int reply = -1;
}

internal sealed class PresnomortFinaleRules
{
    internal const float MaxHealth = 300f;
    internal const float StandSeconds = 8f;

    private readonly PresnomortFinaleState save;
    private float beamTime;
    internal FinalePhase Phase { get; private set; }
    /// <summary>
    /// With MaxHealth 300 this becomes true once the boss drops below 210, and goes false again
    /// when the phase leaves Battle.
    /// </summary>
    internal bool Rings { get { return Phase == FinalePhase.Battle && BossHealth < MaxHealth * .7f; } }
    internal float BossHealth { get; private set; } = MaxHealth;
    internal float Health { get; private set; } = 100f;
    internal float Balance { get; private set; } = .5f;
    internal float Remaining { get; private set; } = StandSeconds;

    internal PresnomortFinaleRules(PresnomortFinaleState state)
    {
        save = state;
        // Health, balance and the stand timer are not saved, so a restored Battle or Rise starts
        // them from their initializers.
        switch ((FinalePhase)save.checkpoint)
        {
            case FinalePhase.Yard:
            case FinalePhase.Battle:
            case FinalePhase.Rise:
            case FinalePhase.Survivors:
            case FinalePhase.Feast:
            case FinalePhase.Credits:
            case FinalePhase.Complete:
                Phase = (FinalePhase)save.checkpoint;
                break;
            default:
                Phase = FinalePhase.Waiting;
                break;
        }
    }

    private void Checkpoint(FinalePhase p) { Phase = p; save.checkpoint = (int)p; }
    internal bool Unlock(bool dispatched)
    {
        if (!dispatched || Phase != FinalePhase.Waiting) return false;
        Checkpoint(FinalePhase.Yard);
        return true;
    }

    internal bool Begin(bool near)
    {
        if (!near || Phase != FinalePhase.Yard) return false;
        // Intro is not checkpointed, so reloading here resumes at Yard.
        Phase = FinalePhase.Intro;
        return true;
    }

    internal bool Choose(int reply)
    {
        if (Phase != FinalePhase.Intro || reply < 0 || reply > 2) return false;
        save.reply = reply;
        return true;
    }

    internal bool Advance()
    {
        switch (Phase)
        {
            case FinalePhase.Intro:
                if (save.reply < 0) return false;
                // Falls through so that a first start and a retry after Defeat both reset both
                // health bars before Battle.
                goto case FinalePhase.Defeat;
            case FinalePhase.Defeat:
                BossHealth = MaxHealth;
                Health = 100f;
                Checkpoint(FinalePhase.Battle);
                return true;
            case FinalePhase.Aromantum:
                Checkpoint(FinalePhase.Rise);
                return true;
            case FinalePhase.Rise:
                Health = 100f;
                // Stand is not saved; reloading during it resumes at Rise.
                Phase = FinalePhase.Stand;
                return true;
            case FinalePhase.Charge:
                Checkpoint(FinalePhase.Survivors);
                return true;
            case FinalePhase.Survivors:
                Checkpoint(FinalePhase.Feast);
                return true;
            case FinalePhase.Feast:
                Checkpoint(FinalePhase.Credits);
                return true;
            case FinalePhase.Credits:
                Checkpoint(FinalePhase.Complete);
                return true;
            default:
                return false;
        }
    }

    internal void HitBoss(float damage)
    {
        if (Phase != FinalePhase.Battle || damage <= 0f) return;
        BossHealth = Math.Max(0f, BossHealth - damage);
        // Below 105 of 300 the fight jumps straight to the beam struggle, even when a single large
        // hit skips the 210 ring threshold.
        if (BossHealth < MaxHealth * .35f)
        {
            Phase = FinalePhase.Beam;
            Balance = .5f;
            beamTime = 0f;
        }
    }

    internal void Push(float dt, bool press)
    {
        if (Phase != FinalePhase.Beam || dt < 0f) return;
        // counter is the part of this step that falls inside the first 3 seconds of the beam,
        // which drains at .04 per second; the rest drains at .07. Example: beamTime 2.9 and dt 0.2
        // give counter 0.1 and a drain of 0.004 + 0.007 = 0.011.
        float counter = Math.Min(dt, Math.Max(0f, 3f - beamTime));
        beamTime += dt;
        // A press adds a flat .035 per call regardless of dt, and balance never falls below .12,
        // so climbing from .5 to .95 takes at least 13 presses.
        Balance = Math.Max(.12f,
            Balance + (press ? .035f : 0f) - counter * .04f - (dt - counter) * .07f);
        if (Balance >= .95f) Phase = FinalePhase.Aromantum;
    }

    internal bool Hurt(float damage, bool rolling, bool shield)
    {
        // Rolling gives full immunity, and a shield cuts damage to 15%, so 40 damage takes 100
        // health to 94.
        if (rolling || damage <= 0f || (Phase != FinalePhase.Battle && Phase != FinalePhase.Stand)) return false;
        float before = Health;
        // In Stand health cannot drop below 12, so only Battle can lead to Defeat.
        Health = Math.Max(Phase == FinalePhase.Stand ? 12f : 0f,
            Health - damage * (shield ? .15f : 1f));
        if (Health <= 0f) Phase = FinalePhase.Defeat;
        // Reports whether any health was actually lost, which is false once Stand health sits at
        // its floor.
        return Health < before;
    }

    internal void StandTick(float dt)
    {
        if (Phase != FinalePhase.Stand || dt < 0f) return;
        Remaining = Math.Max(0f, Remaining - dt);
        if (Remaining <= 0f) Phase = FinalePhase.Charge;
    }
}

internal static class PresnomortChargeClock
{
    internal const float AddedBattleSeconds = 3.8f;
    private const float StretchStart = 4.6f, StretchSpan = 10f;

    private static float Progress(float t)
    {
        // Gives 0 before t 4.6, 1 after t 14.6, and rises linearly between them.
        return Math.Max(0f, Math.Min(1f, (t - StretchStart) / StretchSpan));
    }

    // route(t)=t-added*p^2(3-2p): full pace at both ends, total delay=added.
    internal static float RouteTime(float t)
    {
        float p = Progress(t);
        // Example: t 9.6 gives p .5 and a delay of 3.8 * .5 = 1.9, so the route time is 7.7; from
        // t 14.6 on it is always t - 3.8.
        return t - AddedBattleSeconds * p * p * (3f - 2f * p);
    }

    // The exact speed factor of route(t).
    internal static float RouteRate(float t)
    {
        float p = Progress(t);
        // 2.28 is 3.8 * 6 / 10, from differentiating the smoothstep delay; the slowest rate is
        // .43, at p .5.
        return 1f - 2.28f * p * (1f - p);
    }
}
