using System;
using UnityEngine;

/// <summary>Four tactile Founder tins in offset mood alcoves.  Their floor-level
/// assets are children of OpeningFounderTins, which enter below the story Curtain, so
/// every visual silhouette disappears before a room interior is revealed.</summary>
internal sealed class OpeningFounderTins
{
    /// Founder-tin approach interactability: the knee-level
    /// authored containers are physically openable from farther out while
    /// flying than while walking, and both ranges remain comfortably clear of
    /// the mood-alcove wall aperture each tin rests inside.
    const float GroundReach = 2.25f, FlightReach = 3.55f;
    /// <summary>
    /// Names, Sites, Signals and tins are indexed together, and bit i of founderMask marks tin i as
    /// collected. All four arrays must stay the same length. The toast's "/ 4" is fixed text and
    /// does not follow that length.
    /// </summary>
    internal static readonly string[] Names =
        { "Бар 3 метлы", "Берри Бортс", "Василиск", "Кубок огня" };
    static readonly Site[] Sites = {
        new Site(40.7f, 16.98f, 103.35f), new Site(90.58f, 16.91f, 103.23f),
        new Site(6.35f, 15.16f, 12.80f), new Site(-16f, 15.92f, 64f)
    };
    static readonly Color32[] Signals = {
        new Color32(255,170,64,255), new Color32(143,133,255,255),
        new Color32(102,236,155,255), new Color32(255,120,139,255)
    };
    readonly OpeningPlay play;
    readonly OpeningFounderTinArt art;
    readonly Transform[] tins = new Transform[Sites.Length];
    /// True while a Story overlay — the lore tablets and the first Founder-tin
    /// note — owns the interaction prompt; the tins then yield the shared HUD
    /// rather than racing two writers for it every frame. Installed after the
    /// tablets exist (the play root is constructed earlier), null before that.
    internal Func<bool> YieldToStory { private get; set; }

    internal OpeningFounderTins(OpeningPlay play, Transform parent)
    {
        this.play = play;
        var group = new GameObject("Коллекция Основателей • 4 банки").transform;
        group.SetParent(parent, false);
        art = group.gameObject.AddComponent<OpeningFounderTinArt>();
        art.Initialize(play.Lens.Cam);
        for (int i = 0; i < tins.Length; i++)
            tins[i] = art.CreateTin(i, Names[i], Sites[i].Center, Signals[i]);
        Sync();
    }

    /// <summary>Follow campaign state without touching the campaign script or scene file.</summary>
    internal void Sync()
    {
        int mask = play.Story.State.founderMask;
        for (int i = 0; i < tins.Length; i++)
        {
            // A tin is shown while its collected bit is clear.
            bool present = (mask & (1 << i)) == 0;
            // SetActive is called only on a real change, so Sync can run every frame without
            // re-toggling objects.
            if (tins[i].gameObject.activeSelf != present)
                tins[i].gameObject.SetActive(present);
        }
    }

    internal Vector3 Center(int index) => Sites[index].Center;
    internal Vector3 MarkerPoint(int index) => Center(index) +
        Vector3.up * OpeningFounderTinArt.MarkerLift;
    internal Transform TinRoot(int index) => tins[index];
    internal string Hint
    {
        // When nothing is focused the hint is an empty string rather than null.
        get { int i = FocusedIndex; return i < 0 ? "" : "Подобрать: «" + Names[i] + "»"; }
    }

    internal bool TryCollect()
    {
        int i = FocusedIndex;
        // Sync and the toast run only after the story accepts the pickup, so a refused collect
        // changes nothing here.
        if (i < 0 || !play.Story.CollectFounderTin(i)) return false;
        Sync();
        play.Sound.Note();
        int found = 0;
        // Counts set bits across the tin indices only, including the one just collected.
        for (int j = 0; j < tins.Length; j++) if ((play.Story.State.founderMask & (1 << j)) != 0) found++;
        play.Toast("Коллекция Основателей  ·  «" + Names[i] +
                   "»  ·  " + found + " / 4", 3.2f);
        return true;
    }

    internal int FocusedIndex
    {
        get
        {
            // Yield absolutely whenever this Ready instance no longer owns that
            // top camera AND its inert floor assets. The Menu/RevealCeremony phase
            // is intentionally rejected before Ready becomes true; HUD can then
            // occupy its separate canvas/material ordering without a full play
            // callback overlapping it.
            if (!play.Ready || !art.isActiveAndEnabled || play.IsInside || play.Story.Talking ||
                play.Paused || play.Journal || play.Map || play.Curtain > 0.001f ||
                play.Lens.DialogueView || (play.Finale?.Visible ?? false) &&
                play.Finale.Phase != FinalePhase.Yard) return -1;
            // No pickup while airborne or during a roll.
            OpeningMotor main = play.Hero; if (main.Airborne || main.RollPhase > 0f) return -1;
            Camera camera = play.Lens.Cam;
            Vector3 body = main.Pos + Vector3.up * 0.95f;
            // 3.55 m while flying admits tins the 2.25 m ground reach would
            // judge out of arm's range; GroundReach applies while walking.
            float reach = main.Broom ? FlightReach : GroundReach;
            // The score is a squared distance. The nearest tin that passes every test wins.
            // Because a tie uses ">=", the lower index is kept.
            int mask = play.Story.State.founderMask, best = -1; float score = float.PositiveInfinity;
            for (int i = 0; i < Sites.Length; i++)
            {
                if ((mask & (1 << i)) != 0 || !tins[i].gameObject.activeInHierarchy) continue;
                Vector3 center = Sites[i].Center; float distance = (body - center).sqrMagnitude;
                // Reach is compared squared. Walking, 2.25 m becomes 5.0625; flying, 3.55 m
                // becomes 12.6025.
                if (distance > reach * reach || distance >= score) continue;
                Vector3 view = camera.WorldToViewportPoint(center);
                float across = (view.x - 0.5f) * camera.aspect, rise = view.y - 0.5f;
                // Matches the normal collectible target: look at and stand
                // approximately on the small alcove.
                if (view.z <= camera.nearClipPlane || view.x <= 0.03f || view.x >= 0.97f ||
                    across * across + rise * rise > 0.024025f) continue;
                // Line of sight must be clear from both the camera and the chest point. Trigger
                // colliders never block.
                if (Blocked(camera.transform.position, center) || Blocked(body, center)) continue;
                best = i; score = distance;
            }
            // The story is asked only when a tin would be focused. While YieldToStory is unset, it
            // never yields.
            return best >= 0 && (YieldToStory?.Invoke() ?? false) ? -1 : best;
        }
    }

    static bool Blocked(Vector3 from, Vector3 to) =>
        Physics.Linecast(from, to, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

    readonly struct Site
    {
        internal readonly Vector3 Center;
        internal Site(float x, float y, float z) { Center = new Vector3(x, y, z); }
    }
}
