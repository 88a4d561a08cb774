using System.Collections.Generic;

namespace GaldaLix.Shared;

/// <summary>The weapon models' anchor sets: which prefab a weapon's model is, its named parts,
/// and where the hands, the stock and the arrow sit on it. A set is written for each model the
/// art library imports (the hand-made "DIY" one and, where there is one, a realistic one); the
/// art library is not part of this repository, so none is registered here and every caller
/// takes its code-built path.</summary>
public static class WeaponAnchors
{
    public struct Point
    {
        public float X, Y, Z;

        public bool IsZero => X == 0f && Y == 0f && Z == 0f;
    }

    /// <summary>A named node of the model, what it does ("Body", "Mag", "Extra"...) and where
    /// its origin sits in the model.</summary>
    public sealed class Part
    {
        public string Name;
        public string Role;
        public Point Pivot;
    }

    public sealed class Set
    {
        /// <summary>The item whose model this is; another item may share it.</summary>
        public ItemId Item;
        public string Model, Folder, Credit;
        public bool IsReal;
        public int Tris;
        public Point Grip, Support, SupportAxis, StockButt, ArrowDraw;
        public Part[] Parts = System.Array.Empty<Part>();

        public Part Find(string name)
        {
            foreach (var p in Parts)
                if (p.Name == name) return p;
            return null;
        }
    }

    /// <summary>Whether realistic models are preferred where a weapon has one.</summary>
    public static bool UseReal = true;

    private static readonly Dictionary<ItemId, Set> Real = new(), Diy = new();

    /// <summary>The quiver's set, when the art has one.</summary>
    public static Set Quiver { get; private set; }

    public static Set GetReal(ItemId id) => Real.TryGetValue(id, out var s) ? s : null;

    public static Set GetDiy(ItemId id) => Diy.TryGetValue(id, out var s) ? s : null;

    /// <summary>The set a weapon is shown with: the realistic one when preferred and present.</summary>
    public static Set Get(ItemId id) => (UseReal ? GetReal(id) : null) ?? GetDiy(id);
}
