using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>Over-the-shoulder third-person camera: the orbit/zoom input and the camera placement,
    /// pulled in from walls and kept above the ground.</summary>
    public static class ThirdPersonView
    {
        public static bool On;
        public static bool Orbiting { get; private set; } // Alt held this frame: orbit, don't steer.

        public static float OrbitYaw = 0f;   // Degrees relative to the character's yaw.
        public static float OrbitPitch = 14f;
        public static float Distance = 3.2f;

        public const float MinDistance = 1f;
        public const float MaxDistance = 9f;

        public static void Toggle() { On = !On; Orbiting = false; }

        public static void Preset(int k)
        {
            OrbitYaw = k * 90f;
            OrbitPitch = k == 2 ? 6f : 14f;
        }

        /// <summary>Multiplies the arm distance per step; the result is clamped to [MinDistance, MaxDistance].</summary>
        public static void Zoom(float steps) => Distance = Mathf.Clamp(Distance * Mathf.Pow(1.18f, steps), MinDistance, MaxDistance);

        public static void UpdateInput(bool active)
        {
            if (!active || Settings.TouchMode || Cursor.lockState != CursorLockMode.Locked) { Orbiting = false; return; }
            Orbiting = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (Orbiting)
            {
                float s = Settings.MouseSensitivity;
                OrbitYaw = Mathf.Repeat(OrbitYaw + Input.GetAxisRaw("Mouse X") * s, 360f);
                OrbitPitch = Mathf.Clamp(OrbitPitch - Input.GetAxisRaw("Mouse Y") * s, -35f, 75f);
                float scroll = Input.mouseScrollDelta.y;
                if (scroll != 0f) Zoom(-scroll);
            }
        }

        public static void Place(Transform cam, Vector3 pivot, float lookYaw, CollisionWorld world, HeightField field)
        {
            Quaternion orbit = Quaternion.Euler(OrbitPitch, lookYaw + OrbitYaw, 0f);
            Vector3 back = orbit * Vector3.back;
            // Shoulder offset only while the camera sits roughly behind the character.
            float onShoulder = Mathf.Cos(OrbitYaw * Mathf.Deg2Rad) > 0.7f ? 0.45f : 0f;
            Vector3 side = orbit * Vector3.right * onShoulder;
            Vector3 origin = pivot + side;
            float dist = Distance;
            if (world != null && world.Raycast(origin.x, origin.y, origin.z, back.x, back.y, back.z, dist + 0.3f, out RayHit hit, false, true) && hit.Solid != null)
                dist = Mathf.Max(0.3f, hit.Distance - 0.3f);
            Vector3 pos = origin + back * dist;
            if (field != null)
                pos.y = Mathf.Max(pos.y, field.Sample(pos.x, pos.z) + 0.25f);
            cam.SetPositionAndRotation(pos, Quaternion.LookRotation(origin - pos, Vector3.up));
        }
    }
}
