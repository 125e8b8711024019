// A plain stand-in for the Discord desktop client's local IPC, for machines where the client cannot run.
// Like the client it listens on the first pipe, discord-ipc-0, and reads frames (little-endian int32
// opcode, int32 length, UTF-8 JSON). It prints each one as "<session> <opcode> <json>" and answers:
// the handshake (0) with a READY dispatch, a command (1) with a reply that carries its cmd and nonce
// back, a ping (3) with a pong (4) of the same body. "<session> end" follows a session's end, and it
// keeps listening. Run: mono discord-ipc.exe
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Web.Script.Serialization;

static class DiscordIpc
{
    static void Main()
    {
        var js = new JavaScriptSerializer();
        for (int session = 1; ; session++)
            using (var p = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1))
            {
                Console.WriteLine("listening");
                p.WaitForConnection();
                try
                {
                    while (true)
                    {
                        byte[] head = Exactly(p, 8);
                        int op = BitConverter.ToInt32(head, 0);
                        string json = Encoding.UTF8.GetString(Exactly(p, BitConverter.ToInt32(head, 4)));
                        Console.WriteLine(session + " " + op + " " + json);
                        var m = js.DeserializeObject(json) as Dictionary<string, object>;
                        if (op == 0)
                            Send(p, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"user\":{\"username\":\"stand-in\"}}}");
                        else if (op == 1)
                            Send(p, 1, js.Serialize(new Dictionary<string, object> {
                                { "cmd", m["cmd"] }, { "nonce", m["nonce"] }, { "evt", null }, { "data", m.ContainsKey("args") ? m["args"] : null } }));
                        else if (op == 3)
                            Send(p, 4, json);
                    }
                }
                catch (Exception e) { if (!(e is EndOfStreamException)) Console.WriteLine(session + " error " + e.Message); }
                Console.WriteLine(session + " end");
            }
    }

    static void Send(Stream s, int op, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        s.Write(BitConverter.GetBytes(op), 0, 4);
        s.Write(BitConverter.GetBytes(body.Length), 0, 4);
        s.Write(body, 0, body.Length);
        s.Flush();
    }

    static byte[] Exactly(Stream s, int n)
    {
        byte[] b = new byte[n];
        for (int at = 0, r; at < n; at += r)
            if ((r = s.Read(b, at, n - at)) <= 0) throw new EndOfStreamException();
        return b;
    }
}
