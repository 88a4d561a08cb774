namespace GaldaLix.Client
{
    public enum BuildSkin : byte
    {
        Cabin = 0,
        Planks = 1,
    }
}
