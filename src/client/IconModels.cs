using System;
using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // What an icon shows, by key: "Item:<ItemId>" (with "+empty" for a gun without its magazine),
    // "All:<StructureKind>" for a building part, or a bare item or part name. The key is what the atlas
    // and the icon studio both index by, and the model is built from the same code the world draws it with.
    public static class IconModels
    {
        const string ItemPrefix = "Item:", StructurePrefix = "All:", Empty = "+empty";

        public static string Key(ItemId id) => ItemPrefix + id;

        // Only a magazine-fed weapon looks different unloaded.
        public static string Key(ItemId id, bool loaded) =>
            loaded || !WeaponModels.Has(id) || id == ItemId.Bow ? Key(id) : Key(id) + Empty;

        public static string Key(StructureKind k) => StructurePrefix + k;

        // The model of a key at the world's origin, or null for a key with none; the caller owns it.
        public static GameObject BuildKept(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            bool empty = key.EndsWith(Empty);
            string name = empty ? key.Substring(0, key.Length - Empty.Length) : key;
            bool part = name.StartsWith(StructurePrefix), item = name.StartsWith(ItemPrefix);
            if (part || item) name = name.Substring(name.IndexOf(':') + 1);
            // A bare model name is an item's, else a building part's.
            if (part || !Enum.TryParse(name, out ItemId id) || id == ItemId.None || id == ItemId.Count)
                return !item && Enum.TryParse(name, out StructureKind k) && k != StructureKind.None
                    ? Renderer("Icon " + k, Models.Structure(k)) : null;
            var template = Template;
            if (WeaponModels.Has(id))
            {
                var go = WeaponModels.Spawn(id, null, template, true, false);
                if (empty)
                {
                    var mag = go.transform.Find("Mag");
                    if (mag != null) mag.gameObject.SetActive(false);
                    WeaponModels.ShowBelt(go.transform, 0, 1);
                }
                return go;
            }
            if (ToolModels.Has(id)) return Renderer("Icon " + id, ToolModels.Get(id), ToolModels.MaterialsFor(id));
            if (ChargeArt.Has(id)) return ChargeArt.Spawn(id, null, template, false, true, out _);
            return Renderer("Icon " + id, Models.Held(id));
        }

        static Material Template
        {
            get
            {
                var art = ArtLibrary.Instance;
                if (art != null && art.VertexLit != null) return art.VertexLit;
                return _template ??= new Material(Resources.Load<Shader>("CinderLit")) { name = "Icon lit" };
            }
        }
        static Material _template;

        static GameObject Renderer(string name, Mesh mesh, Material[] mats = null)
        {
            if (mesh == null || mesh.vertexCount == 0) return null;
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (mats == null)
            {
                mats = new Material[Mathf.Max(1, mesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = Template;
            }
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }
    }
}
