using GaldaLix.Shared;
using UnityEngine;

namespace GaldaLix.Client
{
    // The bow, in its pose frame: the riser's grip at the origin, the bow upright along +y, the arrow
    // flying along +z. The limbs swing back about their roots as the string is drawn, and the string
    // is two spans from the limb tips to the nock, kept on the tips by BowString.
    public static partial class WeaponModels
    {
        const float LimbRoot = 0.17f, LimbLength = 0.55f, RestBend = 10f, DrawBend = 22f, DrawLength = 0.58f, NockY = 0.03f;
        static readonly float RestZ = -LimbLength * Mathf.Sin(RestBend * Mathf.Deg2Rad);
        static Mesh _limb, _unitString;
        static int[] _limbSlots;

        // The nock in the pose frame at draw `draw` (0 braced, 1 full).
        public static Vector3 BowNock(float draw) => new Vector3(0f, NockY, RestZ - DrawLength * Mathf.Clamp01(draw));

        // Where the arrow lies on the riser: just left of it, for a right-handed archer.
        public static Vector3 BowArrowRest => new Vector3(-0.012f, NockY, 0.015f);

        // Which way an arrow nocked at `nock` points: through the rest.
        public static Vector3 BowArrowDir(Vector3 nock)
        {
            Vector3 d = BowArrowRest - nock;
            return d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.forward;
        }

        // The draw that brings the nock to `point` (pose frame): how far behind the braced string it is.
        public static float BowDrawOf(Vector3 point) => Mathf.Clamp01((RestZ - point.z) / DrawLength);

        // A cylinder one unit long along +z, 0.0034 across: scaled into a string span.
        public static Mesh UnitString
        {
            get
            {
                if (_unitString != null) return _unitString;
                var g = new GunMesh().M(WeaponArt.Wrap).Tube(Vector3.zero, Vector3.forward, 0.0017f, 0.0017f, 6, false, false);
                return _unitString = g.ToMesh("string", out _);
            }
        }

        // Bends the limbs and sets the string to the fingers at `toFingers` (pose frame); the string
        // gives only a little sideways, so the nock stays on the bow's plane. A nocked arrow rides it.
        public static void PoseBowTo(Transform root, Vector3 toFingers, bool nocked)
        {
            if (root == null) return;
            float draw = BowDrawOf(toFingers);
            Vector3 nock = BowNock(draw);
            nock.x += Mathf.Clamp(toFingers.x - nock.x, -0.03f, 0.03f) * draw;
            nock.y += Mathf.Clamp(toFingers.y - nock.y, -0.03f, 0.03f) * draw;
            var n = root.Find("StringNock");
            if (n != null) n.localPosition = nock;
            float bend = RestBend + DrawBend * draw;
            var up = root.Find("LimbUpper");
            var low = root.Find("LimbLower");
            if (up != null) up.localRotation = Quaternion.Euler(-bend, 0f, 0f);
            if (low != null) low.localRotation = Quaternion.Euler(bend, 0f, 0f);
            var arrow = root.Find("Part_Arrow");
            if (arrow != null)
            {
                if (arrow.gameObject.activeSelf != nocked) arrow.gameObject.SetActive(nocked);
                if (nocked)
                {
                    Vector3 dir = BowArrowDir(nock);
                    arrow.localPosition = nock + dir * Ranged.Length(ItemId.Bow);
                    arrow.localRotation = Quaternion.LookRotation(dir, Vector3.up);
                }
            }
            SpanString(root);
        }

        // Lays each string span from its limb tip to the nock.
        public static void SpanString(Transform root)
        {
            if (root == null) return;
            var nock = root.Find("StringNock");
            if (nock == null) return;
            Span(root, root.Find("StringUpper"), root.Find("LimbUpper/Tip"), nock.localPosition);
            Span(root, root.Find("StringLower"), root.Find("LimbLower/Tip"), nock.localPosition);
        }

        static void Span(Transform root, Transform span, Transform tip, Vector3 nock)
        {
            if (span == null || tip == null) return;
            Vector3 a = root.InverseTransformPoint(tip.position), d = nock - a;
            span.localPosition = a;
            span.localRotation = Quaternion.LookRotation(d.sqrMagnitude > 1e-8f ? d : Vector3.down, Vector3.forward);
            span.localScale = new Vector3(1f, 1f, d.magnitude);
        }

        // The string's middle, where the fingers take it.
        public static bool BowStringMiddle(Transform root, out Vector3 mid)
        {
            var nock = root != null ? root.Find("StringNock") : null;
            mid = nock != null ? nock.position : default;
            return nock != null;
        }

        static WeaponModel BuildBow()
        {
            var riser = new GunMesh();
            riser.M(WeaponArt.WoodWorn).Box(new Vector3(0, 0.1f, 0.01f), new Vector3(0.026f, 0.16f, 0.04f))
                .Box(new Vector3(0, -0.1f, 0.01f), new Vector3(0.026f, 0.16f, 0.04f))
                .M(WeaponArt.Wrap).Box(new Vector3(0, -0.01f, 0f), new Vector3(0.03f, 0.07f, 0.036f))
                .M(WeaponArt.Parkerized).Box(BowArrowRest + new Vector3(0, -0.006f, -0.005f), new Vector3(0.008f, 0.004f, 0.012f));
            var limb = new GunMesh();
            limb.M(WeaponArt.WoodWorn).Box(new Vector3(0, LimbLength * 0.5f, 0), new Vector3(0.03f, LimbLength, 0.012f))
                .M(WeaponArt.Wrap).Box(new Vector3(0, LimbLength - 0.01f, 0), new Vector3(0.032f, 0.02f, 0.014f));
            _limb = limb.ToMesh("bow limb", out _limbSlots);
            var m = new WeaponModel { Rig = new WeaponRig { Id = ItemId.Bow } };
            m.Body = riser.ToMesh("bow riser", out m.BodySlots);
            m.Triangles = riser.Triangles + 2 * limb.Triangles;
            var rig = m.Rig;
            rig.GripAxis = Vector3.up;
            rig.Support = BowNock(0f);
            rig.SupportAxis = Vector3.up;
            rig.Muzzle = BowArrowRest;
            rig.SightRear = BowNock(1f);
            rig.SightFront = BowArrowRest;
            rig.Hip = new Vector3(-0.12f, -0.1f, 0.35f);
            rig.Flash = 0f;
            rig.StringTipL = new Vector3(0, LimbRoot + LimbLength, RestZ);
            rig.StringTipR = new Vector3(0, -LimbRoot - LimbLength, RestZ);
            return m;
        }

        // The moving nodes of a spawned bow: the limbs on their roots, the string and its nock, the arrow.
        static void BowNodes(Transform root, Material[] mats, bool shadows)
        {
            Get(ItemId.Bow);
            for (int s = 0; s < 2; s++)
            {
                var limb = new GameObject(s == 0 ? "LimbUpper" : "LimbLower");
                limb.transform.SetParent(root, false);
                limb.transform.localPosition = new Vector3(0, s == 0 ? LimbRoot : -LimbRoot, 0);
                var mesh = new GameObject("Mesh");
                mesh.transform.SetParent(limb.transform, false);
                if (s == 1) mesh.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
                Renderer(mesh, _limb, _limbSlots, mats, shadows);
                var tip = new GameObject("Tip").transform;
                tip.SetParent(limb.transform, false);
                tip.localPosition = new Vector3(0, s == 0 ? LimbLength : -LimbLength, 0);
                var span = new GameObject(s == 0 ? "StringUpper" : "StringLower");
                span.transform.SetParent(root, false);
                Renderer(span, UnitString, new[] { WeaponArt.Wrap }, mats, false);
            }
            new GameObject("StringNock").transform.SetParent(root, false);
            var arrow = new GameObject("Part_Arrow");
            arrow.transform.SetParent(root, false);
            var shape = Projectile(ItemId.Bow, out int[] slots);
            Renderer(arrow, shape, slots, mats, shadows);
            root.gameObject.AddComponent<BowString>().Root = root;
            PoseBowTo(root, BowNock(0f), false);
        }
    }
}
