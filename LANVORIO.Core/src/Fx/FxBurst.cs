/*
 * Immutable record struct holding one burst's time, count, time range and repeat.
 */
namespace LANVORIO.Core.Fx;

public readonly record struct FxBurst(
    float Time,
    int Count,
    float TimeRange,
    float Repeat);
