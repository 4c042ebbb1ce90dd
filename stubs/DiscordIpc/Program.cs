// Stand-in for the Discord desktop app's local IPC socket (discord-ipc-0): completes the handshake and prints each presence it receives.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DiscordIpc
{
    public static class Program
    {
        private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

        public static void Main()
        {
            // Where the client library (DiscordRichPresence 1.6) looks first on Linux and macOS; with none
            // of these variables set it looks in /temp, so set TMPDIR for both sides where /temp can't be made.
            string folder = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Environment.GetEnvironmentVariable("TMPDIR")
                ?? Environment.GetEnvironmentVariable("TEMP") ?? "/temp";
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "discord-ipc-0");
            File.Delete(path);
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(8);
            Console.WriteLine("Discord IPC stand-in on " + path + "; Ctrl+C stops it.");
            while (true)
            {
                var client = listener.Accept();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(Socket client)
        {
            using var stream = new NetworkStream(client, true);
            try
            {
                var header = new byte[8];
                while (true)
                {
                    stream.ReadExactly(header);
                    int opcode = BitConverter.ToInt32(header, 0);
                    var payload = new byte[BitConverter.ToInt32(header, 4)];
                    stream.ReadExactly(payload);
                    var message = JsonNode.Parse(payload);
                    switch (opcode)
                    {
                        case Handshake:
                            Console.WriteLine("handshake: application " + message?["client_id"]);
                            // The READY reply always carries the same fixed user, whereas the
                            // Discord app reports the signed-in user.
                            Write(stream, Frame, new JsonObject
                            {
                                ["cmd"] = "DISPATCH", ["evt"] = "READY",
                                ["data"] = new JsonObject
                                {
                                    ["v"] = 1,
                                    ["config"] = new JsonObject { ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api", ["environment"] = "production" },
                                    ["user"] = new JsonObject { ["id"] = "1", ["username"] = "stand-in", ["discriminator"] = "0" }
                                }
                            });
                            break;
                        case Frame:
                            var activity = message?["args"]?["activity"];
                            if ((string)message?["cmd"] == "SET_ACTIVITY")
                                Console.WriteLine("presence: " + (activity?.ToJsonString() ?? "cleared"));
                            // Every command frame is answered by echoing its cmd, nonce and
                            // activity, whatever the command was, whereas the Discord app answers
                            // each command according to its kind.
                            Write(stream, Frame, new JsonObject { ["cmd"] = message?["cmd"]?.DeepClone(), ["data"] = activity?.DeepClone(), ["evt"] = null, ["nonce"] = message?["nonce"]?.DeepClone() });
                            break;
                        case Ping:
                            Write(stream, Pong, message);
                            break;
                        case Close:
                            return;
                    }
                }
            }
            catch (EndOfStreamException) { }
            catch (IOException) { }
        }

        private static void Write(Stream stream, int opcode, JsonNode message)
        {
            var payload = Encoding.UTF8.GetBytes(message?.ToJsonString() ?? "{}");
            var frame = new byte[8 + payload.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
            payload.CopyTo(frame, 8);
            stream.Write(frame);
        }
    }
}
