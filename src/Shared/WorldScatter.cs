using System;

namespace GaldaLix.Shared
{
    /// <summary>
    /// One authored monument exhibit: a pedestal showing a model or a creature,
    /// with a caption.
    /// </summary>
    public sealed class Exhibit
    {
        public int Number;
        public string Name;                              // the player-facing name
        public string Desc;                              // optional description line
        public string Group;                             // display group
        public ExhibitType Type;
        public int A;
        public int B;
        public bool Birch;
        public float X;                                  // the footprint's centre
        public float Z;
        public float Yaw;
        public float LabelY;
        public bool Small;                               // the smaller pedestal size
    }
}
