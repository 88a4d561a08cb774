namespace GaldaLix.Client
{
    public enum BuildSkin : byte
    {
        Cabin = 0,
        Planks = 1,
        Auto = Cabin,   // the default look: cabin logs for straw and wood, set grades above them
    }
}
