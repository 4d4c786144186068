/*
 * Installs a modified game into a chosen folder by rebuilding its files from a hash-verified
 * original package plus patch data embedded in this executable. Install takes a folder lock and
 * repairs any interrupted earlier run through Recover. It obtains the original package through
 * Source and, when needed, a runtime through Runtime. Each manifest row is read from the package,
 * patched or copied from a local art folder, hash-checked and written into a stage folder. Commit
 * then swaps the staged entries into place under a recovery record that Recover can roll back, and
 * Main runs all this from arguments or behind a window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Setup {
  static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
  const string SourceHash = "b9991a970aecece50934604b2d988fc4952c3394d03152fb2ae6026d00bf7877";
  const string RuntimeHash = "20155c8b8aa5b1f575f3757bdf21490e0bac2f19a65a26ce9ba99bcf9f2c69bd";
  const string RuntimeName = "electron-v45.5.0-win32-x64.zip";
  const string PublisherFile = "D2-Survivors-20261130.1-win-x64-setup.exe";
  const string PublisherHash = "defdb78f60cef6435b2be31a280ae47e19adbe5c90747b47fbe2ba1b3e2741af";
  const long PublisherSize = 141577749;
  static readonly string[] Managed = { "game", "runtime", "Prime-Evil-Update.exe", "Survival-Prime-Evil.exe" };
  /// <summary>
  /// One manifest entry: path is relative to the game folder and sha is the expected SHA-256 of the
  /// final bytes. An empty patch means the package bytes are used unchanged. A non-null local takes
  /// the file from the HD art folder instead of the package.
  /// </summary>
  class Row { public string path, sha, patch, local; public int size; public long offset; }
  /// <summary>
  /// Returns lowercase hex without dashes so it compares exactly with the constants; it reads from
  /// the stream's current position to the end.
  /// </summary>
  static string Hash(Stream s) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
  static string Hash(byte[] bytes) { using (var m = new MemoryStream(bytes)) return Hash(m); }
  /// <summary>
  /// Resolves child under dir and rejects anything that escapes it, such as "..\x"; the appended
  /// separator stops a root "C:\a" from accepting "C:\ab".
  /// </summary>
  static string Safe(string dir, string child) {
    var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    var target = Path.GetFullPath(Path.Combine(root, child)); if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected path in release."); return target;
  }
  static byte[] Bytes(Stream input) { using (var m = new MemoryStream()) { input.CopyTo(m); return m.ToArray(); } }
  /// <summary>
  /// Builds output only from edits, so source bytes no edit copies are dropped. A byte of 67 is
  /// followed by Int32 start and count and copies that source range; 73 is followed by a count and
  /// that many literal bytes. For example, source "abcdef" with copy(2,3) then insert "X" gives
  /// "cdeX".
  /// </summary>
  static byte[] Patch(byte[] source, Stream patch) { using (var r = new BinaryReader(patch)) using (var m = new MemoryStream()) { int b;
      while ((b = r.BaseStream.ReadByte()) >= 0) {
        if (b == 67) { int start = r.ReadInt32(), count = r.ReadInt32(); m.Write(source, start, count); }
        else if (b == 73) { int count = r.ReadInt32(); var data = r.ReadBytes(count); if (data.Length != count) throw new EndOfStreamException(); m.Write(data, 0, count); }
        else throw new InvalidDataException("Unknown edit in package.");
      } return m.ToArray();
  } }
  /// <summary>
  /// Returns false instead of throwing for a null, empty or missing path, so callers can probe
  /// candidate locations.
  /// </summary>
  static bool Matches(string file, string digest) { if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false; using (var stream = File.OpenRead(file)) return Hash(stream) == digest; }
  /// <summary>
  /// Writes the response to dest, overwriting it, and reports progress mapped linearly onto
  /// from..to only when the value changes. For example, from 3 to 32 with 50 of 100 bytes gives 3 +
  /// 29*50/100 = 17.
  /// </summary>
  static void Download(string url, string dest, long max, Action<string,int> report, string label, int from, int to) {
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    var request = (HttpWebRequest)WebRequest.Create(url); request.Timeout = 60000; request.ReadWriteTimeout = 60000;
    using (var response = request.GetResponse()) using (var input = response.GetResponseStream()) using (var output = File.Create(dest)) {
      // An unknown length (-1) passes this check; the running total below still enforces max.
      if (response.ContentLength > max) throw new InvalidDataException("Unexpected download size.");
      int n; var buffer = new byte[65536]; long total = 0; int last = -1;
      while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
        total += n;
        if (total > max) throw new InvalidDataException("Unexpected download size.");
        output.Write(buffer, 0, n);
        // With no length header, max is the denominator, so progress stays below to.
        int p = from + (int)((to - from) * total / (response.ContentLength > 0 ? response.ContentLength : max)); if (last != p) { report(label, p); last = p; }
      }
    }
  }
  /// <summary>
  /// Accepts only an installer of the exact expected size and hash, copies a fixed byte range from
  /// it into publisher.7z, and has the system tar.exe extract just resources/app.asar, whose path
  /// is returned.
  /// </summary>
  static string ExtractPublisher(string file, string stage) {
    const long payloadOffset = 362192; const long payloadSize = 140749378;
    using (var archive = File.OpenRead(file)) {
      if (archive.Length != PublisherSize || Hash(archive) != PublisherHash) throw new InvalidDataException("The publisher download does not match the supported release.");
      // Hashing consumed the stream, so the position is set explicitly before copying.
      archive.Position = payloadOffset;
      using (var sevenZip = File.Create(Path.Combine(stage, "publisher.7z"))) { long remaining = payloadSize; var buffer = new byte[65536];
        // Loops over short reads; a zero read before the range is complete means the file is
        // truncated.
        while (remaining > 0) { int n = archive.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining)); if (n == 0) throw new EndOfStreamException(); sevenZip.Write(buffer, 0, n); remaining -= n; }
      }
    }
    var tar = Path.Combine(Environment.SystemDirectory, "tar.exe");
    var startInfo = new ProcessStartInfo(tar, "-xf publisher.7z resources/app.asar") { WorkingDirectory = stage, UseShellExecute = false, CreateNoWindow = true };
    using (var process = Process.Start(startInfo)) { process.WaitForExit(); if (process.ExitCode != 0) throw new IOException("Windows could not unpack the verified publisher archive."); }
    return Path.Combine(stage, "resources", "app.asar");
  }
  /// <summary>
  /// Tries, in order: an explicit selection, where an .exe is unpacked and any other file is
  /// returned unchecked (Install hashes it later); an installed copy matching SourceHash; a pending
  /// updater download matching PublisherHash; then two download names.
  /// </summary>
  static string Source(string selected, string stage, Action<string,int> report) {
    report("Locating the supported game package", 2);
    if (!string.IsNullOrEmpty(selected)) { if (!File.Exists(selected)) throw new FileNotFoundException("The selected game package is missing."); return Path.GetExtension(selected).Equals(".exe", StringComparison.OrdinalIgnoreCase) ? ExtractPublisher(selected, stage) : selected; }
    var installed = Path.Combine(Local, "Programs", "D2 Survivors", "resources", "app.asar"); if (Matches(installed, SourceHash)) return installed;
    var pending = Path.Combine(Local, "d2-survivors-updater", "pending", PublisherFile); if (Matches(pending, PublisherHash)) return ExtractPublisher(pending, stage);
    var publisher = Path.Combine(stage, "publisher.exe");
    foreach (var name in new[] { PublisherFile, "D2-Survivors-Setup-win-x64.exe" }) {
      try {
        Download("https://d2survivors.lol/download/" + name, publisher, PublisherSize, report, "Downloading the game package", 3, 32);
        if (Matches(publisher, PublisherHash)) return ExtractPublisher(publisher, stage);
      } catch (WebException) {}
    }
    throw new IOException("The supported D2 Survivors package could not be retrieved. Check your connection and retry. A local installation of D2 Survivors 2026.1130.1 also works.");
  }
  /// <summary>
  /// An explicit cache path is used as given, with no download fallback, so a bad one fails the
  /// checksum below. Otherwise the local cache is searched and the runtime is downloaded into the
  /// stage when it is absent or mismatched.
  /// </summary>
  static void Runtime(string stage, string cache, Action<string,int> report) {
    report("Preparing Windows runtime", 33);
    var file = cache;
    if (string.IsNullOrEmpty(file)) { var root = Path.Combine(Local, "electron", "Cache"); if (Directory.Exists(root)) file = Directory.EnumerateFiles(root, RuntimeName, SearchOption.AllDirectories).FirstOrDefault(); }
    if (string.IsNullOrEmpty(cache) && !Matches(file, RuntimeHash)) {
      file = Path.Combine(stage, RuntimeName); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      Download("https://github.com/electron/electron/releases/download/v45.5.0/electron-v45.5.0-win32-x64.zip", file, 240000000, report, "Downloading the Windows runtime", 33, 65);
    }
    using (var stream = File.OpenRead(file)) { if (Hash(stream) != RuntimeHash) throw new IOException("Windows runtime checksum mismatch."); stream.Position = 0;
      using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
        foreach (var entry in zip.Entries) { var target = Safe(Path.Combine(stage, "runtime"), entry.FullName); if (entry.Name.Length == 0) Directory.CreateDirectory(target); else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); } }
    }
  }
  static void Install(string source, string root, string cache, Action<string,int> report, string hdCache = null) {
    root = Path.GetFullPath(root); Directory.CreateDirectory(root); var game = Path.Combine(root, "game"); var executable = Path.Combine(root, "Survival-Prime-Evil.exe"); var runtime = Path.Combine(root, "runtime"); var recovery = Path.Combine(root, ".build2-recovery");
    using (new FileStream(Path.Combine(root, ".prime-setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
      // A marker from an older layout names a folder game-before-build2-<32 hex>; the regex
      // validates it before use, and it is moved back only when game is missing.
      if (File.Exists(recovery)) { var old = File.ReadAllText(recovery); if (!System.Text.RegularExpressions.Regex.IsMatch(old, "^game-before-build2-[a-f0-9]{32}$")) throw new IOException("Invalid recovery marker."); if (!Directory.Exists(game) && Directory.Exists(Safe(root, old))) Directory.Move(Safe(root, old), game); File.Delete(recovery); }
      Recover(root);
      // A folder holding both the launcher and game/package.json counts as an existing install to
      // update; any other folder must be empty apart from the lock.
      bool resume = File.Exists(executable) && File.Exists(Path.Combine(game, "package.json"));
      if (!resume && Directory.EnumerateFileSystemEntries(root).Any(p => Path.GetFileName(p) != ".prime-setup.lock")) throw new IOException("Choose an empty folder or your existing Survival Prime Evil folder.");
      if (resume && new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(game, "package.json")))["name"].ToString() != "survival-prime-evil") throw new IOException("The selected folder belongs to a different game.");
      // Refuses while an electron process runs from this install's runtime; processes whose module
      // cannot be read are skipped.
      foreach (var running in Process.GetProcessesByName("electron")) try { try { if (string.Equals(running.MainModule.FileName, Path.Combine(runtime, "electron.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Save and close Survival Prime Evil, then run the installer again."); } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { } } finally { running.Dispose(); }
      // The stage carries the transaction id so Recover can delete the stale stage of the same
      // run.
      var id = Guid.NewGuid().ToString("N"); var stage = Safe(root, ".prime-stage-" + id); Directory.CreateDirectory(stage);
      try {
        source = Source(source, stage, report);
        using (var packageFile = File.OpenRead(source)) using (var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload")) using (var payload = new ZipArchive(payloadStream, ZipArchiveMode.Read)) {
          report("Verifying the game package", 32);
          // The package is hashed here whichever route Source took, including a user-selected
          // file.
          if (Hash(packageFile) != SourceHash) throw new IOException("This installer requires D2 Survivors 2026.1130.1 (build 20261130.1).");
          Row[] rows; using (var reader = new StreamReader(payload.GetEntry("manifest.json").Open())) rows = new JavaScriptSerializer { MaxJsonLength = 8388608 }.Deserialize<Row[]>(reader.ReadToEnd());
          if (rows.Any(r => r.local != null) && (String.IsNullOrEmpty(hdCache) || !Directory.Exists(hdCache))) throw new IOException("Choose the folder containing the prepared HD art on this PC.");
          // When the runtime is already installed the stage has none, so Commit records it as keep
          // and leaves it alone.
          if (!File.Exists(Path.Combine(runtime, "electron.exe"))) Runtime(stage, cache, report);
          for (int i = 0; i < rows.Length; i++) {
            var row = rows[i]; string dest;
            if (row.local != null) {
              dest = Safe(Path.Combine(stage, "game"), row.path);
              var artSource = Safe(hdCache, row.local);
              Directory.CreateDirectory(Path.GetDirectoryName(dest));
              // overwrite is false, so two rows with the same path throw.
              File.Copy(artSource, dest, false);
              if (!Matches(dest, row.sha)) throw new IOException("HD art is missing or differs from this release: " + row.local);
              // Progress spans 66 to 97: i = 0 gives 66, and the last row approaches 66 + 32.
              if (i % 16 == 0) report("Verifying local HD artwork (" + (i + 1) + " / " + rows.Length + ")", 66 + 32 * i / rows.Length);
              continue;
            }
            // Reads exactly size bytes at offset, looping over short reads.
            packageFile.Position = row.offset; var content = new byte[row.size]; int read = 0;
            while (read < content.Length) { var n = packageFile.Read(content, read, content.Length - read); if (n == 0) throw new EndOfStreamException(); read += n; }
            if (row.patch.Length != 0) using (var patchStream = payload.GetEntry(row.patch).Open()) content = Patch(content, patchStream);
            if (Hash(content) != row.sha) throw new IOException("Could not verify " + row.path);
            dest = Safe(Path.Combine(stage, "game"), row.path); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.WriteAllBytes(dest, content);
            if (i % 8 == 0) report("Verifying game files · " + (i + 1) + " / " + rows.Length, 66 + 32 * i / rows.Length);
          }
          // The launcher executables go to the stage root so Commit installs them as managed
          // entries.
          foreach (var name in new[] { "Survival-Prime-Evil.exe", "Prime-Evil-Update.exe" }) payload.GetEntry("bootstrap/" + name).ExtractToFile(Safe(stage, name));
        }
        // Commit runs only after every file has been verified; the finally block removes whatever
        // remains of the stage either way.
        Commit(root, stage, id);
        report("Survival Prime Evil is ready", 100);
      } finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
  }
  static bool Exists(string p) { return File.Exists(p) || Directory.Exists(p); }
  static void MoveEntry(string from, string to) { if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to); }
  /// <summary>
  /// Reads a five-line record: the transaction id, then an action per Managed entry. For "new" the
  /// target is moved aside; for "replace" with a backup present, the target is moved aside and the
  /// backup returned; a missing backup means the original never moved. The marker, backup folder
  /// and stale stage are then deleted.
  /// </summary>
  static void Recover(string root) {
    var marker = Safe(root, ".prime-recovery"); if (!File.Exists(marker)) return;
    var lines = File.ReadAllLines(marker); Guid ignored; if (lines.Length != 5 || !Guid.TryParseExact(lines[0], "N", out ignored) || lines.Skip(1).Any(x => x != "replace" && x != "new" && x != "keep")) throw new IOException("Invalid setup recovery record."); var backup = Safe(root, ".prime-backup-" + lines[0]);
    for (int i = 0; i < Managed.Length; i++) { var name = Managed[i]; var target = Safe(root, name); var saved = Safe(backup, name);
      if (lines[i + 1] == "keep" || (lines[i + 1] == "replace" && !Exists(saved))) continue; if (Exists(target)) { MoveEntry(target, Safe(backup, "incomplete-" + Guid.NewGuid().ToString("N"))); } if (Exists(saved)) MoveEntry(saved, target); }
    File.Delete(marker); if (Directory.Exists(backup)) Directory.Delete(backup, true); var staleStage = Safe(root, ".prime-stage-" + lines[0]); if (Directory.Exists(staleStage)) Directory.Delete(staleStage, true);
  }
  /// <summary>
  /// Records keep when the stage lacks an entry, replace when the root already has it, and new
  /// otherwise. The record is written in the stage and moved onto the marker, so the marker appears
  /// whole or not at all.
  /// </summary>
  static void Commit(string root, string stage, string id) {
    var backup = Safe(root, ".prime-backup-" + id); var marker = Safe(root, ".prime-recovery"); var lines = new List<string> { id }; foreach (var name in Managed) lines.Add(!Exists(Safe(stage, name)) ? "keep" : Exists(Safe(root, name)) ? "replace" : "new"); Directory.CreateDirectory(backup);
    var pending = Path.Combine(stage, "transaction.txt"); File.WriteAllLines(pending, lines); File.Move(pending, marker);
    try {
      foreach (var name in Managed) {
        // Each existing entry goes into the backup before the staged one moves in, so Recover can
        // always undo a partial swap.
        var src = Safe(stage, name); var dest = Safe(root, name); if (!Exists(src)) continue; if (Exists(dest)) MoveEntry(dest, Safe(backup, name)); MoveEntry(src, dest);
      }
      File.Delete(marker);
    } catch { Recover(root); throw; }
    // After success the backup holds replaced old entries and is kept; it is removed only when
    // empty.
    if (!Directory.EnumerateFileSystemEntries(backup).Any()) Directory.Delete(backup);
  }
  /// <summary>
  /// With arguments: --install &lt;package or --auto&gt; &lt;folder&gt; [runtime zip] [HD folder].
  /// Returns 2 for bad usage and 1 with the message on stderr for a failure, and progress is
  /// discarded. Without arguments it shows the window.
  /// </summary>
  [STAThread] static int Main(string[] args) {
    if (args.Length != 0) { try { if (args.Length < 3 || args.Length > 5 || args[0] != "--install") { return 2; }
      Install(args[1] == "--auto" ? null : args[1], args[2], args.Length > 3 ? args[3] : null, (msg, n) => {}, args.Length > 4 ? args[4] : null); return 0; }
      catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; } }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    string hdCache = Environment.GetEnvironmentVariable("PRIME_EVIL_HD_CACHE");
    // This fallback is used only when the variable is unset; without config.js in it the user is
    // asked for a folder.
    if (String.IsNullOrEmpty(hdCache)) hdCache = @"C:\workspace\SurvivalPrimeEvil-Authoring\act1-hd-test\game\desktop\dist\web\symenia\act1";
    if (!File.Exists(Path.Combine(hdCache, "config.js"))) {
      using (var chooser = new FolderBrowserDialog { Description = "Choose your prepared Prime Evil HD artwork folder (contains config.js and media).", ShowNewFolderButton = false }) {
        // Cancelling exits with 0 without installing.
        if (chooser.ShowDialog() != DialogResult.OK) return 0; hdCache = chooser.SelectedPath; }
    }
    // The window receives the default target and a callback that runs Install with the final
    // folder, its report action and the chosen HD folder.
    var target = Path.Combine(Local, "Programs", "Survival Prime Evil HD Pilot"); using (var window = new SetupWindow(target, (finalTarget, report) => Setup.Install(null, finalTarget, null, report, hdCache))) Application.Run(window); return 0;
  }
}
