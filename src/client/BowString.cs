using UnityEngine;

namespace GaldaLix.Client;

// Keeps both string ends on the limb tips while the limbs bend.
public sealed class BowString : MonoBehaviour
{
    public Transform Root;

    void LateUpdate() => WeaponModels.SpanString(Root);
}
