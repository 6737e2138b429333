/*
 * Checks a project against the source sectors as they are now and gathers every problem as a
 * readable message, so one run reports them all. Project-level checks run first through
 * EditorDocument.ValidateProject. Then five passes run in a fixed order: source sectors, modified
 * placements, elements, added meshes and roads. An empty result means no pass found anything.
 */
using System.Collections.Immutable;

namespace LANVORIO.Core;

public static class ExportPreparation {
  public const string BendedNodeType = "worldBendedMeshNode";
  /// <summary>
  /// Deleting a node of either of these two types is accepted in Validate even when its placement
  /// cannot be edited.
  /// </summary>
  public static bool IsBended(string nodeType) => nodeType is BendedNodeType or "worldCableMeshNode";

  public static ImmutableArray<string> Validate(ProjectData project, IReadOnlyDictionary<ulong, SectorSnapshot> currentSources) {
    EditorDocument.ValidateProject(project);
    var problems = ImmutableArray.CreateBuilder<string>();
    foreach (var source in project.Sources.Values) {
      // The fingerprint is compared only when the sector is still present, so a missing sector
      // gives one message, not two.
      if (!currentSources.TryGetValue(source.Hash, out var current)) problems.Add("Missing source sector: " + source.Path);
      else if (source.Fingerprint != current.Resource.Fingerprint) problems.Add("Source fingerprint changed: " + source.Path);
    }
    foreach (var (id, edit) in project.Changes.Modified) {
      // An edit whose sector is absent adds no message in this loop.
      if (!currentSources.TryGetValue(edit.Source.Sector.Hash, out var current)) continue;
      // Collision nodes are looked up through Find; every other node type is found by scanning
      // Placements for a matching id.
      SourcePlacement? placement = edit.Source.NodeType == "worldCollisionNode" ? current.Find(id) : current.Placements.FirstOrDefault(p => p.Id == id);
      if (placement is null || placement.Source != edit.Source) {
        problems.Add("Source identity or placement guards changed: " + id);
        continue;
      }
      // Any edit of a non-editable placement is rejected except deleting a bended or cable node.
      if (!placement.CanEdit && !(edit.Deleted && IsBended(placement.Source.NodeType))) { problems.Add($"Unsupported edit: {id}: {placement.Diagnostic}"); continue; }
      if (!edit.DisabledShapes.IsDefaultOrEmpty) {
        var collision = placement.Collision;
        // Disabled entries are shape indices: with 3 shapes, index 3 or more no longer exists.
        if (collision is null || edit.DisabledShapes.Any(i => i >= collision.Shapes.Length)) { problems.Add($"Collision shapes switched off no longer exist: {id}"); continue; }
      }
      // This check runs only when the edit carries a transform, and scale may differ by at most
      // 0.0001 in Euclidean distance.
      if (placement.IsCollisionActor && edit.Transform is { } e && System.Numerics.Vector3.Distance(e.Scale, placement.Transform.Scale) > 0.0001f) problems.Add($"Game collision cannot be scaled: {id}");
    }
    foreach (var element in project.Changes.Elements.Values) {
      if (element.Template is not { } anchor) continue;
      if (!currentSources.TryGetValue(anchor.Sector.Hash, out var current) || !current.Placements.Any(p => p.Source == anchor))
        problems.Add($"Element \"{element.Name}\": its template node changed or is gone ({anchor.ObjectId}).");
    }
    foreach (var mesh in project.Changes.Added.Values) {
      if (mesh.Template is not { } anchor) continue;
      if (!currentSources.TryGetValue(anchor.Sector.Hash, out var current) || !current.Placements.Any(p => p.Source == anchor))
        problems.Add($"Mesh \"{mesh.Name}\": the game node it copies changed or is gone ({anchor.ObjectId}).");
    }
    foreach (var road in project.Changes.Roads.Values) {
      // Cables skip this check; any other road's template must bend along the Y axis.
      if (!road.IsCable && RoadBending.AxisOf(road.Template.Path) != RoadBending.Axis.Y)
        problems.Add($"Road \"{road.Name}\" uses the street-tool shape {System.IO.Path.GetFileNameWithoutExtension(road.Template.Path)}, which the game cannot bend. Choose a road type with game textures for it.");
    }
    return problems.ToImmutable();
  }
}
