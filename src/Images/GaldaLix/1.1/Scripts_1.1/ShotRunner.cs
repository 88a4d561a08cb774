using GaldaLix.Shared;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

namespace GaldaLix.Client
{
    public sealed partial class ShotRunner : MonoBehaviour
    {
    }
}
