/*
 * Reports whether a byte equals the value of any MsgType enum member.
 */
namespace Brarafen.Core;

public static class MsgTypes
{
    public static bool IsKnown(byte b) => Known.Contains(b);

    private static readonly HashSet<byte> Known = Enum.GetValues<MsgType>()
        .Select(t => (byte)t).ToHashSet();
}
