namespace PadWin;

/// <summary>Windows build numbers the program compares against.</summary>
public static class WindowsBuild
{
    /// <summary>The oldest supported build (19041, Windows 10 2004).</summary>
    public const int Minimum = 19041;
    /// <summary>Windows 10 1809 (17763).</summary>
    public const int Windows10_1809 = 17763;
    /// <summary>Windows 10 1903 (18362).</summary>
    public const int Windows10_1903 = 18362;
    /// <summary>Windows 10 2004 (19041).</summary>
    public const int Windows10_2004 = 19041;
    /// <summary>Windows 10 22H2 (19045).</summary>
    public const int Windows10_22H2 = 19045;
    /// <summary>
    /// Windows Server 2022 (20348).
    /// </summary>
    public const int Server2022 = 20348;
    /// <summary>Windows 11 (22000).</summary>
    public const int Windows11 = 22000;
    /// <summary>Windows 11 24H2 (26100).</summary>
    public const int Windows11_24H2 = 26100;
}
