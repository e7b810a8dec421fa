/*
 * Runs a MarchGame built from the command-line arguments and disposes it afterwards.
 */
using System;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        using var game = new MarchGame(args);
        game.Run();
    }
}

internal sealed class EmbeddedKeys {
    internal static string[] Values;
}
