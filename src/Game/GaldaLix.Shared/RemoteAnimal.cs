using System.Collections.Generic;

namespace GaldaLix.Shared
{
    /// <summary>A client's picture of one animal: the server's samples, and where it is drawn
    /// now, interpolated between them by GameClient.</summary>
    public sealed class RemoteAnimal
    {
        public int Id;
        public AnimalKind Kind;
        public float X, Y, Z, Yaw;
        public AnimalState State;
        public byte Flags;
        public float Health;
        public bool Visible;
        public double LastSeen;
        public readonly List<Sample> Samples = new List<Sample>(12);

        // The body's solids where it last stood, and whether they are in the world now.
        public Solid[] Solids;
        public bool SolidsIn;

        public bool Dead => State == AnimalState.Dead || (Flags & AnimalFlags.Dead) != 0;
        public bool Knocked => (Flags & AnimalFlags.Knocked) != 0;
        public bool Limping => (Flags & AnimalFlags.Limping) != 0;
        public bool Male => (Flags & AnimalFlags.Male) != 0;

        public struct Sample
        {
            public double Time;
            public float X, Y, Z, Yaw;
            public AnimalState State;
            public byte Flags;
        }
    }
}
