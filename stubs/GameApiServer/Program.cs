// Stand-in for the game's backend: the program. Usage: GameApiServer [--port 5080] [--maps FOLDER]
using System;
using System.IO;
using System.Threading;

namespace GameApiServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5080;
            string maps = Path.Combine(AppContext.BaseDirectory, "maps");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--maps") maps = args[i + 1];
            }
            using (new Backend(port, maps))
            {
                Console.WriteLine($"Backend stand-in on http://127.0.0.1:{port}/ (maps: {maps}); Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
