namespace LANVORIO.Formats;

public sealed partial class GameArchiveIndex : IDisposable
{
}
