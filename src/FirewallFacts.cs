/*
 * Holds firewall on/off state, allow and block profile counts, and the network category and name.
 */
namespace PadWin;

public sealed record FirewallFacts(
    bool? FirewallOn,
    int AllowProfiles,
    int BlockProfiles,
    NetworkCategory? Category,
    string? NetworkName);
