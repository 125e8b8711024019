/*
 * Runs a game web page in a WebView2 window, with a separate browser profile per open window and
 * optional Discord presence. Main makes the process DPI-aware, reads localhost-only test
 * arguments, claims the first free of eight named mutexes to pick a profile folder, and resolves
 * missing assemblies from embedded resources. Start then writes the native loader DLL to disk and
 * runs GameForm. GameForm creates the WebView2 environment on Load, keeps navigation on the game's
 * hosts or the payment host, sends other links to the default browser, and toggles borderless
 * fullscreen. Page messages reach OnMessage, which can start Discord, whose background thread
 * keeps connecting to the local IPC pipe and sets an activity using length-prefixed JSON frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Talteno
{
    /// <summary>
    /// Shared process state: Main fills Home, Profile, ProfileNo, Url, TestHost and DebugArgs
    /// before GameForm is created, and GameForm reads them from then on.
    /// </summary>
    static class Program
    {
        public const string Version = "1.0.4.0";
        public const string Site    = "https://jaldaza.com/";

        public static string Home;

        // Which of the profiles this window holds, 1-8.
        public static int ProfileNo;
        /// <summary>
        /// Replaced only by a --test-url whose host is localhost or 127.0.0.1.
        /// </summary>
        public static string Url = Site + "?client=win&cv=4";
        public static string Profile;
        public static string DebugArgs = ""; // when set, test run (both no-op unless asked for)
        /// <summary>
        /// The mutex this process owns for its lifetime. The static field keeps it referenced, so
        /// the profile number stays claimed until exit.
        /// </summary>
        private static Mutex profileLock;
        public static string TestHost;
        const int MaxProfiles = 8;

        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int value);
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>
        /// Set in the GameForm constructor and updated on WM_DPICHANGED. It goes into the script
        /// given to the page.
        /// </summary>
        public static int DpiPercent = 100;          // what windows scaling says, e.g. 125

        // Without this the window measures in logical pixels, the screen in physical ones
        // (they differ on a scaled display). Per monitor, when available.
        static void BeDpiAware()
        {
            // Tried from the newest API to the oldest. A success stops the chain, and any
            // exception, such as a missing entry point on older Windows, falls through to the next
            // call.
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } // PER_MONITOR_AWARE_V2
            catch (Exception) { }
            try { if (SetProcessDpiAwareness(2) == 0) return; } // PROCESS_PER_MONITOR_DPI_AWARE
            catch (Exception) { }
            try { SetProcessDPIAware(); }
            catch (Exception) { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            BeDpiAware();

            // test only: point the window at a local test website
            for (int i = 0; i + 1 < args.Length; i++)
            {
                Uri u;
                // The loop bound guarantees a value follows the flag. Only absolute local URIs are
                // accepted, and the last matching pair wins.
                if (args[i] == "--test-url" && Uri.TryCreate(args[i + 1], UriKind.Absolute, out u) &&
                    (u.Host == "localhost" || u.Host == "127.0.0.1")) { Url = u.AbsoluteUri; TestHost = u.Host; }
            }
            for (int i = 0; i + 1 < args.Length; i++)
            {
                int port;
                if (args[i] == "--debug-port" && TestHost != null && int.TryParse(args[i + 1], out port))
                    DebugArgs = " --remote-debugging-port=" + port;
            }

            Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldaZa");
            Directory.CreateDirectory(Home);
            // First window takes the unsuffixed profile, later ones hold their own one.
            // Held until exit - when all of them are taken, another window is refused.
            for (int i = 1; i <= MaxProfiles && profileLock == null; i++)
            {
                bool created;
                // created is true only when this process made the mutex. Example: with windows 1
                // and 2 open, numbers 1 and 2 are disposed, 3 is taken, and the profile folder is
                // WebView2-3.
                var m = new Mutex(true, "JaldaZa.profile." + i, out created);
                if (created) { profileLock = m; ProfileNo = i; Profile = Path.Combine(Home, i == 1 ? "WebView2" : "WebView2-" + i); }
                else m.Dispose();
            }
            // All eight numbers are held by other windows.
            if (profileLock == null)
            {
                MessageBox.Show("เปิดเกมพร้อมกันได้สูงสุด " + MaxProfiles + " หน้าต่าง — ปิดหน้าต่างใดหน้าต่างหนึ่งก่อน", "JaldaZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // WebView2's own loader DLL is the one piece that cannot live inside the exe.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Maps the requested assembly's simple name to a resource named "<Name>.dll".
                // Returning null when there is no such resource lets the normal load failure
                // proceed.
                string n = new AssemblyName(e.Name).Name + ".dll";
                byte[] b = Embedded(n);
                return b == null ? null : Assembly.Load(b);
            };

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Start();
        }

        static void Start()
        {
            // the embedded NATIVE dll cannot be loaded from inside the exe
            string bin = Path.Combine(Home, "bin-" + Assembly.GetExecutingAssembly().GetName().Version);
            // The folder name carries the assembly version, so a new build extracts its own copy.
            // An existing file is reused and never rewritten.
            Directory.CreateDirectory(bin);
            string loader = Path.Combine(bin, "WebView2Loader.dll");
            if (!File.Exists(loader)) File.WriteAllBytes(loader, Embedded("WebView2Loader.dll"));
            // Must happen before any environment is created, which first occurs in GameForm.Open.
            CoreWebView2Environment.SetLoaderDllFolderPath(bin);

            Application.Run(new GameForm());
        }

        /// <summary>
        /// Reads a whole manifest resource into memory, or returns null when it is absent. The loop
        /// is needed because Stream.Read may return fewer bytes than asked; a read of zero stops it
        /// and leaves the rest of the array as zeros.
        /// </summary>
        public static byte[] Embedded(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                byte[] b = new byte[s.Length];
                for (int at = 0; at < b.Length; )
                {
                    int n = s.Read(b, at, b.Length - at);
                    if (n <= 0) break;
                    at += n;
                }
                return b;
            }
        }
    }

    //
    // A window that is only the game page: no URL bar, no tabs, no downloads.
    //
    class GameForm : Form
    {
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        const int WM_DPICHANGED = 0x02E0;

        struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        // a window dragged onto a screen with another scale (laptop 125% <-> monitor 100%)
        // has to grow or shrink - otherwise the texts on it end up blurry
        protected override void WndProc(ref Message m)
        {
            // Ignored in fullscreen so the borderless maximised window is not resized.
            if (m.Msg == WM_DPICHANGED && !full)
            {
                try
                {
                    // lParam points to the window rectangle Windows suggests for the new DPI. The
                    // low word of wParam is the new DPI, so 120 gives 125 percent.
                    var r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
                    Program.DpiPercent = (int)Math.Round(((long)m.WParam & 0xFFFF) * 100.0 / 96.0);
                    SetWindowPos(Handle, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, 0x0010 | 0x0004);
                }
                catch (Exception) { }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// view is null until Open has created the controller; Fit checks for this. before holds
        /// the window state from before fullscreen.
        /// </summary>
        CoreWebView2Controller view;
        bool full, minimised;
        FormWindowState before;
        readonly Discord discord = new Discord();

        public GameForm()
        {
            Text = Program.ProfileNo > 1 ? "JaldaZa (" + Program.ProfileNo + ")" : "JaldaZa";
            BackColor = Color.FromArgb(12, 16, 28);

            // Scale below 1 is clamped to 1. Example: DpiX 144 gives 1.5, a 1920x1140 client area
            // and a 960x600 minimum.
            float dpi = 1f;
            try { using (var g = CreateGraphics()) dpi = g.DpiX / 96f; }
            catch (Exception) { }
            if (dpi < 1f) dpi = 1f; // 96 dpi means 100% in Windows
            Program.DpiPercent = (int)Math.Round(dpi * 100);

            // Game size in physical pixels at the current scaling.
            ClientSize = new Size((int)(1280 * dpi), (int)(760 * dpi));
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size((int)(640 * dpi), (int)(400 * dpi));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // Open needs the window handle, which exists once Load fires.
            Load += async (s, e) => await Open();
            Resize += (s, e) => Fit();
            // Ends the Discord loop when the window closes.
            FormClosed += (s, e) => discord.Stop();
        }

        async Task Open()
        {
            CoreWebView2Environment env;
            try
            {
                // The profile folder keeps each window's browser data apart. The switches keep
                // timers and rendering running while the window is hidden or covered.
                env = await CoreWebView2Environment.CreateAsync(null, Program.Profile, new CoreWebView2EnvironmentOptions(
                    "--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows" +
                    " --autoplay-policy=no-user-gesture-required" + Program.DebugArgs));
            }
            catch (Exception)
            {
                // no WebView2 runtime on this machine
                if (MessageBox.Show(this, "เครื่องนี้ยังไม่มี Microsoft Edge WebView2 ที่เกมใช้แสดงผล\n\nกด OK เพื่อเปิดหน้าดาวน์โหลดของ Microsoft (ฟรี) ติดตั้งแล้วเปิดเกมอีกครั้ง",
                        "JaldaZa", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    OpenOutside("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close();
                return;
            }
            // The controller is parented to this form. Fit sizes it before it is made visible.
            view = await env.CreateCoreWebView2ControllerAsync(Handle);
            view.DefaultBackgroundColor = BackColor;
            Fit();
            view.IsVisible = true;

            var web = view.CoreWebView2;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsZoomControlEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            web.Settings.IsPasswordAutosaveEnabled = false;
            // WebView2 adds swipe navigation and pinch zoom of its own.
            // Neither belongs in a game window.
            try { web.Settings.IsSwipeNavigationEnabled = false; } catch (Exception) { }
            // Each setting has its own try, so one that throws does not stop the rest of the
            // setup.
            try { web.Settings.IsPinchZoomEnabled = false; } catch (Exception) { }
            // Tells the page it runs in this client, at which scaling and in which window.
            try
            {
                // The script runs at the start of every document, before the page's own scripts.
                // The dpi text, such as 125/100, is evaluated by JavaScript to 1.25.
                await web.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.TALTENO_CLIENT=Object.freeze({v:'" + Program.Version + "',cv:4,win:true" +
                    ",dpi:" + Program.DpiPercent + "/100" +
                    ",profile:" + Program.ProfileNo + "});");
            }
            catch (Exception) { }

            // Pop-ups never open inside the game; they go to the default browser, which accepts
            // http and https only.
            web.NewWindowRequested += (s, e) => { e.Handled = true; OpenOutside(e.Uri); };
            // Ours also returns true for unparsable and non-http addresses, so those stay inside.
            // Everything else is cancelled here and opened outside.
            web.NavigationStarting += (s, e) =>
            {
                // the game never leaves its own site; payment opens the payment site
                if (Ours(e.Uri) || Payment(e.Uri)) return;
                e.Cancel = true;
                OpenOutside(e.Uri);
            };
            // A page element entering or leaving fullscreen switches the window the same way.
            web.ContainsFullScreenElementChanged += (s, e) => FullScreen(web.ContainsFullScreenElement);
            web.WebMessageReceived += (s, e) => OnMessage(e.TryGetWebMessageAsString());
            // Other failure kinds are left alone.
            web.ProcessFailed += (s, e) =>
            {
                // a renderer that dies would otherwise leave a white window
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                 || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                    web.Reload();
            };

            // Handled keeps these keys from reaching the page.
            view.AcceleratorKeyPressed += (s, e) =>
            {
                // Alt+Enter arrives as SystemKeyDown with VK_RETURN.
                if (e.KeyEventKind == CoreWebView2KeyEventKind.KeyDown && e.VirtualKey == (uint)Keys.F11)
                { e.Handled = true; FullScreen(!full); return; }
                // Alt+Enter
                if (e.KeyEventKind == CoreWebView2KeyEventKind.SystemKeyDown && e.VirtualKey == (uint)Keys.Return) { e.Handled = true; FullScreen(!full); }
            };

            // Navigation comes last, so the first load already passes through the handlers above.
            web.Navigate(Program.Url);
        }

        /// <summary>
        /// Tells the page only when the minimised state changes. While minimised, the view keeps
        /// its last bounds.
        /// </summary>
        void Fit()
        {
            if (view == null) return;
            bool min = WindowState == FormWindowState.Minimized;
            // Tells the page when the window is minimised and when it is back.
            if (min != minimised)
            {
                minimised = min;
                try { view.CoreWebView2.PostWebMessageAsString(min ? "{\"t\":\"min\",\"on\":true}" : "{\"t\":\"min\",\"on\":false}"); }
                catch { }
            }
            if (min) return;
            view.Bounds = ClientRectangle;
            view.IsVisible = true;
        }

        void FullScreen(bool on)
        {
            // Repeated requests for the current state do nothing, so before is not overwritten.
            if (on == full) return;
            full = on;
            if (on)
            {
                before = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                // Going through Normal makes Windows redo the maximise without the border.
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                // Restores the state saved on entry, including maximised.
                WindowState = before;
            }
            Fit();
        }

        /// <summary>
        /// Expects a JSON object such as {"t":"discord","app":"123"}. Anything else, including
        /// malformed JSON caught below, is ignored.
        /// </summary>
        void OnMessage(string text)
        {
            try
            {
                var m = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                if (m == null) return;
                object t;
                if (m.TryGetValue("t", out t) && "discord".Equals(t))
                {
                    object app;
                    if (m.TryGetValue("app", out app) && app is string) discord.Start((string)app);
                }
            }
            catch { }
        }

        static bool Ours(string uri)
        {
            Uri u;
            // Unparsable and non-http addresses count as the game's own, so about:blank and
            // similar stay in the window.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return true;
            if (u.Scheme != "https" && u.Scheme != "http") return true; // about:blank etc.
            // Uri.Host compared in lowercase, so mixed-case hosts still match. The test host is
            // accepted only when a --test-url was given.
            string host = u.Host.ToLowerInvariant();
            if (Program.TestHost != null && host == Program.TestHost) return true;
            // Matching on the host suffix with the dot covers every subdomain. A look-alike such
            // as xjaldaza.com does not match.
            return host == "jaldaza.com" || host.EndsWith(".jaldaza.com");
        }

        static bool Payment(string uri)
        {
            Uri u;
            // Accepts the checkout host and any other subdomain ending in .stripe.com.
            return Uri.TryCreate(uri, UriKind.Absolute, out u) && (u.Host == "checkout.stripe.com" || u.Host.EndsWith(".stripe.com"));
        }

        /// <summary>
        /// Only absolute http and https addresses are handed to the shell, which opens the default
        /// browser. Launch failures are ignored.
        /// </summary>
        static void OpenOutside(string uri)
        {
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
            if (u.Scheme != "https" && u.Scheme != "http") return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }
    }

    //
    // Discord Rich Presence over the local Discord client's named pipe.
    // The page sends the application id once the player is signed in.
    // Does nothing when the client is not running.
    //
    class Discord
    {
        /// <summary>
        /// Written by Start on the UI thread and read by the worker. Session notices a change by
        /// comparing it with the last id sent.
        /// </summary>
        string appId;
        Thread worker;
        /// <summary>
        /// volatile so the worker sees Stop without other synchronisation.
        /// </summary>
        volatile bool stop;

        /// <summary>
        /// Only one worker thread is ever created. A later, different id is picked up by the
        /// running Session loop instead.
        /// </summary>
        public void Start(string id)
        {
            // Application ids are digits only.
            if (string.IsNullOrEmpty(id) || id.Length > 32) return;
            foreach (char c in id) if (c < '0' || c > '9') return;
            if (id == appId) return;
            appId = id;
            if (worker != null) return;
            worker = new Thread(Run) { IsBackground = true, Name = "discord" };
            worker.Start();
        }

        /// <summary>
        /// Does not wait for the thread. Being a background thread, it does not keep the process
        /// alive, and it notices the flag within about a second.
        /// </summary>
        public void Stop() { stop = true; }

        /// <summary>
        /// After each session ends or throws, waits 15 seconds (150 sleeps of 100 ms) before
        /// retrying, and stops early on Stop.
        /// </summary>
        void Run()
        {
            while (!stop)
            {
                try { Session(); }
                catch { }      // Discord not running, or it restarted: keep trying
                for (int i = 0; i < 150 && !stop; i++) Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The first Note of the process overwrites the log; later ones append to it.
        /// </summary>
        bool fresh = true;

        // One line per thing that matters, into %LOCALAPPDATA%\WorldOfTalteno\discord.log -
        // rewritten at each launch, so it only ever covers the session in question.
        void Note(string line)
        {
            try
            {
                // The log lives in Program.Home. Each line gets a timestamp, and its text is cut
                // to 400 characters.
                string f = Path.Combine(Program.Home, "discord.log");
                string t = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (line.Length > 400 ? line.Substring(0, 400) : line) + Environment.NewLine;
                if (fresh) { File.WriteAllText(f, t); fresh = false; }
                else File.AppendAllText(f, t);
            }
            catch { }
        }

        void Session()
        {
            NamedPipeClientStream p = null;
            // Tries pipes discord-ipc-0 to 9, waiting 300 ms on each, and keeps the first that
            // connects. Streams that fail are disposed.
            for (int i = 0; i < 10 && p == null; i++)
            {
                var c = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.None);
                try { c.Connect(300); p = c; } catch { c.Dispose(); }
            }
            if (p == null) return;
            using (p)
            {
                // Opcode 0 is the handshake carrying the application id. Its reply is read and
                // logged.
                Send(p, 0, "{\"v\":1,\"client_id\":\"" + appId + "\"}");
                Note("ready: " + Read(p));
                string last = null;
                int t = 0;
                // Each tick takes about a second. Every 20th tick sends opcode 3 and reads its
                // reply. The activity is sent on the first tick and again whenever appId changes.
                while (!stop && p.IsConnected)
                {
                    if (++t % 20 == 0)            // heartbeat, every 20 s
                    {
                        Send(p, 3, "{}");
                        Read(p);
                    }
                    if (last != appId)
                    {
                        last = appId;
                        // Opcode 1 carries the SET_ACTIVITY command with a fresh nonce and this
                        // process's id.
                        Send(p, 1,
                            "{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + Guid.NewGuid().ToString("N") +
                            "\",\"args\":{\"pid\":" + Process.GetCurrentProcess().Id +
                            // the artwork behind it is uploaded for this application
                            ",\"activity\":{\"assets\":{\"large_image\":\"logo\",\"large_text\":\"JaldaZa\"}}}}");
                        Note("activity: " + Read(p));
                    }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// A frame is an 8-byte header, the opcode and then the body length as Int32 in
        /// BitConverter's byte order, followed by the UTF-8 body. Example: "{}" with opcode 3 is 10
        /// bytes.
        /// </summary>
        static void Send(Stream s, int op, string json)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
            var head = new byte[8];
            BitConverter.GetBytes(op).CopyTo(head, 0);
            BitConverter.GetBytes(body.Length).CopyTo(head, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        /// <summary>
        /// The opcode in the header is ignored. A negative length or one over 1 MiB throws before
        /// anything is allocated.
        /// </summary>
        static string Read(Stream s)
        {
            byte[] head = Exactly(s, 8);
            int n = BitConverter.ToInt32(head, 4);
            if (n < 0 || n > 1048576) throw new IOException("bad frame");
            return System.Text.Encoding.UTF8.GetString(Exactly(s, n));
        }

        /// <summary>
        /// Loops until n bytes arrive. End of stream throws, which ends the session through Run's
        /// catch.
        /// </summary>
        static byte[] Exactly(Stream s, int n)
        {
            byte[] b = new byte[n];
            int at = 0;
            while (at < n)
            {
                int r = s.Read(b, at, n - at);
                if (r <= 0) throw new IOException("closed");
                at += r;
            }
            return b;
        }
    }
}
