/*
 * Two one-byte mode sets; each enum's first member is its zero default.
 */
namespace GaldaLix.Client
{
    public enum IndexMode : byte { Wrap, Trigger, Rest }
    public enum ThumbMode : byte { Wrap, Along }
}
