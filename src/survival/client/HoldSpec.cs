/*
 * Builds a HoldSpec for one item id. It starts from unarmed defaults and returns them early for id
 * 0 or a byte value of 102 or more. Firearms and the crossbow that have a weapon model take their
 * grip, support, butt and magazine points from the model's rig and anchors. Every other item gets
 * fixed frames from a switch on its id, or, failing a match, frames chosen by its use category.
 */
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client {

/// How an item is held: main grip frame, optional support-hand grip, and the
/// strike, butt and magazine points, all relative to the main grip.
public struct HoldSpec {
    public ItemId Item;
    public HoldClass Class;
    public bool LeftMain;
    public Vector3 Grip;
    public Vector3 Axis;
    public Vector3 Knuckle;
    public bool Support;
    /// <summary>
    /// Defaults to 10 in For; only long guns replace it, with the per-item value from GripDefs.
    /// </summary>
    public float SupportSlideMax;
    public Vector3 SupportPoint;
    public Vector3 SupportAxis;
    public Vector3 SupportKnuckle;
    public Vector3 Strike;
    public Vector3 Butt;
    public Vector3 Mag;
    /// <summary>
    /// Defaults to -1 in For and only becomes zero or more for a long gun whose anchors have a
    /// magazine part.
    /// </summary>
    public float SupportSlide;

    public bool TwoHanded => Support;

    public static HoldSpec For(ItemId item) {
        var spec = new HoldSpec { Item = item, Class = HoldClass.Unarmed, Axis = Vector3.forward, Knuckle = Vector3.up,
            Strike = Vector3.up, SupportSlide = -1f, SupportSlideMax = 10f };
        // These ids skip the Items lookup and keep the unarmed defaults.
        if (item == 0 || (byte)item >= 102) return spec;
        ItemUse use = Items.Get(item).Use;

        // A firearm with no weapon model falls through to the switch and ends in its default
        // branch.
        if (WeaponModels.Has(item) && (Weapons.IsFirearm(item) || item == ItemId.Crossbow)) {
            WeaponRig rig = WeaponModels.Get(item).Rig;
            bool handgun = GripFit.IsHandgun(rig);
            spec.Class = handgun ? HoldClass.Handgun : HoldClass.LongGun;
            spec.Axis = GripDefs.MainAxis(item, rig.GripAxis.normalized);
            spec.Grip = GripDefs.MainShift(item);
            spec.Knuckle = Vector3.forward;
            spec.Strike = Vector3.forward;
            spec.Support = true;
            spec.SupportPoint = rig.Support - rig.Grip;
            if (!handgun) spec.SupportSlideMax = GripDefs.SupportSlide(item);
            // A near-zero rig support axis would not normalize, so forward stands in for it.
            Vector3 supportAxis = rig.SupportAxis.sqrMagnitude > 1e-6f ? rig.SupportAxis.normalized : Vector3.forward;
            spec.SupportAxis = supportAxis;
            // Handguns take the pistol constants, with the support axis canted forward from the
            // main axis. Long guns whose support axis lies mostly along z (|z| > 0.7) take the
            // fore-end knuckle, and all others take forward.
            if (handgun) {
                spec.SupportPoint = GripDefs.PistolSupportOf(item);
                spec.SupportAxis = (spec.Axis + Vector3.forward*GripDefs.PistolSupportCant).normalized;
                spec.SupportKnuckle = GripDefs.PistolSupportKnuckle;
            } else if (Mathf.Abs(supportAxis.z) > 0.7f) {
                spec.SupportKnuckle = GripDefs.ForeEndKnuckle;
            } else {
                spec.SupportKnuckle = Vector3.forward;
            }

            Bounds bounds = WeaponModels.Get(item).Body != null ? WeaponModels.Get(item).Body.bounds
                : new Bounds(rig.Grip, Vector3.one*0.1f);
            // The butt sits 0.035 below the muzzle. Its z is the further back of 0.015 inside the
            // body's rear bound and 0.06 behind the grip. Example: grip z 0, bounds min z -0.5
            // gives min(-0.485, -0.06) = -0.485, which the next line limits to -0.27.
            spec.Butt = new Vector3(0f, rig.Muzzle.y - 0.035f, Mathf.Min(bounds.min.z + 0.015f, rig.Grip.z - 0.06f)) - rig.Grip;
            spec.Butt.z = Mathf.Max(spec.Butt.z, -0.27f);
            WeaponAnchors.Set anchors = WeaponAnchors.Get(item);
            // A nonzero stock anchor replaces the estimate, and the rocket launcher's fixed value
            // then overrides both.
            if (anchors != null && !anchors.StockButt.IsZero)
                spec.Butt = new Vector3(anchors.StockButt.X, anchors.StockButt.Y, anchors.StockButt.Z) - rig.Grip;
            if (item == ItemId.RocketLauncher) spec.Butt = new Vector3(0f, 0.14f, -0.12f);

            // The machine gun never looks up its magazine, so its SupportSlide stays -1.
            WeaponAnchors.Part mag = anchors != null && item != ItemId.MachineGun ? anchors.Find("Part_Mag") : null;
            if (mag != null && !handgun)
                spec.SupportSlide = Mathf.Max(0f, rig.Support.z - (mag.Pivot.Z + 0.09f));
            // The grip's y and z cancel, leaving (0, 0.02, 0.1) from the grip.
            spec.Mag = new Vector3(0f, rig.Grip.y + 0.02f, rig.Grip.z + 0.1f) - rig.Grip;
            if (handgun) spec.Mag = new Vector3(0f, -0.06f, 0f);
            return spec;
        }

        switch (item) {
            case ItemId.Bow:
                spec.Class = HoldClass.Bow;
                // The bow is held in the left hand. Support stays false, so its support point is
                // set without the spec counting as two-handed.
                spec.LeftMain = true;
                spec.Axis = Vector3.up;
                spec.Knuckle = Vector3.forward;
                spec.Strike = Vector3.forward;
                spec.SupportPoint = new Vector3(0f, 0f, -0.21f);
                spec.SupportAxis = Vector3.up;
                spec.SupportKnuckle = Vector3.forward;
                return spec;
            case ItemId.Spear:
            case ItemId.IronSpear:
                spec.Class = HoldClass.Spear;
                spec.Axis = Vector3.forward;
                spec.Knuckle = Vector3.up;
                spec.Strike = Vector3.forward;
                spec.Support = true;
                spec.SupportPoint = new Vector3(0f, 0f, 0.3f);
                spec.SupportAxis = Vector3.forward;
                spec.SupportKnuckle = Vector3.right;
                return spec;
            case ItemId.Hatchet:
            case ItemId.Pickaxe:
            case ItemId.MetalHatchet:
            case ItemId.MetalPickaxe:
            case ItemId.Hammer:
            case ItemId.StoneHatchet:
            case ItemId.HeavyAxe:
            case ItemId.StoneCrusher:
            case ItemId.Chainsaw: {
                spec.Class = HoldClass.TwoHandTool;
                spec.Axis = Vector3.forward;
                spec.Knuckle = Vector3.up;
                spec.Strike = Vector3.up;
                spec.Support = true;
                spec.SupportPoint = new Vector3(0f, 0f, -0.092f);
                spec.SupportAxis = Vector3.forward;
                spec.SupportKnuckle = Vector3.up;
                WeaponAnchors.Set anchors = WeaponAnchors.Get(item);
                // A nonzero anchor support point replaces the default offset, made relative to the
                // anchor grip. A support axis that is not mostly along z switches the knuckle to
                // forward.
                if (anchors != null && !anchors.Support.IsZero) {
                    spec.SupportPoint = new Vector3(anchors.Support.X - anchors.Grip.X,
                        anchors.Support.Y - anchors.Grip.Y, anchors.Support.Z - anchors.Grip.Z);
                    Vector3 axis = new Vector3(anchors.SupportAxis.X, anchors.SupportAxis.Y, anchors.SupportAxis.Z);
                    if (axis.sqrMagnitude > 1e-6f) spec.SupportAxis = axis.normalized;
                    if (Mathf.Abs(spec.SupportAxis.z) < 0.7f) spec.SupportKnuckle = Vector3.forward;
                }
                // Hatchets keep the support frame data but are reported as one-handed.
                if (item == ItemId.Hatchet || item == ItemId.MetalHatchet || item == ItemId.StoneHatchet)
                    spec.Support = false;
                return spec;
            }
            case ItemId.Machete:
            case ItemId.BoneKnife:
            case ItemId.Katana:
            case ItemId.Sword:
                spec.Class = HoldClass.OneHand;
                spec.Axis = Vector3.forward;
                spec.Knuckle = Vector3.down;
                spec.Strike = Vector3.down;
                return spec;
            case ItemId.Club:
            case ItemId.BoneClub:
                spec.Class = HoldClass.OneHand;
                spec.Axis = Vector3.forward;
                spec.Knuckle = Vector3.up;
                spec.Strike = Vector3.up;
                return spec;
            default:
                // Unlisted items are classed by their use: explosives are throwable, melee is
                // one-handed, and anything else is a plain item.
                if (use == ItemUse.Explosive) {
                    spec.Class = HoldClass.Throwable;
                    spec.Strike = Vector3.forward;
                    return spec;
                }
                if (use == ItemUse.Melee) {
                    spec.Class = HoldClass.OneHand;
                    return spec;
                }
                spec.Class = HoldClass.Item;
                spec.Strike = Vector3.forward;
                return spec;
        }
    }
}
}
