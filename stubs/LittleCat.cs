// Stand-in for LittleCat.exe, the desktop companion that DesktopLauncher unpacks and starts. The
// companion is another program, not in this repository; this one only says which launcher
// started it.
using System;

static class LittleCat {
    static void Main() {
        Console.WriteLine("LittleCat started by " + Environment.GetEnvironmentVariable("LITTLECAT_LAUNCHER"));
    }
}
