using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>
    /// A rounded, oriented box (a capsule when two halves are zero) that a held
    /// weapon's grip or the support hand's hold is measured against.
    /// </summary>
    public struct GripShape
    {
        public bool Valid;
        public Vector3 Center;
        public Quaternion Rot;
        public Vector3 Half;
        public float Round;

        /// <summary>Signed distance from a point to the rounded box: negative inside,
        /// 0 on the surface.</summary>
        public float Distance(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(Rot) * (p - Center);
            Vector3 q = new Vector3(Mathf.Abs(l.x) - Half.x, Mathf.Abs(l.y) - Half.y, Mathf.Abs(l.z) - Half.z);
            return new Vector3(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f), Mathf.Max(q.z, 0f)).magnitude
                + Mathf.Min(Mathf.Max(q.x, Mathf.Max(q.y, q.z)), 0f) - Round;
        }

        /// <summary>The same shape moved into <paramref name="t"/>'s space, scaled by its
        /// <see cref="Transform.lossyScale"/> x; unchanged if invalid or without a transform.</summary>
        public GripShape ToWorld(Transform t)
        {
            if (!Valid || t == null) return this;
            float s = t.lossyScale.x;
            return new GripShape { Valid = true, Center = t.TransformPoint(Center),
                Rot = t.rotation * Rot, Half = Half * s, Round = Round * s };
        }

        public static GripShape Box(Vector3 center, Vector3 axis, Vector3 forward,
            Vector3 half, float round)
        {
            axis = axis.normalized;
            Vector3 f = forward - axis * Vector3.Dot(forward, axis);
            if (f.sqrMagnitude < 1e-6f) f = Vector3.Cross(Vector3.right, axis);
            round = Mathf.Min(round, Mathf.Min(half.x, Mathf.Min(half.y, half.z)));
            return new GripShape { Valid = true, Center = center,
                Rot = Quaternion.LookRotation(f.normalized, axis),
                Half = new Vector3(half.x - round, half.y - round, half.z - round), Round = round };
        }

        public static GripShape Capsule(Vector3 center, Vector3 axis, float radius, float halfLength)
        {
            axis = axis.normalized;
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right);
            return new GripShape { Valid = true, Center = center,
                Rot = Quaternion.LookRotation(side.normalized, axis),
                Half = new Vector3(0f, halfLength, 0f), Round = radius };
        }

        public GripShape Grown(float by)
        {
            GripShape s = this;
            s.Round += by;
            return s;
        }
    }

    /// <summary>The two shapes every fit target is measured against.</summary>
    public static class GripFit
    {
        /// <summary>A handgun's two hands close on one another, so its support point
        /// lies near its grip.</summary>
        public static bool IsHandgun(WeaponRig rig)
        {
            return (rig.Support - rig.Grip).sqrMagnitude < 0.0036f; // 0.06 m
        }

        /// <summary>The gun's grip on <paramref name="rig"/>'s own grip axis, sized per
        /// item: handgun or long arm.</summary>
        public static GripShape Firing(ItemId id, WeaponRig rig)
        {
            Vector3 axis = rig.GripAxis.normalized;
            switch (id)
            {
                // The real pistol's box sits at the rig's grip; the procedural one has a fixed spot.
                case ItemId.Pistol:
                    return RealWeapons.Has(ItemId.Pistol)
                        ? GripShape.Box(rig.Grip, axis, Vector3.forward, new Vector3(0.0148f, 0.046f, 0.026f), 0.007f)
                        : GripShape.Box(new Vector3(0f, -0.07f, -0.04f), axis, Vector3.forward, new Vector3(0.0146f, 0.046f, 0.0275f), 0.006f);
                case ItemId.FlareGun:
                    return GripShape.Box(rig.Grip, axis, Vector3.forward, new Vector3(0.0146f, 0.047f, 0.029f), 0.006f);
                case ItemId.HeavyPistol:
                case ItemId.PipeShotgun:
                    return GripShape.Box(new Vector3(0f, -0.08f, -0.038f), axis, Vector3.forward, new Vector3(0.016f, 0.05f, 0.032f), 0.007f);
                case ItemId.RocketLauncher:
                    return GripShape.Box(rig.Grip, axis, Vector3.forward, new Vector3(0.016f, 0.045f, 0.02f), 0.007f);
                default: // the long arms
                    return GripShape.Box(rig.Grip, axis, Vector3.forward, new Vector3(0.0148f, 0.045f, 0.019f), 0.006f);
            }
        }

        /// <summary>The support hand's hold: on a handgun the grip box widened and
        /// grown; on a long arm a box when the support axis runs near-forward, else a
        /// capsule along it.</summary>
        public static GripShape Support(ItemId id, WeaponRig rig)
        {
            if (IsHandgun(rig))
            {
                GripShape b = Firing(id, rig);
                b.Center += new Vector3(-0.004f, 0f, 0.006f);
                b.Half += new Vector3(0.002f, -0.006f, 0.004f);
                return b.Grown(0.011f);
            }
            Vector3 axis = rig.SupportAxis.normalized;
            if (Mathf.Abs(Vector3.Dot(axis, Vector3.forward)) > 0.8f)
            {
                float o = id == ItemId.PipeGun ? 0.017f : id == ItemId.MachineGun ? 0.024f : 0.019f;
                return GripShape.Box(rig.Support, Vector3.forward, Vector3.down, new Vector3(o, 0.075f, o), 0.008f);
            }
            return GripShape.Capsule(rig.Support, axis, 0.016f, 0.05f);
        }
    }
}
