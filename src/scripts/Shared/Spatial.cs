/*
 * Map modes and key contexts; with [Flags], Any (3) equals Foot|Vehicle.
 */
using System;

namespace GaldaLix.Shared
{
    public enum MiniMapMode { Off, NorthUp, Rotating }

    [Flags]
    public enum KeyContext : byte { Foot = 1, Vehicle = 2, Any = 3 }
}
