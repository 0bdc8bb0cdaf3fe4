/*
 * Unpacks an embedded 7-Zip archive into a per-build folder under the user's local application
 * data, then starts the unpacked executable. Main holds a named mutex for the build while it
 * checks for and extracts the files, so concurrent launches of the same build don't unpack twice.
 * Extraction goes into a uniquely named staging folder that is moved into place only once it
 * contains the executable. Any failure is shown in a localized message box, and Main returns 1.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

static class DesktopLauncher {
    /// <summary>
    /// Non-Chinese UI cultures get English. For Chinese, this walks up the parent chain and returns
    /// traditional on a traditional-script or region name, or simplified on reaching zh-Hans or the
    /// empty invariant name. For example, zh-TW returns traditional, and zh-CN goes up to zh-Hans
    /// and returns simplified.
    /// </summary>
    static string Text(string simplified, string traditional, string english) {
        CultureInfo culture = CultureInfo.CurrentUICulture;
        if (culture.TwoLetterISOLanguageName != "zh") return english;
        while (culture.Name.Length != 0) {
            if (culture.Name == "zh-Hant" || culture.Name == "zh-CHT" || culture.Name == "zh-TW" || culture.Name == "zh-HK" || culture.Name == "zh-MO") return traditional;
            if (culture.Name == "zh-Hans") break;
            culture = culture.Parent;
        }
        return simplified;
    }

    /// <summary>
    /// Copies an embedded manifest resource to a file, overwriting any existing file.
    /// </summary>
    static void WriteResource(string resource, string path) {
        using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (var destination = File.Create(path))
            source.CopyTo(destination);
    }

    static void ExtractPayload(string pending) {
        string archive = Path.Combine(pending, "payload.7z");
        string sevenZ = Path.Combine(pending, "7zr.exe");
        WriteResource("payload", archive);
        WriteResource("7zr", sevenZ);
        var info = new ProcessStartInfo(sevenZ, "x -y payload.7z") {
            WorkingDirectory = pending,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        using (var process = Process.Start(info)) {
            // Standard error is read to the end before WaitForExit, so a full pipe buffer cannot
            // stall the child process.
            string output = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidDataException(Text("7z 解压失败。", "7z 解壓縮失敗。", "Package extraction failed.") + "\n" + output.Trim());
        }
        // The archive and extractor are removed only after success; on failure the caller deletes
        // the whole staging folder.
        File.Delete(archive);
        File.Delete(sevenZ);
    }

    [STAThread]
    static int Main() {
        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LittleCatCompanion", "versions");
        string build = BuildId.Value;
        string current = Path.Combine(baseDir, build);
        string exe = Path.Combine(current, "LittleCat.exe");
        try {
            // Each build gets its own mutex name, so different builds unpack independently. An
            // abandoned mutex still grants ownership, so the wait simply proceeds.
            using (var gate = new Mutex(false, @"Local\LittleCatCompanion.Unpack." + build)) {
                try { gate.WaitOne(); } catch (AbandonedMutexException) { }
                try {
                    // An existing executable means this build is already installed, and extraction
                    // is skipped.
                    if (!File.Exists(exe)) {
                        Directory.CreateDirectory(baseDir);
                        string pending = Path.Combine(baseDir, build + "-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(pending);
                        try {
                            ExtractPayload(pending);
                            if (!File.Exists(Path.Combine(pending, "LittleCat.exe"))) throw new InvalidDataException(Text("安装包不完整。", "安裝套件不完整。", "Incomplete package."));
                            // A leftover folder without the executable is renamed aside, so the
                            // move into its place can succeed.
                            if (Directory.Exists(current)) {
                                Directory.Move(current, current + "-old-" + Guid.NewGuid().ToString("N"));
                            }
                            Directory.Move(pending, current);
                        } finally {
                            // After a successful move the staging path no longer exists, so this
                            // only cleans up after failures.
                            if (Directory.Exists(pending)) Directory.Delete(pending, true);
                        }
                    }
                } finally { gate.ReleaseMutex(); }
            }
            var startInfo = new ProcessStartInfo(exe) { WorkingDirectory = current, UseShellExecute = false };
            // The child process receives this launcher's own path through an environment variable.
            startInfo.EnvironmentVariables["LITTLECAT_LAUNCHER"] = Assembly.GetExecutingAssembly().Location;
            Process.Start(startInfo);
            return 0;
        } catch (Exception ex) {
            MessageBox.Show(Text("无法启动桌宠。", "無法啟動桌寵。", "Could not start Xiaoma.") + "\n" + ex.Message, Text("小玛桌面伴侣", "小瑪桌面伴侶", "Xiaoma Desktop Companion"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
            return 1;
        }
    }
}

static class BuildId { public const string Value = "226b99e8ce0abb4e"; }
