/*
 * Drives a first-person walker on a CharacterController. While the cursor is locked, Update turns
 * mouse input into body yaw and pitch on an optional eyes transform, and turns WASD into a
 * horizontal velocity for Advance. Advance adds gravity and moves the capsule in sub-steps of at
 * most 1/60 s. Escape releases the cursor and a left click captures it again; batch mode skips
 * input and cursor changes.
 */
using UnityEngine;

namespace Zendarex
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CharacterController))]
    public sealed class InspectionWalker : MonoBehaviour
    {
        public float walkSpeed = 3.1f;
        public float sprintSpeed = 5.6f;
        public float mouseSensitivity = 2.1f;
        public Transform eyes;
        public const float EyeHeight = 1.6f;
        CharacterController body;
        float verticalSpeed;
        float pitch;
        const float GroundStick = -3.2f, Gravity = -19.62f;

        /// <summary>
        /// A centre of half the height puts the capsule's bottom at the transform's origin. A
        /// minMoveDistance of 0 keeps small sub-step moves from being ignored.
        /// </summary>
        public void ConfigureCapsule()
        {
            body = GetComponent<CharacterController>();
            body.height = 1.75f; body.radius = 0.32f;
            body.center = Vector3.up * 0.875f; body.skinWidth = 0.035f;
            body.stepOffset = 0.28f; body.slopeLimit = 48f;
            body.minMoveDistance = 0; body.detectCollisions = true;
            verticalSpeed = 0;
        }

        void Awake() { ConfigureCapsule(); }
        void Start() { if (!Application.isBatchMode) SetCursor(true); }
        static void SetCursor(bool locked) { Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !locked; }
        void OnDisable() { if (Application.isPlaying && !Application.isBatchMode && Cursor.lockState == CursorLockMode.Locked) SetCursor(false); }

        /// <summary>
        /// Frame time is capped at 0.12 s and split into 60 Hz slices: 0.05 s gives ceil(3.0) = 3
        /// slices of about 0.0167 s. The result is the union of every slice's collision flags, or
        /// None with no move when seconds ≤ 0 or the controller is disabled.
        /// </summary>
        public CollisionFlags Advance(Vector3 horizontalVelocity, float seconds)
        {
            if (body == null) ConfigureCapsule();
            if (seconds <= 0 || !body.enabled) return CollisionFlags.None;
            horizontalVelocity.y = 0;
            const float MaximumMovementTick = 0.12f, MovementHz = 60f;
            float remaining = Mathf.Min(seconds, MaximumMovementTick);
            int slices = Mathf.Max(1, Mathf.CeilToInt(remaining * MovementHz));
            float movement = remaining / slices;
            CollisionFlags all = 0;
            for (int i = 0; i < slices; i++)
            {
                // A small downward speed keeps the capsule pressed to the ground. Landing resets
                // to it and hitting a ceiling zeroes upward speed; falls are capped at −38.
                if (body.isGrounded && verticalSpeed <= 0) verticalSpeed = GroundStick;
                verticalSpeed = Mathf.Max(-38, verticalSpeed + Gravity * movement);
                CollisionFlags flags = body.Move((horizontalVelocity + Vector3.up * verticalSpeed) * movement);
                if ((flags & CollisionFlags.Below) != 0 && verticalSpeed < 0) verticalSpeed = GroundStick;
                else if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0) verticalSpeed = 0;
                all |= flags;
            }
            return all;
        }

        void Update()
        {
            if (Application.isBatchMode) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { SetCursor(false); return; }
            if (Cursor.lockState != CursorLockMode.Locked) { if (Input.GetMouseButtonDown(0)) SetCursor(true); return; }
            float turn = Input.GetAxisRaw("Mouse X") * mouseSensitivity;
            // Mouse Y is subtracted so moving the mouse up looks up; pitch stays within ±80°.
            pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * mouseSensitivity, -80, 80);
            transform.Rotate(0, turn, 0);
            if (eyes != null) eyes.localRotation = Quaternion.Euler(pitch, 0, 0);
            int side = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0);
            int straight = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
            // Clamping stops diagonals being faster: W plus D gives length 1.414, reduced to 1.
            Vector3 requested = Vector3.ClampMagnitude(transform.right * side + transform.forward * straight, 1f);
            bool sprinting = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Advance(requested * (sprinting ? sprintSpeed : walkSpeed), Time.deltaTime);
        }
    }
}
