/*
 * Loads the game's Oodle compression DLL into WolvenKit once per process and turns Oodle
 * compression on. The path is checked outside the lock; inside it, the same path returns early and
 * any other path throws.
 */
using System;
using System.IO;
using System.Reflection;
using WolvenKit.Core.Compression;

namespace LANVORIO.Formats;

public static class OodleBootstrap
{
    private static readonly object Gate = new object();
    public static string? LoadedPath { get; private set; }

    public static void LoadFromGame(string gameDirectory)
    {
        string dll = Path.GetFullPath(Path.Combine(gameDirectory, "bin", "x64", "oo2ext_7_win64.dll"));
        if (!File.Exists(dll))
            throw new FileNotFoundException(
                "Select a Cyberpunk 2077 installation containing bin/x64/oo2ext_7_win64.dll.",
                dll);

        lock (Gate)
        {
            if (LoadedPath == dll)
                return;
            if (LoadedPath != null)
                throw new InvalidOperationException(
                    "Restart LANVORIO before changing the loaded Oodle installation.");

            // GetType with true throws if the named loader type is absent from WolvenKit's
            // assembly.
            Type type = typeof(Oodle).Assembly.GetType("WolvenKit.Core.Compression.OodleLib", true)!;
            MethodInfo method = type.GetMethod("Load", BindingFlags.Public | BindingFlags.Static)
                ?? throw new NotSupportedException(
                    "The pinned WolvenKit Oodle loader has changed.");
            // A false or non-bool result throws before LoadedPath is set, so a later call can
            // retry.
            if (method.Invoke(null, new object[] { dll }) is not bool loaded || !loaded)
                throw new InvalidOperationException("Could not load the game's Oodle DLL.");

            CompressionSettings.Get().UseOodle = true;
            LoadedPath = dll;
        }
    }
}
