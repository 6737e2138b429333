using System.Numerics;
using LANVORIO.Core;

namespace LANVORIO.Studio.Viewport;

/// <summary>A note as the viewport draws it: a saved unresolved note, or the draft being placed.</summary>
public sealed record NoteMark(int Number, NoteKind Kind, Vector3[] Points, string Text, bool Draft, bool Selected);
