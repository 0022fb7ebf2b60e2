/*
 * Holds one shared lowercase string constant whose value is "windows".
 */
namespace PadWin;

public static class Host
{
    public const string Windows = "windows";
}
