using System.Collections.Generic;
using UnityEngine;

namespace GaldaLix.Client
{
    // The faces of stone and sheet-metal buildings that differ from the grade's own material: the
    // plastered inside of a stone wall, the flagged floor, the scrap panels outside and in. Each is a
    // tinted copy of the grade material, made once per source, so no extra textures ship for them.
    public static class GradeLooks
    {
        static readonly Dictionary<(Material, string), Material> Made = new Dictionary<(Material, string), Material>();

        public static Material StonePlaster(Material main) => Look(main, "plaster", new Color(0.78f, 0.74f, 0.66f), 0.12f, 0f, 0.5f);
        public static Material StoneFloor(Material main) => Look(main, "flags", new Color(0.58f, 0.56f, 0.52f), 0.22f, 0f, 2f);
        public static Material ScrapOuter(Material main) => Look(main, "scrap outer", new Color(0.55f, 0.42f, 0.33f), 0.35f, 0.6f, 1f);
        public static Material ScrapInner(Material main) => Look(main, "scrap inner", new Color(0.46f, 0.47f, 0.47f), 0.3f, 0.55f, 1f);
        public static Material ScrapFloor(Material main) => Look(main, "scrap floor", new Color(0.38f, 0.37f, 0.35f), 0.4f, 0.7f, 1.5f);
        public static Material ScrapDoor(Material main) => Look(main, "scrap door", new Color(0.50f, 0.40f, 0.32f), 0.38f, 0.65f, 1f);

        // `tiling` rescales the base map so a floor's flags read smaller than the wall's blocks.
        static Material Look(Material main, string look, Color tint, float smooth, float metal, float tiling)
        {
            if (main == null) return null;
            if (Made.TryGetValue((main, look), out var m) && m != null) return m;
            m = new Material(main) { name = main.name + " (" + look + ")" };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_BaseMap")) m.SetTextureScale("_BaseMap", main.GetTextureScale("_BaseMap") * tiling);
            return Made[(main, look)] = m;
        }
    }
}
