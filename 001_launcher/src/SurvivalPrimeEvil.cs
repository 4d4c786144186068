/*
 * Starts the bundled electron.exe on the game folder beside the executable, passing a profile
 * folder and fixed addresses through the environment, and returns 0 without waiting for it; any
 * exception is shown in an error dialog and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class SurvivalPrimeEvil
{
    [STAThread]
    private static int Main()
    {
        try
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string electron = Path.Combine(root, "runtime", "electron.exe");
            string game = Path.Combine(root, "game");
            // Both runtime/electron.exe and game/package.json must exist.
            if (!File.Exists(electron) || !File.Exists(Path.Combine(game, "package.json")))
            {
                throw new IOException("Keep the launcher in the folder with game and runtime.");
            }

            string profile = Path.Combine(root, "profile");
            Directory.CreateDirectory(profile);
            ProcessStartInfo info = new ProcessStartInfo(electron, "\"" + game + "\"");
            info.WorkingDirectory = game;
            // Must be false so the EnvironmentVariables set below reach the child process.
            info.UseShellExecute = false;
            info.EnvironmentVariables["D2S_USER_DATA"] = profile;
            // Both addresses point at loopback port 1.
            info.EnvironmentVariables["D2S_UPDATE_URL"] = "http://127.0.0.1:1/";
            info.EnvironmentVariables["D2S_REPORT_URL"] = "http://127.0.0.1:1/";
            Process.Start(info);
            return 0;
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "Survival Prime Evil",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
