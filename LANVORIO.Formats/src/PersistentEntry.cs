/*
 * Pairs a 64-bit identifier with a WolvenKit RED4 state value.
 */
using WolvenKit.RED4.Types;

namespace LANVORIO.Formats;

public sealed record PersistentEntry(ulong Id, IRedType State);
