using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

//
// Registers one global hotkey and reports each press on standard output.
//
// RegisterHotKey asks Windows for the combination, so the press is delivered
// here no matter which window has keyboard focus.
//
internal sealed class PrivacyHotkey : NativeWindow {
  [DllImport("user32", SetLastError=true)]
  private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

  [DllImport("user32")]
  private static extern bool UnregisterHotKey(IntPtr window, int id);

  protected override void WndProc(ref Message message) {
    const int hotkeyMessage = 0x0312;
    // 0x0312 is WM_HOTKEY; WParam carries the id passed to RegisterHotKey, so only presses of hotkey
    // 1 are reported.
    if (message.Msg == hotkeyMessage && message.WParam.ToInt32() == 1) {
      Console.WriteLine("toggle");
    }

    base.WndProc(ref message);
  }

  [STAThread]
  static int Main(string[] args) {
    try {
      // Exit code 2 means wrong arguments; output must also be redirected, since the parent reads
      // the "ready" and "toggle" lines.
      if (args.Length != 3 || !Console.IsOutputRedirected) {
        return 2;
      }

      // Exit as soon as the parent process exits, so no listener is left behind.
      using (Process parent = Process.GetProcessById(int.Parse(args[0]))) {
        // A background thread does not keep the process alive, and Environment.Exit ends the
        // message loop from outside.
        new Thread(() => { parent.WaitForExit(); Environment.Exit(0); }) { IsBackground = true }.Start();

        PrivacyHotkey listener = new PrivacyHotkey();
        //
        // Parent=-3 (HWND_MESSAGE) creates a message-only window that is never shown.
        //
        listener.CreateHandle(new CreateParams { Parent = new IntPtr(-3) });

        //
        // MOD_NOREPEAT is 0x4000. Holding the keys sends one message, not a
        // stream, so a held combination does not toggle several times.
        //
        if (!RegisterHotKey(listener.Handle, 1, uint.Parse(args[1]) | 0x4000, uint.Parse(args[2]))) {
          // Exit code 3 means the combination could not be registered, for example when it is
          // already taken.
          listener.DestroyHandle();
          return 3;
        }

        try {
          Console.WriteLine("ready");
          // Runs the message loop with no form, so WndProc receives the hotkey messages.
          Application.Run();
        } finally {
          UnregisterHotKey(listener.Handle, 1);
          listener.DestroyHandle();
        }
      }

      return 0;
    } catch {
      return 1;
    }
  }
}
