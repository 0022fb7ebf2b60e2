/*
 * Turns the text output of the adb device listing into records, each holding a serial, a state and
 * an optional model, and gives each record a readable name.
 */
namespace PadWin;

/// <summary>
/// One row from "adb devices -l".
/// </summary>
public sealed record AdbDevice(string Serial, string State, string? Model) {

    /// <summary>
    /// For example, a model of "Pixel_7" shows as "Pixel 7". A null or blank model falls back to
    /// the serial.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Model) ? Model.Replace('_', ' ') : Serial;

    /// <summary>
    /// Null or empty input yields an empty list. Blank lines, the header, lines starting with '*'
    /// and lines with fewer than two tokens are skipped.
    /// </summary>
    public static IReadOnlyList<AdbDevice> Parse(string output) {
        var devices = new List<AdbDevice>();
        if (string.IsNullOrEmpty(output)) {
            return devices;
        }
        var lines = output.Split('\n');
        foreach (var raw in lines) {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("List of devices", StringComparison.Ordinal) ||
                line.StartsWith('*')) {
                continue;
            }
            var tok = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (tok.Length < 2) {
                continue;
            }
            // Only tokens after the serial and state are searched. The first "model:" token wins,
            // and its prefix is stripped.
            string? model = tok.Skip(2).FirstOrDefault(t => t.StartsWith("model:", StringComparison.Ordinal));
            model = model?["model:".Length..];
            devices.Add(new AdbDevice(tok[0], tok[1], model));
        }
        return devices;
    }
}
