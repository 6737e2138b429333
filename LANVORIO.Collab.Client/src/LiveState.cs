/*
 * Four connection phases, each pinned to an explicit numeric value.
 */
#nullable enable
namespace LANVORIO.Collab.Client;

public enum LiveState
{
    Connecting = 0,
    Live = 1,
    Reconnecting = 2,
    Ended = 3,
}
