/*
 * Each test starts a fresh mono copy of the IPC listener and gathers what it prints. The game runs
 * in this process and is driven by page messages, and the checks match the printed lines by
 * prefix. The constructor waits for "listening" so that the pipe exists before the game connects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Talteno;
using Xunit;

// Rich Presence through the page's message, with the Discord client's stand-in listening.
public class DiscordTests : IDisposable
{
    /// <summary>
    /// A field initializer runs once per test instance, so the listener's session count starts
    /// again at 1; that is why every prefix below begins with "1 ".
    /// </summary>
    readonly Process client = Process.Start(new ProcessStartInfo("mono", "discord-ipc.exe")
        { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
    readonly List<string> frames = new List<string>(); // what the stand-in printed

    public DiscordTests()
    {
        // Lines arrive on another thread while Printed reads them on the test thread, hence the
        // lock; a null line marks end of output and is dropped.
        client.OutputDataReceived += (s, e) => { lock (frames) if (e.Data != null) frames.Add(e.Data); };
        client.BeginOutputReadLine();
        Assert.NotNull(Game.Until(() => Printed("listening").FirstOrDefault()));
    }

    public void Dispose() { client.Kill(); client.WaitForExit(); }

    /// <summary>
    /// Returns a copy taken under the lock: "1 1 " picks session 1's command frames, "1 0 " its
    /// handshakes.
    /// </summary>
    string[] Printed(string start) { lock (frames) return frames.Where(l => l.StartsWith(start)).ToArray(); }

    [Fact]
    public void PageMessageSetsThePresence()
    {
        using (var g = Game.Main())
        {
            g.Do(() => g.Web.PostFromPage("{\"t\":\"discord\",\"app\":\"123456789\"}"));
            var act = Game.Until(() => Printed("1 1 ").FirstOrDefault());
            Assert.Equal(new[] { "1 0 {\"v\":1,\"client_id\":\"123456789\"}" }, Printed("1 0 "));
            Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", act);
            // The trailing comma expects pid first in args, and it is this test's own process id
            // because Game.Main runs the program in this process.
            Assert.Contains("\"args\":{\"pid\":" + Process.GetCurrentProcess().Id + ",", act);
            Assert.Contains("\"assets\":{\"large_image\":\"logo\",\"large_text\":\"JaldaZa\"}", act);
        }
        // read once the session has ended: a reader at the same time could keep the program from writing
        Assert.NotNull(Game.Until(() => Printed("1 end").FirstOrDefault()));
        var log = File.ReadAllText(Path.Combine(Program.Home, "discord.log"));
        Assert.Contains(" ready: {\"cmd\":\"DISPATCH\",\"evt\":\"READY\"", log);
        Assert.Contains(" activity: {\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"", log);
    }

    [Fact]
    public void OnlyAValidIdStartsItANewOneRepublishesAndClosingEndsIt()
    {
        using (var g = Game.Main())
        {
            // A non-digit id, a 33-digit id and a message whose t is not discord are each expected
            // to leave worker null, so no connection starts.
            foreach (var m in new[] { "{\"t\":\"discord\",\"app\":\"12a4\"}", "{\"t\":\"discord\",\"app\":\"" + new string('1', 33) + "\"}", "{\"t\":\"news\",\"app\":\"1234\"}" })
                g.Do(() => g.Web.PostFromPage(m));
            var discord = typeof(GameForm).GetField("discord", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g.Form);
            Assert.Null(discord.GetType().GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(discord));

            g.Do(() => g.Web.PostFromPage("{\"t\":\"discord\",\"app\":\"" + new string('1', 32) + "\"}"));
            Assert.NotNull(Game.Until(() => Printed("1 1 ").FirstOrDefault()));
            g.Do(() => g.Web.PostFromPage("{\"t\":\"discord\",\"app\":\"42\"}"));
            Assert.NotNull(Game.Until(() => Printed("1 1 ").Skip(1).FirstOrDefault()));
            // Still one handshake: the second id went out as another command on session 1, not as
            // a new connection.
            Assert.Equal(new[] { "1 0 {\"v\":1,\"client_id\":\"" + new string('1', 32) + "\"}" }, Printed("1 0 "));
            g.Dispose();
            Assert.NotNull(Game.Until(() => Printed("1 end").FirstOrDefault()));
        }
    }
}
