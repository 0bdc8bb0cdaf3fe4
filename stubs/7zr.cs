// Stand-in for 7-Zip's Windows console program 7zr.exe, which cannot run here. It unpacks nothing
// itself: it hands its arguments on to Debian's 7zr (package p7zip) in the same working folder,
// lets its output pass through and returns its exit code.
using System;
using System.Diagnostics;

static class SevenZip {
    static int Main(string[] args) {
        using (var process = Process.Start(new ProcessStartInfo("7zr", string.Join(" ", args)) { UseShellExecute = false })) {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
