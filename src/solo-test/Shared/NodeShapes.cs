using System;
using System.Runtime.CompilerServices;

namespace GaldaLix.Shared;

/// <summary>
/// Геометрия точки сбора: решает, попал ли удар в тело, и где лежит его
/// поверхность.
///
/// Тело скалы берется из <see cref="NodeShape"/>. Ствол и пень — вертикальные
/// цилиндры с постоянными размерами.
/// </summary>
public static class NodeShapes
{
    /// <summary>Радиус сферы скалы — радиус модели.</summary>
    public const float RockColliderRadius = NodeShape.Radius;

    /// <summary>
    /// Допуск попадания относительно тела: не нужно целиться в миллиметры.
    /// </summary>
    public const float HitTolerance = 0.05f;

    private const float NormalStep = 0.06f;

    public static bool IsRock(NodeKind k) => NodeShape.IsRock(k);

    /// <summary>
    /// Радиус тела на этой высоте и под этим азимутом; у скалы ноль ниже
    /// основания и не ниже вершины. Ствол и пень имеют постоянный радиус.
    /// </summary>
    public static float Radius(in NodeSpawn n, float angle, float height)
    {
        if (n.Kind == NodeKind.Tree) return 0.2f;
        if (!IsRock(n.Kind)) return 0.6f;
        if (height < NodeShape.Base(in n) || height >= Top(in n)) return 0f;
        return NodeShape.RadiusAt(in n, height);
    }

    /// <summary>Верх тела относительно опоры.</summary>
    public static float Top(in NodeSpawn n)
    {
        if (n.Kind == NodeKind.Tree) return 1.0f + 6.0f;
        if (!IsRock(n.Kind)) return 1.1f;
        NodeShape.Rock(in n, out var r, out var top);
        return top;
    }

    /// <summary>Лежит ли точка внутри тела (с допуском).</summary>
    public static bool Contains(in NodeSpawn n, float x, float y, float z, float tolerance = 0f)
    {
        float dx = x - n.X, dz = z - n.Z, dy = y - n.Y;
        if (n.Kind == NodeKind.Tree)
        {
            float r = 0.2f + tolerance;
            return dy >= -1f && dy <= 1f + 6f && dx * dx + dz * dz <= r * r;
        }
        float radius = Radius(in n, MathF.Atan2(dx, dz), dy);
        if (radius <= 0f) return false;
        radius += tolerance;
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>
    /// Попадание луча в тело: аналитика для ствола и скалы, шаговый поиск с
    /// уточнением делением пополам для пня.
    /// </summary>
    public static bool Raycast(in NodeSpawn n, float ox, float oy, float oz,
        float dx, float dy, float dz, float t0, float t1, float tolerance, out float t)
    {
        t = 0f;
        if (n.Kind == NodeKind.Tree)
        {
            var r = 0.2f + tolerance;
            var lox = ox - n.X;
            var lox2 = oz - n.Z;
            var a = dx * dx + dz * dz;
            var b = lox * dx + lox2 * dz;
            var c = lox * lox + lox2 * lox2 - r * r;
            float hit;
            if (c <= 0) hit = 0; // луч начинается внутри ствола
            else
            {
                if (a < 1e-9f) return false;
                var disc = b * b - a * c;
                if (disc < 0) return false;
                hit = (-b - MathF.Sqrt(disc)) / a;
            }
            hit = MathF.Max(hit, t0);
            if (hit > t1) return false;
            if (!Contains(in n, ox + dx * hit, oy + dy * hit, oz + dz * hit, tolerance + 1e-3f))
                return false;
            t = hit;
            return true;
        }
        if (IsRock(n.Kind))
        {
            if (!NodeShape.Ray(in n, ox, oy, oz, dx, dy, dz, out var hit) || hit > t1) return false;
            t = MathF.Max(hit, t0);
            return true;
        }
        const float step = 0.015f;
        for (float s = MathF.Max(0f, t0); s <= t1; s += step)
        {
            if (!Contains(in n, ox + dx * s, oy + dy * s, oz + dz * s, tolerance))
                continue;
            float lo = MathF.Max(0f, s - step), hi = s;
            for (int i = 0; i < 5; i++)
            {
                var m = (lo + hi) * 0.5f;
                if (Contains(in n, ox + dx * m, oy + dy * m, oz + dz * m, tolerance)) hi = m;
                else lo = m;
            }
            t = hi;
            return true;
        }
        return false;
    }

    /// <summary>Точка поверхности под азимутом и высотой.</summary>
    public static void Point(in NodeSpawn n, float angle, float height, out float x, out float y, out float z)
    {
        var r = Radius(in n, angle, height);
        x = n.X + MathF.Sin(angle) * r;
        y = n.Y + height;
        z = n.Z + MathF.Cos(angle) * r;
    }

    /// <summary>
    /// Внешняя нормаль поверхности в этой точке по соседним точкам. За торцом
    /// тела (снизу и сверху) нормаль горизонтальна.
    /// </summary>
    public static void Normal(in NodeSpawn n, float angle, float height, out float nx, out float ny, out float nz)
    {
        Point(in n, angle - NormalStep, height, out var ax, out var ay, out var az);
        Point(in n, angle + NormalStep, height, out var bx, out var by, out var bz);
        Point(in n, angle, height - NormalStep, out var cx, out var cy, out var cz);
        Point(in n, angle, height + NormalStep, out var dx, out var dy, out var dz);
        var ex = bx - ax; var ey = by - ay; var ez = bz - az;
        var fx = dx - cx; var fy = dy - cy; var fz = dz - cz;
        nx = ey * fz - ez * fy;
        ny = ez * fx - ex * fz;
        nz = ex * fy - ey * fx;
        var l = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
        float sin = MathF.Sin(angle), cos = MathF.Cos(angle);
        if (l < 1e-6f || Radius(in n, angle, height - NormalStep) <= 0 ||
            Radius(in n, angle, height + NormalStep) <= 0)
        {
            nx = sin; ny = 0; nz = cos;
        }
        else
        {
            nx /= l; ny /= l; nz /= l;
            if (nx * sin + nz * cos < 0) { nx = -nx; ny = -ny; nz = -nz; }
        }
    }
}
