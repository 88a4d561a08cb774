using GaldaLix.Shared;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaldaLix.Client
{
    /// <summary>
    /// The drivable truck's visual (`TruckSim`): the wreck model, or a box fallback, with a
    /// hub and a spin transform per wheel and a transform per seat. The model's own
    /// `WHEEL_FL/FR/RL/RR` parts are hidden and copied under the spin transforms, so they
    /// roll with the truck.
    /// </summary>
    public sealed class TruckRig
    {
        public GameObject Root;
        /// <summary>Where the players sit.</summary>
        public Transform[] Seats;
        /// <summary>Per wheel: the hub, the spin transform under it, and its spin angle, degrees.</summary>
        public readonly Transform[] Hub = new Transform[4];
        public readonly Transform[] Spin = new Transform[4];
        public readonly float[] SpinAngle = new float[4];
    }

    public static class TruckModels
    {
        static readonly string[] WheelNames = { "WHEEL_FL", "WHEEL_FR", "WHEEL_RL", "WHEEL_RR" };

        public static TruckRig Build(Transform parent, ArtLibrary lib, Material fallback)
        {
            var rig = new TruckRig { Root = new GameObject("Truck") };
            rig.Root.transform.SetParent(parent, false);

            Vec3 o = TruckSim.ModelOffset;
            var off = new Vector3(o.X, o.Y, o.Z);

            ModelEntry m = WreckArt.Model(lib, WreckShapes.Truck.Asset);
            var wheels = new Transform[4];

            if (m != null)
            {
                var tree = ModelSpawn.Place(m, rig.Root.transform, off, Quaternion.identity, Vector3.one, ModelSpawn.PropLods, true);
                foreach (Transform t in tree.GetComponentsInChildren<Transform>(true))
                    for (int i = 0; i < 4; i++)
                        if (string.Equals(t.name, WheelNames[i], System.StringComparison.OrdinalIgnoreCase))
                        {
                            wheels[i] = t;
                            t.gameObject.SetActive(false); // its copy under the hub does the rolling
                        }
            }
            else
            {
                // Fallback: a box body, on the primitive wreck.
                var b = new MeshBuilder();
                foreach (WreckBox box in WreckShapes.Truck.Boxes)
                    b.Box(new Vector3((box.X0 + box.X1) * 0.5f, (box.Y0 + box.Y1) * 0.5f, (box.Z0 + box.Z1) * 0.5f) + off,
                          new Vector3(box.X1 - box.X0, box.Y1 - box.Y0, box.Z1 - box.Z0) * 0.98f, new Color32(0x6E, 0x50, 0x37, 0xFF));
                var go = new GameObject("Body");
                go.transform.SetParent(rig.Root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("truck fallback");
                go.AddComponent<MeshRenderer>().sharedMaterial = fallback;
            }

            // A hub at each wheel, with the wheel mesh under a Spin that does the rolling.
            float r = 0.414f;
            for (int i = 0; i < 4; i++)
            {
                Vec3 p = TruckSim.Tuning.Wheels[i];
                var hub = new GameObject("Hub " + i).transform;
                hub.SetParent(rig.Root.transform, false);
                hub.localPosition = new Vector3(p.X, p.Y - (0.19f), p.Z); // pivot at the wheel centre
                var spin = new GameObject("Spin").transform;
                spin.SetParent(hub, false);
                if (wheels[i] != null) WreckArt.Copy(wheels[i], spin, Vector3.zero);
                else
                {
                    var b = new MeshBuilder();
                    b.Box(Vector3.zero, new Vector3(0.30f, r * 2f, r * 2f), new Color32(30, 30, 30, 0xFF));
                    var go = new GameObject("Wheel");
                    go.transform.SetParent(spin, false);
                    go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh("truck wheel fallback");
                    go.AddComponent<MeshRenderer>().sharedMaterial = fallback;
                }
                rig.Hub[i] = hub;
                rig.Spin[i] = spin;
            }

            // Where the truck's driver and passengers sit.
            Vec3[] seats = TruckSim.Def.Seats;
            rig.Seats = new Transform[seats.Length];
            for (int i = 0; i < seats.Length; i++)
            {
                var t = new GameObject("Seat " + i).transform;
                t.SetParent(rig.Root.transform, false);
                t.localPosition = new Vector3(seats[i].X, seats[i].Y, seats[i].Z);
                rig.Seats[i] = t;
            }
            return rig;
        }

        /// <summary>The centre of wheel `i` for a given suspension length.</summary>
        public static Vector3 WheelCentre(int i, float length)
        {
            Vec3 p = TruckSim.Tuning.Wheels[i];
            return new Vector3(p.X, p.Y - (length - 0.414f), p.Z);
        }
    }
}
