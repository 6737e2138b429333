namespace LANVORIO.Core;

/// <summary>
/// Allocation helpers for arrays whose elements are always overwritten before use.
/// </summary>
public static class GeometryArrays
{
    // Small arrays are allocated normally; larger ones skip the runtime's zero-fill and are
    // pinned. Safe only where every element is assigned before it is read.
    public static T[] Allocate<T>(int length)
        where T : unmanaged =>
        length < 512 ? new T[length] : GC.AllocateUninitializedArray<T>(length, pinned: true);
}
