using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Talteno;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game window, started as the program starts it, on the one UI thread of the test run
// (Mono's WinForms sync context stays with the first thread that uses it).
sealed class Game : IDisposable
{
    static readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
    public static readonly string Live = Program.Url, Temp = Path.Combine(Path.GetTempPath(), "jz-" + Guid.NewGuid().ToString("N"));

    static Game()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp);
        var t = new Thread(() => { foreach (var a in ui.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    public GameForm Form;
    public CoreWebView2Controller View;
    public CoreWebView2 Web { get { return View.CoreWebView2; } }
    public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();
    public Exception Error;

    // Program.Main with these arguments, as a fresh process would run it
    public static Game Main(params string[] args)
    {
        Program.Url = Live; Program.TestHost = null; Program.DebugArgs = "";
        return Run(() =>
        {
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            // the process ends here, and its profile is free again
            var held = typeof(Program).GetField("profileLock", BindingFlags.NonPublic | BindingFlags.Static);
            var m = (Mutex)held.GetValue(null);
            if (m != null) { m.ReleaseMutex(); m.Dispose(); held.SetValue(null, null); }
        });
    }

    // runs a on the UI thread; once a window shows, waits for the game window's page to be set up
    public static Game Run(Action a, bool page = true)
    {
        var g = new Game();
        ui.Add(() => { try { a(); } catch (Exception e) { g.Error = e; } g.Ended.Set(); });
        Until(() => g.Ended.IsSet || Application.OpenForms.Count > 0 ? "" : null);
        g.Form = Application.OpenForms.OfType<GameForm>().FirstOrDefault();
        if (g.Form != null && page) g.View = Until(() => g.Do(() => (CoreWebView2Controller)typeof(GameForm)
            .GetField("view", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g.Form)));
        return g;
    }

    public static T Until<T>(Func<T> f, int ms = 5000) where T : class
    {
        for (var end = DateTime.Now.AddMilliseconds(ms); ; Thread.Sleep(50))
        {
            T x = f();
            if (x != null || DateTime.Now > end) return x;
        }
    }

    public T Do<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Do(Action a) { Form.Invoke(a); }

    public void Dispose()
    {
        if (Form != null && !Form.IsDisposed) Do(Form.Close);
        Assert.True(Ended.Wait(5000));
        Assert.Null(Error);
    }
}
