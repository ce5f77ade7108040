// Stand-in for the TV server that loads StreamTv2: it does the host's part and no more. It stores
// the port given as the first argument, hands a controller to SmallWebServer.Start, and stops the
// server on Enter or at the end of its input.
using System;
using StreamTv2;
using TvControl;
using TvDatabase;

namespace TvServerHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            TvBusinessLayer layer = new TvBusinessLayer();
            if (args.Length > 0)
                layer.GetSetting("StreamTv.Http.Port", args[0]).Value = args[0];

            SmallWebServer server = new SmallWebServer();
            server.Start(new Controller());
            Console.WriteLine("StreamTv listening on port {0}; press Enter to stop.", layer.GetSetting("StreamTv.Http.Port", "8080").Value);

            Console.ReadLine();
            server.Stop();
        }
    }
}
