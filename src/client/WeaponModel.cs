using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client;

// A built weapon: the meshes, how each mesh's vertices split among the named moving parts,
// and the rig driving those parts.
public sealed class WeaponModel
{
    public Mesh Body, Mag, Slide, Extra;
    public int[] BodySlots, MagSlots, SlideSlots, ExtraSlots;
    public WeaponRig Rig;
    public int Triangles;
    public DiyWeapons.Model Diy;
}

// Where a weapon's parts are, where it is held, and how it animates, all as data.
public sealed class WeaponRig
{
    // Hand positions on the grip and the axes the hands hold along.
    public Vector3 Grip, GripAxis = Vector3.up, Support, SupportAxis = Vector3.forward;
    public Vector3 TriggerPoint;

    public ItemId Id;

    // Sights, and how far the eye stands off the rear sight.
    public Vector3 SightRear, SightFront;
    public float EyeRelief = 0.4f;

    // Cartridge geometry and where ejected rounds start.
    public float CaseLength = 0.019f, CaseRadius = 0.0048f;
    public Vector3 MagOut = Vector3.down;
    public Vector3 Muzzle, Eject, EjectDir;

    // Hip pose: where the gun sits at rest.
    public Vector3 Hip, HipEuler;

    // How far the slide moves.
    public Vector3 SlideTravel;

    // Fire-kick and muzzle rise.
    public float Kick = 0.02f, Rise = 3f;

    public float Flash = 0.12f;

    // Keep the mag detached and visible.
    public bool LocksOpen;

    // Which gesture reloads this gun.
    public ReloadStyle Style;

    // Break-action hinge line and how far it swings open, and the bow string's end offsets.
    public Vector3 Hinge;
    public float HingeOpen;
    public Vector3 StringTipL, StringTipR;

    public float TwistTurns = 2.5f;
}
