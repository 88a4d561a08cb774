/*
 * Sound categories; None is 0, the value a zeroed field holds.
 */
namespace GaldaLix.Client
{
    public enum SoundCat : byte { None, Step, Shot, Gather, Build, Vehicle, Animal, Predator }
}
