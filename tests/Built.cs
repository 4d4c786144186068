/*
 * Provides the tests' shared helpers. It keeps a scratch tree under the temp folder, hands out one
 * new folder per request and writes files into them. It also starts a program under mono and
 * returns its exit code, standard output and trimmed standard error. The setup executable is
 * loaded once, so tests can call its private static methods by name through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

// The built programs, run by mono as their users would, and the setup's own methods reached by reflection.
internal static class Built {
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string SetupExe = Path.Combine(Folder, "Survival-Prime-Evil-HD-Pilot-Setup.exe");
    /// <summary>
    /// LoadFrom runs in the type initialiser, so if the setup executable is absent, the first use
    /// of any Built member fails.
    /// </summary>
    public static readonly Assembly SetupAssembly = Assembly.LoadFrom(SetupExe);

    public const string BaseGameCheck = "This installer requires D2 Survivors 2026.1130.1 (build 20261130.1).";
    public const string OurGame = "{\"name\":\"survival-prime-evil\"}";
    private static readonly string Scratch = Path.Combine(Path.GetTempPath(), "spe-tests");

    static Built() {
        // Runs once per test process, before the first NewFolder, so folders left by an earlier
        // run are cleared while this run's tests share the tree.
        if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
    }

    public static string NewFolder() {
        string path = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Write(string folder, string name, string text) {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public static Tuple<int, string, string> Run(string exe, params string[] args) {
        // Each argument is wrapped in double quotes, so a path with spaces reaches the program as
        // one argument.
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\""))) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using (var process = Process.Start(info)) {
            // Standard error is drained asynchronously while standard output is read to the end,
            // so a process that fills one pipe cannot stall waiting on the other.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output, error.Result.Trim());
        }
    }

    // The silent install of a made-up package, which no install gets past the base-game check with.
    public static Tuple<int, string, string> Install(string folder) {
        string package = Write(NewFolder(), "app.asar", "not the supported package");
        return Run(SetupExe, "--install", package, folder);
    }

    public static object Call(string method, params object[] args) {
        try {
            return SetupAssembly.GetType("Setup").GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
        } catch (TargetInvocationException ex) {
            // Rethrowing the inner exception lets Assert.Throws match the setup's own exception
            // type rather than the reflection wrapper.
            throw ex.InnerException;
        }
    }
}
