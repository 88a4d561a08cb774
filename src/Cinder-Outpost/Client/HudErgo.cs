using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// On-screen control layout for touch devices: one source of truth for the floating
    /// <see cref="TouchControls"/> (fire button, aim sticks, utility ring) so their sizes and
    /// positions don't drift apart.
    ///
    /// Works in IMGUI's native layout space (y measured down from the screen's top edge);
    /// the caller passes its own scale <c>u</c>.
    /// </summary>
    public static class HudErgo
    {
        /// <summary>Horizontal stick inset from the screen edge, in <c>u</c> units.</summary>
        public const float Crouch = 200f;
        public const float Aim = 155f;
        public const float Reload = 110f;
        public const float Jump = 65f;
        public const float Use = 160f;
        public const float Build = 130f;
        /// <summary>Vertical stick inset from the screen's bottom edge, in <c>u</c> units.</summary>
        public const float Lock = 190f;
        public const float Push = 90f;
        public const float Crate = 145f;

        /// <summary>True when touch mode is on and the HUD layout style is 2 or above.</summary>
        public static bool On => Settings.TouchMode && Settings.Hud.LayoutStyle >= 2;

        /// <summary>Physical pixels per millimetre on THIS device, 0 when the platform doesn't report a usable dpi (editor/desktop).</summary>
        private static float MmPx => Screen.dpi > 1f ? Screen.dpi / 25.4f : 0f;

        /// <summary>Button sizes scaled by <c>u</c>, floored to a minimum physical size in millimetres when the device reports its dpi.</summary>
        public static float Big(float u) => Mathf.Max(150f * u, 13.5f * MmPx);
        public static float Mid(float u) => Mathf.Max(100f * u, 9.5f * MmPx);
        public static float Slot(float u) => Mathf.Max(86f * u, 9.2f * MmPx);

        /// <summary>FIRE button's centre, inset from the bottom-right corner.</summary>
        public static Vector2 FireCentre(float W, float H, float u, float big) =>
            new Vector2(W - big * 0.5f - 66f * u, H - big * 0.5f - 58f * u);

        /// <summary>Distance from FIRE's centre to the button centres of the given utility ring. <c>big</c> is FIRE's own rendered side (see <see cref="Big"/>), so growing FIRE pushes every cluster button out by the same step.</summary>
        public static float Ring(int ring, float u, float big, float mid) => big * 0.5f + mid * 0.5f + 20f * u + (ring - 1) * (mid + 14f * u);

        /// <summary>Rect for an arc-layout (IMGUI space: +X right, +Y down) ring button at <paramref name="angle"/> degrees counter-clockwise from straight-right.</summary>
        public static Rect Arc(Vector2 fire, float u, float big, float mid, int ring, float angle, float w, float h)
        {
            float r = Ring(ring, u, big, mid);
            float a = angle * Mathf.Deg2Rad;
            // Minus sine: CCW in math terms is up, but IMGUI's y is flipped.
            Vector2 c = fire + new Vector2(Mathf.Cos(a), -Mathf.Sin(a)) * r;
            return new Rect(c.x - w * 0.5f, c.y - h * 0.5f, w, h);
        }

        /// <summary>Left stick centre, inset from the screen's bottom-left corner.</summary>
        public static Vector2 StickCentre(float left, float H, float u)
            => new Vector2(left + Crouch * u, H - Lock * u);

        /// <summary>Right (aim) stick, mirrored at the same height off the screen's bottom edge.</summary>
        public static Vector2 RightStickCentre(float W, float H, float u)
            => new Vector2(W - Crouch * u, H - Lock * u);

        /// <summary>Left edge of the second-ring cluster button at 190 degrees.</summary>
        public static float ClusterLeft(Vector2 fire, float u, float big, float mid)
            => fire.x + Mathf.Cos(190f * Mathf.Deg2Rad) * Ring(2, u, big, mid) - mid * 0.5f;
    }
}
