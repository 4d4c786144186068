// Stand-in for the Electron 45.5.0 runtime (runtime/electron.exe), which can't be had here:
// it runs no game, it prints the app folder it was given, its working folder and the D2S_ values, and exits 0.
using System;
using System.IO;

internal static class Electron
{
    private static int Main(string[] args)
    {
        Console.WriteLine("app: " + string.Join(" ", args));
        Console.WriteLine("cwd: " + Directory.GetCurrentDirectory());
        foreach (string name in new[] { "D2S_USER_DATA", "D2S_UPDATE_URL", "D2S_REPORT_URL" })
        {
            Console.WriteLine(name + "=" + Environment.GetEnvironmentVariable(name));
        }
        return 0;
    }
}
