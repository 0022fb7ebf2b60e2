namespace PadWin;

/// <summary>A keyboard layout that maps characters, virtual keys and scan codes.</summary>
public interface IKeyLayout
{
    short VkKeyScan(char ch);

    ushort ScanFromVk(ushort vk);

    ushort VkFromScan(ushort scan);

    /// <summary>
    /// Returns a string because one key can yield no character or several.
    /// </summary>
    string Translate(ushort vk, ushort scan, bool shift, bool capsLock);

    string Name { get; }
}
