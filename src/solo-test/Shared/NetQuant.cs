using System;
using LiteNetLib.Utils;

namespace GaldaLix.Shared;

/// <summary>
/// Сжатие координат для передачи по сети: каждая координата кладется
/// фиксированной запятой в short, по 6 байтов на позицию.
/// </summary>
public static class NetQuant
{
    /// <summary>Шаг — 1/64 метра.</summary>
    public const float PosScale = 64f;

    public const int PosBytes = 6;

    public const float FarPlayer = 90f;

    public const float FarAnimal = 70f;

    private static short Q(float v) =>
        (short)Math.Clamp((int)MathF.Round(v * PosScale), short.MinValue, short.MaxValue);

    public static void PutPos(NetDataWriter w, float x, float y, float z)
    {
        w.Put(Q(x));
        w.Put(Q(y));
        w.Put(Q(z));
    }

    public static void GetPos(NetDataReader r, out float x, out float y, out float z)
    {
        x = r.GetShort() / PosScale;
        y = r.GetShort() / PosScale;
        z = r.GetShort() / PosScale;
    }

    /// <summary>
    /// То же округление, что при передаче: значение, которое получит другая
    /// сторона после распаковки.
    /// </summary>
    public static float Round(float v) => Q(v) / PosScale;
}
