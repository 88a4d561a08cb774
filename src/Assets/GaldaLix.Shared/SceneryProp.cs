namespace GaldaLix.Shared;

using System.Collections.Generic;

/// <summary>
/// A placed scatter prop: <c>Model</c> is an index into the fixed model roster;
/// boulders, dead trunks, shore trunks and stumps are <see cref="Solid"/>, their
/// collision recorded in <see cref="Added"/>.
/// </summary>
public sealed class SceneryProp
{
    public SceneryKind Kind;
    public byte Model;
    public float X, Y, Z, Yaw, Roll, Scale;

    public bool Solid => Kind == SceneryKind.Boulder || Kind == SceneryKind.DeadTrunk
        || Kind == SceneryKind.ShoreTrunk || Kind == SceneryKind.Stump;

    public readonly List<Solid> Added = new();
}

/// <summary>One collider box of a model: centre and extents.</summary>
public readonly struct ModelBox(float cx, float cy, float cz, float ex, float ey, float ez)
{
    public readonly float CX = cx, CY = cy, CZ = cz, EX = ex, EY = ey, EZ = ez;
}
