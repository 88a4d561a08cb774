/*
 * Groups buildable structure kinds into the picker's named sections and flattens them into one
 * tile order. Categories is the single source; All and CategoryOf are both read from it, so
 * editing a section's array changes both the tiles and the section lookup.
 */
using System.Collections.Generic;
using GaldaLix.Shared;

namespace GaldaLix.Client
{
    /// <summary>The build picker's sections and the pieces in each: every piece that has a
    /// building cost, grouped as the player thinks of them.</summary>
    public static class BuildMenu
    {
        public sealed class Category
        {
            public string Name;
            public StructureKind[] Kinds;
        }

        /// <summary>
        /// Declared before All on purpose: static initializers run in text order, so Flatten reads
        /// this array filled; moved below All, Flatten would meet null at type initialization.
        /// </summary>
        public static readonly Category[] Categories =
        {
            new Category { Name = "Основа", Kinds = new[] { StructureKind.Foundation, StructureKind.TriFoundation, StructureKind.Floor,
                StructureKind.Stairs, StructureKind.StairsU, StructureKind.StairsL } },
            new Category { Name = "Стены", Kinds = new[] { StructureKind.Wall, StructureKind.LowWall, StructureKind.Doorway,
                StructureKind.WindowWall, StructureKind.DoubleDoorway, StructureKind.GarageFrame } },
            new Category { Name = "Крыша", Kinds = new[] { StructureKind.Roof, StructureKind.RoofPitch, StructureKind.RoofHip, StructureKind.GableWall } },
            new Category { Name = "Двери", Kinds = new[] { StructureKind.Door, StructureKind.MetalDoor, StructureKind.ArmoredDoor,
                StructureKind.DoubleDoor, StructureKind.DoubleMetalDoor, StructureKind.GarageDoor } },
            new Category { Name = "Окна", Kinds = new[] { StructureKind.WindowBars, StructureKind.Embrasure, StructureKind.Shutters } },
            new Category { Name = "Вещи", Kinds = new[] { StructureKind.Box, StructureKind.LargeBox, StructureKind.Bag, StructureKind.Cupboard,
                StructureKind.Furnace, StructureKind.Workbench1, StructureKind.Turret } },
        };

        /// <summary>Every piece, section after section: the order of the picker's tiles.</summary>
        public static readonly StructureKind[] All = Flatten();

        /// <summary>The section a piece is in.</summary>
        public static int CategoryOf(StructureKind k)
        {
            // Linear scan in section order, so a kind listed in two sections reports the earlier
            // one.
            for (int c = 0; c < Categories.Length; c++)
                if (System.Array.IndexOf(Categories[c].Kinds, k) >= 0) return c;
            // A kind in no section gives -1; check for it before indexing Categories.
            return -1;
        }

        static StructureKind[] Flatten()
        {
            var all = new List<StructureKind>();
            // Appends sections whole and keeps duplicates; the first section's six kinds become
            // tiles 0 to 5, so the second section starts at tile 6.
            foreach (Category c in Categories) all.AddRange(c.Kinds);
            return all.ToArray();
        }
    }
}
