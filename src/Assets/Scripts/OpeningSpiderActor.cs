/*
 * Builds a hinge rig for one spider from the root's first nine children and animates it from plain
 * fields. Child 0 hangs from a posture joint and children 1 to 8 hang from generated hip joints
 * under it. A caller sets State through Enter and drives Phase, Effort, Lift and Ground, then
 * calls Pose to turn them into root height, posture pitch and tilt, and hip angles. After
 * Enter(Fall), AdvanceDefeat runs the fall, holds the corpse, swaps in a dissolve material and
 * finally disables the renderers. Reset(true) undoes all of that and restores health.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// Each spider actor has a separate posture transform under the grounded root.
/// The posture transform carries the body's pitch and side tilt. The leg hips hang from it,
/// so the same hinge rig can watch, crouch, reach and recover.
/// The hidden `Грудь • Искра` and `Брюшко • Искра` receivers are the two spark targets.
internal sealed class OpeningSpiderActor
{
    /// <summary>
    /// Alive is false only in Fall and Down, and Hittable, AdvanceDefeat and Reset all branch on
    /// it.
    /// </summary>
    internal enum Move { Watch, Scuttle, Wind, Pounce, Land, Recoil, Fall, Down }
    internal readonly Transform Root;
    internal readonly Vector3 Home;
    internal readonly Quaternion RestFacing;
    internal readonly float Size, MaxHealth;
    internal readonly SphereCollider Thorax, Abdomen;
    internal readonly AudioSource Voice;
    internal Move State;
    internal Vector3 Ground, Start, End, Heading;
    internal float Age, Cooldown, Hp, Phase, Lift, InitialLift, Effort;
    internal bool BiteSpent;
    internal readonly int Id;
    /// <summary>
    /// Returns the first renderer's material as captured at construction, so it stays the same
    /// while the corpse material is swapped in.
    /// </summary>
    internal Material SourceMaterial { get { return livePaint[0]; } }
    internal bool Alive { get { return State != Move.Fall && State != Move.Down; } }
    /// <summary>
    /// Both tables are indexed by the constructor's index, so only indices 0 to 5 are valid.
    /// </summary>
    static readonly float[] AuthoredAngles = new float[] {-111f, -63f, -151f, 154f, -52f, -102f};
    static readonly float[] AuthoredSizes = new float[] {1.19f, 0.87f, 0.67f, 0.94f, 0.78f, 1f};
    /// <summary>
    /// Passing false to SetParent makes offset a position in the parent's local space.
    /// </summary>
    static Transform Joint(Transform parent, string name, Vector3 offset)
    {
        Transform joint = new GameObject(name).transform;
        joint.SetParent(parent, false); joint.localPosition = offset; return joint;
    }
    static void Skin(Transform part, Transform joint, Vector3 origin, Quaternion undoHeading)
    {
        part.SetParent(joint, false);
        // Parent spaces rotate/translate WITH the transform.  The inverse
        // restores the original part matrix relative to a chosen pivot.
        part.localPosition = -origin;
        // Root already faces RestFacing here, so this inverse leaves the part's world rotation at
        // identity while it rests. The joint offsets add up to origin, so the part's rest position
        // lands on the root origin.
        part.localRotation = undoHeading;
    }
    readonly Transform posture;
    readonly Vector3 spine;
    readonly Transform[] hips = new Transform[8];
    readonly Renderer[] skin;
    readonly Material[] livePaint;
    readonly MaterialPropertyBlock corpseBlock;
    static readonly int DissolveID = Shader.PropertyToID("_CorpseCutoff");
    // The corpse is visibly complete after this pause.  Only then does the
    // special death artwork begin erasing the memory of the creature.
    internal const float CorpseHold = 2.75f, CorpseFade = 1.25f;
    /// <summary>
    /// Stamped with Time.time by Enter(Fall), so the now passed to AdvanceDefeat must come from the
    /// same clock.
    /// </summary>
    float defeatedAt;
    /// <summary>
    /// dissolving means the corpse material is already assigned, and hidden means the renderers are
    /// off. Only Reset(true) clears them.
    /// </summary>
    bool dissolving, hidden;
    internal OpeningSpiderActor(int index, Transform root, OpeningMagicView magic)
    {
        Id = index; Size = AuthoredSizes[index]; MaxHealth = 2f;
        // For example, index 0 gives a yaw of 180 - (-111) = 291 degrees.
        Root = root; Home = root.position; RestFacing = Quaternion.Euler(0f, 180f - AuthoredAngles[index], 0f);
        Transform[] parts = new Transform[9];
        // Children are read before Joint appends the posture joint to root. Any extra root
        // children must come after these nine.
        for (int p = 0; p < 9; p++) parts[p] = root.GetChild(p);
        Root.rotation = RestFacing;
        // The posture pivot sits at 0.66 of Size; at Size 1.19 that is 0.785 units up.
        spine = new Vector3(0f, 0.66f * Size, 0f);
        posture = Joint(root, "Грудь • ось позы", spine);
        Quaternion undo = Quaternion.Inverse(RestFacing); // show parent-authored pose
        Skin(parts[0], posture, spine, undo);
        for (int i = 0; i < 8; i++)
        {
            int row = i / 2; float side = i % 2 == 0 ? 1f : -1f;
            // Worked case i = 3: row 1, side -1, socket (-0.323, 0.666, 0.287) times Size. Odd
            // rows sit slightly wider.
            Vector3 socket = new Vector3(side * (0.305f + .018f * (row & 1)),
                                         .65f + .016f * row, .49f - .203f * row) * Size;
            // The hip joint is offset by socket - spine inside the posture joint, so its
            // root-space rest position equals socket.
            hips[i] = Joint(posture, parts[i + 1].name + " • тазик", socket - spine);
            Skin(parts[i + 1], hips[i], socket, undo);
        }
        // Collected after skinning, so this covers the body and all eight legs, including inactive
        // ones.
        skin = posture.GetComponentsInChildren<MeshRenderer>(true);
        livePaint = new Material[skin.Length];
        for (int i = 0; i < skin.Length; i++) livePaint[i] = skin[i].sharedMaterial;
        corpseBlock = new MaterialPropertyBlock();
        // Centres are in unit-size body space; Receiver scales them by Size. Both triggers start
        // disabled until Hittable(true).
        Thorax = Receiver("Грудь • Искра", new Vector3(0, .70f, .34f), .48f, magic);
        Abdomen = Receiver("Брюшко • Искра", new Vector3(0, .83f, -.50f), .58f, magic);
        Voice = root.gameObject.AddComponent<AudioSource>();
        Voice.playOnAwake = false; Voice.spatialBlend = .88f; Voice.minDistance = 2f;
        Voice.maxDistance = 18f; Voice.rolloffMode = AudioRolloffMode.Linear; Voice.dopplerLevel = 0f;
        Reset(true);
    }
    SphereCollider Receiver(string name, Vector3 centre, float radius, OpeningMagicView magic)
    {
        Transform marker = Joint(posture, name, centre * Size - spine);
        SphereCollider point = marker.gameObject.AddComponent<SphereCollider>();
        point.isTrigger = true; point.radius = radius * Size; point.enabled = false;
        magic.AddSparkReceiver(point); return point;
    }
    internal void Hittable(bool enabled)
    {
        // Because the flag is ANDed with Alive, a felled spider can never be made hittable again.
        if (Thorax) Thorax.enabled = enabled && Alive;
        if (Abdomen) Abdomen.enabled = enabled && Alive;
    }
    /// <summary>
    /// InitialLift snapshots the current height so Fall can ease down from it.
    /// </summary>
    internal void Enter(Move state) { State = state; Age = 0f; InitialLift = Lift; if (state == Move.Fall) defeatedAt = Time.time; }
    internal void AdvanceDefeat(float now, Material paint)
    {
        // Does nothing while alive and nothing more once the corpse is hidden.
        if (Alive || hidden) return;
        float since = now - defeatedAt;
        if (State == Move.Fall)
        {
            Age = since;
            // The fall lasts 0.73 s. At since = 0.365, smooth is 0.5, so Lift is half of
            // InitialLift.
            float smooth = Mathf.SmoothStep(0f, 1f, since / .73f);
            Lift = InitialLift * (1f - smooth); Effort = 0f;
            // Entering Down does not move defeatedAt, because only Fall stamps it, so the corpse
            // timer keeps running.
            if (since >= .73f) { Lift = 0f; Enter(Move.Down); }
            Pose();
        }
        if (since <= CorpseHold) return;
        // For example, since = 3.375 gives (0.625 / 1.25) = 0.5, and SmoothStep gives 0.5.
        // SmoothStep clamps, so reveal reaches 1 at 4.0 s.
        float reveal = Mathf.SmoothStep(0f, 1f, (since - CorpseHold) / CorpseFade);
        if (reveal >= 1f)
        {
            hidden = true;
            foreach (Renderer part in skin) part.enabled = false;
        }
        else if (paint)
        {
            // Without a paint material the corpse stays unchanged until reveal reaches 1, then
            // vanishes at once.
            corpseBlock.SetFloat(DissolveID, reveal);
            foreach (Renderer part in skin)
            {
                // The material is swapped only on the first dissolve frame; the cutoff block is
                // refreshed every frame.
                if (!dissolving) part.sharedMaterial = paint;
                part.SetPropertyBlock(corpseBlock);
            }
            dissolving = true;
        }
    }
    internal void Reset(bool revive)
    {
        // Reset(false) ignores dead spiders and keeps Hp.
        if (!revive && !Alive) return;
        if (revive && (dissolving || hidden))
        {
            for (int i = 0; i < skin.Length; i++)
            {
                skin[i].sharedMaterial = livePaint[i]; skin[i].SetPropertyBlock(null);
                skin[i].enabled = true;
            }
            dissolving = hidden = false;
        }
        Ground = Home; Root.SetPositionAndRotation(Home, RestFacing);
        Heading = Root.forward;
        // Per-Id offsets desynchronise the spiders. Id 2, for example, starts at Phase 3.54 with a
        // Cooldown of 0.43.
        Lift = Effort = 0f; Phase = Id * 1.77f; Cooldown = .30f + Id * .065f;
        BiteSpent = false; if (revive) Hp = MaxHealth; Enter(Move.Watch); Pose();
    }
    internal void Turn(Vector3 towards, float degrees)
    {
        // The direction is flattened to the ground plane. Near-zero vectors are skipped because
        // LookRotation needs a direction.
        towards.y = 0f; if (towards.sqrMagnitude > .001f)
            Root.rotation = Quaternion.RotateTowards(Root.rotation, Quaternion.LookRotation(towards), degrees);
    }
    internal void Pose()
    {
        // scuttle is the posture's z angle in degrees. roll is not an angle: it becomes a vertical
        // posture offset scaled by Size.
        float breath = Mathf.Sin(Phase * .54f), scuttle = Mathf.Sin(Phase) * Effort * 1.7f;
        float pitch = 0f, roll = .012f * breath + Mathf.Abs(Mathf.Cos(Phase)) * .025f * Effort, protraction = 0f, spread = 0f, hipEffort = Effort;
        switch (State)
        {
            case Move.Wind: // lower posture, visibly backward before the strike
            { float e = Mathf.SmoothStep(0, 1, Age / .57f); pitch = -14f*e; roll -= .14f*e; protraction = 36f * e; hipEffort = 0f; }
                break;
            case Move.Pounce: // extend hips/spine forwards and arc the complete body
            { float p = Mathf.Clamp01(Age / .59f), arc = Mathf.Sin(Mathf.PI * p);
              pitch = Mathf.Lerp(-14f, 12f, p); protraction = 36f * (1f - p) + 13f * arc;
              spread = 17f * arc; hipEffort = 0f; } break;
            case Move.Land: // damped settle; no continued scrabbling/clipping
            { float s = Mathf.Exp(-8f*Age); pitch = 12f * s; roll -= .18f * Mathf.Sin(Mathf.Min(Age/.30f,1f) * Mathf.PI); hipEffort = 0f; } break;
            case Move.Recoil: // absorb the impact before returning closer
            { float p = Mathf.Sin(Mathf.Min(Age/.42f,1f) * Mathf.PI); pitch = -13f*p; scuttle += 9f*p; protraction = 13f*p; hipEffort = 0f; } break;
            case Move.Fall: case Move.Down:
            { float curl = State == Move.Down ? 1f : Mathf.SmoothStep(0f, 1f, Age / .73f);
              scuttle = (Id % 2 == 0 ? 1f : -1f) * 65f * curl; pitch = -8f * curl;
              roll = Mathf.Lerp(0f, -.27f, curl); spread = 64f * curl; hipEffort = 0f; }
                break;
        }
        Root.position = Ground + Vector3.up * Lift;
        posture.localPosition = spine + Vector3.up * (roll * Size);
        posture.localRotation = Quaternion.Euler(pitch, 0f, scuttle);
        for (int i = 0; i < 8; i++)
        {
            int row = i / 2; float side = i % 2 == 0 ? 1f : -1f;
            // A leg gets an extra PI when row + (i % 2) is odd. So the two legs of a row swing
            // opposite and neighbouring rows alternate; for example, i = 2 is offset by PI. Each
            // row also lags 0.17 rad.
            float phase = Phase + (((row + i % 2) & 1) == 0 ? 0f : Mathf.PI) + row * .17f;
            // Reach is added only in the half cycle where the cosine is positive, scaled by
            // hipEffort.
            float swing = Mathf.Sin(phase), reach = Mathf.Max(0f, Mathf.Cos(phase)) * hipEffort * 13f;
            // The front row takes full protraction, the second row 45 percent, and the rear rows
            // none.
            float rowProtraction = row == 1 ? protraction * .45f : (row == 0 ? protraction : 0f);
            float far = reach + rowProtraction;
            // While watching, the front legs rise and fall with breath by up to 3.2 degrees.
            if (State == Move.Watch && row == 0) far += 1.6f * (1f + breath);
            float rowSpread = spread * (row < 2 ? 1f : .7f);
            // Only the front row pitches its hips, against protraction.
            hips[i].localRotation = Quaternion.Euler(row == 0 ? -protraction * .30f : 0f,
                side * (swing * hipEffort * 12f - rowSpread * .45f), side * (far + rowSpread));
        }
    }
}
