using System.Collections.Immutable;
using LANVORIO.Core;

namespace LANVORIO.Formats;

/// <summary>
/// What an entity looks like: its parts, its appearance and the appearances it offers, its entity
/// class and its door settings.
/// </summary>
public sealed record EntityVisual(
    ImmutableArray<EntityPart> Parts,
    string Appearance,
    ImmutableArray<string> Appearances,
    string EntityClass,
    DoorSettings Door);
