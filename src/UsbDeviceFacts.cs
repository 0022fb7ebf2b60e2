/*
 * Describes one device by its ID, name and compatible IDs, and classifies it. The vendor ID is
 * parsed from the device ID, and Android detection combines compatible-ID prefixes with a vendor
 * list.
 */
using System.Globalization;

namespace PadWin;

/// <summary>INF-independent traits of one PnP node, usable for identification.</summary>
public sealed record UsbDeviceFacts(
    string DeviceId,
    string? Name,
    IReadOnlyList<string> CompatibleIds,
    bool HasDriver) {

    public static readonly ISet<int> AndroidVendors = new HashSet<int>
    {
        0x18D1, 0x04E8, 0x17EF, 0x2717, 0x22B8, 0x12D1, 0x339B, 0x2A70,
        0x22D9, 0x2D95, 0x0FCE, 0x1004, 0x0B05, 0x2E04, 0x1BBB, 0x19D2,
        0x1949, 0x0E8D, 0x2207, 0x1782,
    };

    public int VendorId {
        get {
            int i = DeviceId.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
            // Reads the four hex digits after "VID_", ignoring case, so "USB\VID_18D1&PID_..."
            // gives 0x18D1. The result is -1 when the marker is absent, truncated or not hex.
            return i >= 0 && i + 8 <= DeviceId.Length
                && int.TryParse(DeviceId.AsSpan(i + 4, 4), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out int v)
                ? v : -1;
        }
    }

    /// <summary>
    /// Matching is by case-insensitive prefix, so IDs carrying extra trailing fields still match.
    /// </summary>
    private bool HasCompatible(string id) =>
        CompatibleIds.Any(c => c.StartsWith(id, StringComparison.OrdinalIgnoreCase));

    public bool IsAdbInterface => HasCompatible(@"USB\Class_ff&SubClass_42&Prot_01");

    /// <summary>
    /// MTP or ADB interfaces qualify on their own. The other interface types qualify only when the
    /// vendor is listed, so a vendor of -1 never qualifies through them.
    /// </summary>
    public bool LooksLikeAndroid =>
        HasCompatible(@"USB\MS_COMP_MTP") || IsAdbInterface ||
        (AndroidVendors.Contains(VendorId) && (
            HasCompatible(@"USB\Class_06&SubClass_01&Prot_01") ||
            HasCompatible(@"USB\MS_COMP_RNDIS") ||
            HasCompatible(@"USB\Class_e0&SubClass_01&Prot_03") ||
            HasCompatible(@"USB\Class_02&SubClass_0d")));
}
