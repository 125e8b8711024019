// A plain stand-in for Microsoft.Web.WebView2.Core, built where the Edge WebView2 runtime (a renderer)
// cannot run. It loads and draws no page: it keeps what the program hands it (scripts, messages to the
// page, reloads, bounds, visibility, options, user data folder), and its page-side calls (Navigate,
// RequestNewWindow, PostFromPage, SetFullScreenElement, FailProcess, PressKey) let a test play the page.
// Windows builds use the real package instead.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        static string loaderFolder;
        public string UserDataFolder { get; private set; }
        public CoreWebView2EnvironmentOptions Options { get; private set; }

        public static void SetLoaderDllFolderPath(string folderPath) { loaderFolder = folderPath; }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield(); // answers later, on the caller's thread
            // as the real loader: nothing starts without WebView2Loader.dll in its folder
            if (!File.Exists(Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll");
            return new CoreWebView2Environment { UserDataFolder = userDataFolder, Options = options };
        }

        public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow)
        {
            await Task.Yield();
            var c = new CoreWebView2Controller { ParentWindow = parentWindow };
            c.CoreWebView2.Environment = this;
            return c;
        }
    }

    public class CoreWebView2Controller
    {
        public IntPtr ParentWindow { get; internal set; }
        public CoreWebView2 CoreWebView2 { get; } = new CoreWebView2();
        public Color DefaultBackgroundColor { get; set; }
        public Rectangle Bounds { get; set; }
        public bool IsVisible { get; set; }
        public event EventHandler<CoreWebView2AcceleratorKeyPressedEventArgs> AcceleratorKeyPressed;

        // page side: a key pressed in the page; true when the program handled it
        public bool PressKey(CoreWebView2KeyEventKind kind, uint key)
        {
            var e = new CoreWebView2AcceleratorKeyPressedEventArgs { KeyEventKind = kind, VirtualKey = key };
            AcceleratorKeyPressed?.Invoke(this, e);
            return e.Handled;
        }
    }

    public class CoreWebView2
    {
        public CoreWebView2Environment Environment { get; internal set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool ContainsFullScreenElement { get; private set; }
        public readonly List<string> Scripts = new List<string>(), Posted = new List<string>();
        public int Reloads;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return Task.FromResult(Scripts.Count.ToString());
        }

        public void PostWebMessageAsString(string webMessageAsString) { Posted.Add(webMessageAsString); }

        public void Reload() { Reloads++; }

        // The program's navigation and the page's own (a link, a script) alike.
        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (!e.Cancel) Source = uri;
        }

        // page side: window.open or a target=_blank link; true when the program handled it
        public bool RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        // page side: chrome.webview.postMessage of a string
        public void PostFromPage(string message) { WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { message = message }); }

        // page side: an element enters (true) or leaves full screen
        public void SetFullScreenElement(bool on)
        {
            ContainsFullScreenElement = on;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        public void FailProcess(CoreWebView2ProcessFailedKind kind) { ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind }); }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string message;
        public string TryGetWebMessageAsString() { return message; }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public enum CoreWebView2KeyEventKind { KeyDown, SystemKeyDown }

    public class CoreWebView2AcceleratorKeyPressedEventArgs : EventArgs
    {
        public CoreWebView2KeyEventKind KeyEventKind { get; internal set; }
        public uint VirtualKey { get; internal set; }
        public bool Handled { get; set; }
    }
}
