using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Imlo.Tests {
// One STA thread with a WinForms message loop, as the program runs its window; settings in a
// folder of their own; the stand-in server started by LocalServer, as the program starts it.
static class Ui {
    // The address of the running stand-in server; a test may restart it.
    public static string Server { get { return LocalServer.Url; } }
    static readonly SynchronizationContext context;

    static Ui() {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "imlo-tests-" + Guid.NewGuid().ToString("N")));
        LocalServer.Start();
        AppDomain.CurrentDomain.DomainUnload += (o, e) => LocalServer.Stop();
        var ready = new ManualResetEventSlim();
        SynchronizationContext loop = null;
        // The thread must not touch this class's fields while the static constructor waits for it.
        var thread = new Thread(() => {
            loop = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(loop);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        context = loop;
    }

    public static void Run(Func<Task> body) {
        var done = new TaskCompletionSource<bool>();
        context.Post(async _ => {
            try { await body(); done.SetResult(true); } catch (Exception e) { done.SetException(e); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException();
    }

    // A window on fresh settings that talk to the stand-in server; before runs ahead of the window.
    public static void WithForm(Func<MainForm, Task> body, Action<AppSettings> before = null) {
        Run(async () => {
            string dir = Path.GetDirectoryName(AppSettings.DraftFile);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            var settings = AppSettings.Load();
            settings.ServerOverride = Server;
            if (before != null) before(settings);
            var form = new MainForm(settings);
            try {
                form.Show();
                await form.info;
                await body(form);
            } finally {
                if (!form.IsDisposed) form.Quit();
            }
        });
    }
}
}
