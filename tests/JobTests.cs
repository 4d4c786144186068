/*
 * Runs the built setup as its users would. The launcher is copied out of the setup's embedded
 * payload and started next to a runtime that echoes what it receives. A silent install is run
 * until it is refused at the base-game check. The setup window is driven through its private
 * controls.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class JobTests {
    [Fact]
    public void LauncherFromThePayloadStartsTheRuntimeWithTheGameAndProfile() {
        string root = Built.NewFolder();
        string launcher = Path.Combine(root, "Survival-Prime-Evil.exe");
        // The "payload" manifest resource is read as a zip archive, and the launcher is copied out
        // of its bootstrap folder into the test's root.
        using (var payload = new ZipArchive(Built.SetupAssembly.GetManifestResourceStream("payload")))
        using (var input = payload.GetEntry("bootstrap/Survival-Prime-Evil.exe").Open())
        using (var output = File.Create(launcher)) input.CopyTo(output);
        Directory.CreateDirectory(Path.Combine(root, "runtime"));
        // The electron.exe built beside the tests prints its arguments, its working folder and the
        // D2S_ variables, which is what the assertions read back.
        File.Copy(Path.Combine(Built.Folder, "electron.exe"), Path.Combine(root, "runtime", "electron.exe"));
        Built.Write(root, "game/package.json", Built.OurGame);

        var run = Built.Run(launcher);

        Assert.Equal(0, run.Item1);
        string game = Path.Combine(root, "game"), profile = Path.Combine(root, "profile");
        // No profile folder is made beforehand, so its presence shows the launcher created it.
        Assert.True(Directory.Exists(profile));
        Assert.Contains("app: " + game, run.Item2);
        Assert.Contains("cwd: " + game, run.Item2);
        Assert.Contains("D2S_USER_DATA=" + profile, run.Item2);
        Assert.Contains("D2S_UPDATE_URL=http://127.0.0.1:1/", run.Item2);
        Assert.Contains("D2S_REPORT_URL=http://127.0.0.1:1/", run.Item2);
    }

    [Fact]
    public void SilentInstallEndsAtTheBaseGameCheckAndRefusesOtherArguments() {
        string target = Path.Combine(Built.NewFolder(), "install");

        var run = Built.Install(target);

        Assert.Equal(1, run.Item1);
        Assert.Equal(Built.BaseGameCheck, run.Item3);
        // GetDirectories throws if the target is missing, so this shows the target was created yet
        // left without subfolders.
        Assert.Empty(Directory.GetDirectories(target));
        // A missing argument or an unknown switch exits with 2, which is distinct from the 1 of a
        // refused install.
        Assert.Equal(2, Built.Run(Built.SetupExe, "--install", target).Item1);
        Assert.Equal(2, Built.Run(Built.SetupExe, "--repair", "app.asar", target).Item1);
    }

    [Fact]
    public void SetupWindowOffersInstallOrUpdateAndShowsAFault() {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The callback throws if it is invoked, so the asserted fault must come from the window
        // before any install starts.
        Action<string, Action<string, int>> install = (target, report) => { throw new InvalidOperationException("not expected"); };
        var type = Built.SetupAssembly.GetType("SetupWindow");
        using (var window = (Form)Activator.CreateInstance(type, new object[] { Path.Combine(local, "Programs", "Survival Prime Evil HD Pilot"), install })) {
            // Private control fields are looked up by name; a renamed field makes GetField return
            // null and the test fail.
            Func<string, Control> part = name => (Control)type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
            Control heading = part("heading"), folder = part("folder"), primary = part("primary");
            window.Show();
            Assert.Equal("Install Survival Prime Evil", heading.Text);

            string existing = Built.NewFolder();
            Built.Write(existing, "Survival-Prime-Evil.exe", "");
            Built.Write(existing, "game/package.json", Built.OurGame);
            folder.Text = existing;
            Assert.Equal("Update Survival Prime Evil", heading.Text);

            folder.Text = " ";
            Assert.False(primary.Enabled);

            folder.Text = Built.NewFolder();
            ((Button)primary).PerformClick();
            Assert.Equal("Setup needs your attention", heading.Text);
            Assert.Equal("Enter a full folder path, or use Browse to select one.", part("error").Text);
        }
    }
}
