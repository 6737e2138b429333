// Stands in for the game's installation: `dotnet run --project stubs/GameInstall -- DIR` writes a small synthetic
// install into DIR (see GameInstall).
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: GameInstall DIR");
    return 2;
}
LANVORIO.Stubs.GameInstall.Write(args[0]);
Console.WriteLine($"Game install written to {Path.GetFullPath(args[0])}");
return 0;
