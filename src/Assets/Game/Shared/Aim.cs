using System;

namespace GaldaLix.Shared;

/// <summary>Направление прицела из углов рыскания и тангажа.</summary>
public static class Aim
{
    private const float Deg2Rad = 0.017453292f;

    public static void Direction(float yaw, float pitch, out float x, out float y, out float z)
    {
        // Рыскание 0 и тангаж 0 смотрят строго вдоль +Z.
        float yr = yaw * Deg2Rad;
        float pr = pitch * Deg2Rad;
        float cp = MathF.Cos(pr);
        float sp = MathF.Sin(pr);
        x = MathF.Sin(yr) * cp;
        y = -sp;
        z = MathF.Cos(yr) * cp;
    }
}
