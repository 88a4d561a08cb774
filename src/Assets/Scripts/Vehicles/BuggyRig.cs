using UnityEngine;

namespace GaldaLix.Client
{
    /// Runtime-built buggy geometry and the handles the vehicle script animates.
    public sealed class BuggyRig
    {
        public GameObject Root;
        public Transform SteeringWheel;
        public readonly Transform[] Hub = new Transform[4], Knuckle = new Transform[4], Spin = new Transform[4],
            Lower = new Transform[4], Upper = new Transform[4], Shock = new Transform[4];
        public readonly Vector3[] LowerPivot = new Vector3[4], UpperPivot = new Vector3[4], ShockMount = new Vector3[4];
        public readonly float[] SpinAngle = new float[4];
        public float ArmLength;
        public Renderer BrakeLights;

        /// Seat anchors.
        public Transform[] Seats;
    }

    /// A seat with its foot and hand anchors and the fitting values for it.
    public sealed class SeatFit
    {
        public Transform Seat;
        public Transform FootL, FootR, HandL, HandR;
        public float Surface, ToeUp, Recline;
    }

    /// Runtime-built copter: main and tail rotors, their discs, the stick and the seats.
    public sealed class CopterRig
    {
        public GameObject Root;
        public Transform Rotor, TailRotor, Stick;
        public Renderer Disc, TailDisc;
        public Material DiscMat;
        public float RotorAngle, TailAngle;
        public Transform[] Seats;
    }
}
