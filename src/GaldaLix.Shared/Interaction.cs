using System;

namespace GaldaLix.Shared
{
    /// <summary>Where to grab, and at what. Travels as an optional packet tail: "empty" is
    /// <see cref="InteractMotion.None"/>.</summary>
    public struct InteractInfo
    {
        /// <summary>What the body does.</summary>
        public InteractMotion Motion;

        public InteractHand Hand;

        /// <summary>Id of what is interacted with.</summary>
        public int Target;

        /// <summary>World point being reached for or lifted from.</summary>
        public float X, Y, Z;

        public bool Valid => Motion != InteractMotion.None;
    }

    public static class Interaction
    {
        /// <summary>Bytes the tail adds: motion, hand and target id. The point is not
        /// sent.</summary>
        public const int TailBytes = 6;

        public static void WriteTail(LiteNetLib.Utils.NetDataWriter w, in InteractInfo i)
        {
            w.Put((byte)i.Motion);
            w.Put((byte)i.Hand);
            w.Put(i.Target);
        }

        /// <summary>Reads the tail if one is there; the point is the one the caller
        /// passes.</summary>
        public static bool ReadTail(LiteNetLib.Utils.NetDataReader r, float x, float y, float z,
            out InteractInfo i)
        {
            i = default;
            if (r.AvailableBytes < TailBytes) return false;
            i.Motion = (InteractMotion)r.GetByte();
            i.Hand = (InteractHand)r.GetByte();
            i.Target = r.GetInt();
            i.X = x;
            i.Y = y;
            i.Z = z;
            return i.Motion != InteractMotion.None;
        }

        /// <summary>Motions that take both hands.</summary>
        public static bool TwoHanded(InteractMotion m)
        {
            switch (m)
            {
                case InteractMotion.PickUpHeavy:
                case InteractMotion.DoorShove:
                case InteractMotion.LidOpen:
                case InteractMotion.Rummage:
                case InteractMotion.Hood:
                case InteractMotion.CabinSearch:
                case InteractMotion.TakeDown:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Door motions, the locked door included.</summary>
        public static bool IsDoorMotion(InteractMotion m) => m == InteractMotion.DoorPush
            || m == InteractMotion.DoorPull || m == InteractMotion.DoorShutPush
            || m == InteractMotion.DoorShutPull || m == InteractMotion.DoorShove
            || m == InteractMotion.DoorLocked;

        /// <summary>Motions that swing what they grab: every door motion but a locked door,
        /// car doors, the hood and the trunk.</summary>
        public static bool Swings(InteractMotion m)
            => IsDoorMotion(m) && m != InteractMotion.DoorLocked
            || m == InteractMotion.CarDoor || m == InteractMotion.CarDoorShut
            || m == InteractMotion.Hood || m == InteractMotion.Trunk || m == InteractMotion.TrunkShut;

        /// <summary>Only the bow is held in the left hand.</summary>
        public static bool HeldInLeft(ItemId held) => held == ItemId.Bow;

        /// <summary>Which hand a motion is driven with: a hand holding something stays put and
        /// the free one reaches; two-handed motions take both; otherwise the hand on the
        /// target's side reaches.</summary>
        public static InteractHand HandFor(InteractMotion m, float px, float pz, float yaw,
            float tx, float tz, ItemId held)
        {
            if (held != ItemId.None && held < ItemId.Stone)
                return HeldInLeft(held) ? InteractHand.Right : InteractHand.Left;
            if (TwoHanded(m)) return InteractHand.Both;
            float a = yaw * MathF.PI / 180f;
            float rx = MathF.Cos(a), rz = -MathF.Sin(a);
            return (tx - px) * rx + (tz - pz) * rz >= -0.04f ? InteractHand.Right : InteractHand.Left;
        }

        /// <summary>A door handle's home, in the structure's local frame before the hinge
        /// rotates it: the side across (+x for a single door, near the middle for a pair) and
        /// the door's own thickness along.</summary>
        public static void DoorHandleLocal(StructureKind k, out float x, out float y, out float zOut)
        {
            const float hw = 0.64f;
            const float sh = 0.06f;
            switch (k)
            {
                case StructureKind.MetalDoor:
                    x = hw - 0.22f; y = 1.05f; zOut = sh + 0.045f;
                    break;
                case StructureKind.ArmoredDoor:
                    x = hw - 0.20f; y = 1.0f; zOut = sh + 0.065f;
                    break;
                case StructureKind.DoubleDoor:
                case StructureKind.DoubleMetalDoor:
                    x = 0.14f; y = 1.05f; zOut = sh + 0.04f;
                    break;
                case StructureKind.GarageDoor:
                    x = 1.4f; y = 1.2f; zOut = 0.13f;
                    break;
                case StructureKind.Shutters:
                    x = 0.10f; y = 1.5f; zOut = 0.055f;
                    break;
                default:
                    x = hw - 0.16f; y = 0.995f; zOut = sh + 0.035f;
                    break;
            }
        }

        /// <summary>A keypad's home on the door's face, head high.</summary>
        public static void KeypadLocal(out float x, out float y, out float zOut)
        {
            x = 0.48f; y = 1.42f; zOut = 0.09f;
        }

        /// <summary>Per-kind keypad anchor: single doors keep the stock spot, a pair moves it
        /// to 0.3 across, and a garage door has its own spot.</summary>
        public static void KeypadLocal(StructureKind k, out float x, out float y, out float zOut)
        {
            KeypadLocal(out x, out y, out zOut);
            if (k == StructureKind.DoubleDoor || k == StructureKind.DoubleMetalDoor)
            {
                x = 0.3f;
                return;
            }
            if (k == StructureKind.GarageDoor)
            {
                x = 1.4f; y = 1.45f; zOut = 0.13f;
            }
        }

        /// <summary>A door's pose at t (0 shut, 1 open), smoothstep-eased: a single door swings
        /// a quarter turn about its hinge; a shut door and a pair keep the structure's own
        /// position and yaw.</summary>
        public static void DoorFrame(Structure s, float t, out float ox, out float oz, out float yaw)
        {
            yaw = Build.EdgeYaw(s.Edge);
            ox = s.X;
            oz = s.Z;
            if (t <= 0f || !StructureDefs.IsSingleDoor(s.Kind)) return;
            float u = t * t * (3f - 2f * t);
            const float hw = 0.64f, sh = -0.06f;
            Rot(yaw, hw, sh, out var wx, out var wz);
            float hx = s.X - wx, hz = s.Z - wz;
            yaw = yaw - 90f * u;
            Rot(yaw, hw, sh, out wx, out wz);
            ox = hx + wx;
            oz = hz + wz;
        }

        /// <summary>An anchor on a door, local to its frame, at t, in world space.</summary>
        public static void DoorPoint(Structure s, float t, float lx, float ly, float lz,
            out float x, out float y, out float z)
        {
            DoorFrame(s, t, out var ox, out var oz, out var yaw);
            Rot(yaw, lx, lz, out var wx, out var wz);
            x = ox + wx;
            y = s.Y + ly;
            z = oz + wz;
        }

        /// <summary>Which face of a door a player stands on at t: +1 in front along its yaw,
        /// -1 behind.</summary>
        public static float DoorFace(Structure s, float t, float px, float pz)
        {
            DoorFrame(s, t, out var ox, out var oz, out var yaw);
            Dir(yaw, out var fx, out var fz);
            return (px - ox) * fx + (pz - oz) * fz >= 0f ? 1f : -1f;
        }

        public static InteractInfo ForDoor(Structure s, float px, float pz, float yaw,
            ItemId held, bool mayPass)
        {
            var info = new InteractInfo { Target = s.Id };
            float t = s.Open ? 1f : 0f;
            float face = DoorFace(s, t, px, pz);
            DoorHandleLocal(s.Kind, out var lx, out var ly, out var flat);
            DoorPoint(s, t, lx, ly, face * flat, out var hx, out _, out var hz);
            // Direction of travel on the door's face: from shut to open, or back.
            DoorPoint(s, s.Open ? 0.7f : 0.3f, lx, ly, face * flat,
                out var nx, out _, out var nz);
            bool pull = (nx - hx) * (px - hx) + (nz - hz) * (pz - hz) > 0f;
            if (!mayPass) info.Motion = InteractMotion.DoorLocked;
            else if (!s.Open) info.Motion = pull ? InteractMotion.DoorPull : InteractMotion.DoorPush;
            else info.Motion = pull ? InteractMotion.DoorShutPull : InteractMotion.DoorShutPush;
            if (info.Motion == InteractMotion.DoorPush && s.Kind == StructureKind.ArmoredDoor
                && (held == ItemId.None || held >= ItemId.Stone))
                info.Motion = InteractMotion.DoorShove;
            // A shove rests on the door's middle, not its handle side.
            if (info.Motion == InteractMotion.DoorShove)
                DoorPoint(s, t, lx - 0.25f, 1.25f, face * 0.12f, out info.X, out info.Y, out info.Z);
            else
                DoorPoint(s, t, lx, ly, face * flat, out info.X, out info.Y, out info.Z);
            info.Hand = HandFor(info.Motion, px, pz, yaw, info.X, info.Z, held);
            if (info.Motion == InteractMotion.DoorShove && info.Hand != InteractHand.Both)
                info.Motion = InteractMotion.DoorPush;
            return info;
        }

        public static InteractInfo ForKeypad(Structure s, float px, float pz, float yaw, ItemId held)
        {
            var info = new InteractInfo
                { Target = s.Id, Motion = InteractMotion.Keypad };
            float t = s.Open ? 1f : 0f;
            float face = DoorFace(s, t, px, pz);
            KeypadLocal(s.Kind, out var lx, out var ly, out var flat);
            DoorPoint(s, t, lx, ly, face * flat, out info.X, out info.Y, out info.Z);
            info.Hand = HandFor(info.Motion, px, pz, yaw, info.X, info.Z, held);
            return info;
        }

        /// <summary>A wreck panel's bounds relative to its pivot, and whether it sits left of
        /// the middle. False when the shape has no such part.</summary>
        public static bool PartBox(Structure s, out float x0, out float x1, out float y0,
            out float y1, out float z0, out float z1, out bool left)
        {
            x0 = x1 = y0 = y1 = z0 = z1 = 0;
            left = false;
            if (!Wrecks.TryPart(Wrecks.Shape(s.Variant), s.Kind, out var p)) return false;
            var b = p.Box;
            x0 = b.X0 - p.Px;
            x1 = b.X1 - p.Px;
            y0 = b.Y0 - p.Py;
            y1 = b.Y1 - p.Py;
            z0 = b.Z0 - p.Pz;
            z1 = b.Z1 - p.Pz;
            left = b.X0 + b.X1 < 0f;
            return true;
        }

        /// <summary>A point on a panel, local to its pivot, at t (0 shut, 1 open), in world
        /// space.</summary>
        public static void PartPoint(Structure s, float t, float lx, float ly, float lz,
            out float x, out float y, out float z)
        {
            float u = t * t * (3f - 2f * t);
            if (u > 0f)
            {
                bool left = Wrecks.LeftSide(s.Variant, s.Kind);
                float angle;
                if (Wrecks.IsRealModel(s.Variant))
                {
                    angle = Wrecks.OpenAngle(s.Kind, left) * u;
                }
                else
                {
                    angle = (s.Kind == StructureKind.WreckDoorL ? 62f
                           : s.Kind == StructureKind.WreckDoorR ? -62f
                           : s.Kind == StructureKind.WreckHood ? -58f : 68f) * u;
                }
                float a = angle * MathF.PI / 180f;
                float c = MathF.Cos(a), si = MathF.Sin(a);
                if (Wrecks.IsDoor(s.Kind))
                {
                    float rx = lx * c + lz * si, rz = -lx * si + lz * c;
                    lx = rx;
                    lz = rz;
                }
                else
                {
                    // Hood and trunk tilt about the x axis.
                    float rx = ly * c - lz * si, rz = ly * si + lz * c;
                    ly = rx;
                    lz = rz;
                }
            }
            Rot((s.Edge & 3) * 90f, lx, lz, out var wx, out var wz);
            x = s.X + wx;
            y = s.Y + ly;
            z = s.Z + wz;
        }

        /// <summary>Where a panel's handle rests, relative to its pivot: on a door near its
        /// side edge and in the lower part of its height; on a hood or trunk mid-width, just
        /// under the top, at the end farther from the pivot.</summary>
        public static bool PartHandleLocal(Structure s, out float lx, out float ly, out float lz)
        {
            lx = ly = lz = 0f;
            if (!PartBox(s, out var x0, out var x1, out var y0, out var y1, out var z0, out var z1, out var left))
                return false;
            if (Wrecks.IsDoor(s.Kind))
            {
                bool outZ = MathF.Abs(z0) > MathF.Abs(z1);
                lz = outZ ? z0 + 0.13f : z1 - 0.13f;
                lx = left ? x0 - 0.015f : x1 + 0.015f;
                float halfH = y1 - y0;
                ly = y0 + halfH * (halfH > 0.75f ? 0.62f : 0.72f);
            }
            else
            {
                lx = (x0 + x1) * 0.5f; // mid-width
                ly = y1 - 0.01f;        // just under the top
                bool outZ = MathF.Abs(z1) > MathF.Abs(z0);
                lz = outZ ? z1 - 0.03f : z0 + 0.03f;
            }
            return true;
        }

        public static InteractInfo ForWreck(Structure s, float px, float pz, float yaw,
            ItemId held, float hitX, float hitY, float hitZ)
        {
            var info = new InteractInfo { Target = s.Id, X = hitX, Y = hitY, Z = hitZ };
            if (Wrecks.IsPart(s.Kind) && PartHandleLocal(s, out var lx, out var ly, out var lz))
            {
                float t = s.Open ? 1f : 0f;
                PartPoint(s, t, lx, ly, lz, out info.X, out info.Y, out info.Z);
                if (Wrecks.IsDoor(s.Kind))
                    info.Motion = s.Open ? InteractMotion.CarDoorShut : InteractMotion.CarDoor;
                else if (s.Kind == StructureKind.WreckHood)
                    info.Motion = s.Open ? InteractMotion.Rummage : InteractMotion.Hood;
                else
                    info.Motion = s.Open ? InteractMotion.TrunkShut : InteractMotion.Trunk;
                if (info.Motion == InteractMotion.Rummage)
                    PartPoint(s, 0f, lx, ly - 0.15f, lz * 0.5f, out info.X, out info.Y, out info.Z);
            }
            else if (s.Kind == StructureKind.WreckTrunkBox)
            {
                // Reach into the boot, just above its floor.
                info.Motion = InteractMotion.Rummage;
                info.X = s.X;
                info.Y = s.Y + 0.05f;
                info.Z = s.Z;
            }
            else if (s.Kind == StructureKind.WreckCabinBox || s.Kind == StructureKind.WreckStash)
            {
                info.Motion = InteractMotion.CabinSearch;
            }
            else
            {
                info.Motion = InteractMotion.Rummage;
            }
            info.Hand = HandFor(info.Motion, px, pz, yaw, info.X, info.Z, held);
            return info;
        }

        public static InteractInfo ForBox(Structure s, InteractMotion m, float px, float pz,
            float yaw, ItemId held, float hitX, float hitY, float hitZ)
        {
            var info = new InteractInfo { Target = s.Id, Motion = m, X = hitX, Y = hitY, Z = hitZ };
            if (s.Solid != null)
            {
                float cx = (s.Solid.X0 + s.Solid.X1) * 0.5f;
                float cz = (s.Solid.Z0 + s.Solid.Z1) * 0.5f;
                switch (m)
                {
                    case InteractMotion.LidOpen: // the edge nearest the player, center-biased
                        float dx = px - cx, dz = pz - cz;
                        float hx = (s.Solid.X1 - s.Solid.X0) * 0.5f;
                        float hz = (s.Solid.Z1 - s.Solid.Z0) * 0.5f;
                        if (MathF.Abs(dx) * hz > MathF.Abs(dz) * hx)
                        {
                            info.X = dx > 0f ? s.Solid.X1 : s.Solid.X0;
                            info.Z = Clamp(hitZ, cz - hz * 0.3f, cz + hz * 0.3f);
                        }
                        else
                        {
                            info.Z = dz > 0f ? s.Solid.Z1 : s.Solid.Z0;
                            info.X = Clamp(hitX, cx - hx * 0.3f, cx + hx * 0.3f);
                        }
                        info.Y = s.Solid.Y1;
                        break;
                    case InteractMotion.PickUp:
                    case InteractMotion.PickUpHeavy:
                    case InteractMotion.Rummage: // the middle of the top
                        info.X = cx;
                        info.Z = cz;
                        info.Y = s.Solid.Y1;
                        break;
                    case InteractMotion.Panel: // where the looker aims, clamped onto the panel
                        info.X = Clamp(hitX, s.Solid.X0, s.Solid.X1);
                        info.Z = Clamp(hitZ, s.Solid.Z0, s.Solid.Z1);
                        info.Y = Clamp(hitY, s.Solid.Y0 + 0.35f, s.Solid.Y1 - 0.04f);
                        break;
                }
            }
            info.Hand = HandFor(m, px, pz, yaw, info.X, info.Z, held);
            return info;
        }

        /// <summary>Container motion from its kind: crates and boxes open by the lid, bags and
        /// graves are rummaged, stations open as a panel.</summary>
        public static InteractMotion MotionFor(StructureKind k)
        {
            switch (k)
            {
                case StructureKind.Box:
                case StructureKind.LargeBox:
                case StructureKind.Crate:
                case StructureKind.MilitaryCrate:
                case StructureKind.FoodCrate:
                case StructureKind.SupplyCrate:
                    return InteractMotion.LidOpen;
                case StructureKind.LootBag:
                case StructureKind.ItemSack:
                case StructureKind.Grave:
                    return InteractMotion.Rummage;
                case StructureKind.Cupboard:
                case StructureKind.Furnace:
                case StructureKind.Campfire:
                case StructureKind.Workbench1:
                case StructureKind.Workbench2:
                case StructureKind.Workbench3:
                case StructureKind.Recycler:
                case StructureKind.Smelter:
                    return InteractMotion.Panel;
                default:
                    return InteractMotion.None;
            }
        }

        /// <summary>A pickup at the given point, with the hand that reaches for it.</summary>
        public static InteractInfo PickUpAt(InteractMotion m, int target, float px, float pz,
            float yaw, ItemId held, float x, float y, float z)
        {
            var info = new InteractInfo { Motion = m, Target = target, X = x, Y = y, Z = z };
            info.Hand = HandFor(m, px, pz, yaw, x, z, held);
            return info;
        }

        public static void Rot(float yawDeg, float lx, float lz, out float x, out float z)
        {
            float a = yawDeg * MathF.PI / 180f;
            float c = MathF.Cos(a), s = MathF.Sin(a);
            x = lx * c + lz * s;
            z = -lx * s + lz * c;
        }

        /// <summary>World forward at a yaw.</summary>
        public static void Dir(float yawDeg, out float x, out float z)
        {
            float a = yawDeg * MathF.PI / 180f;
            x = MathF.Sin(a);
            z = MathF.Cos(a);
        }

        private static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
    }
}
