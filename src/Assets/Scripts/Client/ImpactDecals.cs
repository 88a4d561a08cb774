using UnityEngine;
using UnityEngine.Rendering;
using GaldaLix.Shared;

namespace GaldaLix.Client {
/// <summary>
/// Flat impact marks that stay put: one mesh, one draw, 64 marks that recycle.
///
/// Marks sit 6mm off the surface rather than being projected in, which needs no blend
/// shaders or render targets. The 6mm lift means they never Z-fight the wall.
///
/// Marks land here with a surface look; where no look is given, the surface is
/// resolved locally by <see cref="ImpactSurfaces"/>.
/// </summary>
public sealed class ImpactDecals {
	/// <summary>Enough to cover a fire fight's misses inside a few seconds. Old marks
	/// recycle and fade first, so this is a cap on the peak, not how long marks last.</summary>
	const int Capacity = 64;

	struct D { public Vector3 Pos, N, T; public float Size, Age; public int Tile; public Color Col; }
	readonly D[] _d = new D[Capacity];
	readonly RingSlots _slots = new RingSlots(Capacity);
	readonly Mesh _mesh;
	readonly Material _mat;
	readonly Vector3[] _v = new Vector3[Capacity * 4];
	readonly Vector3[] _n = new Vector3[Capacity * 4];
	readonly Vector2[] _uv = new Vector2[Capacity * 4];
	readonly Color[] _c = new Color[Capacity * 4];
	readonly int[] _tri = new int[Capacity * 6];

	public ImpactDecals() {
		// CinderDecal sits in Preloaded Shaders: a project shader that no scene material uses is
		// stripped from the build and every decal renders magenta.
		_mat = new Material(Resources.Load<Shader>("CinderDecal")) {
			name = "fx decals", renderQueue = 2950
		};
		_mat.SetTexture("_MainTex", FxTextures.Decals);
		_mesh = new Mesh { name = "fx decals" };
		_mesh.MarkDynamic();
		// The index buffer never changes, so it is built once.
		for (int i = 0; i < Capacity; i++) {
			int v = i * 4, t = i * 6;
			_tri[t] = v; _tri[t + 1] = v + 1; _tri[t + 2] = v + 2;
			_tri[t + 3] = v; _tri[t + 4] = v + 2; _tri[t + 5] = v + 3;
		}
		// Position moves with the camera, so culling against these geometry bounds would pop
		// at a screen edge a few metres off - Update sets the real bounds every frame.
		_mesh.vertices = _v; _mesh.normals = _n; _mesh.uv = _uv; _mesh.colors = _c;
		_mesh.triangles = _tri;
	}

	public int Count { get { return _slots.Count; } }

	/// <summary>A mark at <paramref name="at"/> with a measured or probed surface. A mark on the same
	/// tile within a fifth of its size means the same strike echoed, and the existing one is recycled.</summary>
	public void Add(DecalLook look, Vector3 at, Vector3 normal, float size, Color tint) {
		if (look == DecalLook.None || normal.sqrMagnitude < 1e-6f) return;
		normal.Normalize();
		int tile;
		switch (look) {
		case DecalLook.WoodHole: tile = 1; break;
		case DecalLook.MetalHole: tile = 2; break;
		case DecalLook.Blood: tile = Random.value < 0.5f ? 3 : 5; break;
		case DecalLook.Scuff: tile = Random.value < 0.5f ? 4 : 7; break;
		default: tile = Random.value < 0.5f ? 0 : 6; break;
		}
		for (int i = 0; i < _d.Length; i++) {
			if (!_slots.InUse(i)) continue;
			Vector3 dd = _d[i].Pos - at;
			if (dd.sqrMagnitude < size * size * 0.04f && _d[i].Tile == tile) _slots.Release(i);
		}
		int s = _slots.Take();
		// The mark's tangent: any vector that isn't the normal itself, crossed with it.
		Vector3 seed = Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward;
		Vector3 tan = Vector3.Cross(normal, seed).normalized;
		// A random roll per mark, so a row of them doesn't read as one mark printed in a row.
		tan = Quaternion.AngleAxis(Random.Range(0f, 360f), normal) * tan;
		_d[s] = new D {
			Pos = at + normal * 0.006f, N = normal, T = tan,
			Size = size * Random.Range(0.85f, 1.2f), Age = 0f, Tile = tile, Col = tint
		};
	}

	public void Update(float dt, Vector3 eye) {
		int live = 0;
		for (int i = 0; i < _d.Length; i++) {
			int v = i * 4;
			if (!_slots.InUse(i)) { Hide(v); continue; }
			ref D d = ref _d[i];
			d.Age += dt;
			float a = ImpactLooks.DecalAlpha(d.Age, 45f, 6f);
			if (a <= 0f) { _slots.Release(i); Hide(v); continue; }
			live++;
			Vector3 b = Vector3.Cross(d.N, d.T);
			float h = d.Size * 0.5f;
			Vector3 tx = d.T * h, ty = b * h;
			_v[v] = d.Pos - tx - ty; _v[v + 1] = d.Pos - tx + ty;
			_v[v + 2] = d.Pos + tx + ty; _v[v + 3] = d.Pos + tx - ty;
			_n[v] = _n[v + 1] = _n[v + 2] = _n[v + 3] = d.N;
			Rect t = FxTextures.DecalTile(d.Tile);
			_uv[v] = new Vector2(t.xMin, t.yMin); _uv[v + 1] = new Vector2(t.xMin, t.yMax);
			_uv[v + 2] = new Vector2(t.xMax, t.yMax); _uv[v + 3] = new Vector2(t.xMax, t.yMin);
			Color c = d.Col;
			c.a *= a;
			// Drying blood darkens a little before it has gone entirely.
			if (d.Tile == 3 || d.Tile == 5) {
				float dry = Mathf.Clamp01(d.Age / 20f);
				c.r *= 1f - 0.4f * dry; c.g *= 1f - 0.3f * dry;
			}
			_c[v] = _c[v + 1] = _c[v + 2] = _c[v + 3] = c;
		}
		if (live == 0) return;
		_mesh.vertices = _v; _mesh.normals = _n; _mesh.uv = _uv; _mesh.colors = _c;
		// Every mark is within a few hundred metres and the bounds only matter for culling.
		_mesh.bounds = new Bounds(eye, Vector3.one * 4000f);
		Graphics.DrawMesh(_mesh, Matrix4x4.identity, _mat, 0);
	}

	void Hide(int v) {
		_v[v] = _v[v + 1] = _v[v + 2] = _v[v + 3] = Vector3.zero;
		_c[v] = _c[v + 1] = _c[v + 2] = _c[v + 3] = new Color(0, 0, 0, 0);
	}
}

/// <summary>What an impact landed ON, and the surface it has.</summary>
public static class ImpactSurfaces {
	/// <summary>The look a solid's material gives a hit.</summary>
	public static SurfaceKind OfSolid(GameClient c, Solid s) {
		if (s == null) return SurfaceKind.Dirt;
		switch (s.Kind) {
		case SolidKind.Node: {
			NodeSpawn n;
			NodeKind k = c.Nodes.TryGetValue(s.EntityId, out n) ? n.Kind : NodeKind.Stone;
			return k == NodeKind.Tree || k == NodeKind.Bush ? SurfaceKind.Wood : SurfaceKind.Stone;
		}
		case SolidKind.Monument: {
			MonMat m = (MonMat)s.Tag;
			return m == MonMat.Wood || m == MonMat.Cardboard ? SurfaceKind.Wood
				: (int)m <= 2 || m == MonMat.Plaster || m == MonMat.Sandbag || m == MonMat.Barrier ? SurfaceKind.Stone
				: SurfaceKind.Metal;
		}
		case SolidKind.Prop: {
			PropMat m = (PropMat)s.Tag;
			return m == PropMat.Concrete || m == PropMat.Sandbag || m == PropMat.Rock ? SurfaceKind.Stone
				: m == PropMat.Planks || m == PropMat.DarkPlanks || m == PropMat.Log ? SurfaceKind.Wood
				: SurfaceKind.Metal;
		}
		case SolidKind.Structure: {
			Structure st;
			if (!c.Structures.All.TryGetValue(s.EntityId, out st))
				return SurfaceKind.Wood;
			if (!StructureDefs.IsGraded(st.Kind))
				return st.Kind == StructureKind.Barrel || st.Kind == StructureKind.FuelBarrel
					? SurfaceKind.Metal : SurfaceKind.Wood;
			return st.Grade == BuildGrade.Straw || st.Grade == BuildGrade.Wood ? SurfaceKind.Wood
				: st.Grade == BuildGrade.Stone ? SurfaceKind.Stone : SurfaceKind.Metal;
		}
		case SolidKind.Vehicle:
			return SurfaceKind.Vehicle;
		}
		return SurfaceKind.Stone;
	}

	/// <summary>What ground is under a point, for a shot that hit it or a step that landed there.</summary>
	public static SurfaceKind GroundAt(GroundMap g, float x, float z) {
		if (g == null) return SurfaceKind.Grass;
		float water = g.Sample(g.Sand, x, z) + g.Sample(g.Damp, x, z);
		float rock = g.Sample(g.Rock, x, z);
		float bare = g.Sample(g.Dirt, x, z) + g.Sample(g.Forest, x, z) * 0.8f;
		return ImpactLooks.Ground(water, rock, bare, g.SampleGrass(x, z));
	}

	static bool VehicleNear(GameClient c, Vector3 p) {
		foreach (var v in c.Vehicles.Values) {
			float dx = v.State.Pos.X - p.x, dy = v.State.Pos.Y - p.y, dz = v.State.Pos.Z - p.z;
			if (dx * dx + dy * dy + dz * dz < 4.5f * 4.5f) return true;
		}
		return false;
	}

	/// <summary>
	/// Where a point fired along <paramref name="dir"/> ended, and what a decal there should look
	/// like. The contact point is re-probed along the shot and the normal tips with what was hit,
	/// so a mark lands ON a box at its own face instead of in mid-air off it.
	/// </summary>
	public static SurfaceKind Resolve(GameClient c, GroundMap g, FxKind kind, ref Vector3 at,
		Vector3 dir, out Vector3 normal) {
		dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.down;
		normal = -dir;
		SurfaceKind what = ImpactLooks.FromFx(kind);
		if (what == SurfaceKind.Flesh) return what;            // bodies answer for themselves
		HeightField hf = c.Field;
		float ground = hf != null ? Swim.SurfaceAt(hf, at.x, at.z) : float.NaN;
		bool groundShot = kind == FxKind.BulletDirt || kind == FxKind.ArrowStick;
		Solid hit = null;
		if (c.World != null && Probe(c.World, at - dir * 0.6f, dir, 1.4f, out var p, out hit)) {
			Vector3 side = Mathf.Abs(dir.y) < 0.95f ? Vector3.up : Vector3.right;
			Vector3 side2 = Vector3.Cross(dir, side).normalized * 0.04f;
			Vector3 side3 = Vector3.Cross(dir, side2).normalized * 0.04f;
			if (Probe(c.World, at - dir * 0.6f + side2, dir, 1.4f, out var p2, out var h2) && h2 == hit
				&& Probe(c.World, at - dir * 0.6f + side3, dir, 1.4f, out var p3, out var h3) && h3 == hit) {
				Vector3 n = Vector3.Cross(p2 - p, p3 - p);
				if (n.sqrMagnitude > 1e-10f) {
					n.Normalize();
					if (Vector3.Dot(n, dir) > 0f) n = -n;
					if (Vector3.Dot(n, -dir) > 0.05f) normal = n;
				}
			}
			at = p;
		}
		if (hit == null && hf != null && (groundShot || kind == FxKind.Drink)) {
			// A hit that produced no collider still lands on the surface underneath it.
			float dhx = hf.Sample(at.x + 0.5f, at.z) - hf.Sample(at.x - 0.5f, at.z);
			float dhz = hf.Sample(at.x, at.z + 0.5f) - hf.Sample(at.x, at.z - 0.5f);
			normal = new Vector3(-dhx, 1f, -dhz).normalized;
		}
		if (kind == FxKind.HitStructure && hit != null) what = OfSolid(c, hit);
		if (hit != null && hit.Kind == SolidKind.Vehicle) what = SurfaceKind.Vehicle;
		// A point below the surface is slid back along the shot onto it, not dropped.
		bool aground = !float.IsNaN(ground) && hit == null
			&& (hf == null || hf.Sample(at.x, at.z) < ground);
		if (aground && at.y < ground) {
			if (dir.y < -0.01f)
				at -= dir * ((ground - at.y) / -dir.y);
			at.y = ground;
			normal = Vector3.up;
		}
		// A named material answers first (see ImpactLooks.Refine).
		return ImpactLooks.Refine(what, at.y, aground ? ground : float.NaN,
			what == SurfaceKind.Metal && hit == null && VehicleNear(c, at), GroundAt(g, at.x, at.z));
	}

	/// <summary>A short ray into the collision world: where it hit and which solid it hit.</summary>
	static bool Probe(CollisionWorld w, Vector3 o, Vector3 d, float len, out Vector3 p, out Solid solid) {
		if (w.Raycast(o.x, o.y, o.z, d.x, d.y, d.z, len, out var r, false, true)) {
			p = new Vector3(r.X, r.Y, r.Z);
			solid = r.Solid;
			return true;
		}
		p = default(Vector3); solid = null;
		return false;
	}
}
}
