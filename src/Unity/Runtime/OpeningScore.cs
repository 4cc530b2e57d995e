/*
 * Plays the opening's music through up to three looping AudioSources, one per track, blended from
 * weights kept for six cues. Each LateUpdate resolves the wanted cue from game state, holds a
 * battle cue for a short release after combat, debounces other zone changes and calls Switch,
 * which snapshots the current weights as the fade start. The weights then ease toward the new cue,
 * are summed per track and set each source's volume through a square root, a per-track gain and a
 * master level that ducks during pause, journal and dialogue. Create assigns the game and the
 * sources; without it the game stays null and nothing plays.
 */
using System;
using UnityEngine;

// Opening score: three looping voices (title, castle, battle) crossfaded by
// the resolved music cue. Battle music is held briefly after combat ends,
// and a missing clip is logged as an error.
[DisallowMultipleComponent]
[DefaultExecutionOrder(85)]
public sealed class OpeningScore : MonoBehaviour {
    public enum Cue { None = -1, Courtyard, Hall, ForestTrail, Manufactury,
        ForestBattle, WorkshopBattle }
    /// <summary>
    /// Indexed by Track: 0 title, 1 castle, 2 battle; an entry stays null when its clip failed to
    /// load.
    /// </summary>
    private readonly AudioSource[] voices = new AudioSource[3];
    /// <summary>
    /// power holds each cue's current weight and startPower the weights captured at the last
    /// Switch, both indexed by the Cue value.
    /// </summary>
    private readonly float[] power = new float[CueCount];
    private readonly float[] startPower = new float[CueCount];
    private const string ScorePath = "Opening/LegacyScore/";
    private static readonly string[] Tracks = { "title", "castle", "battle" };
    /// <summary>
    /// ZoneSettle is how long a new non-urgent cue must persist before switching; BattleRelease is
    /// how long battle music lingers after combat.
    /// </summary>
    private const float ZoneSettle = .32f, BattleRelease = 1.60f,
        ExploreGain = .54f, CombatGain = .75f;
    private const int CueCount = 6;
    private OpeningPlay game;
    private Cue current = Cue.None, pending = Cue.None;
    private float pendingTime, battleTime, fadeTime, fadeDuration, master = 1f;
    private bool hasLoop;
    /// <summary>
    /// Courtyard maps to the title track, both battles to the battle track, and every other cue,
    /// None included, to the castle track.
    /// </summary>
    private static int Track(Cue cue) { return cue == Cue.Courtyard ? 0 : Battle(cue) ? 2 : 1; }
    /// Non-null when an encounter state machine is present; returns whether
    /// its combat is active. Null = no encounter extension active: combat
    /// music falls back to attacker presence.
    public Func<bool> ForestCombatActive { get; set; }

    public Cue CurrentCue { get { return current; } }
    /// <summary>
    /// True only when a cue is set and its track's source exists and is playing.
    /// </summary>
    public bool Playing { get {
        return current != Cue.None && voices[Track(current)] &&
            voices[Track(current)].isPlaying; } }
    public static OpeningScore Create(OpeningPlay play, Transform parent) {
        if (!play || !parent) return null;
        GameObject holder = new GameObject(
            "Музыка • исходные темы Себерхогга");
        holder.transform.SetParent(parent, false);
        OpeningScore score = holder.AddComponent<OpeningScore>();
        score.game = play;
        for (int i = 0; i < Tracks.Length; i++) {
            AudioClip clip = Resources.Load<AudioClip>(ScorePath +
                Tracks[i]);
            if (!clip) {
                Debug.LogError("OPENING_SCORE missing=" + ScorePath +
                    Tracks[i], score);
                continue;
            }
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = 90;
            source.volume = 0f;
            score.voices[i] = source;
        }

        return score;
    }
    private static bool Battle(Cue cue) {
        return cue == Cue.ForestBattle || cue == Cue.WorkshopBattle;
    }
    private Cue Resolve() {
        // A hall trial has priority even if an encounter object remains
        // active beneath it.
        if (game.IsInside) return Cue.Hall;
        // Workshop combat outranks forest combat, district and trail checks.
        if (game.WorkshopCombat) return Cue.WorkshopBattle;
        bool engaged;
        if (ForestCombatActive != null) {
            engaged = ForestCombatActive();
        } else {
            OpeningSpiderEncounter enc =
                game.GetComponent<OpeningSpiderEncounter>();
            engaged = enc && enc.isActiveAndEnabled && enc.Attacker != null;
        }
        if (engaged) return Cue.ForestBattle;
        // A district area outranks the forest trail.
        if (OpeningDistrictGuide.Area(game.Hero.Pos) != null)
            return Cue.Manufactury;
        if (game.OnForestTrail) return Cue.ForestTrail;
        return Cue.Courtyard;
    }
    private void LateUpdate() {
        // Missing game state stops all music and resets the blend once; hasLoop keeps later frames
        // from repeating it.
        if (!game || !game.isActiveAndEnabled || !game.Ready ||
            game.Story == null || game.Hero == null) {
            if (hasLoop) StopVoices();
            return;
        }
        // Unscaled time keeps fades and timers running while the game is paused.
        float deltaTime = Time.unscaledDeltaTime;

        bool storyTalking = game.Story.Talking;
        // While paused, in the journal or in dialogue, the current cue is frozen and any pending
        // change is dropped; before any music has started the cue is still resolved.
        if ((game.Paused || game.Journal || storyTalking) &&
            current != Cue.None) {
            pending = Cue.None;
            pendingTime = 0;
        } else {
            Cue want = Resolve();
            // Each battle frame refills the hold, and afterwards it counts down: at 60 fps the 1.6
            // s hold keeps the battle cue about 96 frames unless the hall takes over.
            if (Battle(want)) {
                battleTime = BattleRelease;
            } else if (Battle(current) && want != Cue.Hall) {
                battleTime = Mathf.Max(0, battleTime - deltaTime);
                if (battleTime > 0) want = current;
            } else {
                battleTime = 0;
            }

            if (want != current) {
                if (want != pending) {
                    pending = want;
                    pendingTime = 0;
                }
                pendingTime += deltaTime;
                // Starting from silence, entering or leaving the hall and entering battle switch
                // at once; other changes need the same wanted cue for 0.32 s.
                if (current == Cue.None || want == Cue.Hall ||
                    current == Cue.Hall || Battle(want) ||
                    pendingTime >= ZoneSettle) {
                    Switch(want);
                }
            } else {
                pending = Cue.None;
                pendingTime = 0;
            }
        }

        // Targets are 0.32 paused, 0.49 journal, 0.39 dialogue, else 1. The factor 1 - exp(-dt·k)
        // makes the easing frame-rate independent, with k 9 when ducking and 3 when recovering.
        float target = game.Paused ? .32f :
            (game.Journal ? .49f : (storyTalking ? .39f : 1f));
        master = Mathf.Lerp(master, target, 1f - Mathf.Exp(-deltaTime *
            (target < master ? 9f : 3f)));
        if (current == Cue.None) return;

        fadeTime = Mathf.Min(fadeDuration, fadeTime + deltaTime);
        // fadeTime is clamped to fadeDuration, so t reaches 1 and stays there after the fade.
        float t = Mathf.SmoothStep(0, 1, fadeTime / fadeDuration);
        for (int i = 0; i < CueCount; i++) {
            power[i] = Mathf.Lerp(startPower[i], (int)current == i ? 1f : 0f, t);
        }
        for (int voice = 0; voice < voices.Length; voice++) {
            AudioSource source = voices[voice];
            if (!source) continue;
            float mix = 0;
            for (int cue = 0; cue < CueCount; cue++) {
                if (Track((Cue)cue) == voice) mix += power[cue];
            }
            // Weights of cues that share a track add up, and the square root keeps the crossfade
            // near equal power: two tracks at weight 0.5 each play at about 0.71 of their gain.
            source.volume = Mathf.Sqrt(mix) * (voice == 2 ?
                CombatGain : ExploreGain) * master;
            // A source is stopped only when it is not the current track and its weight has fully
            // reached zero, so fading tracks play until silent.
            if (Track(current) != voice && mix == 0 && source.isPlaying)
                source.Stop();
        }
    }

    private void Switch(Cue want) {
        AudioSource source = voices[Track(want)];
        // If the wanted track failed to load, the switch is ignored and the current cue stays.
        if (!source) return;
        // Snapshotting power lets a switch during a fade start from the partly blended weights
        // instead of jumping.
        Array.Copy(power, startPower, CueCount);
        fadeTime = 0;
        // Battle fades in 0.72 s, the first cue in 1.4 s and later changes in 1.8 s.
        fadeDuration = Battle(want) ? .72f : (current == Cue.None ? 1.4f : 1.8f);
        current = want;
        pending = Cue.None;
        pendingTime = 0;
        if (!source.isPlaying) source.Play();
        hasLoop = true;
        Debug.Log("OPENING_SCORE mode=" + current + " clip=" +
            source.clip.name + " playing=" + source.isPlaying,
            this);
    }

    private void StopVoices() {
        foreach (AudioSource voice in voices) {
            if (!voice) continue;
            voice.Stop();
            voice.volume = 0;
        }
        // Cleared weights make the next start fade up from silence.
        Array.Clear(power, 0, CueCount);
        Array.Clear(startPower, 0, CueCount);
        current = pending = Cue.None;
        battleTime = pendingTime = 0;
        hasLoop = false;
    }

    private void OnDisable() { StopVoices(); }
}
