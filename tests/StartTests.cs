using System.Diagnostics;
using System.IO;
using Talteno;
using Xunit;

public class StartTests
{
    // The exe alone in a folder of its own starts: its embedded loader is written out, and the window stays up.
    [Fact]
    public void ExeAloneWritesItsLoaderAndKeepsItsWindow()
    {
        string dir = Path.Combine(Game.Temp, "alone"), home = Path.Combine(Game.Temp, "alone-home");
        Directory.CreateDirectory(dir);
        File.Copy(typeof(Program).Assembly.Location, Path.Combine(dir, "JaldaZa.exe"));
        var psi = new ProcessStartInfo("mono", "JaldaZa.exe") { WorkingDirectory = dir, UseShellExecute = false };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
        using (var p = Process.Start(psi))
        {
            string loader = Path.Combine(home, "JaldaZa", "bin-1.0.4.0", "WebView2Loader.dll");
            Assert.NotNull(Game.Until(() => File.Exists(loader) ? loader : null, 20000));
            Assert.False(p.WaitForExit(3000));
            p.Kill();
        }
    }
}
