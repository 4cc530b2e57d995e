/*
 * Turns per-frame input into character motion through a CharacterController. OpeningInput.Read
 * samples the keyboard and mouse into one struct. OpeningMotor.Tick takes that struct plus a
 * camera yaw, eases the horizontal velocity toward a walk, run, roll or broom target, and works
 * out vertical speed from gravity and jumps or from broom altitude rules. It then makes one Move
 * call and derives Speed, Brake, Turn, Airborne and Dist from the actual displacement. Spawn
 * resets this state and places the controller directly. Body is a child that only carries visual
 * flight sway.
 */
using UnityEngine;

public struct OpeningInput
{
    public Vector2 move;
    public float yaw, pitch, lift;
    public bool run, jump, roll, talk, cast, light, broom, pause, journal, map, hint;
    public int choice;

    /// <summary>
    /// WASD and the arrow keys are summed per axis, so an axis can reach ±2 before ClampMagnitude;
    /// for example D, Right and W give (2,1), clamped to about (0.89, 0.45). Opposite keys cancel.
    /// Space and LeftControl serve twice: a press gives jump or roll, and holding them gives lift
    /// +1 or −1. Digit keys are checked 1 to 4 and the first one pressed wins.
    /// </summary>
    public static OpeningInput Read() => new OpeningInput
    {
        move = Vector2.ClampMagnitude(new Vector2(
            (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0)
            + (Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.LeftArrow) ? 1 : 0),
            (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0)
            + (Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.DownArrow) ? 1 : 0)), 1),
        yaw = Input.GetAxisRaw("Mouse X") * 2.65f,
        pitch = -Input.GetAxisRaw("Mouse Y") * 2.1f,
        run = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
        jump = Input.GetKeyDown(KeyCode.Space),
        roll = Input.GetKeyDown(KeyCode.LeftControl) || Input.GetKeyDown(KeyCode.RightControl),
        lift = (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.LeftControl) ? 1 : 0),
        talk = Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Return),
        cast = Input.GetMouseButtonDown(0),
        light = Input.GetKeyDown(KeyCode.F),
        broom = Input.GetKeyDown(KeyCode.B),
        pause = Input.GetKeyDown(KeyCode.Escape),
        journal = Input.GetKeyDown(KeyCode.J),
        map = Input.GetKeyDown(KeyCode.M),
        hint = Input.GetKeyDown(KeyCode.H), choice = Input.GetKeyDown(KeyCode.Alpha1) ? 1
            : Input.GetKeyDown(KeyCode.Alpha2) ? 2
            : Input.GetKeyDown(KeyCode.Alpha3) ? 3
            : Input.GetKeyDown(KeyCode.Alpha4) ? 4 : 0
    };
}

public class OpeningMotor
{
    public readonly Transform Root, Body;
    public readonly CharacterController Control;
    Vector3 velocity, rollDir;
    /// <summary>
    /// stillGround is a grace timer: contact sets it to .08 s, and it decays while airborne so
    /// ledges and bumps still count as grounded.
    /// </summary>
    float dy, rollTime, rollCooldown, flightPhase, lastFall;
    float stillGround;
    public float Dist { get; private set; }
    public float Speed { get; private set; }
    public float Brake { get; private set; }
    public float Turn { get; private set; }
    public bool Airborne { get; private set; }
    public bool Broom { get; private set; }
    public Vector3 Pos => Root.position;

    /// <summary>
    /// Runs from 0 to 1 over the .49 s roll; for example rollTime .245 gives 0.5.
    /// </summary>
    public float RollPhase => rollTime <= 0 ? 0 : 1f - rollTime / .49f;
    public float VerticalSpeed => dy;
    bool previousGround = true;
    public OpeningMotor(Transform owner)
    {
        Root = new GameObject("Гарри • игровой контроллер").transform;
        Root.SetParent(owner, false);
        // Layer 2 is Unity's Ignore Raycast layer; the broom floor ray below uses mask -5, which
        // clears that bit and so skips this object.
        Root.gameObject.layer = 2;
        Control = Root.gameObject.AddComponent<CharacterController>();
        Control.height = 1.74f;
        Control.radius = .29f;
        Control.center = Vector3.up * .875f;
        Control.skinWidth = .032f;
        Control.stepOffset = .31f;
        Control.slopeLimit = 48;
        // With zero, even tiny per-frame moves are applied instead of being skipped.
        Control.minMoveDistance = 0;
        Body = new GameObject("Гарри • фигура").transform;
        Body.SetParent(Root, false);
    }

    public void Spawn(Vector3 p, Vector3 dir)
    {
        // The controller is disabled while the position is set, and SyncTransforms lets physics
        // see the new pose before the next query.
        Control.enabled = false;
        Root.position = p + Vector3.up * .04f;
        Root.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(dir, Vector3.up).normalized);
        Control.enabled = true;
        // dy of -2 presses the controller into the floor on the first Move, and stillGround of 1
        // counts the spawn as grounded for up to a second.
        velocity = Vector3.zero; dy = -2; rollTime = 0; Brake = Speed = 0;
        Airborne = false; Broom = false; stillGround = 1;
        Body.localPosition = Vector3.zero; Body.localRotation = Quaternion.identity;
        Physics.SyncTransforms();
    }

    public void Face(Vector3 p, float dt)
    {
        // Height is ignored, and targets within about 0.07 m are skipped so LookRotation never
        // gets a near-zero vector; turning is capped at 420°/s.
        p -= Pos; p.y = 0;
        if (p.sqrMagnitude > .005f)
            Root.rotation = Quaternion.RotateTowards(Root.rotation, Quaternion.LookRotation(p), dt * 420);
    }

    /// <summary>
    /// Mounting starts with a 2.7 m/s climb, dismounting with a small fall, and mounting cancels
    /// any roll.
    /// </summary>
    public void SetFlight(bool on) { Broom = on; dy = on ? 2.7f : -1; if (on) rollTime = 0; }

    public void Tick(OpeningInput input, float yaw, bool frozen, bool casting, float dt)
    {
        var lastSpeed = Speed;
        var lastYaw = Root.eulerAngles.y;
        var rotation = Quaternion.Euler(0, yaw, 0);
        var raw = rotation * new Vector3(input.move.x, 0, input.move.y);
        if (frozen) raw = Vector3.zero;
        // Top speeds: 3.68 walking, 5.5 running, 8.2 and 13.2 on the broom; casting on foot scales
        // them by .52, so walking drops to about 1.91.
        var top = Broom ? (input.run ? 13.2f : 8.2f) : input.run ? 5.5f : 3.68f;
        if (casting && !Broom) top *= .52f;
        var target = raw * top;
        rollCooldown = Mathf.Max(0, rollCooldown - dt);
        var grounded = Control.isGrounded || stillGround > .01f;
        if (!frozen && !Broom && grounded && input.roll && rollCooldown <= 0)
        {
            // The cooldown runs from the start of the roll, so the next roll is possible .86 s
            // after the last one began.
            rollTime = .49f; rollCooldown = .86f;
            rollDir = raw.sqrMagnitude > .01f ? raw.normalized : Root.forward;
        }
        rollTime = Mathf.Max(0, rollTime - dt);
        // The roll replaces the input target: 4.3 m/s at the start, peaking at 6.0 halfway, then
        // back to 4.3.
        if (rollTime > 0 && !frozen) target = rollDir * (4.3f + 1.7f * Mathf.Sin(Mathf.PI * rollTime / .49f));
        // Rates in m/s²: 28 when frozen; 16.8 with input or 14.1 without on a broom or in a roll;
        // 6.8 with input or 7.6 without on foot. For example, walking from rest to 3.68 takes
        // about 0.54 s.
        var accel = frozen ? 28.0f : Broom || rollTime > 0 ? raw.sqrMagnitude > .005f ? 16.8f : 14.1f : raw.sqrMagnitude > .005f ? 6.8f : 7.6f;
        velocity = Vector3.MoveTowards(velocity, target, accel * dt);
        // While casting, the hero faces the camera's forward; otherwise it faces movement once the
        // target exceeds about 0.25 m/s.
        if (!frozen && casting) Face(Pos + rotation * Vector3.forward, dt);
        else if (target.sqrMagnitude > .06f) Face(Pos + target, dt);

        if (Broom)
        {
            flightPhase += dt;
            var floor = 0f;
            // The ray covers 100 m from just above the feet and keeps the highest surface whose
            // normal.y is over .48; with no hit the floor stays at 0.
            foreach (var hit in Physics.RaycastAll(Pos + Vector3.up * .4f, Vector3.down, 100, -5, QueryTriggerInteraction.Ignore))
                if (hit.normal.y > .48f) floor = Mathf.Max(floor, hit.point.y);
            var goal = frozen ? 0 : input.lift * 5.8f;
            // Below 1.1 m above the floor the climb is at least 3 m/s, above height 44 it is at
            // most -1, and dy eases toward the goal at 12 m/s².
            if (Pos.y < floor + 1.1f) goal = Mathf.Max(goal, 3);
            if (Pos.y > 44) goal = Mathf.Min(goal, -1);
            dy = Mathf.MoveTowards(dy, goal, dt * 12);
        }
        else
        {
            // Resetting to -2.5 keeps the controller pressed down so isGrounded stays true over
            // steps and slopes.
            if (Control.isGrounded && dy < 0) dy = -2.5f;
            if (grounded && !frozen && !casting && input.jump && rollTime <= 0)
            {
                // With gravity 16.7 the apex is about 5.85²/(2·16.7) ≈ 1.02 m; zeroing stillGround
                // stops a second jump inside the grace window.
                dy = 5.85f;
                stillGround = 0;
            }
            dy = Mathf.Max(-22, dy - 16.7f * dt);
        }

        var before = Pos;
        var flags = Control.Move((velocity + Vector3.up * dy) * dt);
        // Hitting a ceiling kills upward speed so the hero does not stick to it.
        if ((flags & CollisionFlags.Above) != 0 && dy > 0) dy = 0;
        var ground = (flags & CollisionFlags.Below) != 0;
        stillGround = ground ? .08f : Mathf.Max(0, stillGround - dt);
        Airborne = !Broom && !ground && stillGround <= 0;
        var delta = Pos - before; delta.y = 0;
        // Measured from real displacement, so walls and steps lower Speed below the velocity asked
        // for.
        Speed = delta.magnitude / Mathf.Max(.001f, dt);
        if (ground && !Broom && rollTime <= 0) Dist += delta.magnitude;
        // Deceleration per second is divided by 16 and scaled by lastSpeed/5.5, then cut to .12
        // while input is held; it decays at 3.7 per second. Going from 5.5 to 5.0 in 1/30 s gives
        // 15/16 ≈ .94.
        Brake = Mathf.Max(Mathf.Clamp01((lastSpeed - Speed) / Mathf.Max(dt, .005f) / 16) * Mathf.Clamp01(lastSpeed / 5.5f)
            * (raw.sqrMagnitude > .005f ? .12f : 1), Brake - dt * 3.7f);
        // Yaw change per second divided by 280; Face turns up to 420°/s, so a full-rate turn
        // saturates at ±1.
        Turn = Mathf.Clamp(Mathf.DeltaAngle(lastYaw, Root.eulerAngles.y) / (dt * 280), -1, 1);
        Body.localRotation = Broom ? Quaternion.Euler(0, 0, -Turn * 11f) : Quaternion.identity;
        Body.localPosition = Broom ? new Vector3(0, .04f + .017f * Mathf.Sin(flightPhase * 3f), 0) : Vector3.zero;
        previousGround = ground;
        lastFall = dy;
    }
}
