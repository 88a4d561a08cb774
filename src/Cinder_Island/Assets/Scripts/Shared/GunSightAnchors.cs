using System;
using UnityEngine;

namespace GaldaLix.Shared
{
    /// <summary>
    /// One rifle's sight geometry: the rear notch and the front post, in the weapon's own frame
    /// (metres, +forward, +up), and the eye's distance behind the notch when the butt sits in the
    /// shoulder.
    /// </summary>
    public struct SightLine
    {
        public float X;
        public float RearY, RearZ;
        public float FrontY, FrontZ;
        public float EyeRelief;

        public SightLine(float x, float rearY, float rearZ, float frontY, float frontZ, float eyeRelief)
        {
            X = x;
            RearY = rearY;
            RearZ = rearZ;
            FrontY = frontY;
            FrontZ = frontZ;
            EyeRelief = eyeRelief;
        }

        /// <summary>A sight needs the front point ahead of the rear and some relief to stand at.</summary>
        public bool Valid => FrontZ > RearZ && EyeRelief > 0f;
    }

    /// <summary>
    /// The sight geometry of every firearm, per item id, for the exported meshes and for the
    /// real-mesh captures.
    /// </summary>
    public static class GunSights
    {
        /// <summary>Index-matched to the ItemId values 0..101.</summary>
        private static readonly SightLine[] Table = new SightLine[102];

        /// <summary>The rows used while real-mesh captures are in use; a copy of `Table` except
        /// where a captured mesh measured differently.</summary>
        private static readonly SightLine[] Real = new SightLine[102];

        static GunSights()
        {
            Table[10] = new SightLine(x: 0f, rearY: 0.0241f, rearZ: -0.058f, frontY: 0.0241f, frontZ: 0.108f,
                eyeRelief: 0.42f);

            Table[53] = new SightLine(x: 0f, rearY: 0.0325f, rearZ: -0.06f, frontY: 0.0325f, frontZ: 0.192f,
                eyeRelief: 0.42f);
            Table[85] = Table[53];

            Table[99] = new SightLine(x: 0f, rearY: 0.024f, rearZ: -0.04f, frontY: 0.024f, frontZ: 0.105f,
                eyeRelief: 0.42f);

            Table[52] = new SightLine(x: 0f, rearY: 0.047f, rearZ: -0.1f, frontY: 0.047f, frontZ: 0.282f,
                eyeRelief: 0.24f);
            Table[84] = Table[52];

            Table[54] = new SightLine(x: 0f, rearY: 0.0588f, rearZ: 0.146f, frontY: 0.0588f, frontZ: 0.417f,
                eyeRelief: 0.4f);

            Table[55] = new SightLine(x: 0f, rearY: 0.078f, rearZ: 0.165f, frontY: 0.078f, frontZ: 0.788f,
                eyeRelief: 0.46f);

            Table[30] = new SightLine(x: 0f, rearY: 0.032f, rearZ: 0.17f, frontY: 0.032f, frontZ: 0.585f,
                eyeRelief: 0.32f);

            Table[56] = new SightLine(x: 0f, rearY: 0.032f, rearZ: -0.06f, frontY: 0.032f, frontZ: 0.51f,
                eyeRelief: 0.3f);

            Table[57] = new SightLine(x: -0.09f, rearY: 0.06f, rearZ: 0f, frontY: 0.06f, frontZ: 0.32f,
                eyeRelief: 0.26f);

            Table[29] = new SightLine(x: 0f, rearY: 0.052f, rearZ: -0.02f, frontY: 0.052f, frontZ: 0.33f,
                eyeRelief: 0.3f);

            for (int i = 0; i < Table.Length; i++)
                Real[i] = Table[i];

            Real[55] = new SightLine(x: 0f, rearY: 0.036f, rearZ: -0.124f, frontY: 0.036f, frontZ: 0.3562f,
                eyeRelief: 0.20f);

            Real[57] = new SightLine(x: -0.09f, rearY: 0.06f, rearZ: 0f, frontY: 0.06f, frontZ: 0.3275f,
                eyeRelief: 0.26f);

            Real[29] = new SightLine(x: 0f, rearY: 0.052f, rearZ: -0.02f, frontY: 0.052f, frontZ: 0.3075f,
                eyeRelief: 0.3f);

            Real[84] = new SightLine(x: 0f, rearY: 0.054f, rearZ: -0.13f, frontY: 0.054f, frontZ: 0.3f,
                eyeRelief: 0.30f);
            Real[10] = new SightLine(x: 0f, rearY: 0.0241f, rearZ: -0.058f, frontY: 0.0241f, frontZ: 0.1025f,
                eyeRelief: 0.46f);
        }

        /// <summary>
        /// The sight geometry for a firearm: the real-mesh row while real captures are in use and
        /// one exists for this item, the exported-mesh row otherwise.
        /// </summary>
        public static SightLine Get(ItemId id)
        {
            int i = (int)id;
            if (i <= 0 || i >= Table.Length)
                return default;
            return WeaponAnchors.UseReal && WeaponAnchors.GetReal(id) != null ? Real[i] : Table[i];
        }

        /// <summary>The original exported-mesh row only. Diagnostics and comparisons use this so an
        /// installed real-mesh capture cannot disturb the committed aiming calibration.</summary>
        public static SightLine GetDiy(ItemId id)
        {
            int i = (int)id;
            return i > 0 && i < Table.Length ? Table[i] : default;
        }

        /// <summary>Where the weapon frame sits relative to the eye: the rear sight on the eye
        /// line, the eye relief behind it.</summary>
        public static void AdsOrigin(in SightLine s, out float x, out float y, out float z)
        {
            x = -s.X;
            y = -s.RearY;
            z = s.EyeRelief - s.RearZ;
        }

        /// <summary>Angular error of the sight line in degrees when the weapon is pitched about
        /// the pivot (0, pivotY, pivotZ): 0 means both sight points lie on the eye's forward axis.</summary>
        public static float SightError(in SightLine s, float pitchDeg = 0f,
            float pivotY = 0f, float pivotZ = 0f)
        {
            AdsOrigin(in s, out _, out float ey, out float ez);
            float a = pitchDeg * MathF.PI / 180f;
            float c = MathF.Cos(a), sn = MathF.Sin(a);
            void T(float y, float z, out float cy, out float cz)
            {
                float yy = y - pivotY, zz = z - pivotZ;
                cy = yy * c - zz * sn + pivotY + ey;
                cz = yy * sn + zz * c + pivotZ + ez;
            }
            T(s.RearY, s.RearZ, out float ry, out float rz);
            T(s.FrontY, s.FrontZ, out float fy, out float fz);
            float devY = MathF.Atan2(ry, rz), devZ = MathF.Atan2(fy, fz);
            return MathF.Max(MathF.Abs(devY), MathF.Abs(devZ)) * 180f / MathF.PI;
        }
    }

    /// <summary>
    /// View recoil: five damped springs (kickback, rise, yaw, roll and the camera's own lift)
    /// kicked on each shot and pulled back to rest. Aiming down the sights damps what is shown.
    /// </summary>
    public sealed class ViewRecoil
    {
        public float Back, BackV;
        public float Rise, RiseV;
        public float Yaw, YawV;
        public float Roll, RollV;
        public float Cam, CamV;

        public static float TurnScale(float aim) => 1f - 0.9f * aim;

        public static float PunchScale(float aim) => 1f - 0.88f * aim;

        /// <summary>Kick the springs for one shot. The noise values give the sideways yaw and roll.</summary>
        public void Shot(float kick, float rise, float recoilUp, bool aiming, float noise1, float noise2)
        {
            float scale = aiming ? 0.45f : 1f;
            BackV -= kick * 60f * scale;
            RiseV -= rise * 40f * scale;
            YawV += noise1 * rise * 12f * scale;
            RollV += noise2 * rise * 25f * (aiming ? 0.4f : 1f);
            CamV += recoilUp * 20f;
        }

        /// <summary>The small twitch of a trigger pulled on an empty gun.</summary>
        public void DryFire(float rise)
        {
            RiseV -= rise * 4f;
            BackV -= 0.06f;
        }

        public void Step(float dt)
        {
            Spring(ref Back, ref BackV, 260f, 0.75f, dt);
            Spring(ref Rise, ref RiseV, 220f, 0.7f, dt);
            Spring(ref Yaw, ref YawV, 200f, 0.7f, dt);
            Spring(ref Roll, ref RollV, 160f, 0.6f, dt);
            Spring(ref Cam, ref CamV, 180f, 0.8f, dt);
        }

        /// <summary>What the view shows of the recoil at this much aim.</summary>
        public void Shown(float aim, out float pitch, out float yaw, out float roll, out float camUp, out float camRoll)
        {
            float turn = TurnScale(aim);
            float punch = PunchScale(aim);
            pitch = Rise * turn;
            yaw = Yaw * turn;
            roll = Roll * turn;
            camUp = Cam * punch;
            camRoll = Roll * 0.15f * punch;
        }

        /// <summary>How far the sights have been thrown off the camera's line.</summary>
        public float SightDeviation(float aim)
        {
            Shown(aim, out float pitch, out float yaw, out _, out float camUp, out _);
            float vertical = -pitch + camUp;
            return MathF.Sqrt(vertical * vertical + yaw * yaw);
        }

        private static void Spring(ref float x, ref float v, float k, float damping, float dt)
        {
            var spring = new ViewSpring { X = x, V = v };
            spring.Step(0f, MathF.Sqrt(k), damping, dt);
            x = spring.X;
            v = spring.V;
        }
    }
}
