using System;

namespace GaldaLix.Shared
{
    public enum MiniMapMode { Off, NorthUp, Rotating }
    public enum MoveScheme { FloatingStick, FixedStick, Buttons }
    public enum MicMode { PushToTalk, Toggle, Open }

    [Flags]
    public enum KeyContext : byte { Foot = 1, Vehicle = 2, Any = 3 }
}
