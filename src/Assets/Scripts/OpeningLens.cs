using UnityEngine;

// Over-the-shoulder follow camera for the hero, with authored framings of the
// keeper while a conversation is running.
public sealed class OpeningLens
{
    public readonly Camera Cam;

    private Vector3 lastPivot;

    private bool ready;

    public float Kinetic;

    public float Yaw { get; private set; }

    public float Pitch { get; private set; }

    public Ray Ray { get { return Cam.ViewportPointToRay(new Vector3(0.5f, 0.5f)); } }

    // True while a dialogue framing drives the camera.
    public bool DialogueView { get; private set; }

    private float gap = 4.05f;

    public OpeningLens(Transform parent)
    {
        GameObject rig = new GameObject("Камера • плечо Гарри");
        rig.transform.SetParent(parent, false);
        rig.tag = "MainCamera";
        Cam = rig.AddComponent<Camera>();
        Cam.nearClipPlane = 0.075f;
        Cam.farClipPlane = 610f;
        Cam.fieldOfView = 56f;
        Cam.clearFlags = CameraClearFlags.Skybox;
        Cam.allowHDR = false;
        Cam.allowMSAA = true;
        Cam.useOcclusionCulling = false;
        rig.AddComponent<AudioListener>();
    }

    // Initial direction is specified at the start-point facing.
    public void Orient(Vector3 dir, float pitch = 3f)
    {
        // Atan2(x, z) gives 0° along +Z and 90° along +X, which matches Unity's Euler Y, so dir
        // (1, 0, 0) yields a yaw of 90.
        Yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        Pitch = pitch;
        // Clearing ready makes the next Frame snap to its target rather than ease in from the old
        // view.
        ready = false;
        gap = 4.05f;
    }

    public void Look(float yaw, float pitch)
    {
        // Yaw wraps into 0..360 and pitch is clamped to -37..57. Positive pitch tilts the view
        // down.
        Yaw = Mathf.Repeat(Yaw + yaw, 360f);
        Pitch = Mathf.Clamp(Pitch + pitch, -37f, 57f);
    }

    public void Frame(OpeningMotor hero, Transform face, bool interior, float dt,
                      bool fullLength = false)
    {
        Vector3 pos = hero.Pos;
        Quaternion aim = Quaternion.Euler(Pitch, Yaw, 0f);
        Vector3 shoulder = Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;

        Vector3 wantedPos;
        Quaternion wantedRot;
        float wantedFov;

        // This is a frame-rate independent easing factor. At 60 fps it is about 0.18 per frame.
        float held = 1f - Mathf.Exp(-dt * 12f);
        if (face != null && fullLength)
        {
            // Full-length shot of the keeper from the hero's side, aimed at a
            // point well below the face.
            DialogueView = true;
            Vector3 facePos = face.position;
            Vector3 fromGuest = pos - facePos;
            fromGuest.y = 0f;
            // If the hero stands within about 0.32 m of the face horizontally, the direction is
            // replaced before normalizing, so it can never be zero.
            if (fromGuest.sqrMagnitude < 0.1f) fromGuest = -hero.Root.forward;
            fromGuest.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fromGuest);
            Vector3 gaze = facePos - Vector3.up * 1.19f;
            wantedPos = facePos + fromGuest * 4.65f + side * 0.48f - Vector3.up * 0.24f;
            Vector3 sightline = wantedPos - gaze;
            // The sweep runs from the look target out toward the camera. An obstruction pulls the
            // camera in front of it, but never closer than 0.25 to the target.
            wantedPos = Clear(gaze, sightline.normalized, sightline.magnitude, 0.14f);
            wantedRot = Quaternion.LookRotation(gaze - wantedPos);
            wantedFov = 47f;
        }
        else if (face != null)
        {
            // Close shot of the keeper from the hero's side; the lateral offset
            // flips indoors.
            DialogueView = true;
            Vector3 man = face.position;
            Vector3 fromKeeper = pos + Vector3.up * 1.43f - man;
            fromKeeper.y = 0f;
            if (fromKeeper.sqrMagnitude < 0.1f)
                fromKeeper = -hero.Root.forward;
            fromKeeper.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fromKeeper);
            float lateral = interior ? -0.68f : 0.66f;
            Vector3 target = man + Vector3.up * -0.19f + side * (lateral * 0.28f);
            wantedPos = man + fromKeeper * (interior ? 2.25f : 2.53f) + side * lateral + Vector3.up * 0.075f;
            Vector3 sightline = wantedPos - target;
            wantedPos = Clear(target, sightline.normalized, sightline.magnitude, 0.155f);
            wantedRot = Quaternion.LookRotation(target - wantedPos);
            wantedFov = interior ? 43f : 40f;
        }
        else
        {
            DialogueView = false;
            Vector3 pivot = pos + Vector3.up * (hero.Broom ? 1.52f : 1.45f) + shoulder * (interior ? 0.34f : 0.41f);
            // The first frame after construction or Orient has no previous pivot to smooth from.
            if (!ready)
            {
                lastPivot = pivot;
            }
            else
            {
                // The pivot follows horizontally at once; only its height is
                // smoothed so walk bob and ledges do not jolt the view.
                lastPivot.x = pivot.x;
                lastPivot.z = pivot.z;
                lastPivot.y = Mathf.Lerp(lastPivot.y, pivot.y, 1f - Mathf.Exp(-dt * 18f));
            }
            // Outdoors at full speed the gap is 3.94 + 0.43 = 4.37. The broom adds 1.35, giving
            // 5.72.
            float desiredGap = (interior ? 3.26f : 3.94f) +
                Mathf.Clamp01(hero.Speed / 5.55f) * 0.43f + (hero.Broom ? 1.35f : 0f);
            Vector3 from = -(aim * Vector3.forward);
            Vector3 ray = Clear(lastPivot, from, desiredGap, 0.19f) - lastPivot;
            float wantedGap = ray.magnitude;
            // The gap closes at once when obstructed and opens again only at a
            // bounded speed.
            gap = wantedGap < gap ? wantedGap : Mathf.Min(wantedGap, gap + dt * 6.3f);
            wantedPos = lastPivot - aim * Vector3.forward * gap;
            wantedRot = aim;
            wantedFov = (interior ? 55.5f : 56.5f) + Mathf.Clamp01(hero.Speed / 5.55f) * 3f +
                (hero.Broom ? 4f : 0f);
        }
        if (Kinetic > 0f)
        {
            // The amplitude scales with the remaining Kinetic. A value of 0.18 gives 0.017 of
            // vertical bob, and it shrinks as Kinetic counts down by dt.
            wantedPos += Cam.transform.up * Mathf.Sin(Kinetic * 64f) * 0.017f *
                         (Kinetic / 0.18f);
            Kinetic = Mathf.Max(0f, Kinetic - dt);
        }

        // On the first framed shot the camera jumps straight to the target instead of sweeping
        // from where it was created.
        if (!ready)
        {
            Cam.transform.SetPositionAndRotation(wantedPos, wantedRot);
            Cam.fieldOfView = wantedFov;
            ready = true;
            return;
        }
        // Dialogue shots move and turn more slowly than the follow camera;
        // field of view always eases at the steady rate.
        float follow = face != null ? 1f - Mathf.Exp(-dt * 7f) : 1f - Mathf.Exp(-dt * 25f);
        Cam.transform.SetPositionAndRotation(
            Vector3.Lerp(Cam.transform.position, wantedPos, follow),
            Quaternion.Slerp(Cam.transform.rotation, wantedRot, face != null ? held : follow));
        Cam.fieldOfView = Mathf.Lerp(Cam.fieldOfView, wantedFov, held);
    }

    // Sweeps a small sphere from p along dir and stops just short of the first
    // solid hit, ignoring the Ignore Raycast layer and triggers.
    private Vector3 Clear(Vector3 p, Vector3 dir, float d, float rad)
    {
        RaycastHit hit;
        if (Physics.SphereCast(p, rad, dir, out hit, d, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            return p + dir * Mathf.Clamp(hit.distance - 0.05f, 0.25f, d);
        return p + dir * d;
    }

    public Vector3 Aim()
    {
        Ray ray = Ray;
        // Unlike Clear, this ray does hit triggers. With nothing within 100 it aims at a point 45
        // along the ray.
        return Physics.Raycast(ray, out RaycastHit hit, 100f, Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Collide) ? hit.point : ray.GetPoint(45f);
    }

    public Vector2 InputToLook(Vector3 world)
    {
        Vector3 to = world - Cam.transform.position;
        float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        // The sign is negated because a positive Euler X pitches the view downward.
        float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
        // Returns the deltas to pass to Look. DeltaAngle takes the shortest wrap, in the range
        // -180..180.
        return new Vector2(Mathf.DeltaAngle(Yaw, yaw), pitch - Pitch);
    }
}
