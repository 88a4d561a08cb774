using System;

namespace GaldaLix.Shared;

/// <summary>
/// Форма каменных точек сбора (камень, металл, сера): половина эллипсоида,
/// утопленная в землю. Разбитый слой уменьшает тело и опускает его.
/// </summary>
public static class NodeShape
{
    public const float RockSink = 0.35f;
    public const float ModelWidth = 2.5f;
    public const float ModelHeight = 1.75f;
    public const float ModelSink = 0.15f;
    public const float Radius = 1.1999999f;
    public const float Top = 1.6f;
    public const float BrokenScale = 0.8f;
    public const float BrokenDrop = 0.38f;

    public static bool IsRock(NodeKind k) =>
        k == NodeKind.Stone || k == NodeKind.Metal || k == NodeKind.Sulfur;

    public static float LayerScale(byte layer) => layer <= 0 ? 1f : BrokenScale;

    public static float LayerDrop(byte layer) => layer <= 0 ? 0f : BrokenDrop;

    /// <summary>Радиус и верх тела с учетом слоя.</summary>
    public static void Rock(in NodeSpawn n, out float radius, out float top)
    {
        var scale = LayerScale(n.Layer);
        radius = Radius * scale;
        top = Top * scale - LayerDrop(n.Layer);
    }

    /// <summary>Низ тела относительно опоры.</summary>
    public static float Base(in NodeSpawn n) =>
        -RockSink * LayerScale(n.Layer) - LayerDrop(n.Layer);

    /// <summary>Радиус горизонтального сечения на этой высоте.</summary>
    public static float RadiusAt(in NodeSpawn n, float height)
    {
        Rock(in n, out var radius, out var top);
        var bottom = Base(in n);
        var u = Math.Clamp((height - bottom) / (top - bottom), 0f, 1f);
        return radius * MathF.Sqrt(1f - u * u);
    }

    /// <summary>Высота поверхности над точкой; float.MinValue вне тела.</summary>
    public static float SurfaceAt(in NodeSpawn n, float x, float z)
    {
        Rock(in n, out var radius, out var top);
        var bottom = Base(in n);
        var px = x - n.X;
        var pz = z - n.Z;
        var rel = (px * px + pz * pz) / (radius * radius);
        if (rel >= 1f) return float.MinValue;
        return n.Y + bottom + (top - bottom) * MathF.Sqrt(1f - rel);
    }

    public static bool Ray(in NodeSpawn n, float ox, float oy, float oz,
        float dx, float dy, float dz, out float dist)
    {
        Rock(in n, out var radius, out var top);
        return RayDome(n.X, n.Z, radius, n.Y + Base(in n), n.Y + top,
            ox, oy, oz, dx, dy, dz, out dist);
    }

    /// <summary>
    /// Пересечение луча с полуэллипсоидом: центр основания (cx, y0, cz),
    /// горизонтальный радиус r, вершина на y1. Попадания ниже основания не считаются.
    /// </summary>
    public static bool RayDome(float cx, float cz, float r, float y0, float y1,
        float ox, float oy, float oz, float dx, float dy, float dz, out float dist)
    {
        dist = 0f;
        var height = y1 - y0;
        // Переводим луч в пространство, где купол — единичная сфера.
        var px = (ox - cx) / r;
        var py = (oy - y0) / height;
        var pz = (oz - cz) / r;
        var vx = dx / r;
        var vy = dy / height;
        var vz = dz / r;
        var a = vx * vx + vy * vy + vz * vz;
        var b = 2f * (px * vx + py * vy + pz * vz);
        var c = px * px + py * py + pz * pz - 1f;
        var disc = b * b - 4f * a * c;
        if (disc < 0f || a < 1e-12f) return false;
        var root = MathF.Sqrt(disc);
        var hit = (-b - root) / (2f * a);
        if (hit < 0f) hit = (-b + root) / (2f * a);
        if (hit < 0f || oy + dy * hit < y0) return false;
        dist = hit;
        return true;
    }
}
