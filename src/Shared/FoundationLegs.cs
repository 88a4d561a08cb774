namespace GaldaLix.Shared
{
    // The per-cell envelope of a foundation's terrain columns.
    public struct FoundationLegs
    {
        public bool Solid;
        public float Bottom, GroundMin;
        // Each foot's length.
        public float Foot0, Foot1, Foot2, Foot3;

        public float Foot(int i) => i switch { 2 => Foot2, 1 => Foot1, 0 => Foot0, _ => Foot3 };
    }

    // A stairs' climb box: R is the run axis, F the across axis.
    public readonly struct StairBox
    {
        public readonly float R0, R1, F0, F1, Top;
        public StairBox(float r0, float r1, float f0, float f1, float top)
        {
            R0 = r0; R1 = r1; F0 = f0; F1 = f1; Top = top;
        }
    }
}
