/*
 * Builds the first-person gun's pose. Compose blends the hip and aim-down-sights placements by the
 * clamped aim weight, then stacks bob, breathing, strafe lean, crouch, sprint, wall, lowering,
 * recoil and reach offsets into one position and rotation. BodyImpulse tracks fall speed and
 * drives a spring that dips on landing and lifts on takeoff. Origin re-centres a rotation about a
 * pivot.
 */
using System; using System.Numerics;

namespace GaldaLix.Shared {
    public static class GunPose {
        /* Position that makes rot turn the model about pivot instead of its own origin */
        public static Vector3 Origin(Vector3 pos, Quaternion rot, Vector3 pivot) => pos + pivot - Vector3.Transform(pivot, rot);

        /* Breath amplitudes from the hip and down the sights, and the share of bob and sway kept while aiming */
        public const float AdsBreath = .035f, HipBreath = .25f, AdsBob = .06f, AdsSway = .12f;

        /// <summary>
        /// Only Aim is clamped; the other weights act linearly. Bob is scaled by hip + 0.06·aim and
        /// by 1 − 0.45·Crouch, so fully aimed and crouched it keeps 0.06 × 0.55 = 0.033 of its hip
        /// size. Breath goes from 0.25 at the hip to 0.035 aimed. Quaternion products do not
        /// commute, so reordering the final multiply changes the pose.
        /// </summary>
        public static void Compose(in GunPoseInput i, out Vector3 pos, out Quaternion rot) { float aim = Math.Clamp(i.Aim, 0, 1), hip = 1 - aim; pos = Vector3.Lerp(i.HipPos, i.AdsPos, aim); rot = Quaternion.Slerp(ViewMotion.Euler(i.HipEuler), ViewMotion.Euler(i.AdsEuler), aim); float bob = hip + AdsBob * aim, squat = 1 - .45f * i.Crouch; pos += new Vector3(i.BobX * .011f, i.BobY * .012f + i.Impulse * (hip + .15f * aim), 0) * bob * squat; float breath = HipBreath * hip + AdsBreath * aim, s1 = MathF.Sin(i.Time * 1.25f) * .7f + MathF.Sin(i.Time * 0.53f + 1.3f) * .3f, s2 = MathF.Sin(i.Time * 0.81f + 0.4f) * .6f + MathF.Sin(i.Time * 0.37f) * .4f; var breathe = ViewMotion.Euler(s1 * breath, s2 * breath * .6f, i.BobRoll * 1.2f * bob * squat); pos += new Vector3(-.006f * i.Strafe, 0, 0) * hip; var lean = ViewMotion.Euler(0, 0, -2.5f * i.Strafe * (hip + .04f * aim)); pos += new Vector3(-.006f, -.012f, -.01f) * i.Crouch * hip; var squatTilt = ViewMotion.Euler(0, 0, 3 * i.Crouch * hip); pos += new Vector3(-.05f, -.045f, -.04f) * i.Sprint; var sprint = ViewMotion.Euler(18 * i.Sprint, -30 * i.Sprint, 18 * i.Sprint); pos += new Vector3(-.02f, -.03f, -.18f) * i.Wall; var wall = ViewMotion.Euler(-38 * i.Wall, -12 * i.Wall, 10 * i.Wall); pos += new Vector3(.01f, -.24f, -.06f) * i.Lower; var lower = ViewMotion.Euler(38 * i.Lower, 6 * i.Lower, -8 * i.Lower); float swayAmt = hip + AdsSway * aim; pos += new Vector3(0, -i.KickPitch * .0008f, i.KickBack); var recoil = ViewMotion.Euler(i.KickPitch + i.SwayPitch * swayAmt, i.KickYaw + i.SwayYaw * swayAmt, i.KickRoll - i.SwayYaw * .6f * swayAmt); pos.Z -= i.ReachPull; rot = rot * squatTilt * sprint * wall * lower * lean * breathe * recoil; }
    }

    /* Landing dip: a downward kick scaled by fall speed on touchdown and a small lift on takeoff */
    public struct BodyImpulse {
        public ViewSpring Y;
        bool _grounded; float _fall;
        /// <summary>
        /// A dt of zero or less returns before the grounded flag updates. Landing after a fall
        /// faster than 1.5 subtracts 0.63 × min(fall, 14)/14 from the velocity, so a fall at 7
        /// gives −0.315.
        /// </summary>
        public void Step(bool grounded, float velY, float dt) { if (dt <= 0) return; if (!grounded) _fall = MathF.Max(_fall, -velY); if (grounded && !_grounded && _fall > 1.5f) Y.V -= 14 * 0.045f * (MathF.Min(_fall, 14f) / 14f); if (!grounded && _grounded && velY > 1) Y.V += .18f; if (grounded) _fall = 0; _grounded = grounded; Y.Step(0, 11, .78f, dt); Y.X = Math.Clamp(Y.X, -.08f, .05f); }
    }
}
