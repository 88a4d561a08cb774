/*
 * Holds a smelter's fuel, heat time and loot settings, plus its heat and running state.
 */
namespace GaldaLix.Shared;

public sealed class SmelterProfile
{
    public string Name;
    public LootTable Loot;
    public int FuelPerRun = 2;
    public float HeatSeconds = 75f;
}

public sealed class SmelterState
{
    public float Heat;
    public bool Running;
}
