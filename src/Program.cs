/*
 * Entry point. A named mutex allows one running instance; a second launch broadcasts a registered
 * show message and exits. The owning instance loads settings, starts LocalServer and uses any
 * address it returns as a run-only server override. It then reads command-line flags, where
 * --server can replace that override, and runs MainForm either normally, in the tray, or to take a
 * screenshot.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace Imlo {
static class Program {
    public const string Version = "1.0";

    [STAThread]
    static void Main(string[] args) {
        bool owner;
        // owner is true only for the first process; the mutex is held until Main leaves the using
        // block.
        using (var mutex = new Mutex(true, "Imlo-Windows-single-instance", out owner)) {
            if (!owner) {
                // RegisterWindowMessage returns the same id in every process for the same name, so
                // a running instance can recognise the message.
                Native.PostMessage(Native.HWND_BROADCAST, Native.RegisterWindowMessage("IMLO_SHOW_WINDOW"),
                    IntPtr.Zero, IntPtr.Zero);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var settings = AppSettings.Load();
            // Registered before Start, so the server is also stopped on the screenshot path, which
            // returns before the explicit Stop.
            AppDomain.CurrentDomain.ProcessExit += (o, e) => LocalServer.Stop();
            var embedded = LocalServer.Start();
            if (embedded != null) settings.ServerOverride = embedded;
            string shot = null;
            string server = null;
            int shotMode = 0;
            // A flag's value is the next argument, and a repeated flag keeps its last value.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--screenshot" && i + 1 < args.Length) shot = args[i + 1];
                // An unparsable mode leaves shotMode at 0.
                if (args[i] == "--mode" && i + 1 < args.Length) int.TryParse(args[i + 1], out shotMode);
                if (args[i] == "--server" && i + 1 < args.Length) server = args[i + 1];
            }
            if (server != null) {
                // An invalid address makes the override null, which also drops any address from
                // LocalServer, so EffectiveServer falls back to the saved Server.
                settings.ServerOverride = AppSettings.NormalizeServer(server);
                if (settings.ServerOverride == null)
                    MessageBox.Show("--server: notoʻgʻri manzil — " + server +
                        "\nhttps:// manzil kerak (http:// faqat localhost uchun). Saqlangan server ishlatiladi.", "Imlo");
            }
            var form = new MainForm(settings);
            if (shot != null) {
                // The screenshot is taken only after the form is first shown.
                form.Shown += (o, e) => form.Screenshot(shot, shotMode);
                Application.Run(form);
                return;
            } else {
                if (Array.IndexOf(args, "--tray") >= 0) form.StartInTray();
                Application.Run(form);
            }
            LocalServer.Stop();
        }
    }
}
}
