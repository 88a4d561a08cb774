namespace GaldaLix.Shared
{
    // One placed part, keyed by its id.
    public sealed class Structure
    {
        public int Id;
        public StructureKind Kind;
        public int Cx, Cz;      // centre cell
        public byte Edge;       // edge index for edge kinds
        public byte Level;      // storey above ground
        public BuildGrade Grade;
        public float X, Y, Z;   // world position
        public float Hp;
        public int Owner;

        // Doors: whether they are currently open.
        public bool Open;
        public byte Lock;
        public double EditUntil;

        public Solid Solid; // the main solid
        // Every solid this structure owns.
        public Solid[] Solids;
        // Which sides a roof meets another roof on, plus its corner bits.
        public int Join;

        // A variant of the kind's build.
        public byte Variant;

        public int Stability = 100;
    }
}
