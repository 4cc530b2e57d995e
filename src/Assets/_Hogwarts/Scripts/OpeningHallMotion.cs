/*
 * Turns a figure id, a clock, a talk weight and a phrase clock into one frame of gesture values.
 * Sample keeps no state, and callers smooth between samples with Damp. Damp moves the fraction
 * 1-exp(-rate*dt) of the gap, which gives the same easing at any frame rate.
 */
using UnityEngine;

/// <summary>Procedural idle and talking gestures of the hall figures: angles in degrees, speech and blink 0..1.</summary>
internal static class OpeningHallMotion
{
    internal struct Beat { public float lean, sway, nod, reach, open, speech, blink; }

    internal static float Damp(float current, float target, float rate, float dt)
    {
        return Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
    }

    internal static Beat Sample(string id, float clock, float talk, float phrase)
    {
        // Only the ids "albus" (slower, smaller) and "ron" (faster, larger) are special; any other
        // id uses tempo and size 1.
        bool director = id == "albus", ron = id == "ron";
        float tempo = director ? .78f : ron ? 1.12f : 1f, size = director ? .7f : ron ? 1.25f : 1f;
        float breath = Mathf.Sin(clock * 1.9f * tempo), blink = Mathf.Repeat(clock, director ? 4.6f : ron ? 3.4f : 3.9f);
        Beat b;
        b.lean = (.6f * breath + talk * (2.2f + 1.4f * Mathf.Sin(phrase * 3.1f * tempo))) * size;
        b.sway = 1.3f * size * Mathf.Sin(clock * .83f * tempo + .7f) + talk * .6f * Mathf.Sin(phrase * 1.7f);
        b.nod = .4f * breath + talk * 5f * size * Mathf.Max(0f, Mathf.Sin(phrase * 2.4f * tempo));
        b.reach = talk * (14f + 9f * Mathf.Sin(phrase * 1.3f * tempo)) * size;
        b.open = talk * (9f + 7f * Mathf.Sin(phrase * .9f * tempo + 1.1f)) * size;
        b.speech = talk * Mathf.Abs(Mathf.Sin(phrase * 9.4f)) * (.7f + .3f * Mathf.Sin(phrase * 2.3f));
        // A blink is a 0→1→0 half sine in the first 0.16 s of each cycle. Example: other ids blink
        // every 3.9 s.
        b.blink = blink < .16f ? Mathf.Sin(blink / .16f * Mathf.PI) : 0f;
        return b;
    }
}
