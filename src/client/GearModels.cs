using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client;

/// <summary>One component of a wearable gear piece.</summary>
public sealed class GearPart
{
    /// <summary>null → primitive shape of Size.</summary>
    public Mesh Mesh;
    public GearSurface Surface;

    public GearAnchor Anchor = GearAnchor.Chest;
    public HumanBodyBones Bone = HumanBodyBones.Chest;     // when Anchor == Bone
    public Vector3 Offset;
    public Vector3 Euler;
    public GearShape Shape = GearShape.Box;
    public Color Tint = Color.white;
    public Vector3 Size = Vector3.one; // primitive dimensions
}

/// <summary>A wear-item definition: an optional Shell plus parts.</summary>
public sealed class GearDef
{
    public ArmorSlot Slot;

    public int Hide;

    /// <summary>Shell mesh resource path.</summary>
    public string Shell;
    public GearSurface ShellSurface;
    public WearShell Wrap;
    public Color ShellTint = Color.white;
    public float ShellTile = 1f;
    public GearPart[] Parts = System.Array.Empty<GearPart>();
}
