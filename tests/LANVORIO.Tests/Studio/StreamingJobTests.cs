/*
 * Checks that starting the studio on the game install makes sectors resident and draws at least
 * one placement that the document also holds.
 */
using Xunit;

namespace LANVORIO.Tests.Studio;

[Collection("Studio")]
public sealed class StreamingJobTests
{
    [Fact]
    public async Task OpeningTheInstallStreamsTheSectorsAroundTheCamera()
    {
        using var studio = await StudioHarness.StartAsync();

        Assert.NotEmpty(studio.Session.Document.ResidentSectors);
        Assert.Contains(studio.View.Renderer.DrawnPlacements, p => studio.Session.Document.TryGetObject(p.Id) is not null);
    }
}
