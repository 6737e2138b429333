using System.Numerics;
using LANVORIO.Core;
using LANVORIO.Render;

namespace LANVORIO.Studio.Session;

internal sealed partial class StudioSession
{
    /// <summary>Queues a placed light for the night preview, on the terms effect lights get:
    /// dropped when its sphere ends more than 150 units from the eye, colour scaled by intensity.
    /// A spot shines along its forward axis between its inner and outer angles.</summary>
    private void AddPreviewLight(Vector3 position, Quaternion rotation, ElementProperties properties)
    {
        var view = Coordinates.GameToView(position);
        var distance = Vector3.Distance(view, Camera.Eye);
        if (distance - properties.Radius > 150) return;
        var spot = properties.LightType == LightKind.Spot;
        _lightScratch.Add((distance, new D3DRenderer.PreviewLight
        {
            Position = view, Radius = properties.Radius,
            Color = properties.Color * (properties.Intensity / 45),
            Direction = spot ? Coordinates.GameToView(Vector3.Transform(Vector3.UnitY, rotation)) : Vector3.UnitY,
            CosOuter = spot ? MathF.Cos(properties.OuterAngle * MathF.PI / 180) : -1,
            CosInner = spot ? MathF.Cos(properties.InnerAngle * MathF.PI / 180) : 1,
        }));
    }
}
