using System.Net.NetworkInformation;

namespace PadWin;

/// <summary>
/// Keeps the firewall reading current while the UI is open. There is no event for a rule being
/// added, so the check runs on a timer as well as whenever the network changes.
/// </summary>
internal static class NetworkWatch
{
    private static readonly object Gate = new();
    /// <summary>
    /// Requests coalesce, so a burst of network events and timer ticks runs the firewall probe
    /// without piling up.
    /// </summary>
    private static readonly CoalescingRunner Probe = new("setup network check",
        () => Report(SetupRules.Network(SetupProbes.Firewall())));
    private static SetupStatus? _current;
    private static System.Threading.Timer? _timer;

    public static SetupStatus? Current { get { lock (Gate) return _current; } }

    /// <summary>Whether the tablets should be prodded back out: there is a problem to fix.</summary>
    public static bool KeepsTabletsOut => SetupRules.KeepsTabletsOut(Current);

    /// <summary>Raised when the reading changes, on a thread the listeners must make safe.</summary>
    public static event Action<SetupStatus>? Changed;

    public static void Start()
    {
        lock (Gate)
        {
            // A second Start is ignored, which also keeps the network handlers from being added
            // twice.
            if (_timer is not null) return;
            // Due time 0 takes a first reading at once, then every minute.
            _timer = new System.Threading.Timer(_ => Refresh(), null, 0, 60_000);
        }
        NetworkChange.NetworkAddressChanged += (_, _) => Refresh();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Refresh();
    }

    public static void Refresh() => Probe.Request();

    public static void Report(SetupStatus network)
    {
        // Only the network reading is tracked here.
        if (network.Item != default) return;

        lock (Gate)
        {
            // An unchanged reading is dropped, so listeners and the console only hear real
            // changes.
            if (_current is { } current
                && current.State == network.State
                && current.Message == network.Message
                && current.Args.SequenceEqual(network.Args)) return;
            _current = network;
        }
        Console.WriteLine($"[setup] network: {network.State} ({network.Message})");
        // Raised outside the lock, so a listener that reads Current cannot deadlock.
        Changed?.Invoke(network);
    }

    /// <summary>Waits for the first reading, for at most <paramref name="timeout"/>.</summary>
    public static async Task<SetupStatus?> FirstAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        // Polls every 100 ms; returns null if no reading arrives before the deadline.
        while (Current is null && DateTime.UtcNow < until)
            await Task.Delay(100);
        return Current;
    }
}
