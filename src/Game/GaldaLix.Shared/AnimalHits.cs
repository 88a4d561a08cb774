using System;
using Vector3 = System.Numerics.Vector3;

namespace GaldaLix.Shared
{
    /// <summary>Where an animal can be hit: capsules for trunk and neck, head and legs per kind
    ///    and pose, in the body's own frame (metres, +Z forward, Y up from the ground), and the
    ///    ray test client and server both judge shots with.</summary>
    public static class AnimalHits
    {
        // The client draws the imported models rather than the procedural rigs.
        public static bool UseRealBodies = true;

        // Body frame of one kind, matched to the procedural rig: trunk axis height, back and
        // front of the axis, side radius and up/side ratio; neck base; head; hips and legs.
        readonly struct Frame
        {
            public readonly float TrunkY, Back, Front, R, K, NeckY, NeckZ, HeadY, HeadZ, HeadR, HipY, HipX, FrontZ, HindZ, LegR;
            public Frame(float trunkY, float back, float front, float r, float k, float neckY, float neckZ,
                float headY, float headZ, float headR, float hipY, float hipX, float frontZ, float hindZ, float legR)
            {
                TrunkY = trunkY; Back = back; Front = front; R = r; K = k; NeckY = neckY; NeckZ = neckZ;
                HeadY = headY; HeadZ = headZ; HeadR = headR; HipY = hipY; HipX = hipX; FrontZ = frontZ; HindZ = hindZ; LegR = legR;
            }
        }

        // In AnimalKind order: boar, deer, wolf, bear.
        static readonly Frame[] Frames =
        {
            new Frame(0.70f, -0.45f, 0.35f, 0.29f, 1.25f, 0.76f, 0.46f, 0.62f, 0.86f, 0.14f, 0.58f, 0.14f, 0.32f, -0.46f, 0.06f),
            new Frame(1.00f, -0.50f, 0.35f, 0.20f, 1.30f, 1.10f, 0.38f, 1.55f, 0.70f, 0.10f, 0.98f, 0.105f, 0.33f, -0.48f, 0.05f),
            new Frame(0.77f, -0.40f, 0.33f, 0.17f, 1.35f, 0.86f, 0.38f, 0.95f, 0.68f, 0.11f, 0.73f, 0.10f, 0.28f, -0.40f, 0.045f),
            new Frame(1.00f, -0.60f, 0.50f, 0.42f, 1.15f, 1.02f, 0.64f, 1.00f, 1.00f, 0.17f, 0.80f, 0.25f, 0.46f, -0.64f, 0.10f),
        };

        static readonly HitCapsule[][] Built = new HitCapsule[Frames.Length * 4 * 2][];

        public static AnimalPose PoseOf(bool dead, bool knocked, AnimalState state)
            => dead || knocked ? AnimalPose.Lying
             : state == AnimalState.Graze ? AnimalPose.Grazing
             : state == AnimalState.Attack ? AnimalPose.Fighting
             : AnimalPose.Standing;

        // Individuals vary by a tenth in size; hinds are smaller than stags.
        public static float Scale(AnimalKind kind, int id, bool male)
            => (0.94f + 0.12f * (id * 0.6180339f % 1f)) * (kind == AnimalKind.Deer && !male ? 0.92f : 1f);

        // The flank a body falls onto: +1 rolls it to its right, the legs out to +X.
        public static float LieSide(int id) => (id & 1) == 0 ? 1f : -1f;

        // The imported death clips all fall one way; every other body is drawn mirrored so it
        // lies on the side LieSide gives it, as the procedural rigs do.
        public static bool RealMirrored(AnimalKind kind, int id, bool male) => UseRealBodies && LieSide(id) < 0f;

        public static HitCapsule[] Shapes(AnimalKind kind, int id, AnimalPose pose, bool male)
        {
            var k = Animals.IsValid(kind) ? (int)kind : 0;
            var side = LieSide(id);
            var key = (k * 4 + (int)pose) * 2 + (side > 0f ? 1 : 0);
            return Built[key] ??= Build(Frames[k], pose, side);
        }

        static HitCapsule[] Build(in Frame f, AnimalPose pose, float side)
        {
            var up = Vector3.UnitY;
            if (pose == AnimalPose.Lying)
            {
                // Rolled onto its flank: the trunk's side radius stands up, the legs reach out sideways.
                var flank = f.R * f.K * 0.8f;
                var head = new Vector3(0f, f.HeadR, f.HeadZ + f.HeadR);
                return new[]
                {
                    Cap(AnimalHitPart.Body, new Vector3(0f, f.R, f.Back), new Vector3(0f, f.R, f.Front), new Vector3(-side, 0f, 0f), f.R, f.K),
                    Cap(AnimalHitPart.Body, new Vector3(0f, f.R, f.NeckZ), head, up, f.HeadR * 0.8f, 1f),
                    Cap(AnimalHitPart.Head, head, head + new Vector3(0f, 0f, f.HeadR * 2f), up, f.HeadR, 1f),
                    Leg(side * flank, f.R * 1.2f, f.FrontZ, side * (flank + f.HipY * 0.85f), f.LegR * 3f, f.LegR),
                    Leg(side * flank, f.LegR, f.FrontZ, side * (flank + f.HipY * 0.85f), f.LegR, f.LegR),
                    Leg(side * flank, f.R * 1.2f, f.HindZ, side * (flank + f.HipY * 0.85f), f.LegR * 3f, f.LegR),
                    Leg(side * flank, f.LegR, f.HindZ, side * (flank + f.HipY * 0.85f), f.LegR, f.LegR),
                };
            }
            // A grazing head goes down ahead of the forelegs; a fighting body crouches with the head low and forward.
            var drop = pose == AnimalPose.Fighting ? f.HipY * 0.08f : 0f;
            var neck = new Vector3(0f, f.NeckY - drop, f.NeckZ);
            var at = new Vector3(0f, f.HeadY, f.HeadZ);
            if (pose == AnimalPose.Grazing)
                at = new Vector3(0f, f.HeadR + 0.05f, f.NeckZ + 0.6f * Vector3.Distance(neck, at));
            else if (pose == AnimalPose.Fighting)
                at = new Vector3(0f, f.TrunkY - drop, f.HeadZ + f.HeadR);
            return new[]
            {
                Cap(AnimalHitPart.Body, new Vector3(0f, f.TrunkY - drop, f.Back), new Vector3(0f, f.TrunkY - drop, f.Front), up, f.R, f.K),
                Cap(AnimalHitPart.Body, neck, at, up, f.HeadR * 0.8f, 1f),
                Cap(AnimalHitPart.Head, at, at + new Vector3(0f, -f.HeadR * 0.5f, f.HeadR * 2f), up, f.HeadR, 1f),
                Leg(-f.HipX, f.HipY - drop, f.FrontZ, -f.HipX, f.LegR, f.LegR),
                Leg(f.HipX, f.HipY - drop, f.FrontZ, f.HipX, f.LegR, f.LegR),
                Leg(-f.HipX, f.HipY - drop, f.HindZ, -f.HipX, f.LegR, f.LegR),
                Leg(f.HipX, f.HipY - drop, f.HindZ, f.HipX, f.LegR, f.LegR),
            };
        }

        static HitCapsule Cap(AnimalHitPart part, Vector3 a, Vector3 b, Vector3 u, float r, float k)
            => new HitCapsule { Part = part, A = a, B = b, U = u, R = r, K = k };

        static HitCapsule Leg(float x0, float y0, float z, float x1, float y1, float r)
            => Cap(AnimalHitPart.Leg, new Vector3(x0, y0, z), new Vector3(x1, y1, z), Vector3.UnitY, r, 1f);

        /// <summary>The middle of the first capsule of a part, in the body frame.</summary>
        public static Vector3 PartCentre(AnimalKind kind, int id, bool male, AnimalPose pose, AnimalHitPart part)
        {
            var shapes = Shapes(kind, id, pose, male);
            foreach (var c in shapes)
                if (c.Part == part) return (c.A + c.B) * 0.5f;
            return (shapes[0].A + shapes[0].B) * 0.5f;
        }

        /// <summary>A body-frame point in the world, for a body standing level.</summary>
        public static void ToWorld(Vector3 p, float scale, float x, float y, float z, float yaw,
            out float wx, out float wy, out float wz)
            => Place(p, scale, 0f, 1f, yaw, x, y, z, out wx, out wy, out wz);

        /// <summary>A body-frame point in the world, with the body pitched along the slope under
        ///    it and set down on the ground as the view draws it.</summary>
        public static void ToWorldOnGround(HeightField field, AnimalKind kind, int id, bool male, AnimalPose pose,
            Vector3 p, float x, float y, float z, float yaw, out float wx, out float wy, out float wz)
        {
            var scale = OnGround(field, kind, id, male, pose, x, ref y, z, yaw, out var sp, out var cp);
            Place(p, scale, sp, cp, yaw, x, y, z, out wx, out wy, out wz);
        }

        /// <summary>The nearest capsule a ray meets within max, grown by pad metres: how far
        ///    along the ray, and which part.</summary>
        public static bool RayOnGround(HeightField field, AnimalKind kind, int id, bool male, AnimalPose pose,
            float x, float y, float z, float yaw, float ox, float oy, float oz, float dx, float dy, float dz,
            float max, float pad, out float along, out AnimalHitPart part)
        {
            along = max;
            part = AnimalHitPart.None;
            var scale = OnGround(field, kind, id, male, pose, x, ref y, z, yaw, out var sp, out var cp);
            // The ray into the body frame; a linear map keeps its parameter, so distances carry over.
            var o = Unplace(new Vector3(ox - x, oy - y, oz - z), scale, sp, cp, yaw);
            var d = Unplace(new Vector3(dx, dy, dz), scale, sp, cp, yaw);
            foreach (var c in Shapes(kind, id, pose, male))
            {
                // Squash the up axis so the elliptic cross-section turns round.
                var squash = 1f / c.K - 1f;
                Vector3 S(Vector3 v) => v + c.U * (Vector3.Dot(v, c.U) * squash);
                if (!RayCapsule(S(o), S(d), S(c.A), S(c.B), c.R + pad / scale, out var t) || t > along) continue;
                along = t;
                part = c.Part;
            }
            return part != AnimalHitPart.None;
        }

        // Scale, set-down height and pitch (sine, cosine) of a body on the terrain.
        static float OnGround(HeightField field, AnimalKind kind, int id, bool male, AnimalPose pose,
            float x, ref float y, float z, float yaw, out float sp, out float cp)
        {
            var scale = Scale(kind, id, male);
            sp = 0f;
            cp = 1f;
            if (pose == AnimalPose.Lying)
            {
                y = field.Sample(x, z);
                return scale;
            }
            var half = Animals.Get(kind).Length * 0.4f * scale;
            var rad = yaw * MathF.PI / 180f;
            float fx = MathF.Sin(rad) * half, fz = MathF.Cos(rad) * half;
            float front = field.Sample(x + fx, z + fz), back = field.Sample(x - fx, z - fz);
            var pitch = Math.Clamp(MathF.Atan2(front - back, 2f * half), -0.45f, 0.45f);
            sp = MathF.Sin(pitch);
            cp = MathF.Cos(pitch);
            y = MathF.Min(y, (front + back) * 0.5f);
            return scale;
        }

        static void Place(Vector3 p, float scale, float sp, float cp, float yaw, float x, float y, float z,
            out float wx, out float wy, out float wz)
        {
            p *= scale;
            var rad = yaw * MathF.PI / 180f;
            float sy = MathF.Sin(rad), cy = MathF.Cos(rad);
            float py = p.Y * cp + p.Z * sp, pz = p.Z * cp - p.Y * sp;
            wx = x + p.X * cy + pz * sy;
            wy = y + py;
            wz = z - p.X * sy + pz * cy;
        }

        static Vector3 Unplace(Vector3 v, float scale, float sp, float cp, float yaw)
        {
            var rad = yaw * MathF.PI / 180f;
            float sy = MathF.Sin(rad), cy = MathF.Cos(rad);
            float lx = v.X * cy - v.Z * sy, lz = v.X * sy + v.Z * cy;
            return new Vector3(lx, v.Y * cp - lz * sp, lz * cp + v.Y * sp) / scale;
        }

        // Ray (any length of d) against a capsule: its side, then its two end balls; a ray that
        // starts inside meets it at once.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.MaxValue;
            var ba = b - a;
            var oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            if (Root(baba * Vector3.Dot(d, d) - bard * bard, baba * Vector3.Dot(d, oa) - baoa * bard,
                    baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba, out var side))
            {
                var y = baoa + side * bard;
                if (y >= 0f && y <= baba) t = side;
            }
            Ball(o, d, a, r, ref t);
            Ball(o, d, b, r, ref t);
            return t < float.MaxValue;
        }

        static void Ball(Vector3 o, Vector3 d, Vector3 c, float r, ref float t)
        {
            var oc = o - c;
            if (Root(Vector3.Dot(d, d), Vector3.Dot(d, oc), Vector3.Dot(oc, oc) - r * r, out var end) && end < t)
                t = end;
        }

        // The first root t >= 0 of qa t^2 + 2 qb t + qc, or 0 when t = 0 lies between the roots.
        static bool Root(float qa, float qb, float qc, out float t)
        {
            t = 0f;
            if (qa < 1e-12f) return false;
            var h = qb * qb - qa * qc;
            if (h < 0f) return false;
            var s = MathF.Sqrt(h);
            if ((-qb + s) / qa < 0f) return false;
            t = MathF.Max(0f, (-qb - s) / qa);
            return true;
        }
    }
}
