using System.Collections.Generic;

namespace GaldaLix.Shared
{
    public static class MapRules
    {
        public const float MarkBurst = 5f, MarkRefillSeconds = 1f, Margin = 2f;
        public static bool ValidPoint(float x, float z) => !float.IsNaN(x) && !float.IsNaN(z) && !float.IsInfinity(x) && !float.IsInfinity(z) && System.Math.Abs(x) <= 400f - Margin && System.Math.Abs(z) <= 400f - Margin;
        // Yaw packed into 0..65535 after wrapping into [0, 360).
        public static ushort PackYaw(float yaw) { float y = yaw % 360f; if (y < 0f) y += 360f; return (ushort)(System.Math.Round(y / 360f * 65535f) % 65536d); }
        public static float UnpackYaw(ushort v) => v / 65535f * 360f;
    }

    /// <summary>One field mark per owner — a new one replaces the old. The server keeps the
    /// live set; VisibleTo is the single rule for what one player may see.</summary>
    public sealed class MapMarkBook
    {
        readonly Dictionary<int, MapMark> _marks = new Dictionary<int, MapMark>();
        public int Count => _marks.Count;

        public bool TryGet(int owner, out MapMark m) => _marks.TryGetValue(owner, out m);

        public bool Set(int owner, float x, float z)
        {
            if (!MapRules.ValidPoint(x, z)) return false;
            _marks[owner] = new MapMark { Owner = owner, X = x, Z = z };
            return true;
        }

        public bool Clear(int owner) => _marks.Remove(owner);

        public void VisibleTo(int viewer, GroupInfo team, List<MapMark> into)
        {
            into.Clear();
            if (_marks.TryGetValue(viewer, out var own)) into.Add(own);
            if (team == null || !team.Has(viewer)) return;
            foreach (var m in team.Members)
                if (m != viewer && _marks.TryGetValue(m, out var t)) into.Add(t);
        }
    }
}
