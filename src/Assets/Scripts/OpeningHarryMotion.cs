/*
 * Poses a named-joint skeleton procedurally, one frame at a time: a walk and run gait, braking and
 * stopping steps, landings, broom riding, a tumble, a cast gesture, gaze and simple face weights.
 * The constructor resolves joints by name, turns absolute bind pivots into parent-relative offsets
 * and records contact points for the tumble. Each frame the host may call SetLookTarget, SetExtras
 * and SetGroundFrame, and then Sample. Sample resets every local transform to bind, layers body
 * motion, plans and fits both legs, places the arms and wand, and runs Forward to fill the world
 * arrays. Fields carried between frames hold the previous origin, heading, speed, foot plants and
 * the brake, stop and landing timers, so Sample expects a steady stream of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

internal sealed class OpeningHarryMotion
{
    /// <summary>
    /// Speeds are in the units of Sample's newSpeed. The run blend starts at WalkSpeed + 0.02 =
    /// 3.70 and is full 1.8 higher, at 5.50, which matches RunSpeed. Cadence and stride stop
    /// growing once speed passes RunSpeed.
    /// </summary>
    internal const float WalkSpeed = 3.68f;
    internal const float RunSpeed  = 5.50f;

    /// <summary>
    /// A negative entry marks a root. Forward walks the joints in index order, so every parent must
    /// have a lower index than its children.
    /// </summary>
    private readonly int[] parent;
    /// <summary>
    /// Absolute bind pivots. The constructor derives localBind from them, and the IK reads bone
    /// lengths from them.
    /// </summary>
    private readonly Vector3[] bind;
    private readonly Vector3[] localBind;
    /// <summary>
    /// Public pose output. Sample overwrites the local arrays from bind on every call and rebuilds
    /// the world arrays through Forward.
    /// </summary>
    internal readonly Vector3[] LocalPosition, WorldPosition;
    internal readonly Quaternion[] LocalRotation, WorldRotation;
    /// <summary>
    /// Face weights written at the end of Sample. Blink peaks at 100. GazeX and GazeY lie in
    /// -100..100. Mouth reaches at most 50 and Smile at most 14 when the voice is fully on.
    /// </summary>
    internal float Blink, Mouth, Smile, GazeX, GazeY;

    /// <summary>
    /// The look point is in the rig's own frame. Sample compares it with the bind head position,
    /// not with the posed head.
    /// </summary>
    private Vector3 lookPoint;
    private float lookWeight;
    /// <summary>
    /// The eyes* pair follows the gaze target quickly and the look* pair slowly. The gaze outputs
    /// use the difference between them, so the eyes lead and then settle back as the head catches
    /// up.
    /// </summary>
    private float eyesYaw, eyesPitch, lookYaw, lookPitch;
    /// <summary>
    /// rollTuck and flight are 0..1 blends that override most of the pose. vertical is the clamped
    /// climb rate used to pitch the spine while flying.
    /// </summary>
    private float rollPhase, rollTuck, flight, vertical;
    private bool wantFlight;
    /// <summary>
    /// Takes effect on the next Sample. A weight outside 0..1 is clamped.
    /// </summary>
    internal void SetLookTarget(Vector3 rigPoint, float weight)
    {
        lookPoint = rigPoint;
        lookWeight = Clamp(weight, 0f, 1f);
    }

    // roll01: 0..1 over the engine's tumble window
    // flying: the engine commands the broomstick
    // verticalSpeed: signed, m/s, the engine's own measure
    internal void SetExtras(float roll01, bool flying, float verticalSpeed)
    {
        // The clamps keep the tumble window within 0..1 and the climb rate within ±12, so the
        // spine's flight pitch term (vertical × 0.3) stays within ±3.6 degrees.
        rollPhase = Clamp(roll01, 0f, 1f);
        wantFlight = flying;
        vertical = Clamp(verticalSpeed, -12f, 12f);
    }

    /// <summary>
    /// Index properties expose resolved joints so a caller can read WorldPosition or WorldRotation
    /// at those joints after Sample.
    /// </summary>
    internal int HipsIndex => hip;
    // The wand runs along the blade: tip minus grip, bind direction
    internal Vector3 BladeDirection => Norm(WorldPosition[tip] - WorldPosition[grip], Vector3.UnitZ);
    internal int ChestIndex => chest;
    internal int SwordElbowIndex => arms[0].lower;     // right
    /// <summary>
    /// Derived from the hip's current world position, so it reflects the pose of the most recent
    /// Sample or PoseSword.
    /// </summary>
    internal Vector3 BroomPosition => OpeningBroomMount.Position(WorldPosition[hip]);
    internal Quaternion BroomRotation => OpeningBroomMount.Rotation;

    /// <summary>
    /// k = 0 is the right foot and k = 1 the left, matching the ".R" and ".L" suffixes used in the
    /// constructor.
    /// </summary>
    internal int FootIndex(int k) => legs[k].end;

    /// <summary>
    /// When this is called before a Sample, that Sample keeps this origin and heading instead of
    /// integrating distance and turn itself. Sample clears gotFrame, so the frame must be supplied
    /// again before each Sample to stay in control.
    /// </summary>
    internal void SetGroundFrame(float x, float z, float yawRadians)
    {
        origin = new Vector3(x, 0f, z);
        heading = yawRadians;
        gotFrame = true;
    }

    /// <summary>
    /// Joint indices resolved once, by name, in the constructor.
    /// </summary>
    private readonly int hip, spine, chest, neck, head, bag, scarf, scarfTip, grip, tip, tangent;
    private readonly Limb[] legs = new Limb[2];
    private readonly Limb[] arms = new Limb[2];

    /// <summary>
    /// cycle is the gait phase in 0..1; the right foot uses it directly and the left is offset by
    /// half. When the character settles to a standstill the phase returns to StartPhase, so each
    /// walk starts from the same point in the stride.
    /// </summary>
    private const float StartPhase = 0.78f;
    private float cycle = StartPhase;
    /// <summary>
    /// Mostly smoothed state advanced by Damp each frame. move, run-related terms, brake and air
    /// act as 0..1 blend weights.
    /// </summary>
    private float clock, lastDistance, speed, move, turn, headTurn, brake, air, cloth, clothVelocity, landing;
    private float voice;
    private bool initialized;
    private bool wasAir;
    private const float Pi = (float)Math.PI;
    private const float Rad = Pi / 180f;

    private bool wasTravelling;
    private float landAir;
    /// <summary>
    /// Set to a foot index only during the Sample in which that foot touches down again, and -1
    /// otherwise. If both feet land in the same frame, the right foot (k = 0) wins because it is
    /// checked first.
    /// </summary>
    internal int ContactFoot { get; private set; } = -1;
    private float drive;
    /// <summary>
    /// stopFoot, plant and the brake points are world positions. ankle and standOffset are in the
    /// rig frame, with standOffset measured from each foot's bind position on the ground.
    /// </summary>
    private readonly Vector3[] stopFoot = new Vector3[2], plant = new Vector3[2], ankle = new Vector3[2], standOffset = new Vector3[2];
    private readonly float[] initialSwing = new float[2];
    private readonly bool[] loaded = new bool[2];
    private readonly bool[] raised = new bool[2];
    /// <summary>
    /// The stance phase at which a loaded foot lifts early. A value of 1 means no early lift, and
    /// PlanLeg caps the duty with it.
    /// </summary>
    private readonly float[] earlyOff = new float[] { 1f, 1f };
    private int stopSupport;
    private readonly float[] footPitch = new float[2], shoeYaw = new float[2];
    private readonly float[] shoeRoll = new float[2];
    /// <summary>
    /// A negative value means inactive, as with stopTime and landTime. Otherwise it counts seconds
    /// since the brake began.
    /// </summary>
    private float brakeTime = -1f;
    private readonly Vector3[] brakeStart = new Vector3[2], brakeEnd = new Vector3[2];
    private readonly float[] brakeClear = new float[2];
    private readonly float[] stopPitch = new float[2], stopYaw = new float[2], plantYaw = new float[2], brakeYaw = new float[2], standYaw = new float[2];
    private readonly Vector3[] heelAnchor = new Vector3[2];
    private readonly float[] heelYaw = new float[2];
    private readonly bool[] hasHeel = new bool[2];
    /// <summary>
    /// Each entry is a point fixed to a bone. During a tumble the lowest of them is used to keep
    /// the body above the ground.
    /// </summary>
    private readonly List<Contact> rollHull = new List<Contact>(32);
    private int landingLead;
    private Vector3 stepDir = Vector3.UnitZ;
    /// <summary>
    /// Brake schedule, in seconds from brake start: the first foot moves from 0 to firstEnd, and
    /// the other from secondStart to secondEnd.
    /// </summary>
    private float prevSpeed, firstEnd, secondStart, secondEnd;
    private int firstFoot;
    private bool walkBraking;
    private float stopTime = -1f, landTime = -1f;
    /// <summary>
    /// pelvisReachDrop is the extra hip lowering that lets the supporting feet reach the ground.
    /// The prior* values are last frame's heading and origin, used for velocities and to rebuild
    /// world foot positions.
    /// </summary>
    private float heading, headingRate, pelvisReachDrop, priorHeading;
    private Vector3 origin, priorOrigin;
    private bool gotFrame, anchorsReady;
    private readonly Vector3 wandBind, wandEndDirection;

    private struct Contact
    {
        /// <summary>
        /// local is an offset from the bone's bind pivot, rotated by the bone's world rotation when
        /// it is evaluated.
        /// </summary>
        internal int bone;
        internal Vector3 local;
    }

    private struct Limb
    {
        /// <summary>
        /// shoulder is filled only for arms and skirt only for legs. side is +1 for the right limb
        /// and -1 for the left.
        /// </summary>
        internal int shoulder, upper, lower, end, skirt;
        internal float side;
    }

    /// <summary>
    /// names, parents and pivots are indexed alike. Any missing required joint throws
    /// ArgumentException with the joint's name.
    /// </summary>
    internal OpeningHarryMotion(string[] names, int[] parents, Vector3[] pivots)
    {
        parent = parents;
        bind = pivots;
        int count = bind.Length;
        localBind = new Vector3[count];
        LocalPosition = new Vector3[count];
        WorldPosition = new Vector3[count];
        LocalRotation = new Quaternion[count];
        WorldRotation = new Quaternion[count];
        for (int i = 0; i < count; i++)
        {
            // A root keeps its absolute pivot as its local position. Every other joint stores its
            // offset from its parent.
            localBind[i] = parent[i] < 0 ? bind[i] : bind[i] - bind[parent[i]];
            LocalPosition[i] = localBind[i];
            LocalRotation[i] = Quaternion.Identity;
        }
        Func<string, int> find = s =>
        {
            int index = Array.IndexOf(names, s);
            if (index < 0) throw new ArgumentException("Missing Harry joint: " + s);
            return index;
        };
        hip = find("Hips");
        spine = find("Spine");
        chest = find("Chest");
        neck = find("Neck");
        head = find("Head");
        bag = find("Satchel");
        scarf = find("ScarfBase");
        scarfTip = find("ScarfTip");
        grip = find("WandGrip");
        tip = find("WandTip");
        tangent = find("WandTangent");
        for (int k = 0; k < 2; k++)
        {
            string suffix = k == 0 ? ".R" : ".L";
            float side = k == 0 ? 1f : -1f;
            legs[k] = new Limb { upper = find("Thigh" + suffix), lower = find("Shin" + suffix), end = find("Foot" + suffix), skirt = find("Skirt" + suffix), side = side };
            arms[k] = new Limb { shoulder = find("Clavicle" + suffix), upper = find("UpperArm" + suffix), lower = find("Forearm" + suffix), end = find("Hand" + suffix), side = side };
        }
        // Bind direction of the wand from grip to tip. Align and Axis later rotate this vector
        // onto a desired pointing direction.
        wandBind = Norm(bind[tip] - bind[grip], Vector3.UnitZ);
        wandEndDirection = Norm(bind[tip] - bind[tangent], Vector3.UnitZ);
        // With identity local rotations, this puts every world position back on its bind pivot,
        // which Contacts and later reads rely on.
        Forward();
        // The contact points are given in absolute bind coordinates and converted to bone-relative
        // offsets. Each foot's list is attached to that foot bone.
        Contacts(legs[0].end, new Vector3(.1292f, .009f, .20353f), new Vector3(.07611f, 0f, .11951f), new Vector3(.12201f, 0f, -.02291f));
        Contacts(legs[1].end, new Vector3(-.12729f, 0f, -.06885f), new Vector3(-.12323f, .00028f, -.07561f), new Vector3(-.1129f, .00192f, -.07954f), new Vector3(-.08444f, .00067f, .13303f), new Vector3(-.08293f, .0002f, .12594f), new Vector3(-.09203f, .00369f, .14737f), new Vector3(-.12608f, .009f, .16481f));
        Contacts(head, new Vector3(-.00265f, 1.59503f, -.12145f), new Vector3(-.02471f, 1.65742f, -.1294f), new Vector3(-.00329f, 1.68466f, -.12751f), new Vector3(0f, 1.71283f, -.11505f), new Vector3(-.00514f, 1.73422f, -.09492f), new Vector3(-.00058f, 1.74595f, -.07677f), new Vector3(.00818f, 1.77369f, -.00811f), new Vector3(-.00093f, 1.74482f, .07257f), new Vector3(.00453f, 1.73826f, .08568f));
        Contacts(bag, new Vector3(.18397f, .62721f, -.1249f), new Vector3(.16796f, .83917f, -.14738f), new Vector3(.2028f, .86245f, -.1463f));
        Contacts(chest, new Vector3(9.3e-05f, 1.304f, -.085945f), new Vector3(-.001005f, 1.145942f, -.086695f), new Vector3(-.01245f, 1.174267f, -.088308f));
        Contacts(spine, new Vector3(.007835f, .992483f, -.080126f));
        Contacts(legs[1].lower, new Vector3(-.08447f, .47583f, .02922f));
        // The grip and tip bind pivots are registered as contacts on the grip bone, so the wand
        // also counts when the tumble finds the lowest point.
        Contacts(grip, bind[grip], bind[tip]);
    }

    /// <summary>
    /// Subtracts the bone's bind pivot, so a point stays rigidly attached to that bone when it is
    /// later transformed by the bone's world rotation.
    /// </summary>
    private void Contacts(int bone, params Vector3[] absolute)
    {
        foreach (Vector3 c in absolute)
            rollHull.Add(new Contact { bone = bone, local = c - bind[bone] });
    }

    /// <summary>
    /// Clamp defaults to 0..1. Smooth is the smoothstep curve, so Smooth(0.25) = 0.15625,
    /// Smooth(0.5) = 0.5, and inputs outside 0..1 saturate.
    /// </summary>
    private static float Clamp(float x, float a = 0f, float b = 1f) => x < a ? a : x > b ? b : x;
    private static float Smooth(float x) { x = Clamp(x); return x * x * (3f - 2f * x); }
    private static float Mix(float a, float b, float t) => a + (b - a) * t;
    private static float S(float x) => (float)Math.Sin(x);
    private static float C(float x) => (float)Math.Cos(x);
    /// <summary>
    /// An exponential approach that does not depend on frame rate. With rate 10 and dt 0.1, it
    /// covers 1 − e^-1 ≈ 63% of the gap, the same as two steps of dt 0.05.
    /// </summary>
    private static float Damp(float a, float b, float rate, float dt) => Mix(a, b, 1f - (float)Math.Exp(-rate * dt));
    /// <summary>
    /// Wraps into [0, 1), so Frac(-0.25) = 0.75 and Frac(1.3) = 0.3.
    /// </summary>
    private static float Frac(float a) => a - (float)Math.Floor(a);
    private static Vector3 Norm(Vector3 v, Vector3 fallback)
    {
        float length = v.LengthSquared();
        // Vectors shorter than about 1e-6 return the fallback, which keeps the divisions below
        // finite.
        return length < 1e-12f ? fallback : v / (float)Math.Sqrt(length);
    }
    private static Quaternion Axis(Vector3 axis, float deg) => Quaternion.CreateFromAxisAngle(axis, deg * Rad);
    /// <summary>
    /// Angles are in degrees: pitch about X, yaw about Y, roll about Z, composed in System.Numerics
    /// yaw-pitch-roll order.
    /// </summary>
    private static Quaternion E(float pitch, float yaw, float roll) => Quaternion.CreateFromYawPitchRoll(yaw * Rad, pitch * Rad, roll * Rad);
    /// <summary>
    /// Returns the shortest rotation from one direction to another. Normalising the quaternion
    /// (from × to, 1 + dot) gives half the angle between them.
    /// </summary>
    private static Quaternion Align(Vector3 from, Vector3 to)
    {
        from = Norm(from, Vector3.UnitZ);
        to = Norm(to, Vector3.UnitZ);
        float dot = Clamp(Vector3.Dot(from, to), -1f, 1f);
        if (dot > 0.9999995f) return Quaternion.Identity;
        // For nearly opposite vectors the cross product vanishes, so the code turns 180° about an
        // axis perpendicular to from. It builds that axis from Y, or from X when from is close to
        // vertical.
        if (dot < -0.9999f)
        {
            Vector3 axis = Vector3.Cross(from, Math.Abs(from.Y) < 0.8f ? Vector3.UnitY : Vector3.UnitX);
            return Quaternion.CreateFromAxisAngle(Norm(axis, Vector3.UnitX), Pi);
        }
        return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1f + dot));
    }

    /// <summary>
    /// Rotates about +Y by r radians. Yaw(UnitZ, π/2) returns (1, 0, 0).
    /// </summary>
    private static Vector3 Yaw(Vector3 v, float r)
    {
        float c = C(r), s = S(r);
        return new Vector3(c * v.X + s * v.Z, v.Y, c * v.Z - s * v.X);
    }
    /// <summary>
    /// Wraps an angle into (-π, π], so 3π/2 becomes -π/2. Heading differences go through it so
    /// turns across the wrap stay small.
    /// </summary>
    private static float Angle(float r) => (float)Math.Atan2(S(r), C(r));
    /// <summary>
    /// Stage converts rig-frame points to world (ground) points using origin and heading, and Rig
    /// is its inverse. Foot plants are stored in world space so they stay still while the body
    /// moves on.
    /// </summary>
    private Vector3 Stage(Vector3 local) => origin + Yaw(local, heading);
    private Vector3 Rig(Vector3 world) => Yaw(world - origin, -heading);

    /// <summary>
    /// Cubic Hermite interpolation over the non-uniform Timing knots, with Catmull-Rom style
    /// tangents scaled by the span ratio. For x = 0.2, i stops at 1 (0.105 &lt; 0.2 ≤ 0.26), giving
    /// t = 0.095 / 0.155 ≈ 0.61. Inputs at or below 0 return the first point, and inputs past 1
    /// clamp t to the last point. Each table needs as many points as Timing has knots.
    /// </summary>
    private static Vector3 Curve(Vector3[] points, float x)
    {
        if (x <= 0f) return points[0];
        int i = 0;
        while (i < Timing.Length - 2 && x > Timing[i + 1]) i++;
        float span = Timing[i + 1] - Timing[i];
        float t = Clamp((x - Timing[i]) / span), t2 = t * t, t3 = t2 * t;
        int before = Math.Max(0, i - 1), after = Math.Min(points.Length - 1, i + 2);
        Vector3 p0 = points[i], p1 = points[i + 1];
        Vector3 m0 = (p1 - points[before]) * (span / (Timing[i + 1] - Timing[before]));
        Vector3 m1 = (points[after] - p0) * (span / (Timing[after] - Timing[i]));
        return (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;
    }

    /// <summary>
    /// Knots for every keyed table below. Each table has ten entries, and its first and last
    /// entries match, so a finished gesture ends where it began.
    /// </summary>
    private static readonly float[] Timing = { 0f, .105f, .26f, .335f, .415f, .48f, .555f, .67f, .80f, 1f };
    /// <summary>
    /// Right-hand offsets from the shoulder during a cast, blended by yield.
    /// </summary>
    private static readonly Vector3[] Strike =
    {
        new Vector3(.105f, -.370f, .120f), new Vector3(.160f, -.225f, .065f), new Vector3(.219f, .098f, -.095f), new Vector3(.240f, .140f, -.065f), new Vector3(.220f, .105f, .155f), new Vector3(.141f, .027f, .345f), new Vector3(.035f, -.050f, .339f), new Vector3(-.049f, -.125f, .265f), new Vector3(.016f, -.239f, .180f), new Vector3(.105f, -.370f, .120f)
    };
    /// <summary>
    /// Wand pointing directions for the right hand during a cast. They are normalised before use.
    /// </summary>
    private static readonly Vector3[] Aim = new Vector3[] { new Vector3(.12f, .26f, .92f), new Vector3(.41f, .52f, .74f), new Vector3(.55f, .75f, -.4f), new Vector3(.64f, .69f, -.32f), new Vector3(.48f, .48f, .57f), new Vector3(.095f, .105f, .99f), new Vector3(-.37f, -.2f, .89f), new Vector3(-.7f, -.34f, .63f), new Vector3(-.29f, -.04f, .91f), new Vector3(.12f, .26f, .92f) };
    /// <summary>
    /// Torso pitch, yaw and roll in degrees during a cast, spread over the spine, chest, neck, head
    /// and shoulders.
    /// </summary>
    private static readonly Vector3[] Acting = new Vector3[]
    {
        new Vector3(0,0,0), new Vector3(-2,-7,-3), new Vector3(-6,-22,-7), new Vector3(-7,-26,-8), new Vector3(1,-7,-6), new Vector3(8,18,4), new Vector3(12,25,8), new Vector3(10,24,8), new Vector3(4,11,3), Vector3.Zero
    };
    /// <summary>
    /// Only X is read, as the wand hand's roll in degrees.
    /// </summary>
    private static readonly Vector3[] PalmRoll =
    {
        new Vector3(7,0,0), new Vector3(-10,0,0), new Vector3(-50,0,0), new Vector3(-58,0,0), new Vector3(-73,0,0), new Vector3(-92,0,0), new Vector3(-111,0,0), new Vector3(-120,0,0), new Vector3(-59,0,0), new Vector3(7,0,0)
    };
    /// <summary>
    /// Left-hand offsets from the shoulder during a cast.
    /// </summary>
    private static readonly Vector3[] Counter =
    {
        new Vector3(-0.04f, -0.380f, 0.074f), new Vector3(-0.080f, -0.31f, 0.11f),  new Vector3(-0.040f, -0.22f, 0.19f),  new Vector3(-0.065f, -0.19f, 0.20f),  new Vector3(-0.100f, -0.22f, 0.135f), new Vector3(-0.160f, -0.24f, 0.005f), new Vector3(-0.150f, -0.275f, -0.042f), new Vector3(-0.110f, -0.30f, -0.075f), new Vector3(-0.045f, -0.370f, 0.012f), new Vector3(-0.04f, -0.380f, 0.074f)
    };
    /// <summary>
    /// Right-hand offsets from the upper arm, followed by PoseSword.
    /// </summary>
    private static readonly Vector3[] SwordHand =
    {
        new Vector3(.075f,-.175f,.257f), new Vector3(.145f,-.065f,.12f), new Vector3(.185f,.145f,-.077f), new Vector3(.195f,.105f,-.1f), new Vector3(.132f,.052f,.213f), new Vector3(.018f,-.108f,.427f), new Vector3(-.13f,-.170f,.365f), new Vector3(-.24f,-.228f,.192f), new Vector3(-.070f,-.228f,.232f), new Vector3(.075f,-.175f,.257f)
    };
    private static readonly Vector3[] SwordDirection =
    {
        new Vector3(.30f,.72f,.60f), new Vector3(.73f,.63f,.25f), new Vector3(.73f,.57f,-.48f), new Vector3(.88f,.38f,-.22f), new Vector3(.68f,.20f,.75f), new Vector3(0,.04f,1), new Vector3(-.70f,-.18f,.73f), new Vector3(-.95f,-.27f,.15f), new Vector3(-.27f,.41f,.84f), new Vector3(.30f,.72f,.60f)
    };
    /// <summary>
    /// Torso offsets in degrees for PoseSword. The neck gets the opposite sign, which counters part
    /// of the chest turn.
    /// </summary>
    private static readonly Vector3[] SwordTorso =
    {
        Vector3.Zero, new Vector3(-2,9,-3), new Vector3(-7,28,-10), new Vector3(-7,27,-10), new Vector3(2,7,-4), new Vector3(9,-18,4), new Vector3(12,-31,8), new Vector3(9,-29,7), new Vector3(4,-9,2), Vector3.Zero
    };
    /// <summary>
    /// Sole outline points used by SoleHeight. For the right foot it reads X with Y, and for the
    /// left foot X with Z.
    /// </summary>
    private static readonly Vector3[] soleHull =
    {
        new Vector3(.092076f, -.058861f, -.058543f), new Vector3(.093719f, -.055454f, -.054614f), new Vector3(.093813f, -.054956f, -.054041f), new Vector3(.093998f, -.048898f, -.047847f), new Vector3(.094f, .091357f, .044644f), new Vector3(.093992f, .131505f, .130387f), new Vector3(.093984f, .134529f, .133447f), new Vector3(.093929f, .141547f, .140549f), new Vector3(.093745f, .148565f, .14765f), new Vector3(.093323f, .154784f, .153944f), new Vector3(.093242f, .15554f, .154721f), new Vector3(.092152f, .162176f, .161546f), new Vector3(.090306f, .168813f, .168371f), new Vector3(.085f, .184527f, .185809f)
    };

    /// <summary>
    /// Overlays a stroke on top of the pose Sample has already built. It multiplies into the
    /// existing local rotations, and Sample resets them, so it only has an effect when it is called
    /// after Sample in the same frame. An amount of 0 or less leaves the pose untouched, and 1
    /// applies the full stroke.
    /// </summary>
    internal void PoseSword(float stroke, float amount)
    {
        if (amount <= 0f) return;
        Vector3 act = Curve(SwordTorso, stroke) * amount;
        LocalRotation[spine] *= E(act.X * .5f, act.Y * .47f, act.Z * .42f);
        LocalRotation[chest] *= E(act.X * .72f, act.Y, act.Z * .78f);
        LocalRotation[neck] *= E(-act.X * .45f, -act.Y * .65f, -act.Z * .52f);
        LocalRotation[arms[0].shoulder] *= E(-act.X * .37f, act.Y * .24f, -amount * 5f);
        // Refreshes the world transforms so the IK below starts from the rotated torso.
        Forward();
        Limb right = arms[0], left = arms[1];
        // Left-hand goal relative to the left upper arm. It moves slightly with the torso yaw.
        Vector3 pelvis = new Vector3(-.06f + act.Y*.003f, -.29f + Math.Abs(act.Y)*.0033f, .14f - act.Y*.0048f);
        Solve(left, Vector3.Lerp(WorldPosition[left.end], WorldPosition[left.upper] + pelvis, amount), new Vector3(-.67f,-.68f,-.34f));
        Solve(right, Vector3.Lerp(WorldPosition[right.end], WorldPosition[right.upper] + Curve(SwordHand, stroke), amount), new Vector3(.87f,-.71f,-.49f));
        Vector3 direction = Norm(Curve(SwordDirection, stroke), Vector3.UnitZ);
        // Points the wand's bind direction along the stroke direction, then rolls it by 17 + 0.78
        // × yaw degrees about that direction.
        Quaternion target = Axis(direction, 17f + act.Y*.78f) * Align(wandBind, direction);
        SetWorld(right.end, Quaternion.Slerp(WorldRotation[right.end], target, amount));
        Forward();
    }

    /// <summary>
    /// Recomputes one joint's world transform from its parent's, which must already be current.
    /// </summary>
    private void Node(int i)
    {
        int p = parent[i];
        if (p < 0)
        {
            WorldPosition[i] = LocalPosition[i];
            WorldRotation[i] = LocalRotation[i];
            return;
        }
        WorldPosition[i] = WorldPosition[p] + Vector3.Transform(LocalPosition[i], WorldRotation[p]);
        WorldRotation[i] = Quaternion.Normalize(WorldRotation[p] * LocalRotation[i]);
    }

    private void Forward()
    {
        // Parents come before children in index order, so one pass is enough.
        for (int i = 0; i < bind.Length; i++) Node(i);
    }

    /// <summary>
    /// Converts a desired world rotation into the joint's local rotation. It refreshes only this
    /// joint, so its children stay stale until Node or Forward is called for them.
    /// </summary>
    private void SetWorld(int i, Quaternion q)
    {
        LocalRotation[i] = parent[i] < 0 ? q : Quaternion.Normalize(Quaternion.Conjugate(WorldRotation[parent[i]]) * q);
        Node(i);
    }

    private void Point(int j, int child, Vector3 to)
    {
        // The current world direction from joint j to its child, taken from the bind offset. It is
        // rotated onto `to` and applied on top of the existing rotation.
        Vector3 from = Vector3.Transform(localBind[child], WorldRotation[j]);
        SetWorld(j, Align(from, to) * WorldRotation[j]);
    }

    /// <summary>
    /// Two-bone IK using the law of cosines. With both bones 0.45 long and the target 0.6 away,
    /// alongUpper = 0.36 / 1.2 = 0.3 and the knee sits sqrt(0.2025 − 0.09) ≈ 0.335 off the line
    /// toward the pole. Bone lengths come from the bind pose.
    /// </summary>
    private void Solve(Limb l, Vector3 target, Vector3 pole)
    {
        int a = l.upper, b = l.lower, e = l.end;
        Node(a); Node(b); Node(e);
        Vector3 A = WorldPosition[a];
        Vector3 axis = target - A;
        Vector3 direction = Norm(axis, -Vector3.UnitY);
        float upper = (bind[b] - bind[a]).Length(), lower = (bind[e] - bind[b]).Length();
        // Clamped just inside the reachable range so the triangle always exists. A target that is
        // too far is reached along the same line, with the leg almost straight.
        float distance = Clamp(axis.Length(), Math.Abs(upper - lower) + .0001f, upper + lower - .0001f);
        float alongUpper = (upper * upper - lower * lower + distance * distance) / (2f * distance);
        float bend = (float)Math.Sqrt(Math.Max(0f, upper * upper - alongUpper * alongUpper));
        // The pole is made perpendicular to the reach line. If it is parallel to that line, +Z is
        // used instead.
        Vector3 poleDirection = Norm(pole - direction * Vector3.Dot(pole, direction), Vector3.UnitZ);
        Vector3 B = A + direction * alongUpper + poleDirection * bend;
        Point(a, b, B - A);
        Node(b);
        // The end joint is aimed at the clamped reach point, not the raw target, so a target out
        // of reach leaves the hand or foot short of it.
        Point(b, e, A + direction * distance - B);
        Node(e);
    }

    /// <summary>
    /// The height of the sole's lowest point below the ankle at a given pitch in radians. The 0
    /// floor means the result is never negative.
    /// </summary>
    private static float SoleHeight(int k, float radians)
    {
        float c = C(radians), s = S(radians), h = 0f;
        foreach (Vector3 p in soleHull)
            h = Math.Max(h, c * p.X + s * (k == 0 ? p.Y : p.Z));
        return h;
    }

    // The sole's clearance over the ground, in the rig's own frame, so the
    // ground it is compared with must be put into the rig's frame first.
    internal float SoleClearance(int k)
    {
        int e = legs[k].end;
        // Pitch is recovered from the vertical component of the foot's forward axis, clamped so
        // Asin stays defined.
        float p = (float)Math.Asin(Clamp(-Vector3.Transform(Vector3.UnitZ, WorldRotation[e]).Y, -1f, 1f));
        return WorldPosition[e].Y - SoleHeight(k, p);
    }

    // the yaw is for shoeYaw, the shoe's turn about its own vertical
    private static Vector3 Rock(int k, float pitch, float yaw)
    {
        // The ankle offset that keeps the sole rolling on the ground. Height comes from the sole
        // at the full pitch, and the forward shift weights the heights at 0, half and full pitch
        // 1:4:1 over 6, times the pitch in radians, then turns the result by the shoe yaw.
        float radians = pitch * Rad;
        float heel = SoleHeight(k, radians);
        return Yaw(new Vector3(0f, heel, radians * (0.094f + 4f * SoleHeight(k, .5f * radians) + heel) / 6f), yaw);
    }

    /// <summary>
    /// Snapshots both feet where last frame left them. WorldPosition still holds that pose, so the
    /// rig-to-world conversion uses the prior origin and heading. The rock offset is removed and Y
    /// is flattened, leaving the ground contact point.
    /// </summary>
    private void CaptureBrakeFeet()
    {
        for (int k = 0; k < 2; k++)
        {
            Vector3 foot = WorldPosition[legs[k].end];
            stopPitch[k] = footPitch[k]; stopYaw[k] = priorHeading + shoeYaw[k];
            brakeClear[k] = Math.Max(0f, foot.Y - SoleHeight(k, footPitch[k] * Rad));
            brakeStart[k] = priorOrigin + Yaw(foot - Rock(k, footPitch[k], shoeYaw[k]), priorHeading); brakeStart[k].Y = 0f;
        }
    }

    /// <summary>
    /// Starts a running brake. leadGap is the stopping time prevSpeed/decel, clamped to 0.13–0.85
    /// s. At 5 m/s and a deceleration of 10, it is 0.5 s, and the body settles about 5 × (0.5 − dt)
    /// × 0.5 ahead of last frame's origin.
    /// </summary>
    private void BeginBrake(float decel, float dt)
    {
        Vector3 travel = Norm(origin - priorOrigin, Yaw(Vector3.UnitZ, heading));
        float leadGap = Clamp(prevSpeed / decel, .13f, .85f);
        Vector3 stopPosition = priorOrigin + travel * (prevSpeed * Math.Max(0f, leadGap - dt) * .5f);
        CaptureBrakeFeet();
        walkBraking = false;
        bool rightRaised = brakeClear[0] > .002f, leftRaised = brakeClear[1] > .002f;
        // The foot already in the air moves first. If both feet are down or both are up, the foot
        // further forward in the rig frame moves first.
        firstFoot = rightRaised != leftRaised ? (rightRaised ? 0 : 1) : (Rig(brakeStart[0]).Z > Rig(brakeStart[1]).Z ? 0 : 1);
        float footPhase = Frac(cycle + firstFoot * .5f);
        // The first foot's move time shrinks with its remaining swing phase and with speed above
        // walking. It is clamped between roughly half the lead gap and its 0.075 s and 0.13 s
        // floors.
        firstEnd = Clamp((1f - footPhase) * Mix(.99f, .65f, Clamp((prevSpeed - WalkSpeed) / 1.82f)), Math.Max(.075f, leadGap * .47f), Math.Max(.13f, leadGap * .54f));
        int following = 1 - firstFoot;
        // A raised following foot moves at once. A planted one waits until the body has passed it
        // by about 0.26, and never beyond the first foot's end.
        secondStart = brakeClear[following] > .003f ? 0f : Clamp((Rig(brakeStart[following]).Z + .26f) / Math.Max(prevSpeed, .4f), 0f, firstEnd);
        secondEnd = Math.Max(firstEnd + .17f, leadGap + .065f);
        for (int k = 0; k < 2; k++)
        {
            Vector3 rest = bind[legs[k].end]; rest.Y = 0f;
            // The first foot settles 0.075 behind its bind position and the other 0.035 ahead.
            rest.Z += k == firstFoot ? -.075f : .035f;
            brakeEnd[k] = stopPosition + Yaw(rest, heading);
        }
        float reach = Vector3.Dot(brakeEnd[firstFoot] - priorOrigin, travel);
        // The first foot's step is capped at the distance covered under constant deceleration by
        // firstEnd, plus 0.345. A farther target is pulled back along the travel direction.
        float allowed = prevSpeed * firstEnd - .5f * decel * firstEnd * firstEnd + .345f;
        if (reach > allowed) brakeEnd[firstFoot] -= travel * (reach - allowed);
        brakeTime = 0f; stopTime = -1f;
    }

    /// <summary>
    /// Starts a walking brake, or a stop from a crawl. Both feet aim one short step ahead, about
    /// 0.5 × v × min(v / max(decel, 3.1), 0.29). At v = 1 and decel 5, that is 0.5 × 1 × 0.2 = 0.1.
    /// </summary>
    private void BeginWalkBrake(float newSpeed, float decel)
    {
        CaptureBrakeFeet();
        walkBraking = true; brakeTime = 0f; stopTime = -1f;
        Vector3 previousTravel = Norm(origin - priorOrigin, Yaw(stepDir, heading));
        // One stride, scaled by how far through the braking ramp he is.
        Vector3 target = origin + previousTravel * (.5f * newSpeed * Clamp(newSpeed / Math.Max(decel, 3.1f), 0f, .29f));
        for (int k = 0; k < 2; k++)
        {
            Vector3 rest = bind[legs[k].end]; rest.Y = 0f;
            brakeEnd[k] = target + Yaw(rest, heading);
            brakeYaw[k] = heading;
        }
        bool rightRaised = brakeClear[0] > .001f, leftRaised = brakeClear[1] > .001f;
        // The raised foot moves first. If both feet are down or both are up, the foot with the
        // longer way to go moves first.
        firstFoot = rightRaised != leftRaised ? (rightRaised ? 0 : 1) : (Vector3.DistanceSquared(brakeStart[0], brakeEnd[0]) > Vector3.DistanceSquared(brakeStart[1], brakeEnd[1]) ? 0 : 1);
        int following = 1 - firstFoot;
        // A following foot within 0.34 of its goal stays where it is, and so does a grounded first
        // foot within 0.07, keeping its stored yaw. This avoids tiny shuffles.
        if (Vector3.Distance(brakeStart[following], brakeEnd[following]) < .34f) { brakeEnd[following] = brakeStart[following]; brakeYaw[following] = stopYaw[following]; }
        if (!rightRaised && !leftRaised && Vector3.DistanceSquared(brakeStart[firstFoot], brakeEnd[firstFoot]) < .07f * .07f)
        { brakeEnd[firstFoot] = brakeStart[firstFoot]; brakeYaw[firstFoot] = stopYaw[firstFoot]; }
        // The first step's time grows with its length, clamped to 0.1–0.165 s; a 0.3 step takes
        // 0.084 + 0.054 = 0.138 s. The second step starts 0.016 s after that and takes 0.145 s.
        firstEnd = Clamp(.084f + .18f * Vector3.Distance(brakeStart[firstFoot], brakeEnd[firstFoot]), .1f, .165f);
        secondStart = firstEnd + .016f; secondEnd = secondStart + .145f;
    }

    /// <summary>
    /// Plans one foot in the rig frame. It writes ankle[k], footPitch, shoeYaw and shoeRoll, plus
    /// that side's skirt rotation. Later stages override earlier ones in a fixed order: the gait,
    /// then the landing blend, stop, brake, flight and tumble tuck.
    /// </summary>
    private void PlanLeg(int k, float run, float stride, float duty, bool gait)
    {
        Limb l = legs[k]; Vector3 defaultRest = bind[l.end]; float sign = l.side;
        // The two legs run half a cycle apart.
        float phase = Frac(cycle + k * .5f);
        float turnOutward = .5f * duty * stride;
        float liftStart = Mix(13f, 9f, run), liftEnd = Mix(26f, 28f, run);
        float roll = 0f, lift = 0f, twist = 0f;
        Vector3 rest = defaultRest + (gait ? Vector3.Zero : standOffset[k]); rest.Y = 0f;
        twist = gait ? 0f : standYaw[k];
        // The swing reaches less far forward when the step direction has a forward or backward
        // component.
        turnOutward -= Mix(.059f, .054f, run) * Math.Abs(stepDir.Z);
        if (gait)
        {
            rest.X += sign * .08f * Math.Abs(stepDir.X);
            // While a foot is in the air, its early-lift marker resets at the start of the cycle.
            // While it bears weight, the marker drops once the plant trails more than about 0.5
            // behind rest, so a stretched stance ends sooner.
            if (!loaded[k] && phase < .18f) earlyOff[k] = 1f;
            float travel = Vector3.Dot(Rig(plant[k]) - rest, stepDir);
            float early = Mix(.5f, .46f, run);
            if (run > .12f && loaded[k] && phase > .12f && phase < duty && travel < -early) earlyOff[k] = Math.Min(earlyOff[k], phase);
            duty = Math.Min(duty, earlyOff[k]);
            if (loaded[k]) earlyOff[k] = duty;
            if (phase < duty)
            {
                // On the first stance frame, the foot plants at the anchor predicted during its
                // swing. Without one, it plants at a point computed from the current phase. The
                // plant then stays fixed in world space for the rest of the stance.
                if (!loaded[k]) { plant[k] = hasHeel[k] ? heelAnchor[k] : Stage(rest + stepDir * (turnOutward - phase * stride)); plantYaw[k] = hasHeel[k] ? heelYaw[k] : heading; hasHeel[k] = false; }
                loaded[k] = true; initialSwing[k] = 0f;
                Vector3 local = Rig(plant[k]); travel = Vector3.Dot(local - rest, stepDir);
                rest = local; twist = Angle(plantYaw[k] - heading);
                float supportTime = phase / duty;
                // Foot pitch in degrees. It starts at -liftStart at heel strike and eases to 0
                // over the first 21% of stance. It then rises toward liftEnd after 61% of stance,
                // or earlier if the plant trails far behind.
                lift = -liftStart * (1f - Smooth(supportTime / .21f)) + liftEnd * Math.Max(Smooth((supportTime - .61f) / .39f), Smooth((-travel - early + .15f) / .15f));
            }
            else
            {
                earlyOff[k] = duty;
                // a foot planted at dawn has not rocked off it yet, so the first
                // stride's swing belongs to the walk, not to the strike
                float swingStart = Math.Max(duty, initialSwing[k]);
                float leg = Clamp((phase - swingStart) / (1f - swingStart));
                float arc = Smooth(leg), bell = (float)Math.Sin(Pi * leg);
                loaded[k] = false;
                arc += Mix(.13f, .19f, run) * Smooth(leg / .27f) * (1f - Smooth(leg / .76f));
                // The landing point is re-predicted until 90% of the swing. When turning, the
                // remaining distance follows an arc: the chord factor sin(θ/2)/(θ/2) is about
                // 0.993 for θ = 0.4 rad, and the foot's yaw ends turned by θ.
                if (!hasHeel[k] || leg < .9f)
                {
                    float remaining = stride * (1f - phase);
                    float turned = Clamp(headingRate * remaining / Math.Max(.8f, prevSpeed), -.65f, .65f);
                    float cord = Math.Abs(turned) < .001f ? 1f : S(turned * .5f) / (turned * .5f);
                    heelAnchor[k] = Stage(Yaw(stepDir, turned * .5f) * (remaining * cord) + Yaw(rest + stepDir * turnOutward, turned));
                    heelYaw[k] = heading + turned; hasHeel[k] = true;
                }
                rest = Vector3.Lerp(Rig(plant[k]), Rig(heelAnchor[k]), arc);
                // Only while running, the heel rises briefly in the second half of the swing,
                // which pulls the foot back a little.
                float heelRise = run * .05f * Smooth((leg - .51f) / .24f) * (1f - Smooth((leg - .8f) / .2f));
                rest -= stepDir * (bell * bell * Smooth((leg - .23f) / .35f) * Mix(.12f, .30f, run) + heelRise);
                rest.X += bell * bell * (sign * .022f + turn * .012f);
                twist = Angle(plantYaw[k] + Angle(heelYaw[k] - plantYaw[k]) * arc - heading);
                roll = Mix(.079f, .198f, run) * bell * (1f + .25f * S(2 * Pi * leg));
                lift = liftEnd * (1f - Smooth(leg / .52f)) - liftStart * Smooth((leg - .48f) / .42f);
            }
            // Scaling by move and the forward part of the step direction flattens the pitch when
            // stepping sideways, and flips it when stepping backward.
            lift *= move * stepDir.Z; roll *= move;
        }
        Vector3 heel = rest + Rock(k, lift, twist) + Vector3.UnitY * roll;
        float landAir = air;
        // Shadows the field with a per-foot landing blend. The leading foot releases its air pose
        // within 0.085 s and the other within 0.16 s.
        if (landTime >= 0f) landAir = this.landAir * (1f - Smooth(landTime / (k == landingLead ? .085f : .16f)));
        Vector3 flightRest = new Vector3(defaultRest.X + sign * .032f, .221f + .049f * (1f + sign * .65f), defaultRest.Z + sign * .091f - .045f);
        Vector3 ankleOrigin = Vector3.Lerp(heel, flightRest, landAir); lift = Mix(lift, 15f + sign * 11f, landAir);
        if (stopTime >= 0f)
        {
            // The planted foot stays still while the supported foot takes over,
            // then both are carried to their rest poses.
            Vector3 position = Rig(stopFoot[k]);
            // The foot that was bearing weight waits 0.31 s before moving, so the other foot
            // settles first.
            float delay = k == stopSupport ? .31f : 0f;
            float settle = Clamp((stopTime - delay) / .27f), liftT = Smooth(settle), bell = (float)Math.Sin(Pi * settle);
            Vector3 target = defaultRest + standOffset[k];
            ankleOrigin = Vector3.Lerp(position, target, liftT);
            ankleOrigin.Y += bell * Clamp(Vector3.Distance(position, target) * .35f, 0f, .06f);
            lift = Mix(stopPitch[k], 0f, liftT);
            twist = Angle(stopYaw[k] - heading) * (1f - liftT);
        }
        if (brakeTime >= 0f && walkBraking)
        {
            float start = k == firstFoot ? 0f : secondStart, end = k == firstFoot ? firstEnd : secondEnd;
            float q = Clamp((brakeTime - start) / (end - start)), t = Smooth(q);
            float travel = Vector3.Distance(brakeStart[k], brakeEnd[k]);
            // A foot that neither moves nor starts raised only eases its pitch back over 0.1 s and
            // stays flat at 0. A foot that steps tips to −7° and eases back to 0 within 0.07 s
            // after its step ends.
            bool usefulStride = travel > .001f || brakeClear[k] > .001f;
            float lead = usefulStride ? -7f : 0f;
            // In the walking brake the shoe yaw turns from its captured yaw to its brake yaw, and
            // the foot lifts in an arc up to 0.062 high, scaled by the step length.
            lift = Mix(stopPitch[k], lead, usefulStride ? t : Smooth(brakeTime / .1f));
            if (brakeTime >= end) lift = lead * (1f - Smooth((brakeTime - end) / .07f));
            twist = Angle(stopYaw[k] + Angle(brakeYaw[k] - stopYaw[k]) * t - heading);
            float arc = (float)Math.Sin(Pi * q);
            float height = brakeClear[k] * (1f - t) + arc * Clamp(travel * .18f, 0f, .062f);
            ankleOrigin = Rig(Vector3.Lerp(brakeStart[k], brakeEnd[k], t)) + Rock(k, lift, twist) + Vector3.UnitY * height;
        }
        else if (brakeTime >= 0f)
        {
            float start = k == firstFoot ? 0f : secondStart, end = k == firstFoot ? firstEnd : secondEnd;
            float q = Clamp((brakeTime - start) / (end - start)), t = Smooth(q);
            float climax = k == firstFoot ? -8f : -4f;
            lift = Mix(stopPitch[k], climax, t);
            if (brakeTime >= end) lift = climax * (1f - Smooth((brakeTime - end) / .14f));
            twist = Angle(stopYaw[k] - heading) * (1f - t);
            float thrust = (float)Math.Sin(Pi * q);
            // The second foot's lift is mostly a quick push-off that peaks early and fades over
            // the rest of its move.
            if (k != firstFoot) thrust = Mix(thrust, (float)Math.Sin(Pi * q) * .5f + Smooth(q / .11f) * (1f - Smooth((q - .25f) / .75f)), .9f);
            float height = brakeClear[k] * (1f - t) + thrust * Clamp(Vector3.Distance(brakeEnd[k], brakeStart[k]) * .11f, 0f, .085f);
            ankleOrigin = Rig(Vector3.Lerp(brakeStart[k], brakeEnd[k], t)) + Rock(k, lift, twist) + Vector3.UnitY * height;
        }
        // Flight and the tumble tuck are blended last, so at full weight they replace everything
        // the gait and brakes planned.
        ankleOrigin = Vector3.Lerp(ankleOrigin, new Vector3(sign * .235f, .435f + .017f * sign, defaultRest.Z - .146f), flight);
        lift = Mix(lift, 17f, flight);
        ankle[k] = Vector3.Lerp(ankleOrigin, new Vector3(sign * .137f, .375f + .015f * sign, defaultRest.Z + .052f), rollTuck);
        footPitch[k] = Mix(lift, 26f, rollTuck);
        shoeYaw[k] = twist;
        shoeRoll[k] = (landAir * 4f + flight * 6f) * sign;
        float crouch = move * (13f + run * 13f), thigh = S(cycle * 2f * Pi + k * Pi - .63f);
        // The skirt follows the thigh swing and crouch, and trails with the cloth spring and the
        // airborne blend.
        LocalRotation[l.skirt] = E(-crouch * .27f + thigh * crouch * .39f - cloth * .55f - air * 16f, turn * (4f + 3f * move), sign * (1f + move * 3f) + thigh * 2f * move);
    }

    /// <summary>
    /// A foot bearing weight, or any foot outside the gait, counts fully unless a brake is running.
    /// Otherwise the weight fades with sole clearance: 1 at 1 mm and 0 by 15 mm. At 8 mm clearance,
    /// Smooth(0.5) gives 0.5.
    /// </summary>
    private float SupportWeight(int k, bool gait)
    {
        if (!gait || loaded[k])
            if (brakeTime < 0f) return 1f;
        float boot = ankle[k].Y - SoleHeight(k, footPitch[k] * Rad);
        return 1f - Smooth((boot - .001f) / .014f);
    }

    /// <summary>
    /// Runs after both PlanLeg calls. It lowers the hip just enough for the feet that bear weight
    /// to reach their targets, then solves each leg and sets each foot's world rotation.
    /// </summary>
    private void FitLegs(bool gait, float dt)
    {
        float need = 0f;
        for (int k = 0; k < 2; k++)
        {
            Limb l = legs[k];
            Vector3 d = WorldPosition[l.upper] - ankle[k];
            float reach = ((bind[l.lower] - bind[l.upper]).Length() + (bind[l.end] - bind[l.lower]).Length()) * .995f;
            // How far the hip must drop so that the ankle lies within 99.5% of full leg length.
            // The reach squared is floored at 0.01 so the square root stays defined.
            float drop = d.Y - (float)Math.Sqrt(Math.Max(.01f, reach * reach - d.X * d.X - d.Z * d.Z));
            need = Math.Max(need, drop * SupportWeight(k, gait));
        }
        // the lowering relaxes at 0.62 m/s instead of snapping
        pelvisReachDrop = Math.Max(Math.Min(.19f, need), pelvisReachDrop - .62f * dt);
        // Mutating the hip after the leg plan is safe because ankle targets are rig-frame points,
        // not offsets from the hip.
        if (pelvisReachDrop > 0f) { LocalPosition[hip].Y -= pelvisReachDrop; Forward(); }
        for (int k = 0; k < 2; k++)
        {
            Limb l = legs[k];
            if (SupportWeight(k, gait) < 1f)
            {
                Vector3 q = ankle[k] - WorldPosition[l.upper];
                float reach = ((bind[l.lower] - bind[l.upper]).Length() + (bind[l.end] - bind[l.lower]).Length()) * .995f;
                float along = (float)Math.Sqrt(Math.Max(.001f, reach * reach - q.X * q.X - q.Y * q.Y));
                // Feet that carry less weight have their forward target limited to what the leg
                // can reach, so a swinging foot does not force the knee straight.
                ankle[k].Z = Mix(WorldPosition[l.upper].Z + Clamp(q.Z, -along, along), ankle[k].Z, SupportWeight(k, gait));
            }
            // The knee pole points forward and out to the limb's side, and spreads wider while
            // flying.
            Solve(l, ankle[k], new Vector3(l.side * (.105f + .4f * flight), 0f, 1f));
            // shoeYaw is in radians, so dividing by Rad gives the degrees E expects.
            SetWorld(l.end, E(footPitch[k], shoeYaw[k] / Rad, shoeRoll[k]));
        }
    }

    /// <summary>
    /// Advances the pose by one frame. distance is the cumulative distance travelled; only its
    /// change is used. castPhase below 0 means no cast. newBrake is a 0..1 braking input. dt is
    /// clamped to 0.1 s.
    /// </summary>
    internal void Sample(float distance, float newSpeed, float signedTurn, bool airborne,
        float castPhase, float newBrake, bool talking, float dt)
    {
        ContactFoot = -1;
        dt = Clamp(dt, 0f, .1f);
        // The first call seeds the distance, so the first frame moves nothing.
        if (!initialized) { lastDistance = distance; initialized = true; }
        float distanceStep = distance - lastDistance;
        lastDistance = distance;
        // Jumps over 2 and NaN values are treated as no movement, so a reset distance counter does
        // not fling the gait.
        if (float.IsNaN(distanceStep) || Math.Abs(distanceStep) > 2f) distanceStep = 0f;
        newSpeed = Clamp(newSpeed, 0f, 12f);
        clock += dt;
        // Wraps the clock after an hour so the sine inputs that use it stay small.
        if (clock > 3600f) clock -= 3600f;
        // put the body where the run says it is
        if (!gotFrame)
        {
            // Without a supplied frame, heading turns at up to 280°/s; a turn input of 0.5 over
            // 0.02 s turns 2.8°. The origin only ever moves forward along the heading.
            heading = Angle(heading + Clamp(signedTurn, -1f, 1f) * 280f * Rad * dt);
            origin += Yaw(Vector3.UnitZ * Math.Max(0f, distanceStep), heading);
        }
        gotFrame = false;
        // Heading rate in rad/s, capped at ±7.4. It is used to curve the predicted landing point
        // during a turn.
        headingRate = Clamp(Angle(heading - priorHeading) / Math.Max(.001f, dt), -7.4f, 7.4f);
        Vector3 move2d = Yaw(origin - priorOrigin, -heading);
        // The step direction only changes for believable moves between about 0.0003 and 1.5.
        // Standing still keeps the last direction.
        if (move2d.LengthSquared() > 1e-7f && move2d.LengthSquared() < 2.25f) stepDir = Norm(move2d, Vector3.UnitZ);
        // The engine's own signals, with their own meanings: a tumble window
        // (0..1) and the broomstick's flight state.
        bool tumbling = rollPhase > 0f && rollPhase < 1f;
        bool grounded = !airborne && !wantFlight && !tumbling;
        // a hand-off between clips leaves nothing to blend, and the old frame's
        // heights would paint the new walk's steps: treat it as a cut and let
        // the planter replant
        if (Vector3.DistanceSquared(origin, priorOrigin) > 2.25f)
        { anchorsReady = false; wasTravelling = false; stopTime = brakeTime = -1f; pelvisReachDrop = 0f; }
        // Positive while slowing down. Going from 3.0 to 2.9 in 0.02 s gives 5.
        float decel = (prevSpeed - newSpeed) / Math.Max(.001f, dt);
        if (brakeTime >= 0f)
        {
            // Leaving the ground, or speeding back up without hard deceleration, cancels the brake
            // and forces the feet to replant.
            if (!grounded || newSpeed > .12f && decel < .8f) { brakeTime = -1f; anchorsReady = false; }   // resumed
        }
        if (grounded && !airborne && !tumbling && landTime < 0f && !wasAir && wasTravelling && brakeTime < 0f)
        {
            // A walking brake is used when nearly stopped, or when a slow walk brakes hard. A
            // running brake is used while still moving, with deceleration between 3.1 and 19 and
            // the brake input above 0.09.
            if (newSpeed < .065f || prevSpeed < 2.02f && decel > 3.1f && newBrake > .09f) BeginWalkBrake(newSpeed, decel);
            else if (newSpeed > .105f && decel > 3.1f && decel < 19f && newBrake > .09f) BeginBrake(decel, dt);
        }
        // ---- his own stop: too slow to keep walking, so he lowers the feet ----
        if (grounded && wasTravelling && brakeTime < 0f && landTime < 0f && newSpeed < .065f && !wasAir)
        {
            stopTime = 0f;
            for (int k = 0; k < 2; k++)
            {
                stopFoot[k] = priorOrigin + Yaw(WorldPosition[legs[k].end], priorHeading);
                stopPitch[k] = footPitch[k];
                stopYaw[k] = priorHeading + shoeYaw[k];
            }
            // The foot with the lower sole clearance bears the weight. A tie goes to the right
            // foot.
            stopSupport = stopFoot[0].Y - SoleHeight(0, stopPitch[0] * Rad) <= stopFoot[1].Y - SoleHeight(1, stopPitch[1] * Rad) + 1e-5f ? 0 : 1;
            standOffset[0] = standOffset[1] = Vector3.Zero; standYaw[0] = standYaw[1] = 0f;
            wasTravelling = false;
        }
        if (grounded && newSpeed > .10f)
            if (!wasAir && landTime < 0f || newSpeed > .65f) { wasTravelling = true; stopTime = -1f; }
        if (!grounded) { stopTime = -1f; wasTravelling = false; }
        if (brakeTime >= 0f)
        {
            brakeTime += dt;
            // The brake ends a little after the second step: 0.07 s later for a walk and 0.15 s
            // for a run. The final foot positions become standOffset, so standing and the next
            // walk start from where the feet ended up.
            if (brakeTime >= secondEnd + (walkBraking ? .07f : .15f))
            {
                for (int k = 0; k < 2; k++)
                {
                    Vector3 o = Rig(brakeEnd[k]) - bind[legs[k].end]; o.Y = 0f;
                    standOffset[k] = o;
                    standYaw[k] = walkBraking ? Angle(brakeYaw[k] - heading) : 0f;
                }
                brakeTime = -1f; wasTravelling = false;
                anchorsReady = false;
            }
        }
        // A stop lasts 0.62 s, long enough for the delayed supporting foot to finish its 0.27 s
        // settle.
        if (stopTime >= 0f) { stopTime += dt; if (stopTime > .62f) stopTime = -1f; }
        // A lean from acceleration; at this gain a speed rise of 0.6 over the smoothed speed is
        // enough to saturate it.
        drive = Damp(drive, Clamp((newSpeed - speed) * 1.7f, -1f, 1f), 5f, dt);
        speed = Damp(speed, newSpeed, 8f, dt);
        // move is 0 below 0.045 and 1 above 0.865, and ramps up faster than it decays.
        move = Damp(move, Smooth((newSpeed - .045f) / .82f), newSpeed > .06f ? 10f : 8f, dt);
        signedTurn = Clamp(signedTurn, -1f, 1f);
        headTurn = Damp(headTurn, signedTurn, 15f, dt);
        turn = Damp(turn, signedTurn, 6f, dt);
        brake = Damp(brake, Clamp(newBrake, 0f, 1f), 10f, dt);
        // On touchdown, the landing snapshots the current air blend, and the lower foot leads the
        // landing.
        if (wasAir && grounded) { landing = 1f; landTime = 0f; landAir = air; landingLead = WorldPosition[legs[0].end].Y <= WorldPosition[legs[1].end].Y ? 0 : 1; }
        if (!grounded) landTime = -1f;
        else if (landTime >= 0f)
        {
            landTime += dt;
            // The landing window closes after 0.19 s and drops any remaining air blend at once.
            if (landTime > .19f) { landTime = -1f; air = 0f; }
        }
        wasAir = airborne;
        landing = Damp(landing, 0f, 9f, dt);
        air = Damp(air, airborne ? 1f : 0f, airborne ? 12f : 13f, dt);
        // Flight snaps on at once but eases off.
        flight = wantFlight ? 1f : Damp(flight, 0f, 10f, dt);
        // The tuck follows a sine over the tumble window, scaled by 1.42 and clamped to 1. It is
        // full from about 25% to 75% of the window, and suppressed while flying.
        rollTuck = Clamp(S(Pi * rollPhase) * 1.42f, 0f, 1f) * (1f - flight);

        // The direction from a point near the bind head to the look point. The weight fades out as
        // the target moves behind: 0 at Z = −0.73 and full at Z = −0.11.
        Vector3 directionGaze = Norm(lookPoint - (bind[head] + new Vector3(0f, .115f, .09f)), Vector3.UnitZ);
        float gazeWeight = lookWeight * Smooth((directionGaze.Z + .73f) / .62f) * (1f - rollTuck);
        float targetEyeYaw = Clamp((float)Math.Atan2(directionGaze.X, directionGaze.Z) / Rad, -56f, 56f) * gazeWeight;
        float targetEyePitch = Clamp((float)Math.Asin(Clamp(directionGaze.Y, -1f, 1f)) / Rad, -22f, 24f) * gazeWeight;
        eyesYaw = Damp(eyesYaw, targetEyeYaw, 23f, dt);
        eyesPitch = Damp(eyesPitch, targetEyePitch, 20f, dt);
        lookYaw = Damp(lookYaw, targetEyeYaw, 5.6f, dt);
        lookPitch = Damp(lookPitch, targetEyePitch, 5.1f, dt);

        // Cadence is 1.38 Hz at rest, 4.0 Hz at walking speed and 4.3 Hz at RunSpeed. Stride is
        // distance per full two-step cycle: at walking speed it is 2 × 3.68 / 4.0 = 1.84.
        float clampedSpeed = Clamp(newSpeed, 0f, RunSpeed);
        float run = Smooth((speed - WalkSpeed - .02f) / 1.8f);
        float runCadenceHz = 1.38f + 2.62f * (float)Math.Pow(Clamp(clampedSpeed / WalkSpeed), .75)
            + .30f * Clamp((clampedSpeed - WalkSpeed) / 1.82f);
        float stride = Math.Max(runCadenceHz > 0f ? .42f : 0f, 2f * clampedSpeed / runCadenceHz)
            * (1f - .08f * Math.Abs(stepDir.X))
            * (1f - .28f * (1f - run) * Smooth((Math.Abs(turn) - .15f) / .62f));
        // The fraction of each cycle a foot bears weight: 0.527 walking down to 0.377 running. The
        // stride cap of 0.98/duty limits how far one stance can carry the plant.
        float duty = Mix(.527f, .377f, run);
        bool gait = grounded && wasTravelling;
        stride = Math.Min(stride, .98f / duty);
        // Replants both feet at their stance positions. It records each foot's current phase, so
        // its first swing starts from there rather than from the cycle's usual lift-off.
        if (!anchorsReady)
        {
            for (int k = 0; k < 2; k++)
            {
                Vector3 b = bind[legs[k].end] + standOffset[k];
                b.Y = 0f;
                plant[k] = Stage(b);
                plantYaw[k] = heading + standYaw[k];
                loaded[k] = true; hasHeel[k] = false; earlyOff[k] = 1f;
                initialSwing[k] = Frac(cycle + k * .5f);
            }
            anchorsReady = true;
        }
        // The phase advances by distance, not time, so the feet do not slide at any speed. Once
        // settled, the phase resets to StartPhase.
        if (gait) cycle = Frac(cycle + Math.Max(0f, distanceStep) / stride);
        else if (grounded && stopTime < 0f && brakeTime < 0f && move < .015f) { cycle = StartPhase; anchorsReady = false; }
        else if (!grounded) anchorsReady = false;
        float p = cycle * 2f * Pi, bodySine = S(p), bodyCos = C(p);
        float stanceSine = S(clock * 2.12f), verticalBlend = S(clock * 1.39f + .6f);
        // A goal, not spring displacement. Speed, turn and deceleration
        // drive the cloth.
        float targetCloth = brake * 9f - turn * 3f + move * S(p - .52f) * (2.8f + 3f * run) + air * 4f;
        // The cloth spring is stepped at 18 ms or finer: dt = 0.1 gives 6 substeps of about 16.7
        // ms.
        int substeps = Math.Max(1, (int)Math.Ceiling(dt / .018f));
        float subDt = dt / substeps;
        for (int i = 0; i < substeps; i++)
        {
            // Deliberately material, like hair: slow travel and a settled pose
            // still let it droop; a run or turn lags it into a real lag.
            clothVelocity += ((targetCloth - cloth) * 66f - clothVelocity * 10f) * subDt;
            cloth += clothVelocity * subDt;
        }
        // The cast ramps in over the first 16% of its phase and out after 74%.
        float x = castPhase < 0f ? 0f : Clamp(castPhase), yield = castPhase < 0f ? 0f : Smooth(x / .16f) * (1f - Smooth((x - .74f) / .26f));
        Vector3 act = Curve(Acting, x) * yield;
        // Every local transform restarts from bind, so the layers below are absolute for this
        // frame and earlier overlays do not accumulate.
        for (int i = 0; i < LocalRotation.Length; i++) { LocalRotation[i] = Quaternion.Identity; LocalPosition[i] = localBind[i]; }
        // Gait bounce counts only on the ground, fading with the air, flight and cast blends.
        float footfall = grounded ? (1f - air) * (1f - flight) * (1f - yield) : 0f;
        float supportDip = move * footfall, dipPhase = C((cycle - .035f - .14f * run) * 4f * Pi);
        float bob = move * (Mix(.0440f, .1f, run) + Mix(.0130f, .0350f, run) * dipPhase);
        // half repeats twice per cycle, once per footfall, to shape the run's bounce.
        float half = Frac(2f * cycle), bounce = 2f * Smooth(1f - Math.Abs(2f * half - 1f)) - 1f, crest = C((half - .3f) * 2f * Pi);
        float kick = .009f * Smooth((half - .56f) / .16f) * (1f - Smooth((half - .76f) / .14f));
        bob = Mix(bob, move * Mix(.08f - .025f * bounce, .113f + .029f * crest + kick, run), footfall);
        float sway = Mix(move * Mix(.018f, .01426f, run) * S(p + .65f), move * Mix(.026f * S(p - .03f), .014f * S(p + .24f), run), footfall);
        float surge = supportDip * run * (.024f + .017f * S((half - .14f) * 2f * Pi)) * (1f - .85f * brake) * stepDir.Z;
        // Hip offset: sway, turn lean and cast drift on X, then bob, turn crouch, brake, landing
        // and air lift on Y, then brake and run surge on Z.
        LocalPosition[hip] += new Vector3(sway - turn * .018f * move - act.Z * .0007f,
            -.016f - bob - .045f * supportDip * Smooth(Math.Abs(turn) / .52f) - .025f * brake - .043f * landing + air * .035f,
            brake * .005f + surge);
        LocalPosition[hip] += new Vector3(0f, -.155f * flight - .188f * rollTuck, -.044f * flight + .018f * rollTuck);  // tall tuck, knees over the clasped ankle
        if (stopTime >= 0f) LocalPosition[hip].Y -= .020f * Smooth(stopTime / .10f) * (1f - Smooth(stopTime / .48f));
        LocalRotation[hip] = E(1f + run * 3f * move + supportDip * run * 2.6f - brake * 10f, -bodyCos * move * (4f + run * 2f) + turn * 3f + act.Y * .16f, -bodySine * move * (2.3f - run) - turn * move * 3f);
        LocalRotation[spine] = E(1f + move * (2f + run * 6f) - supportDip * run * .8f + drive * 3f + .6f * stanceSine - brake * 4f + act.X * .37f, act.Y * .36f + bodyCos * move * (4f + run * 2f) + turn * 5f, act.Z * .4f + turn * move * 2f);
        LocalRotation[chest] = E(-1.7f + .63f * stanceSine + act.X * .5f, act.Y * .55f + bodyCos * move * (3f + run * 2f) + turn * 7f, act.Z * .62f + bodySine * move * 2f + turn * (1f + run * 2f));
        LocalRotation[neck] = E(-.5f * stanceSine - move * 3f - act.X * .2f, headTurn * 12f - act.Y * .28f, -act.Z * .17f);
        LocalRotation[head] = E(-1f + .7f * verticalBlend - move * (1f + run * 3f) + brake * 6f - act.X * .3f + (talking ? 1.4f * S(clock * 6.2f) : 0f), headTurn * 9f - act.Y * .23f + S(clock * .83f), -turn * 4.5f + move * bodySine * .95f - act.Z * .21f);
        // The flight, tuck and gaze terms multiply onto the gait rotations, so at full weight they
        // dominate without discarding the gait.
        LocalRotation[spine] = LocalRotation[spine] * E(rollTuck * 32f + flight * (46f - vertical * .3f), -turn * flight * 4f, 0f);
        LocalRotation[chest] = LocalRotation[chest] * E(rollTuck * 21f + flight * 11f, -turn * flight * 6f, 0f);
        LocalRotation[neck] = LocalRotation[neck] * E(-lookPitch * .24f + rollTuck * 16f - flight * 20f, lookYaw * .26f, 0f);
        LocalRotation[head] = LocalRotation[head] * E(-lookPitch * .49f + rollTuck * 12f - flight * 26f, lookYaw * .49f, 0f);
        for (int side = 0; side < 2; side++)
        {
            float sign = arms[side].side, physics = run * 2f * move;
            LocalRotation[arms[side].shoulder] = E(-physics - yield * (side == 0 ? 5f : 2f), sign * bodyCos * move * (3f + run * 2f) + act.Y * (side == 0 ? .34f : -.18f), sign * (-2.4f - yield * (side == 0 ? 10f : 3f)));
        }
        LocalRotation[bag] = E(-2f + S(p - .55f) * move * (4f + run * 3f) + cloth * .29f, turn * 4f + bodyCos * move * 2f, 2f + cloth * .22f);
        LocalRotation[scarf] = E(-3f - move * (4f + run * 5f) - cloth * .9f, turn * 8f + S(clock * 2f + .3f) * 1.1f, S(p - .4f) * move * 4f);
        LocalRotation[scarfTip] = E(-3.5f - move * (3f + run * 5f) - cloth * .9f, turn * 8f + S(p - .9f) * move * 7f, .9f * S(clock * 2.4f) + move * S(p - .83f) * 6f);

        // Steps run only in the gait without a brake. Forward first brings the hips and shoulders
        // up to date for the leg and arm targets.
        bool steps = gait && brakeTime < 0f;
        Forward();
        PlanLeg(0, run, stride, duty, steps);
        PlanLeg(1, run, stride, duty, steps);
        FitLegs(steps, dt);

        for (int side = 0; side < 2; side++)
        {
            Limb arm = arms[side]; float sign = arm.side;
            Vector3 shoulder = WorldPosition[arm.upper];
            float swing = sign * bodyCos;
            // Hand rest offsets from the shoulder in the rig frame. The right hand sits slightly
            // wider and further forward.
            Vector3 rest = new Vector3(sign * (side == 0 ? .089f : .055f), -.371f + .007f * stanceSine, .091f + (side == 0 ? .040f : 0f));
            swing = sign * C(p - (side == 0 ? .19f : .065f));
            rest.X += sign * move * (.009f + .012f * run) + turn * .017f;
            rest.Y += move * (.003f + .086f * run + (1f - swing) * (.008f + .030f * run)); rest.Y += brake * (side == 0 ? .060f : .030f) + air * (side == 0 ? .115f : .087f); rest.Z += move * (-swing * (side == 0 ? .077f + .085f * run : .115f + .088f * run) + run * .020f); rest.Z += brake * (side == 0 ? .070f : .045f); rest.X += air * sign * .06f;
            // While travelling on the ground, the hand blends toward a pendulum pose built from
            // two bone-length segments. It swings further when running and relaxes while braking.
            float walkBack = supportDip * (1f - .72f * brake), backAngle = (-swing * Mix(side == 0 ? 12f : 15f, side == 0 ? 24f : 28f, run) - run * 6f) * Rad;
            float backSized = Mix(23f - swing * 5f, 78f - swing * 9f, run) * Rad;
            Vector3 runBack = Norm(new Vector3(sign * Mix(side == 0 ? .25f : .19f, .22f, run), -C(backAngle), S(backAngle)), -Vector3.UnitY);
            Vector3 backSide = Norm(Vector3.UnitZ - runBack * Vector3.Dot(Vector3.UnitZ, runBack), Vector3.UnitY);
            Vector3 backLong = runBack * C(backSized) + backSide * S(backSized);
            Vector3 target = runBack * localBind[arm.lower].Length() + backLong * localBind[arm.end].Length();
            rest = Vector3.Lerp(rest, target, walkBack);
            rest = Vector3.Lerp(rest, new Vector3(side == 0 ? .100f : .065f, -.29f, .232f), flight);   // rest at his sides while he rides
            rest = Vector3.Lerp(rest, new Vector3(sign * .095f, .030f, .190f), rollTuck);                  // arms wide as he tumbles
            // During a cast, the hand target follows Strike for the right hand and Counter for the
            // left.
            Vector3 handTarget = shoulder + Vector3.Lerp(rest, Curve(side == 0 ? Strike : Counter, x), yield);
            Vector3 sidePull = new Vector3(sign * (.72f + yield * .4f), -.65f + .08f * yield, -.7f + yield * .16f);
            // While flying, the left hand holds the broom throughout. The right hand lets go as
            // the cast takes over.
            float holding = wantFlight ? (side == 0 ? 1f - yield : 1f) : 0f;
            // The offset from hand to held point. For the right hand it runs from the bind hand to
            // the bind wand grip.
            Vector3 socket = side == 0 ? bind[grip] - bind[arm.end] : OpeningBroomMount.LeftPalm;
            Quaternion telescope = Quaternion.Identity;
            if (holding > 0f)
            {
                Vector3 socketAxis = Vector3.Transform(OpeningBroomMount.ShaftDirection, BroomRotation);
                Vector3 restDirection = side == 0 ? wandBind : new Vector3(-wandBind.X, wandBind.Y, wandBind.Z);
                telescope = Axis(socketAxis, sign * 15f) * Align(restDirection, socketAxis);
                Vector3 shaftGrip = BroomPosition + Vector3.Transform(OpeningBroomMount.GripOnShaft(side), BroomRotation);
                // The hand is placed so its socket lands on the shaft grip after the telescope
                // rotation.
                handTarget = Vector3.Lerp(handTarget, shaftGrip - Vector3.Transform(socket, telescope), holding);
                sidePull = Vector3.Lerp(sidePull, new Vector3(sign, -.13f, -.58f), holding);
            }
            Vector3 reachDir = Norm(target, -Vector3.UnitY);
            Vector3 up = Norm(runBack - reachDir * Vector3.Dot(runBack, reachDir), sidePull);
            Solve(arm, handTarget, Vector3.Lerp(sidePull, up, walkBack));
            // Only the right hand carries the wand. Its world rotation is set first, and the
            // forearm and upper arm are then turned to share the wrist twist.
            if (side == 0)
            {
                Vector3 outward = Norm(new Vector3(.24f + turn * .08f, .16f + move * (.22f + run * .17f) - move * swing * .14f + stanceSine * .023f, .94f), Vector3.UnitZ);
                outward = Norm(Vector3.Lerp(outward, new Vector3(.97f, -.09f, .17f), rollTuck), outward);
                outward = Norm(Vector3.Lerp(outward, Norm(Curve(Aim, x), Vector3.UnitZ), yield), outward);
                float roll = Mix(7f + move * swing * 8f + turn * 4f, Curve(PalmRoll, x).X, yield);
                Quaternion targetRotation = Axis(outward, roll) * Align(wandBind, outward);
                if (holding > 0f) targetRotation = Quaternion.Slerp(targetRotation, telescope, holding);
                Vector3 bindDir = Norm(WorldPosition[arm.lower] - WorldPosition[arm.upper], -Vector3.UnitY);
                Vector3 bindAxis = Norm(WorldPosition[arm.end] - WorldPosition[arm.lower], -Vector3.UnitY);
                Vector3 stance = Norm(localBind[arm.end], -Vector3.UnitY), stanceDir = Norm(localBind[arm.lower], -Vector3.UnitY);
                float wind = yield * (-12f + x * 28f) + move * swing * 3f;
                Quaternion wristWind = Axis(bindAxis, wind) * Align(Vector3.Transform(stance, targetRotation), bindAxis) * targetRotation;
                Quaternion armWind = Axis(bindDir, -wind * .5f) * Align(Vector3.Transform(stanceDir, wristWind), bindDir) * wristWind;
                Quaternion upperRotation = WorldRotation[arm.upper];
                Quaternion windDelta = Quaternion.Conjugate(upperRotation) * armWind;
                // Extracts the twist angle about the forearm's bind direction from the upper arm's
                // rotation delta. The upper arm then keeps its own orientation, turned by
                // 21·sin(2θ) degrees.
                float windTwist = (float)Math.Atan2(Vector3.Dot(new Vector3(windDelta.X, windDelta.Y, windDelta.Z), stanceDir), windDelta.W);
                armWind = Axis(bindDir, 21f * S(2f * windTwist)) * upperRotation;
                SetWorld(arm.upper, armWind); Node(arm.lower);
                SetWorld(arm.lower, wristWind); Node(arm.end);
                SetWorld(arm.end, targetRotation);
            }
            else if (holding > 0f) SetWorld(arm.end, telescope);
            else
            {
                LocalRotation[arm.end] = E(-6f + move * swing * (8f + run * 5f) + yield * 10f, -4f + turn * 4f, sign * (3f + yield * 8f));
                Node(arm.end);
            }
        }

        // while he rides, the wand is stowed at the satchel
        if (wantFlight && yield < 1f)
        {
            // Holds the grip at a point on the satchel by rewriting its local transform in the arm
            // parent's frame. During a cast, yield blends it back to the hand.
            int armParent = parent[grip];
            Quaternion parentInverse = Quaternion.Conjugate(WorldRotation[armParent]);
            Vector3 stowPoint = WorldPosition[bag] + Vector3.Transform(new Vector3(.119f, -.006f, -.034f), WorldRotation[bag]);
            Vector3 stowDirection = Vector3.Transform(Norm(new Vector3(-.036f, -1f, -.14f), -Vector3.UnitY), WorldRotation[bag]);
            LocalPosition[grip] = Vector3.Lerp(Vector3.Transform(stowPoint - WorldPosition[armParent], parentInverse), localBind[grip], yield);
            LocalRotation[grip] = Quaternion.Slerp(parentInverse * Align(wandBind, stowDirection), Quaternion.Identity, yield);
        }
        // The tip joint's local rotation is reset to a fixed alignment computed from the bind grip
        // and tangent pivots, independent of the pose.
        LocalRotation[tip] = Align(Vector3.UnitZ, wandEndDirection);
        if (tumbling && flight < .01f)
        {
            // One full turn about X over the window, eased by Smooth.
            Quaternion spin = E(360f * Smooth(rollPhase), 0f, 0f);
            // rotation about a point near the chin, not the hip-line centre
            Vector3 chin = new Vector3(0f, .78f, .025f);
            // Joint 0 is used as the root here. Its position is offset by chin − R·chin, so the
            // spin pivots about the chin point.
            LocalRotation[0] = spin;
            LocalPosition[0] += chin - Vector3.Transform(chin, spin) + new Vector3(0f, .045f * rollTuck, 0f);
        }
        Forward();
        // Lifts the root so the lowest contact point sits 1.5 mm above Y = 0.
        if (rollPhase > 0f && rollPhase < 1f && flight < .01f)
        {
            float low = float.PositiveInfinity;
            foreach (Contact c in rollHull)
                low = Math.Min(low, WorldPosition[c.bone].Y + Vector3.Transform(c.local, WorldRotation[c.bone]).Y);
            LocalPosition[0].Y += .0015f - low;
            Forward();
        }

        // Touchdown detection uses hysteresis. A foot counts as raised once its clearance exceeds
        // 4 mm. It reports contact only after coming back within 0.02 mm with no shoe roll.
        for (int k = 0; k < 2; k++)
        {
            if (!grounded)
            {
                raised[k] = airborne && !wantFlight && !tumbling;
                continue;
            }
            if (flight > .002f || (!steps && brakeTime < 0f && stopTime < 0f && landTime < 0f))
            {
                raised[k] = false;
                continue;
            }

            float clearance = SoleClearance(k);
            if (clearance > .004f) raised[k] = true;
            else if (raised[k] && clearance <= .00002f && Math.Abs(shoeRoll[k]) < .01f)
            {
                if (ContactFoot < 0) ContactFoot = k;
                raised[k] = false;
            }
        }

        // Saved for the next frame's speed, turn and foot-capture calculations.
        prevSpeed = newSpeed;
        priorHeading = heading;
        priorOrigin = origin;
        // A blink every 3.81 s, lasting 0.155 s. Its sin² shape peaks at 100 at the midpoint.
        float blinkTime = Frac((clock + .47f) / 3.81f) * 3.81f;
        Blink = blinkTime < .155f ? 100f * S(Pi * blinkTime / .155f) * S(Pi * blinkTime / .155f) : 0f;
        voice = Damp(voice, talking ? 1f : 0f, talking ? 14f : 11f, dt);
        // The mouth opens between 12 and 50 times the voice level, with a modulated flutter.
        Mouth = voice * (12f + 38f * Smooth(.5f + .5f * S(clock * 15.2f + .38f * S(clock * 5.4f))));
        Smile = voice * (11f + 3f * S(clock * 4.2f));
        // The eyes' offset from the head, normalised by 18° for yaw and 12° for pitch. A full
        // blink scales it down to 20%.
        GazeX = 100f * Clamp((eyesYaw - .75f * lookYaw) / 18f, -1f, 1f) * (1f - Blink * .008f);
        GazeY = 100f * Clamp((eyesPitch - .73f * lookPitch) / 12f, -1f, 1f) * (1f - Blink * .008f);
    }
}
