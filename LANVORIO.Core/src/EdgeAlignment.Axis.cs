using System.Numerics;

namespace LANVORIO.Core;

public static partial class EdgeAlignment
{
    /// <summary>The model's local X axis laid flat on the view's horizontal plane (Y up) and
    /// normalised; null when that axis stands nearly upright.</summary>
    static Vector3? HorizontalAxis(Matrix4x4 model)
    {
        var axis = new Vector3(model.M11, 0f, model.M13);
        var length = axis.Length();
        return length < 1e-3f * new Vector3(model.M11, model.M12, model.M13).Length() || length < 1e-6f
            ? null : axis / length;
    }
}
