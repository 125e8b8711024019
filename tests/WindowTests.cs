/*
 * Runs the game window in this process through Game.Main with command-line arguments, plays the
 * page through CoreWebView2's page-side calls, and checks the form and what was recorded. Profile
 * tests occupy slots with named mutexes held on the test thread. The missing-loader test runs
 * GameForm without Program.Main.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Talteno;
using Xunit;

public class WindowTests
{
    [Fact]
    public void TestUrlAndDebugPortOnlyForALocalHost()
    {
        using (var g = Game.Main("--test-url", "http://localhost:8000/", "--debug-port", "9222"))
        {
            Assert.Equal("http://localhost:8000/", g.Web.Source);
            // The leading space shows the port flag is appended after the other browser arguments.
            Assert.EndsWith(" --remote-debugging-port=9222", g.Web.Environment.Options.AdditionalBrowserArguments);
        }
        // The reversed argument order gives the same result.
        using (var g = Game.Main("--debug-port", "9223", "--test-url", "http://127.0.0.1:8000/"))
            Assert.EndsWith(" --remote-debugging-port=9223", g.Web.Environment.Options.AdditionalBrowserArguments);
        // With a non-loopback host both options are dropped: the page stays on Game.Live and no
        // debugging port is added.
        using (var g = Game.Main("--debug-port", "9222", "--test-url", "http://example.com/"))
        {
            Assert.Equal(Game.Live, g.Web.Source);
            Assert.DoesNotContain("remote-debugging", g.Web.Environment.Options.AdditionalBrowserArguments);
        }
    }

    [Fact]
    public void ProfilesTakeTheFirstFreeSlotAndAreRefusedWhenAllAreHeld()
    {
        // These are owned by the test thread, so the finally block, which runs on that same
        // thread, can release them.
        var held = new List<Mutex>(); // other windows' profiles
        try
        {
            using (var g = Game.Main())
            {
                Assert.Equal("JaldaZa", g.Form.Text);
                Assert.Equal(Path.Combine(Program.Home, "WebView2"), g.Web.Environment.UserDataFolder);
            }
            // With slots 1 and 2 held, the next window takes slot 3, shown in its title and its
            // data folder name.
            for (int i = 1; i <= 2; i++) held.Add(new Mutex(true, "JaldaZa.profile." + i));
            using (var g = Game.Main())
            {
                Assert.Equal("JaldaZa (3)", g.Form.Text);
                Assert.Equal(Path.Combine(Program.Home, "WebView2-3"), g.Web.Environment.UserDataFolder);
            }
            // Slots 1 to 8 are now all held, and the test expects a message box rather than a game
            // form.
            for (int i = 3; i <= 8; i++) held.Add(new Mutex(true, "JaldaZa.profile." + i));
            var none = Game.Main();
            Assert.Null(none.Form);
            var box = Application.OpenForms.Cast<Form>().Single();
            Assert.Equal("JaldaZa", box.Text);
            box.Invoke(new Action(box.Close));
            Assert.True(none.Ended.Wait(5000));
        }
        finally { held.ForEach(m => { m.ReleaseMutex(); m.Dispose(); }); }
    }

    [Fact]
    public void PageIsToldTheClientsFacts()
    {
        using (var g = Game.Main())
            Assert.Equal("window.TALTENO_CLIENT=Object.freeze({v:'1.0.4.0',cv:4,win:true,dpi:100/100,profile:1});", Assert.Single(g.Web.Scripts));
    }

    // What leaves goes to OpenOutside; Mono here starts nothing for a URL, so that hand-out is not seen.
    [Fact]
    public void PageStaysOnItsSitesAndEveryNewWindowIsHandled()
    {
        using (var g = Game.Main("--test-url", "http://localhost:8000/"))
        {
            // The site and its subdomains, the local test host, data URLs and the checkout page
            // are each let through and become Source.
            foreach (var u in new[] { "https://jaldaza.com/shop", "https://play.jaldaza.com/", "http://localhost:8000/x", "data:text/html,hi", "https://checkout.stripe.com/c/pay" })
            {
                g.Do(() => g.Web.Navigate(u));
                Assert.Equal(u, g.Web.Source);
            }
            // A host that only ends in jaldaza.com and an unrelated host are cancelled, so Source
            // stays at the last allowed URL.
            foreach (var u in new[] { "https://xjaldaza.com/", "http://example.com/a" })
            {
                g.Do(() => g.Web.Navigate(u));
                Assert.Equal("https://checkout.stripe.com/c/pay", g.Web.Source);
            }
            // Requests for an own-site URL and for a file URL are both marked handled, so neither
            // is left to open a browser window.
            Assert.True(g.Do(() => g.Web.RequestNewWindow("https://jaldaza.com/help")));
            Assert.True(g.Do(() => g.Web.RequestNewWindow("file:///etc/passwd")));
        }
    }

    [Fact]
    public void FullScreenTogglesFromKeysAndThePage()
    {
        using (var g = Game.Main())
        {
            // 122 is VK_F11 and 13 is VK_RETURN, so SystemKeyDown with 13 is Alt+Enter; both
            // toggle full screen, while plain Enter and Alt+F11 go unhandled.
            Assert.True(g.Do(() => g.View.PressKey(CoreWebView2KeyEventKind.KeyDown, 122)));
            Assert.Equal(FormBorderStyle.None, g.Form.FormBorderStyle);
            Assert.NotNull(Game.Until(() => g.Do(() => g.Form.Bounds == Screen.PrimaryScreen.Bounds ? "" : null)));
            Assert.True(g.Do(() => g.View.PressKey(CoreWebView2KeyEventKind.SystemKeyDown, 13)));
            Assert.Equal(FormBorderStyle.Sizable, g.Form.FormBorderStyle);
            Assert.False(g.Do(() => g.View.PressKey(CoreWebView2KeyEventKind.KeyDown, 13)));
            Assert.False(g.Do(() => g.View.PressKey(CoreWebView2KeyEventKind.SystemKeyDown, 122)));
            g.Do(() => g.Web.SetFullScreenElement(true));
            Assert.Equal(FormBorderStyle.None, g.Form.FormBorderStyle);
            g.Do(() => g.Web.SetFullScreenElement(false));
            Assert.Equal(FormBorderStyle.Sizable, g.Form.FormBorderStyle);
        }
    }

    [Fact]
    public void MinimisingTellsThePageOnceAndTheViewFollowsTheWindow()
    {
        using (var g = Game.Main())
        {
            g.Do(() => g.Form.Size = new Size(1000, 600));
            Assert.Equal(g.Do(() => g.Form.ClientRectangle), g.View.Bounds);
            Assert.Empty(g.Web.Posted);
            // One message reaches the page on minimising; it is polled because it may come after
            // the state change returns.
            g.Do(() => g.Form.WindowState = FormWindowState.Minimized);
            Assert.NotNull(Game.Until(() => g.Do(() => g.Web.Posted.Count > 0 ? "" : null)));
            // A resize while minimised plus half a second of waiting must not add a second
            // message.
            g.Do(() => g.Form.Size = new Size(900, 500));
            Thread.Sleep(500);
            Assert.Equal(new[] { "{\"t\":\"min\",\"on\":true}" }, g.Do(() => g.Web.Posted.ToArray()));
        }
    }

    [Fact]
    public void OnlyAFailedRendererIsReloaded()
    {
        using (var g = Game.Main())
        {
            // n counts expected reloads: renderer exit makes 1, unresponsive 2, and a browser exit
            // leaves it at 2.
            int n = 0;
            foreach (var kind in new[] { CoreWebView2ProcessFailedKind.RenderProcessExited, CoreWebView2ProcessFailedKind.RenderProcessUnresponsive, CoreWebView2ProcessFailedKind.BrowserProcessExited })
            {
                g.Do(() => g.Web.FailProcess(kind));
                Assert.Equal(kind == CoreWebView2ProcessFailedKind.BrowserProcessExited ? n : ++n, g.Web.Reloads);
            }
        }
    }

    [Fact]
    public void DpiChangeIsTakenOutsideFullScreenOnly()
    {
        using (var g = Game.Main())
        {
            // Sixteen bytes hold a RECT of four int32 values, passed as lParam.
            IntPtr rect = Marshal.AllocHGlobal(16);
            Action dpiChanged = () =>
            {
                // 0x02E0 is WM_DPICHANGED with a DPI of 120, and 120 / 96 gives 125 percent;
                // WndProc is invoked through reflection instead of sending the message.
                var m = Message.Create(g.Form.Handle, 0x02E0, (IntPtr)120, rect);
                typeof(GameForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(g.Form, new object[] { m });
            };
            g.Do(dpiChanged);
            Assert.Equal(125, Program.DpiPercent);
            Program.DpiPercent = 100;
            // F11 enters full screen, where the same message is expected to leave DpiPercent at
            // 100.
            g.Do(() => g.View.PressKey(CoreWebView2KeyEventKind.KeyDown, 122));
            g.Do(dpiChanged);
            Assert.Equal(100, Program.DpiPercent);
            Marshal.FreeHGlobal(rect);
        }
    }

    [Fact]
    public void WithoutWebView2TheMessageShowsAndTheWindowCloses()
    {
        var g = Game.Run(() =>
        {
            CoreWebView2Environment.SetLoaderDllFolderPath(Game.Temp); // holds no WebView2Loader.dll
            // page: false, since the test expects no view to be set up.
            Application.Run(new GameForm());
        }, page: false);
        // The message box is the one open form that is not the game window.
        var box = Game.Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is GameForm)));
        Assert.Equal("JaldaZa", box.Text);
        box.Invoke(new Action(box.Close));
        Assert.True(g.Ended.Wait(5000));
        // Closing the box is expected to close and dispose the game window as well.
        Assert.True(g.Form.IsDisposed);
    }
}
