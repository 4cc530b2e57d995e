/*
 * Builds and drives a procedural mounted rider on a horse. BindTack finds, fits or generates the
 * horse's seat, stirrup and rein sockets, and checks them against a fixed seating envelope. The
 * Alexandra, Yuri and Company factories each set up the rider's limb rest points and the renderers
 * or primitive parts those limbs move. Each frame, Pose places the actor on the seat, solves
 * two-bone IK for both legs and arms, and collects chest and head matrices. AimSword must run
 * after a rendered Pose: it turns the sword grip, aims the right hand, and pushes all limb
 * matrices to every registered renderer through one shared MaterialPropertyBlock.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Procedural skeleton for mounted gameplay soldiers. It keeps the
/// already uploaded soldier geometry, adds independently transformed upper and
/// lower skeleton segments, and seats the rider on the supplied horse's tack.</summary>
internal sealed class PresnomortMountedRig {
    /// <summary>
    /// One per renderer deformed by the rider shader; toRider maps the renderer's local space into
    /// actor-local space at registration, fromRider is its inverse, and part is the piece id sent
    /// as _RiderPiece.
    /// </summary>
    sealed class Surface {
        internal Renderer r;
        internal Matrix4x4 toRider, fromRider;
        internal int part;
    }

    /// <summary>
    /// Rest points in actor-local space: a is the limb root, b the middle joint, c the end joint,
    /// and end the toe tip; upper, lower and tip exist only for rigs built from primitive parts,
    /// while the three maps are always produced for the shader.
    /// </summary>
    struct Limb {
        internal Vector3 a, b, c, end;
        internal Transform upper, lower, tip;
        internal Matrix4x4 upperMap, lowerMap, tipMap;
        Quaternion handTurn;

        /// <summary>
        /// Two-bone IK by the law of cosines, for example with both bones 0.4 long and a reach of
        /// 0.5: along = (0.16 + 0.25 - 0.16) / 1.0 = 0.25, and the joint lies sqrt(0.16 - 0.0625) ≈
        /// 0.312 off the axis towards the pole.
        /// </summary>
        internal Vector3 Solve(Vector3 target, Vector3 pole, Quaternion endTurn, bool assign,
            bool boot = false, Vector3 shoulderOffset = default, float kneeReach = 0.95f) {
            Vector3 shoulder = a + shoulderOffset;
            Vector3 reach = target - shoulder;
            // When the target sits on the shoulder there is no reach direction, so the limb's rest
            // direction from a to c is used instead.
            Vector3 axis = reach.sqrMagnitude > 1e-6f ? reach.normalized : (c - a).normalized;
            float upperLength = Vector3.Distance(a, b), lowerLength = Vector3.Distance(b, c);
            // Only boots stretch, and only once the target lies beyond kneeReach of the full
            // length; with a summed length of 0.75 and kneeReach 0.95, a reach of 0.78 gives 0.78
            // / 0.7125 ≈ 1.095, and the result is always held between 1 and 1.14.
            float scale = boot ? Mathf.Clamp(reach.magnitude / (kneeReach * (upperLength + lowerLength)), 1f, 1.14f) : 1f;
            float ru = upperLength * scale, rl = lowerLength * scale;
            // Keeping d 12 mm inside both triangle limits keeps d above zero for the division
            // below and stops the joint height from collapsing to an exact straight or folded
            // limb.
            float d = Mathf.Clamp(reach.magnitude, Mathf.Abs(ru - rl) + 0.012f, ru + rl - 0.012f);
            float along = (ru * ru + d * d - rl * rl) / (2f * d);
            // The pole's component across the reach axis picks the bend side; a pole parallel to
            // the axis normalizes to zero and leaves the joint on the axis.
            Vector3 side = Vector3.ProjectOnPlane(pole, axis).normalized;
            Vector3 knee = shoulder + axis * along + side * Mathf.Sqrt(Mathf.Max(0f, ru * ru - along * along));
            Vector3 end = shoulder + axis * d;
            // Each bone rotation turns its rest direction onto its solved direction, and that
            // rotation then feeds the matrices that move the geometry.
            Quaternion qu = Quaternion.FromToRotation(b - a, knee - shoulder);
            Quaternion ql = Quaternion.FromToRotation(c - b, end - knee);
            // Boots take the supplied end rotation whole, while hands follow 72% of the forearm
            // rotation; AimHand later builds on the stored value.
            Quaternion qt = boot ? endTurn : Quaternion.Slerp(Quaternion.identity, ql, 0.72f);
            handTurn = qt;
            upperMap = PresnomortMountedRig.LimbMap(a, shoulder, qu, b - a, scale);
            lowerMap = PresnomortMountedRig.LimbMap(b, knee, ql, c - b, scale);
            tipMap = PresnomortMountedRig.Map(c, end, qt);
            // Transforms are moved only when assign is set and the limb owns built parts;
            // otherwise the limb is deformed solely through the matrices.
            if (assign && upper) {
                PresnomortMountedRig.PaddedLimb(upper, shoulder, knee);
                PresnomortMountedRig.PaddedLimb(lower, knee, end);
                // The boot sole is placed at the mapped toe point and raised by half its own
                // height along its rotated up axis.
                tip.localPosition = tipMap.MultiplyPoint3x4(this.end) + qt * (boot ? Vector3.up * (tip.localScale.y * 0.5f) : Vector3.zero);
                tip.localRotation = qt;
            }
            // Returns the clamped reach point rather than the target, so callers receive where the
            // hand actually ends up.
            return end;
        }

        internal void AimHand(Vector3 at, Vector3 direction) {
            // Turns the hand so that its reference vector, as rotated by the last Solve, points
            // along the blade, limited to 58 degrees from that solved pose and kept anchored at
            // the given point.
            Quaternion target = Quaternion.FromToRotation(handTurn * new Vector3(0.1f, 0.92f, 0.38f), direction);
            Quaternion capped = Quaternion.RotateTowards(Quaternion.identity, target, 58f) * handTurn;
            tipMap = PresnomortMountedRig.Map(c, at, capped);
            if (tip) tip.localRotation = capped;
        }
    }

    /// <summary>
    /// Rest-pose pivots in actor space, shared by the chest and head matrices, the Company pivot
    /// nodes and the EyePoint fallback.
    /// </summary>
    static readonly Vector3 ChestPivot = new Vector3(0f, 0.925f, -0.015f);
    static readonly Vector3 HeadPivot = new Vector3(0.0048f, 1.379f, -0.0148f);

    /// <summary>
    /// Sockets used by Pose; legacy, frame and rest are set only when BindTack generates tack under
    /// a legacy seat joint.
    /// </summary>
    internal sealed class Tack {
        internal Transform seat, left, right, rein, legacy, frame, root, reinTail;
        internal Quaternion rest;
        /// <summary>
        /// For generated tack this copies the legacy seat's current pose onto the frame, corrected
        /// by the bind offset; for authored tack it does nothing.
        /// </summary>
        internal void Sync() { if (legacy) frame.SetPositionAndRotation(legacy.position, legacy.rotation * rest); }
    }

    /// <summary>
    /// Index 0 is the left side (negative x) and index 1 the right, matching tack.left and
    /// tack.right in Pose.
    /// </summary>
    readonly Limb[] arms = new Limb[2], legs = new Limb[2];
    readonly Transform actor, grip;
    /// <summary>
    /// Height of the seat contact above the actor origin; Pose places the actor so that this point
    /// sits on the saddle.
    /// </summary>
    readonly float seatY;
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    readonly List<Surface> surfaces = new List<Surface>();
    /// <summary>
    /// Each factory fills only its own subset of these, and Pose checks each one before use.
    /// </summary>
    Transform companyChest, companyHead, yuriHead, alexandraEye;
    Vector3 alexandraEyeBind;

    /// <summary>
    /// Returns the first match in GetComponentsInChildren order, including root itself and inactive
    /// children, or null when nothing matches.
    /// </summary>
    static Transform Find(Transform root, string name) {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }
    static Transform Node(Transform root, string name, Vector3 p) {
        Transform t = new GameObject(name).transform;
        t.SetParent(root, false); t.localPosition = p;
        return t;
    }
    /// <summary>
    /// The collider is disabled before being destroyed because Destroy takes effect only at the end
    /// of the frame.
    /// </summary>
    static Transform Part(Transform root, string name, Vector3 size, Material mat, PrimitiveType type = PrimitiveType.Sphere) {
        GameObject o = GameObject.CreatePrimitive(type); o.name = name;
        Collider k = o.GetComponent<Collider>(); k.enabled = false; Object.Destroy(k);
        Transform t = o.transform; t.SetParent(root, false); t.localScale = size;
        o.GetComponent<Renderer>().sharedMaterial = mat;
        return t;
    }
    /// <summary>
    /// Stretches a unit-height primitive between a and b; a=(0,0,0) and b=(0,0.4,0) give position
    /// (0,0.2,0) and y scale 0.4, with the local up axis along the segment.
    /// </summary>
    static void Bar(Transform t, Vector3 a, Vector3 b, float width, float depth) {
        t.localPosition = (a + b) * 0.5f;
        t.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
        t.localScale = new Vector3(width, (b - a).magnitude, depth);
    }

    /// <summary>Tells whether a horse material is a coat that may be recoloured.</summary>
    internal static bool RecolorCoat(Material m, Renderer r) {
        if (!m) return false;
        // Matching is done on the lowercased name, so mixed-case names such as "HorseBody" also
        // match.
        string n = m.name.ToLowerInvariant();
        return n.Contains("coat") || n.Contains("horsebody") ||
            (r.name == "HorseMesh" && r.sharedMaterials.Length == 1);
    }

    /// <summary>Finds or builds the saddle, stirrup and rein sockets of a horse
    /// and checks that they fit the rider, without changing the horse mesh.</summary>
    internal static Tack BindTack(Transform horse, Transform root, Material leather, Material metal, bool chestnut) {
        // Sockets are resolved in three steps: authored sockets first, then sockets fitted on a
        // chestnut horse's bones, then tack generated under a legacy seat; an incomplete authored
        // set falls through to the completeness check and throws.
        Tack k = new Tack {
            root = root,
            seat = Find(horse, "SaddleSeat"), left = Find(horse, "StirrupL"),
            right = Find(horse, "StirrupR"), rein = Find(horse, "ReinGripL")
        };
        Transform legacySeat = Find(horse, "Seat");
        Transform legacyLeft = Find(horse, "Stirrup.L"), legacyRight = Find(horse, "Stirrup.R");
        Transform legacyRein = Find(horse, "Rein");
        // A chestnut horse without saddle sockets gets them fitted onto its
        // existing "Seat", "Stirrup.*" and "Rein" bones at the authored points.
        if (chestnut && !k.seat && !k.left && !k.right && !k.rein) {
            if (!legacySeat || !legacyLeft || !legacyRight || !legacyRein)
                throw new System.InvalidOperationException("Chestnut horse is missing existing motion-tack bones");
            // Left and right are decided by root-local x, so swapped bone names still yield a left
            // stirrup on the negative side.
            if (root.InverseTransformPoint(legacyLeft.position).x > root.InverseTransformPoint(legacyRight.position).x) {
                Transform swap = legacyRight; legacyRight = legacyLeft; legacyLeft = swap;
            }
            // Each fitted socket must lie within its tolerance of the authored point; the rein is
            // allowed 0.22 instead of 0.14.
            k.seat = FitSocket(legacySeat, root, "SaddleSeat", new Vector3(0f, 1.581f, 0.085f), 0.14f);
            k.left = FitSocket(legacyLeft, root, "StirrupL", new Vector3(-0.37f, 0.935f, 0.2f), 0.14f);
            k.right = FitSocket(legacyRight, root, "StirrupR", new Vector3(0.37f, 0.935f, 0.2f), 0.14f);
            k.rein = FitSocket(legacyRein, root, "ReinGripL", new Vector3(-0.145f, 1.788f, 0.537f), 0.22f);
        }
        // Existing legacy rigs provide one validated seat joint; generate the
        // rigid linkages beneath it rather than distorting any body skinning.
        if (!k.seat && !k.left && !k.right && !k.rein) {
            k.legacy = Find(horse, "Seat");
            Transform hips = Find(horse, "Hips");
            if (!k.legacy || !hips || !k.legacy.IsChildOf(hips))
                throw new System.InvalidOperationException("Horse must provide full saddle sockets or the legacy Hips/Seat joint");
            // The legacy seat has to pass the same seat envelope that is checked below, before any
            // parts are built on it.
            Vector3 mountPoint = root.InverseTransformPoint(k.legacy.position);
            if (Mathf.Abs(mountPoint.x) > 0.12f || mountPoint.y < 1.1f || mountPoint.y > 2.2f || Mathf.Abs(mountPoint.z) > 0.65f)
                throw new System.InvalidOperationException($"Horse legacy seat outside fitted mount envelope: {mountPoint}");
            k.frame = Node(root, "Контрольная точка седла", mountPoint);
            // Stores the offset from the legacy seat's bind rotation to the root, so the frame
            // starts aligned with the root and afterwards follows the seat's rotation.
            k.rest = Quaternion.Inverse(k.legacy.rotation) * root.rotation;
            // Syncing now puts the frame at the legacy seat, so the world positions validated
            // below are those of the placed sockets.
            k.Sync();
            k.seat = Node(k.frame, "SaddleSeat", new Vector3(0f, 0.055f, 0f));
            Part(k.frame, "Седельный вальтрап", new Vector3(0.69f, 0.12f, 0.79f), leather).localPosition = new Vector3(0f, -0.045f, 0.015f);
            Part(k.frame, "Кожаное седло", new Vector3(0.39f, 0.125f, 0.57f), leather).localPosition = Vector3.down * 0.0075f;
            // side -1 builds the left stirrup and +1 the right: a leather strap runs from under
            // the saddle to just above the eye, a tread bar sits 11 mm below it, and two bars meet
            // in an arch 0.142 above it.
            for (int side = -1; side <= 1; side += 2) {
                Vector3 eye = new Vector3(side * 0.43f, -0.57f, 0.105f);
                Transform stirrup = Node(k.frame, side < 0 ? "StirrupL" : "StirrupR", eye);
                if (side < 0) k.left = stirrup; else k.right = stirrup;
                Bar(Part(k.frame, "Путлище", Vector3.one, leather, PrimitiveType.Cube), new Vector3(side * 0.21f, -0.025f, 0.075f), eye + Vector3.up * 0.123f, 0.045f, 0.042f);
                Vector3 outer = eye + Vector3.right * 0.073f, inner = eye - Vector3.right * 0.073f;
                Bar(Part(k.frame, "Стремя · ступень", Vector3.one, metal, PrimitiveType.Cube), outer - Vector3.up * 0.011f, inner - Vector3.up * 0.011f, 0.021f, 0.122f);
                Vector3 arch = eye + Vector3.up * 0.142f;
                Bar(Part(k.frame, "Стремя · дужка", Vector3.one, metal, PrimitiveType.Cube), outer, arch, 0.019f, 0.035f);
                Bar(Part(k.frame, "Стремя · дужка", Vector3.one, metal, PrimitiveType.Cube), inner, arch, 0.019f, 0.035f);
            }
            k.rein = Node(k.frame, "ReinGripL", new Vector3(-0.175f, 0.305f, 0.47f));
            // The rein runs from the grip node towards a point one unit ahead of the frame.
            Bar(Part(k.frame, "Левый повод", Vector3.one, leather, PrimitiveType.Cube), k.rein.localPosition, new Vector3(-0.15f, -0.025f, 1f), 0.022f, 0.019f);
        }
        if (!k.seat || !k.left || !k.right || !k.rein)
            throw new System.InvalidOperationException("Horse tack is incomplete: SaddleSeat, StirrupL/R and ReinGripL must be supplied together");
        // The seat is checked in root space and the other sockets relative to the seat; generated
        // tack gives, for example, left = (-0.43, -0.625, 0.105) and rein = (-0.175, 0.25, 0.47),
        // which lie inside every bound.
        Vector3 s = root.InverseTransformPoint(k.seat.position);
        Vector3 l = root.InverseTransformPoint(k.left.position) - s;
        Vector3 r = root.InverseTransformPoint(k.right.position) - s;
        Vector3 g = root.InverseTransformPoint(k.rein.position) - s;
        // Require the tack to lie within the fitted seating envelope of the rider.
        if (Mathf.Abs(s.x) > 0.12f || s.y < 1.1f || s.y > 2.2f || Mathf.Abs(s.z) > 0.65f ||
            l.x > -0.3f || r.x < 0.3f || l.x < -0.58f || r.x > 0.58f ||
            l.y > -0.45f || r.y > -0.45f || l.y < -0.79f || r.y < -0.79f ||
            Mathf.Abs(l.z) > 0.34f || Mathf.Abs(r.z) > 0.34f ||
            g.x > -0.02f || g.y < 0.14f || g.y > 0.52f || g.z < 0.22f || g.z > 0.75f)
            throw new System.InvalidOperationException($"Horse tack does not fit rider geometry: seat={s}, left={l}, right={r}, rein={g}");
        // Every mount gets a rein tail that reaches from the grip to the rider's hand.
        k.reinTail = Part(root, "Повод · гибкий конец до руки", Vector3.one, leather, PrimitiveType.Cube);
        Debug.Log($"FINALE_MOUNT_TACK {(k.legacy ? "generated-on-validated-legacy-seat" : "authored")} seat={s:F3} stirrups={l:F3}/{r:F3} rein={g:F3}");
        return k;
    }

    /// <summary>
    /// Converts the authored root-local point to world space, throws if the bone has drifted
    /// farther than the tolerance, and otherwise creates the socket under the bone exactly at the
    /// authored point so it follows the bone from then on.
    /// </summary>
    static Transform FitSocket(Transform bone, Transform root, string name, Vector3 authored, float tolerance = 0.14f) {
        Vector3 expected = root.TransformPoint(authored);
        if (Vector3.Distance(bone.position, expected) > tolerance)
            throw new System.InvalidOperationException($"Horse {name} no longer matches authored tack: {root.InverseTransformPoint(bone.position)} vs {authored}");
        return Node(bone, name, bone.InverseTransformPoint(expected));
    }

    /// <summary>
    /// Without an eye transform, the rest head pivot in actor space is used.
    /// </summary>
    internal Vector3 EyePoint => alexandraEye ? alexandraEye.position : actor.TransformPoint(HeadPivot);
    /// <summary>
    /// Private; rigs are created only through the factories, which fill in the limbs and surfaces.
    /// </summary>
    PresnomortMountedRig(Transform actor, Transform grip, float seatY) {
        this.actor = actor; this.grip = grip; this.seatY = seatY;
    }

    static void PaddedLimb(Transform t, Vector3 a, Vector3 b) {
        // Each end is extended by 27% of the bar width so neighbouring segments overlap at the
        // joint; a width of 0.142 adds about 0.038 at each end.
        Vector3 padding = (b - a).normalized * (t.localScale.x * 0.27f);
        Bar(t, a - padding, b + padding, t.localScale.x, t.localScale.z);
    }

    /// <summary>
    /// Rigid map p → to + q·(p − from), so the from point lands on to and everything else turns
    /// about it.
    /// </summary>
    static Matrix4x4 Map(Vector3 from, Vector3 to, Quaternion q) {
        return Matrix4x4.TRS(to - q * from, q, Vector3.one);
    }

    /// <summary>
    /// With stretch, points are turned into a frame whose y axis follows the rest bone, scaled
    /// along y, and then turned by rotation·bind and moved to the new joint; a stretch of exactly 1
    /// takes the cheaper rigid path.
    /// </summary>
    static Matrix4x4 LimbMap(Vector3 from, Vector3 to, Quaternion rotation, Vector3 bindDirection, float stretch) {
        if (stretch == 1f) return Map(from, to, rotation);
        Quaternion bind = Quaternion.FromToRotation(Vector3.up, bindDirection);
        return Matrix4x4.TRS(to, rotation * bind, new Vector3(1f, stretch, 1f)) * Matrix4x4.TRS(Quaternion.Inverse(bind) * -from, Quaternion.Inverse(bind), Vector3.one);
    }

    /// <summary>
    /// Switches every material to the rider shader, copying it first unless ownsSource is set, and
    /// adds each one to cleanup; the array is written back because sharedMaterials hands out a
    /// separate array.
    /// </summary>
    void Add(Renderer r, int part, Shader shader, List<Material> cleanup, bool ownsSource) {
        var materials = r.sharedMaterials;
        for (int i = 0; i < materials.Length; i++) {
            Material m = materials[i];
            if (!m) continue;
            if (!ownsSource) m = new Material(m);
            m.shader = shader;
            materials[i] = m;
            cleanup.Add(m);
        }
        r.sharedMaterials = materials;
        // The segmented shader displaces pieces of the authored geometry for
        // riding. Renderer culling must therefore bound the potential union,
        // not only the source mesh.
        Bounds riderBounds = r.localBounds;
        // Expand grows the total size by 1.38, so 0.69 on each side.
        riderBounds.Expand(1.38f);
        r.localBounds = riderBounds;
        // Captured once here, so a later change in how the renderer sits relative to the actor is
        // not reflected.
        Matrix4x4 to = actor.worldToLocalMatrix * r.localToWorldMatrix;
        surfaces.Add(new Surface { r = r, part = part, toRider = to, fromRider = to.inverse });
    }

    internal static PresnomortMountedRig Alexandra(Transform actor, Transform grip, Shader shader, List<Material> cleanup) {
        var binding = new PresnomortMountedHandBinding();
        // For each mesh, the binding's classification, when present, goes into UV channel 3 for
        // the shader; the returned transform becomes the eye.
        Transform eye = OpeningSashaArt.MountHybrid(actor, (name, mesh, bind, triangles) => {
            Vector2[] uv = binding.Classify(name, bind, triangles);
            if (uv != null) mesh.SetUVs(3, uv);
        }, shader);
        var rig = new PresnomortMountedRig(actor, grip, 0.722f);
        rig.alexandraEye = eye;
        rig.alexandraEyeBind = eye.localPosition;
        // These arms have no transforms or tip point, so they are moved only through the shader
        // matrices.
        rig.arms[0] = new Limb { a = new Vector3(-0.144f, 1.304f, 0.005f), b = new Vector3(-0.188f, 1.058f, 0.08f), c = new Vector3(-0.084f, 0.889f, 0.148f) };
        rig.arms[1] = new Limb { a = new Vector3(0.144f, 1.304f, 0.005f), b = new Vector3(0.188f, 1.05f, 0.092f), c = new Vector3(0.035f, 0.86f, 0.173f) };
        for (int side = 0; side < 2; side++) {
            float x = side * 2f - 1f;
            rig.legs[side] = new Limb { a = new Vector3(x * 0.085f, 0.801f, -0.008f), b = new Vector3(x * 0.094f, 0.450f, -0.008f),
                c = new Vector3(x * 0.089f, 0.072f, 0.004f), end = new Vector3(x * 0.089f, 0.008f, 0.140f) };
        }
        // Each renderer is assigned to its mounted rig piece by its name.
        foreach (Renderer r in actor.GetComponentsInChildren<Renderer>(true)) {
            string n = r.name;
            int part = n.StartsWith("Boot |") ? 2 : n.StartsWith("Nylon |") ? 1 :
                n.Contains("юбка") || n.Contains("изнанка платья") ? 3 :
                n == "Alex • кожа" || n.Contains("ноготь") || n == "Alex • тонкое тёплое золото" ? 5 :
                n.StartsWith("Alex • ") ? 4 : n.StartsWith("Hybrid neck · ") || n.StartsWith("Hybrid head · 01") ? 10 :
                n.StartsWith("Hybrid head · 05 ·") || n.StartsWith("Hybrid head · 06 ·") ? 13 :
                n.StartsWith("Hybrid head · ") ? 12 : 0;
            // Part 0 is excluded from the rider shader.
            if (part == 0) {
                // Unassigned renderers only hand their materials over for cleanup.
                foreach (Material m in r.sharedMaterials) if (m) cleanup.Add(m);
                continue;
            }
            // ownsSource is true, so these materials are changed in place instead of copied.
            rig.Add(r, part, shader, cleanup, true);
        }
        return rig;
    }

    /// <summary>Adapt the original free Yuri without changing his bind pose:
    /// his existing arm and leg pivots become the mounted limb roots, and every
    /// other renderer outside the head follows the torso.</summary>
    internal static PresnomortMountedRig Yuri(Transform actor, Transform grip, Transform rightArm,
        Transform leftLeg, Transform rightLeg, Shader shader, List<Material> cleanup) {
        var rig = new PresnomortMountedRig(actor, grip, 0.731f);
        Transform leftArm = Find(actor, "YuriArmL");
        // leftArm is searched by name, while the other three pivots are passed in and only have
        // their names checked.
        if (!leftArm || rightArm.name != "YuriArmR" || leftLeg.name != "YuriLegL" || rightLeg.name != "YuriLegR")
            throw new System.InvalidOperationException("Mounted Yuri requires the original upper-limb and leg pivots");
        Transform[] arms = { leftArm, rightArm }, legs = { leftLeg, rightLeg };
        // Each pair is ordered by actor-local x so that index 0 is always the left side.
        if (actor.InverseTransformPoint(arms[0].position).x > actor.InverseTransformPoint(arms[1].position).x)
            (arms[0], arms[1]) = (arms[1], arms[0]);
        if (actor.InverseTransformPoint(legs[0].position).x > actor.InverseTransformPoint(legs[1].position).x)
            (legs[0], legs[1]) = (legs[1], legs[0]);
        for (int side = 0; side < 2; side++) {
            float x = side * 2f - 1f;
            // The limb roots come from the live pivot positions; the joints and feet use fixed
            // rest points.
            Vector3 armA = actor.InverseTransformPoint(arms[side].position),
                armB = new Vector3(x * 0.228f, 1.126f, -0.022f),
                armC = new Vector3(x * 0.229f, 0.832f, -0.009f);
            Vector3 legA = actor.InverseTransformPoint(legs[side].position);
            rig.arms[side] = new Limb { a = armA, b = armB, c = armC };
            rig.legs[side] = new Limb { a = legA, b = new Vector3(x * 0.105f, 0.453f, 0f),
                c = new Vector3(x * 0.112f, 0.110f, 0f), end = new Vector3(x * 0.112f, 0.011f, 0.102f) };
            // Every renderer under a limb pivot follows that limb's segment.
            foreach (Renderer r in arms[side].GetComponentsInChildren<Renderer>(true))
                rig.Add(r, 6 + side, shader, cleanup, false);
            foreach (Renderer r in legs[side].GetComponentsInChildren<Renderer>(true))
                rig.Add(r, 8 + side, shader, cleanup, false);
        }
        // The head pivot is posed directly, so renderers beneath it are skipped.
        rig.yuriHead = Find(actor, "Юрий · поворот головы");
        foreach (Renderer r in actor.GetComponentsInChildren<Renderer>(true)) {
            if (rig.yuriHead && r.transform.IsChildOf(rig.yuriHead)) continue;
            // Renderers already claimed by a limb are skipped, which avoids copying their
            // materials a second time or registering a duplicate surface.
            if (!rig.surfaces.Exists(s => s.r == r))
                rig.Add(r, 11, shader, cleanup, false);
        }
        return rig;
    }

    /// <summary>Shape The Company's deliberately flat-shaded military riders
    /// through their independent torso and neck pivots, without touching the
    /// horse. The profile keeps their fixed helmet style while giving the coat
    /// hem and sleeves a heavy cavalry silhouette.</summary>
    internal static PresnomortMountedRig Company(Transform actor, Transform grip, Material cloth, Material leather) {
        // These riders are built from primitive parts, so their limbs carry transforms that Solve
        // moves directly.
        var rig = new PresnomortMountedRig(actor, grip, 0.72f);
        // Parts are placed relative to their pivot, so turning the pivot swings them about the
        // chest or head pivot.
        void Torso(string n, Vector3 pos, Vector3 size, Material m) {
            Part(rig.companyChest, n, size, m).localPosition = pos - ChestPivot;
        }
        void Head(string n, Vector3 pos, Vector3 size, Material m) {
            Part(rig.companyHead, n, size, m).localPosition = pos - HeadPivot;
        }
        // The trouser belt hangs directly on the actor, so it stays with the seated pelvis instead
        // of the chest.
        Part(actor, "Кавалерия · пояс брюк", new Vector3(0.345f, 0.235f, 0.29f), cloth).localPosition = new Vector3(0f, 0.817f, -0.018f);
        rig.companyChest = Node(actor, "Кавалерия · подвижная грудная клетка", ChestPivot);
        rig.companyHead = Node(actor, "Кавалерия · голова и воротник", HeadPivot);
        Torso("Плотный походный камзол", new Vector3(0f, 1.094f, -0.018f), new Vector3(0.379f, 0.480f, 0.265f), cloth);
        Torso("Нагрудный кожаный жилет", new Vector3(0f, 1.133f, 0.067f), new Vector3(0.330f, 0.370f, 0.153f), leather);
        Torso("Высокий ворот камзола", new Vector3(0f, 1.328f, -0.002f), new Vector3(0.176f, 0.140f, 0.171f), cloth);
        Torso("Широкий пояс", new Vector3(0f, 0.951f, 0.011f), new Vector3(0.337f, 0.093f, 0.263f), leather);
        Head("Подшлемник", new Vector3(0f, 1.485f, -0.021f), new Vector3(0.179f, 0.217f, 0.203f), cloth);
        Head("Открытая лицевая часть", new Vector3(0f, 1.481f, 0.052f), new Vector3(0.131f, 0.153f, 0.098f), leather);
        Head("Окат шлема", new Vector3(0f, 1.548f, -0.017f), new Vector3(0.202f, 0.145f, 0.216f), leather);
        Head("Козырёк", new Vector3(0f, 1.534f, 0.063f), new Vector3(0.205f, 0.032f, 0.13f), leather);
        for (int side = 0; side < 2; side++) {
            float x = side * 2f - 1f;
            rig.arms[side] = new Limb { a = new Vector3(x * 0.17f, 1.29f, 0.015f), b = new Vector3(x * 0.20f, 1.06f, 0.04f),
                c = new Vector3(x * 0.22f, 0.815f, 0.08f), end = new Vector3(x * 0.22f, 0.815f, 0.08f),
                upper = Part(actor, "Рукав · плечо", new Vector3(0.142f, 1f, 0.145f), cloth),
                lower = Part(actor, "Рукав · предплечье", new Vector3(0.098f, 1f, 0.100f), cloth),
                tip = Part(actor, "Кисть · перчатка", new Vector3(0.081f, 0.082f, 0.094f), leather) };
            rig.legs[side] = new Limb { a = new Vector3(x * 0.09f, 0.798f, 0f), b = new Vector3(x * 0.10f, 0.405f, 0f),
                c = new Vector3(x * 0.10f, 0.005f, 0f), end = new Vector3(x * 0.10f, -0.029f, 0.076f),
                upper = Part(actor, "Брюки · бедро", new Vector3(0.205f, 1f, 0.194f), cloth),
                lower = Part(actor, "Сапог · голенище", new Vector3(0.128f, 1f, 0.139f), leather),
                tip = Part(actor, "Сапог · подошва", new Vector3(0.123f, 0.083f, 0.26f), leather) };
        }
        return rig;
    }


    /// <summary>
    /// Returns chest Euler angles in degrees; with neckLift 0.227, pitch 0, gait 1 and cut 0, neck
    /// = 0.02·103 = 2.06, which gives (5.86, 0.66, 0).
    /// </summary>
    internal static Vector3 TackMotion(float neckLift, float pelvisPitch, float gait, float cut) {
        // Match the horse attachment to its neck-area parameter and pitch rather
        // than to integrated speed, so a frame-rate hitch cannot offset tack
        // from the animated mesh or moving hand-anchor material.
        float neck = Mathf.Clamp((neckLift - 0.207f) * 103f, -6f, 6f);
        return new Vector3(Mathf.Lerp(-5f, 3.8f, gait) + neck * (0.42f + 0.58f * gait) - 0.62f * pelvisPitch,
            Mathf.Lerp(0f, neck * 0.32f, gait) + cut * 10f, -cut * 8f);
    }

    internal void Pose(Tack tack, float gait, float cut, bool render) {
        // Must run first so that generated sockets match the legacy seat this frame.
        tack.Sync();
        Vector3 lateral = tack.right.position - tack.left.position;
        Vector3 sideAxis = lateral.normalized;
        // Generated legacy tack faces along its frame; otherwise the forward
        // direction is derived from the seat and the stirrup midpoint.
        Vector3 forward = tack.legacy
            ? tack.frame.forward
            : Vector3.Cross(sideAxis, tack.seat.position - (tack.right.position + tack.left.position) * 0.5f).normalized;
        // The body faces 48% of the way from the horse's forward axis to the tack's forward axis,
        // then pitches forward by 11 to 18 degrees as gait rises.
        Vector3 desired = Vector3.Slerp(tack.root.forward, forward, 0.48f);
        Quaternion bodyRotation = Quaternion.LookRotation(desired, Vector3.up) * Quaternion.Euler(Mathf.Lerp(11f, 18f, gait), 0f, 0f);
        // Mounted hips stay on the seat: only the head/chest, pelvis and both
        // limb lengths conform to the gait.
        Vector3 anchor = tack.seat.position + Vector3.up * 0.008f;
        // Moves the actor so that its local point (0, seatY, 0) lands on the anchor.
        actor.SetPositionAndRotation(anchor - bodyRotation * (Vector3.up * seatY), bodyRotation);
        // Pitch of the facing direction out of the horse's horizontal plane, measured about the
        // horse's right axis.
        float pelvisPitch = Vector3.SignedAngle(Vector3.ProjectOnPlane(desired, tack.root.up), desired, tack.root.right);
        // Height of the rein grip above the seat along the horse's up axis, which drives both
        // chest and pelvis motion.
        float neckLift = Vector3.Dot(tack.rein.position - tack.seat.position, tack.root.up);
        Quaternion chestRotation = Quaternion.Euler(TackMotion(neckLift, pelvisPitch, gait, cut));
        Matrix4x4 chest = Map(ChestPivot, ChestPivot, chestRotation);

        // Inverse body rotation, used to express world-space horse orientations in actor-local
        // space.
        Quaternion bodyFrame = Quaternion.Inverse(bodyRotation);
        Quaternion headGaze = Quaternion.LookRotation(tack.root.forward, tack.root.up) * Quaternion.Euler(4f, 0.9f * cut, -1.7f * cut);
        // The head takes 80% of a gaze that follows the horse and 20% of the chest turn, after
        // being carried to where the chest moved its pivot.
        Quaternion headRotation = Quaternion.Slerp(chestRotation, bodyFrame * headGaze, 0.8f);
        Vector3 headPoint = chest.MultiplyPoint3x4(HeadPivot);
        Matrix4x4 head = Map(HeadPivot, headPoint, headRotation);
        // The eye moves only on rendered calls, so EyePoint reflects the last rendered pose.
        if (render && alexandraEye) alexandraEye.localPosition = head.MultiplyPoint3x4(alexandraEyeBind);

        // At gait 0 and neutral rein height the roll is -2 degrees; the rein term adds at most ±3.
        float pelvisRoll = Mathf.Lerp(-2f, -6f, gait) -
            Mathf.Clamp((neckLift - 0.207f) * 45f, -3f, 3f);
        // Actor-local orientation aligned with the horse plus the roll; it also serves as the boot
        // end rotation.
        Quaternion pelvisRotation = bodyFrame * Quaternion.LookRotation(tack.root.forward, tack.root.up) * Quaternion.Euler(pelvisRoll, 0f, 0f);
        for (int side = 0; side < 2; side++) {
            float x = side * 2f - 1f;
            Transform stirrup = side == 0 ? tack.left : tack.right;
            // Foot pivots sit above their authored boot tips. Subtracting that
            // local tip offset makes each toe contact the fitted stirrup rather
            // than centering the ankle transform inside the horse barrel.
            Vector3 footTarget = actor.InverseTransformPoint(stirrup.position) - pelvisRotation * (legs[side].end - legs[side].c);
            // Passed as kneeReach; at gait 1 with neckLift 0.257 the term is clamped to 0.01,
            // which gives 0.96, and it always stays between 0.94 and 0.96.
            float reciprocalStride = 0.95f + 1f * gait * Mathf.Clamp((neckLift - 0.207f) * 0.21f, -0.01f, 0.01f);
            legs[side].Solve(footTarget, new Vector3(x * 0.69f, 0.04f, 1f), pelvisRotation, render, true, default, reciprocalStride);
            // The left hand holds the rein grip; the right hand follows the cut.
            Vector3 handTarget = side == 0 ? actor.InverseTransformPoint(tack.rein.position) :
                Vector3.Lerp(arms[side].a + new Vector3(0.22f, -0.06f, 0.31f), arms[side].a + new Vector3(0.40f, -0.422f, 0.006f), cut);
            // The shoulder moves with the chest; the left one also leans a
            // little towards a rein that lies beyond comfortable reach.
            Vector3 shoulder = chest.MultiplyPoint3x4(arms[side].a);
            if (side == 0) {
                Vector3 offset = handTarget - shoulder;
                float reach = Vector3.Distance(arms[side].a, arms[side].b) + Vector3.Distance(arms[side].b, arms[side].c);
                // The shoulder moves towards the target by the distance beyond 88% of the arm
                // length, capped at 52 mm; an arm 0.6 long with a target 0.56 away moves it 0.032.
                shoulder += offset.normalized * Mathf.Clamp(offset.magnitude - reach * 0.88f, 0f, 0.052f);
            }
            // The offset passed in makes Solve start from the moved shoulder while the rest points
            // stay unchanged.
            Vector3 hand = arms[side].Solve(handTarget, new Vector3(x * 0.46f, -1f, -0.28f), Quaternion.identity, render, false, shoulder - arms[side].a);
            // The grip follows the right hand on every call, rendered or not, because AimSword
            // reads its local position.
            if (side == 1) grip.localPosition = hand;
            else if (render) {
                Vector3 grip = tack.root.InverseTransformPoint(tack.rein.position);
                Vector3 hand2 = tack.root.InverseTransformPoint(actor.TransformPoint(hand));
                Vector3 d = grip - hand2;
                // The tail is hidden once hand and grip are within 5 mm of each other, since
                // 2.5e-5 is 0.005 squared.
                bool show = d.sqrMagnitude > 2.5e-5f;
                tack.reinTail.gameObject.SetActive(show);
                if (show) Bar(tack.reinTail, grip, hand2, 0.019f, 0.014f);
            }
        }

        // Non-rendered calls stop here, after the grip and pose math and before any transform or
        // shader output.
        if (!render) return;
        if (companyChest) companyChest.localRotation = chestRotation;
        if (companyHead) {
            companyHead.localPosition = chest.MultiplyPoint3x4(HeadPivot);
            companyHead.localRotation = headRotation;
        }
        if (yuriHead) {
            // Rest-pose pivot of the head node, carried through the head matrix.
            Vector3 pivot = new Vector3(0f, 1.507f, 0f);
            yuriHead.localPosition = head.MultiplyPoint3x4(pivot);
            yuriHead.localRotation = headRotation;
        }
        // These values stay in the shared block until AimSword applies it, so a rendered frame
        // needs Pose before AimSword.
        block.SetMatrix("_ChestMotion", chest);
        block.SetMatrix("_HeadMotion", head);
    }

    internal void AimSword(Vector3 bladeDirection, bool render) {
        // The blade points along the direction, with the actor's forward axis used as the up
        // reference.
        grip.rotation = Quaternion.LookRotation(bladeDirection, actor.forward);
        if (!render) return;
        // The hand stays on the grip position that Pose set and turns towards the blade.
        arms[1].AimHand(grip.localPosition, actor.InverseTransformDirection(bladeDirection));
        block.SetMatrix("_HandL", arms[0].tipMap);
        block.SetMatrix("_HandR", arms[1].tipMap);
        for (int side = 0; side < 2; side++) {
            string sideName = side == 0 ? "L" : "R";
            block.SetMatrix("_UpperArm" + sideName, arms[side].upperMap);
            block.SetMatrix("_LowerArm" + sideName, arms[side].lowerMap);
            block.SetMatrix("_Thigh" + sideName, legs[side].upperMap);
            block.SetMatrix("_Calf" + sideName, legs[side].lowerMap);
            block.SetMatrix("_Foot" + sideName, legs[side].tipMap);
        }
        // One block is reused for every surface, and only the per-surface values change between
        // renderers.
        foreach (Surface s in surfaces) {
            block.SetMatrix("_ToRider", s.toRider);
            block.SetMatrix("_FromRider", s.fromRider);
            block.SetFloat("_RiderPiece", s.part);
            s.r.SetPropertyBlock(block);
        }
    }
}
