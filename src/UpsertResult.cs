/*
 * Lists three outcomes an upsert can report: accepted, stale, or invalid.
 */
namespace PadWin;

public enum UpsertResult
{
    Accepted,
    Stale,
    Invalid,
}
