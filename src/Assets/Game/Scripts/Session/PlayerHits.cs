/*
 * Set, nested in PlayerHits, bundles a HitCapsule array with an anchor point, a centre and a
 * radius.
 */
using System.Numerics;

namespace GaldaLix.Shared
{
    public static partial class PlayerHits
    {
        private sealed class Set
        {
            public HitCapsule[] Caps;
            public Vector3 Anchor;
            public Vector3 Centre;
            public float Radius;
        }
    }
}
