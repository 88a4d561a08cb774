using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    /// <summary>
    /// The drivable wrecks' art, taken from the vehicle models in the art library. Parked, a wreck is
    /// the whole model with its loose parts hidden. A door, hood or trunk state is that one piece
    /// copied out of the model. <c>WreckModels</c> builds the block stand-ins.
    /// </summary>
    public static class WreckArt
    {
        private static Material _blue;
        private static Mesh _boxMesh;

        /// <summary>The model child that a door, hood or trunk state is copied from, or null for
        /// any other state.</summary>
        public static string ChildName(StructureKind k) => k switch
        {
            StructureKind.WreckDoorL => "DOOR_FL",
            StructureKind.WreckDoorR => "DOOR_FR",
            StructureKind.WreckDoorRL => "DOOR_RL",
            StructureKind.WreckDoorRR => "DOOR_RR",
            StructureKind.WreckHood => "HOOD",
            StructureKind.WreckTrunk => "TRUNK",
            _ => null,
        };

        /// <summary>The child names of a car model's loose parts: doors, hood, trunk and wheels.</summary>
        private static readonly string[] PartNames =
            { "DOOR_FL", "DOOR_FR", "DOOR_RL", "DOOR_RR", "HOOD", "TRUNK", "WHEEL_FL", "WHEEL_FR", "WHEEL_RL", "WHEEL_RR" };

        /// <summary>Whether a part child is one of a car's loose parts, by name.</summary>
        public static bool IsPartChild(string name)
        {
            foreach (string n in PartNames)
                if (string.Equals(name, n, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The art library's vehicle model whose prefab carries this name, or null when there is no
        /// such model.
        /// </summary>
        public static ModelEntry Model(ArtLibrary art, string asset)
        {
            if (art == null || art.Vehicles == null || asset == null)
                return null;
            foreach (ModelEntry e in art.Vehicles)
                if (e != null && e.Valid && e.Prefab.name == asset)
                    return e;
            return null;
        }

        /// <summary>Whether this structure goes through this class's renderers: a stash, a box, or a
        /// wreck whose shape has a model in the library.</summary>
        public static bool Has(Structure s, ArtLibrary art)
        {
            return s.Kind == StructureKind.WreckStash || Wrecks.IsBox(s.Kind) ||
                   Model(art, Wrecks.Shape(s.Variant).Asset) != null;
        }

        /// <summary>Build one wreck state out of the model's own meshes. Returns false when the model
        /// has nothing for it.</summary>
        public static bool Build(Transform parent, Structure s, ArtLibrary art, Material lit)
        {
            if (s.Kind == StructureKind.WreckStash)
                return true;
            if (Wrecks.IsBox(s.Kind))
            {
                BlueBox(parent, s, lit);
                return true;
            }
            ModelEntry entry = Model(art, Wrecks.Shape(s.Variant).Asset);
            if (entry == null)
                return false;
            if (s.Kind == StructureKind.WreckCar)
            {
                // the whole model, with its loose parts hidden
                GameObject car = ModelSpawn.Place(entry, parent, Vector3.zero, Quaternion.identity,
                    Vector3.one, ModelSpawn.PropLods, true);
                foreach (Transform t in car.GetComponentsInChildren<Transform>(true))
                    if (t != car.transform && IsPartChild(t.name))
                        t.gameObject.SetActive(false);
                return true;
            }
            Transform child = Find(entry.Prefab.transform, ChildName(s.Kind));
            if (child == null)
                return false;
            Copy(child, parent, Vector3.zero);
            return true;
        }

        private static Transform Find(Transform root, string name)
        {
            if (name == null)
                return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, name, System.StringComparison.OrdinalIgnoreCase))
                    return t;
            return null;
        }

        /// <summary>
        /// One of a model's own meshes, copied into a GameObject of its own under <c>parent</c> at
        /// <c>at</c>, so the prefab keeps its child. The copy keeps the child's rotation and scale and
        /// shares its mesh and materials. Returns null when the child has no mesh.
        /// </summary>
        public static GameObject Copy(Transform child, Transform parent, Vector3 at)
        {
            MeshFilter src = child.GetComponent<MeshFilter>();
            MeshRenderer from = child.GetComponent<MeshRenderer>();
            if (src == null || from == null)
                return null;
            GameObject obj = new GameObject(child.name);
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = at;
            obj.transform.localRotation = child.localRotation;
            obj.transform.localScale = child.localScale;
            obj.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
            MeshRenderer rend = obj.AddComponent<MeshRenderer>();
            rend.sharedMaterials = from.sharedMaterials;
            rend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
            return obj;
        }

        /// <summary>
        /// A small blue box, set in the trunk or on the cabin seat. Its mesh and material are built
        /// once and cached.
        /// </summary>
        private static void BlueBox(Transform parent, Structure s, Material lit)
        {
            if (_boxMesh == null)
            {
                MeshBuilder b = new MeshBuilder();
                Color32 shade = new Color32(40, 92, 168, 255);
                Color32 dark = new Color32(26, 60, 110, 255);
                b.Box(new Vector3(0f, 0.13f, 0f), new Vector3(0.56f, 0.26f, 0.38f), shade);
                b.Box(new Vector3(0f, 0.275f, 0f), new Vector3(0.6f, 0.03f, 0.42f), dark);
                b.Box(new Vector3(0f, 0.27f, 0.21f), new Vector3(0.1f, 0.06f, 0.02f), new Color32(200, 200, 200, 255));
                b.Box(new Vector3(-0.2f, 0.295f, 0f), new Vector3(0.04f, 0.012f, 0.36f), dark);
                b.Box(new Vector3(0.2f, 0.295f, 0f), new Vector3(0.04f, 0.012f, 0.36f), dark);
                _boxMesh = b.ToMesh("wreck blue box");
            }
            if (_blue == null && lit != null)
            {
                _blue = new Material(lit) { name = "Wreck blue box" };
                if (_blue.HasProperty("_BaseColor"))
                    _blue.SetColor("_BaseColor", new Color(0.16f, 0.36f, 0.66f));
                if (_blue.HasProperty("_BaseMap"))
                    _blue.SetTexture("_BaseMap", null);
                if (_blue.HasProperty("_Smoothness"))
                    _blue.SetFloat("_Smoothness", 0.35f);
            }
            GameObject obj = new GameObject("Blue box");
            obj.transform.SetParent(parent, false);
            WreckShape shape = Wrecks.Shape(s.Variant);
            if (s.Kind == StructureKind.WreckTrunkBox)
            {
                obj.transform.localPosition = new Vector3(0f, -0.42f, 0f);
                obj.transform.localScale = Vector3.one * 0.9f;
            }
            else
            {
                // on the seat, to the side picked by where the cabin door sits
                WreckPartShape cabin;
                Wrecks.TryPart(shape, Wrecks.CabinDoor(s.Variant), out cabin);
                bool rightHand = cabin.Box.X0 + cabin.Box.X1 < 0f;
                float seatTop = cabin.Box.Y1 - cabin.Box.Y0;
                obj.transform.localPosition = new Vector3(rightHand ? 0.55f : -0.55f, seatTop * 0.18f, 0f);
                obj.transform.localScale = Vector3.one * 0.6f;
            }
            obj.AddComponent<MeshFilter>().sharedMesh = _boxMesh;
            MeshRenderer r = obj.AddComponent<MeshRenderer>();
            if (_blue != null)
                r.sharedMaterial = _blue;
        }
    }
}
