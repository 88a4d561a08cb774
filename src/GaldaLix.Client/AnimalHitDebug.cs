using System.Collections.Generic;
using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;
using NVec3 = System.Numerics.Vector3;

namespace GaldaLix.Client;

/// <summary>
/// Debug overlay: the shared hit capsules drawn as wireframes over every visible animal near
/// the viewer (body yellow, head red, legs blue), using the AnimalHits.Shapes geometry.
/// The mesh and material are made lazily on first use and kept for the process.
/// </summary>
public static class AnimalHitDebug
{
    public static bool On;
    private const float Range = 60f;           // animals beyond this are skipped
    private const int Seg = 16;                // wire-ring segments
    private static readonly List<Vector3> V = new();
    private static readonly List<Color32> C = new();
    private static readonly List<int> I = new();
    private static readonly Color32 BodyCol = new(255, 214, 64, 230);
    private static readonly Color32 HeadCol = new(255, 70, 60, 240);
    private static readonly Color32 LegCol = new(90, 170, 255, 230);
    private static Mesh _mesh;
    private static Material _mat;

    /// <summary>Rebuilt every frame while On (the animals and their poses are live).</summary>
    public static void Draw(GameClient client, Vector3 eye)
    {
        if (!On || client == null) return;
        if (_mat == null)
        {
            Shader sh = Resources.Load<Shader>("CinderDebugLines");
            if (sh == null) return;             // shader missing: draw nothing
            _mat = new Material(sh) { name = "animal hitboxes", hideFlags = HideFlags.DontSave };
            _mesh = new Mesh { name = "animal hitboxes", hideFlags = HideFlags.DontSave };
            _mesh.MarkDynamic();
            _mesh.indexFormat = IndexFormat.UInt32;
        }
        V.Clear(); C.Clear(); I.Clear();
        foreach (RemoteAnimal a in client.Animals.Values)
        {
            if (!a.Visible) continue;
            if ((new Vector3(a.X, a.Y, a.Z) - eye).sqrMagnitude > Range * Range) continue;
            AnimalPose pose = AnimalHits.PoseOf(a.Dead, a.Knocked, a.State);
            float scale = AnimalHits.Scale(a.Kind, a.Id, a.Male);
            foreach (HitCapsule cap in AnimalHits.Shapes(a.Kind, a.Id, pose, a.Male))
                Capsule(cap, scale, a);
        }
        _mesh.Clear();
        if (V.Count == 0) return;
        _mesh.SetVertices(V);
        _mesh.SetColors(C);
        _mesh.SetIndices(I, MeshTopology.Lines, 0, true);
        _mesh.bounds = new Bounds(eye, Vector3.one * 130f);
        Graphics.DrawMesh(_mesh, Matrix4x4.identity, _mat, 0);
    }

    private static Vector3 World(NVec3 p, float scale, RemoteAnimal a)
    {
        AnimalHits.ToWorld(p, scale, a.X, a.Y, a.Z, a.Yaw,
            out float x, out float y, out float z);
        return new Vector3(x, y, z);
    }

    private static void Line(Vector3 p, Vector3 q, Color32 c)
    {
        I.Add(V.Count); V.Add(p); C.Add(c);
        I.Add(V.Count); V.Add(q); C.Add(c);
    }

    // the capsule in wire form: cross-section rings at both ends and the middle (skipped for
    // short ones), and four straight edges each closed by a quarter arc at both ends
    private static void Capsule(in HitCapsule cap, float scale, RemoteAnimal a)
    {
        Color32 c = cap.Part == AnimalHitPart.Head ? HeadCol : cap.Part == AnimalHitPart.Leg ? LegCol : BodyCol;
        NVec3 axis = cap.B - cap.A;
        float length = axis.Length();
        NVec3 fwd = length > 1e-5f ? axis / length : NVec3.UnitY;
        NVec3 up = cap.U;
        NVec3 side = NVec3.Cross(fwd, up);
        if (side.LengthSquared() < 1e-8f) side = NVec3.Cross(fwd, NVec3.UnitX);
        side = NVec3.Normalize(side);
        float r = cap.R;
        float ru = cap.R * cap.K;
        // ellipse ring (render units) about the local up/side axes
        NVec3 Ring(float ang) => side * (Mathf.Cos(ang) * r) + up * (Mathf.Sin(ang) * ru);

        // 1) cross-section rings: both ends + the middle
        foreach (float frac in new[] { 0f, 0.5f, 1f })
        {
            if (frac == 0.5f && length < 0.05f) continue;
            NVec3 ctr = cap.A + axis * frac;
            for (int k = 0; k < Seg; k++)
            {
                float a0 = k * Mathf.PI * 2f / Seg, a1 = (k + 1) * Mathf.PI * 2f / Seg;
                Line(World(ctr + Ring(a0), scale, a), World(ctr + Ring(a1), scale, a), c);
            }
        }
        // 2) silhouette meridians: straight strip edges, then quarter arcs that bulge to the round cap
        for (int m = 0; m < 4; m++)
        {
            NVec3 o = Ring(m * Mathf.PI * 0.5f);            // radial direction of each quadrant
            Line(World(cap.A + o, scale, a), World(cap.B + o, scale, a), c);
            for (int e = 0; e < 2; e++)
            {
                NVec3 end = e == 0 ? cap.A : cap.B;
                NVec3 toward = e == 0 ? -fwd : fwd;
                for (int k = 0; k < Seg / 2; k++)
                {
                    float b0 = k * Mathf.PI / Seg, b1 = (k + 1) * Mathf.PI / Seg;
                    NVec3 p = end + o * Mathf.Cos(b0) + toward * (Mathf.Sin(b0) * r);
                    NVec3 q = end + o * Mathf.Cos(b1) + toward * (Mathf.Sin(b1) * r);
                    Line(World(p, scale, a), World(q, scale, a), c);
                }
            }
        }
    }
}
