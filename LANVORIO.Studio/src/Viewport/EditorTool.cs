namespace LANVORIO.Studio.Viewport;

// Which direct-manipulation tool owns the drag, mirroring Blender's G/R/S. Move = G
// (translate); Rotate = R; Scale = S. Select is the pointer tool.
public enum EditorTool { Select, Move, Rotate, Scale, Place, Road, Element, Traffic, Elevator, Terrain, Note }
