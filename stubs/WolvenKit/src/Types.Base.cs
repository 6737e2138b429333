// Stand-in for WolvenKit.RED4.Types (base classes): plain property bags with only the properties LANVORIO reads or sets.
using static WolvenKit.RED4.Types.Enums;

namespace WolvenKit.RED4.Types;

public class Box : RedBaseClass { public Vector4 Max { get; set; } = new(); public Vector4 Min { get; set; } = new(); }
public class CColor : RedBaseClass { public CUInt8 Alpha { get; set; } public CUInt8 Blue { get; set; } public CUInt8 Green { get; set; } public CUInt8 Red { get; set; } }
public class CMatrix : RedBaseClass { public Vector4 W { get; set; } = new(); public Vector4 X { get; set; } = new(); public Vector4 Y { get; set; } = new(); public Vector4 Z { get; set; } = new(); }
public class CResource : ISerializable { }
public class EulerAngles : RedBaseClass { public CFloat Pitch { get; set; } public CFloat Roll { get; set; } public CFloat Yaw { get; set; } }
public class FixedPoint : RedBaseClass { public CInt32 Bits { get; set; } }
public class HDRColor : RedBaseClass { public CFloat Alpha { get; set; } public CFloat Blue { get; set; } public CFloat Green { get; set; } public CFloat Red { get; set; } }
public class IScriptable : ISerializable { }
public class ISerializable : RedBaseClass { }
public class QsTransform : RedBaseClass { public Quaternion Rotation { get; set; } = new(); public Vector4 Translation { get; set; } = new(); }
public class Quaternion : RedBaseClass { public CFloat I { get; set; } public CFloat J { get; set; } public CFloat K { get; set; } public CFloat R { get; set; } }
public class Transform : RedBaseClass { public Quaternion Orientation { get; set; } = new(); public Vector4 Position { get; set; } = new(); }
public class Vector2 : RedBaseClass { public CFloat X { get; set; } public CFloat Y { get; set; } }
public class Vector3 : RedBaseClass { public CFloat X { get; set; } public CFloat Y { get; set; } public CFloat Z { get; set; } }
public class Vector4 : RedBaseClass { public CFloat W { get; set; } public CFloat X { get; set; } public CFloat Y { get; set; } public CFloat Z { get; set; } }
public class WorldPosition : RedBaseClass { public FixedPoint X { get; set; } = new(); public FixedPoint Y { get; set; } = new(); public FixedPoint Z { get; set; } = new(); }
public class WorldTransform : RedBaseClass { public Quaternion Orientation { get; set; } = new(); public WorldPosition Position { get; set; } = new(); }
