/*
 * Checks the setup's recovery and safety rules. These cover rolling back an interrupted install
 * from its record, restoring a saved game from the build2 marker, and refusing foreign folders and
 * missing packages. Each recovery test runs a silent install that stops at the base-game check, so
 * any change to the folder comes from recovery alone. The private Patch, Safe, Commit and Download
 * methods are called directly through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class RuleTests {
    [Fact]
    public void InterruptedInstallIsRolledBackFromItsRecord() {
        string root = Built.NewFolder(), id = Guid.NewGuid().ToString("N"), backup = Path.Combine(root, ".prime-backup-" + id);
        string record = Path.Combine(root, ".prime-recovery");
        // The first line ties the record to the backup folder of the same id. Going by the
        // assertions, the four actions apply in turn to game, runtime, the updater and the
        // launcher: replace restores the backup copy, new removes what the install added, and keep
        // leaves the file alone.
        File.WriteAllLines(record, new[] { id, "replace", "new", "keep", "replace" });
        Built.Write(backup, "game/package.json", Built.OurGame);
        Built.Write(backup, "Survival-Prime-Evil.exe", "saved launcher");
        Built.Write(root, "game/half.js", "half installed");
        Built.Write(root, "runtime/electron.exe", "half installed");
        Built.Write(root, "Prime-Evil-Update.exe", "kept updater");
        Built.Write(root, "Survival-Prime-Evil.exe", "half installed");

        Assert.Equal(Built.BaseGameCheck, Built.Install(root).Item3);
        Assert.True(File.Exists(Path.Combine(root, "game", "package.json")));
        Assert.False(File.Exists(Path.Combine(root, "game", "half.js")));
        Assert.False(Directory.Exists(Path.Combine(root, "runtime")));
        Assert.Equal("kept updater", File.ReadAllText(Path.Combine(root, "Prime-Evil-Update.exe")));
        Assert.Equal("saved launcher", File.ReadAllText(Path.Combine(root, "Survival-Prime-Evil.exe")));
        // Once recovery succeeds, the record and the backup folder are both gone.
        Assert.False(File.Exists(record));
        Assert.False(Directory.Exists(backup));

        // An unknown action word makes the whole record invalid, and the run exits with 1 before
        // reaching the base-game check.
        File.WriteAllLines(record, new[] { id, "replace", "new", "keep", "undo" });
        var run = Built.Install(root);
        Assert.Equal(1, run.Item1);
        Assert.Equal("Invalid setup recovery record.", run.Item3);
    }

    [Fact]
    public void Build2MarkerPutsTheSavedGameBack() {
        string root = Built.NewFolder(), saved = "game-before-build2-" + Guid.NewGuid().ToString("N");
        Built.Write(root, saved + "/package.json", Built.OurGame);
        Built.Write(root, "Survival-Prime-Evil.exe", "");
        // The marker file holds only the name of the saved folder, which carries a random suffix.
        Built.Write(root, ".build2-recovery", saved);

        // Recovery puts the saved folder back as game and removes both the saved name and the
        // marker.
        Assert.Equal(Built.BaseGameCheck, Built.Install(root).Item3);
        Assert.True(File.Exists(Path.Combine(root, "game", "package.json")));
        Assert.False(Directory.Exists(Path.Combine(root, saved)));
        Assert.False(File.Exists(Path.Combine(root, ".build2-recovery")));
    }

    [Fact]
    public void InstallRefusesForeignFoldersAndAMissingPackage() {
        string busy = Built.NewFolder();
        Built.Write(busy, "notes.txt", "");
        Assert.Equal("Choose an empty folder or your existing Survival Prime Evil folder.", Built.Install(busy).Item3);

        string other = Built.NewFolder();
        Built.Write(other, "Survival-Prime-Evil.exe", "");
        // A launcher whose package.json names another game is refused differently from a folder
        // holding unrelated files.
        Built.Write(other, "game/package.json", "{\"name\":\"d2-survivors\"}");
        Assert.Equal("The selected folder belongs to a different game.", Built.Install(other).Item3);

        // The target is a fresh empty folder, so the only thing refused here is the missing
        // package path.
        var run = Built.Run(Built.SetupExe, "--install", Path.Combine(busy, "missing.asar"), Built.NewFolder());
        Assert.Equal(1, run.Item1);
        Assert.Equal("The selected game package is missing.", run.Item3);
    }

    private static Stream Edits(Action<BinaryWriter> write) {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed; BinaryWriter stores each
        // int as four little-endian bytes.
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, true)) write(writer);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void PatchCopiesAndInsertsAndRefusesBadEdits() {
        byte[] source = Encoding.ASCII.GetBytes("survival prime evil");
        // Traced: the first edit copies 5 bytes from offset 9 of "survival prime evil", giving
        // "prime", and the second inserts the 3 bytes " HD", so the output is "prime HD".
        var patched = (byte[])Built.Call("Patch", source, Edits(w => {
            w.Write((byte)67); w.Write(9); w.Write(5);
            w.Write((byte)73); w.Write(3); w.Write(Encoding.ASCII.GetBytes(" HD"));
        }));
        Assert.Equal("prime HD", Encoding.ASCII.GetString(patched));
        // An unrecognised edit code is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Built.Call("Patch", source, Edits(w => w.Write((byte)88))));
        // An insert that claims 5 bytes but supplies only 1 runs off the end of the stream.
        Assert.Throws<EndOfStreamException>(() => Built.Call("Patch", source, Edits(w => { w.Write((byte)73); w.Write(5); w.Write((byte)1); })));
    }

    [Fact]
    public void SafeRefusesAPathThatLeavesItsFolder() {
        // "../outside" resolves above the given folder, so Safe refuses it rather than returning a
        // path.
        var error = Assert.Throws<IOException>(() => Built.Call("Safe", Built.NewFolder(), "../outside"));
        Assert.Equal("Unexpected path in release.", error.Message);
    }

    [Fact]
    public void CommitReplacesAndAddsStagedEntriesAndKeepsTheRest() {
        string root = Built.NewFolder(), id = Guid.NewGuid().ToString("N"), stage = Path.Combine(root, ".prime-stage-" + id);
        Built.Write(root, "game/package.json", "old game");
        Built.Write(root, "runtime/electron.exe", "runtime");
        Built.Write(stage, "game/package.json", "new game");
        Built.Write(stage, "Survival-Prime-Evil.exe", "launcher");

        Built.Call("Commit", root, stage, id);

        Assert.Equal("new game", File.ReadAllText(Path.Combine(root, "game", "package.json")));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(root, "Survival-Prime-Evil.exe")));
        // runtime has no staged copy, so Commit leaves the existing file in place.
        Assert.Equal("runtime", File.ReadAllText(Path.Combine(root, "runtime", "electron.exe")));
        Assert.False(File.Exists(Path.Combine(root, ".prime-recovery")));
    }

    [Fact]
    public void DownloadSavesWithProgressAndRefusesWhatIsTooLarge() {
        var body = new byte[200000];
        new Random(7).NextBytes(body);
        // Port 0 lets the system pick a free port; the listener is stopped so HttpListener can
        // bind that same port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        using (var server = new HttpListener()) {
            server.Prefixes.Add(url);
            server.Start();
            // The background server answers exactly two requests, one for each Download call
            // below.
            Task.Run(() => {
                for (int served = 0; served < 2; served++) {
                    var context = server.GetContext();
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            string folder = Built.NewFolder(), file = Path.Combine(folder, "download.bin");
            var progress = new List<int>();
            // Progress is mapped into the range 33 to 65, so a complete download ends by reporting
            // the upper bound, 65.
            Built.Call("Download", url, file, (long)body.Length, (Action<string, int>)((label, value) => progress.Add(value)), "Downloading", 33, 65);
            Assert.Equal(body, File.ReadAllBytes(file));
            Assert.Equal(65, progress.Last());

            // The server sends one byte more than expected, and Download refuses it with this
            // message.
            var error = Assert.Throws<InvalidDataException>(() => Built.Call("Download", url, Path.Combine(folder, "large.bin"), (long)body.Length - 1, (Action<string, int>)((label, value) => { }), "Downloading", 33, 65));
            Assert.Equal("Unexpected download size.", error.Message);
        }
    }
}
