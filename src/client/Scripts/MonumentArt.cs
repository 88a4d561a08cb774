using UnityEngine;
using GaldaLix.Shared;

namespace GaldaLix.Client;

/// <summary>
/// Shared materials for monument art: one material per palette key, shared
/// by every instance, loaded once from Resources/MonumentArt.
/// </summary>
public sealed class MonumentArt : ScriptableObject
{
    static MonumentArt _instance;
    static bool _loaded;

    public static MonumentArt Instance
    {
        get
        {
            if (!_loaded) { _instance = Resources.Load<MonumentArt>("MonumentArt"); _loaded = true; }
            return _instance;
        }
    }

    public Material[] Surfaces;          // the surface palette, indexed by MonMat
    public Material LampGlow;
    public Material WindowGlass;
    public Material Suit, Carrier, Helmet, MaskRubber, Visor, Filter;
    public Material CratePaint;
    public Material Stencil;
    public Material Cardboard, Wrap;
    public Material RackBlue, RackOrange;

    public Material Surface(MonMat m) =>
        Surfaces != null && (byte)m < Surfaces.Length ? Surfaces[(byte)m] : null;
}
