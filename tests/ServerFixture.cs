using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using StreamTv2;
using TvControl;
using TvDatabase;
using Xunit;

namespace StreamTv2.Tests
{
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {}

    /// <summary>
    /// One server, started as the host starts it, with FilePlugin.dll in the Plugins folder and a
    /// folder of the tests' own under wwwroot holding a description of the "file" module.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly string Folder;
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string pluginCopy;
        private readonly SmallWebServer server;
        private readonly int port;

        public ServerFixture()
        {
            // The wwwroot folder as LocationExists builds it, and the Plugins folder beside it.
            object[] args = { "", "x", "", null };
            typeof(SmallWebServer).GetMethod("LocationExists", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            string wwwroot = Path.GetDirectoryName(Path.GetFullPath((string)args[3]));
            string plugins = Path.Combine(Path.GetDirectoryName(wwwroot), "Plugins");

            Folder = Path.Combine(wwwroot, "streamtv2-tests");
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "file.xml"), "<module name=\"file\"><option name=\"mime\" changeable=\"false\">video/x-test</option></module>");
            Directory.CreateDirectory(plugins);
            pluginCopy = Path.Combine(plugins, "StreamTv2.Tests.FilePlugin.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FilePlugin.dll"), pluginCopy, true);

            server = Start(out port);
        }

        /// <summary>
        /// Starts a server on a free port chosen through the settings stand-in, from a thread-pool
        /// thread so that its async operations do not register with xunit's context.
        /// </summary>
        public static SmallWebServer Start(out int port)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new TvBusinessLayer().GetSetting("StreamTv.Http.Port", "8080").Value = port.ToString();

            SmallWebServer server = new SmallWebServer();
            Task.Run(() => server.Start(new Controller())).Wait();
            return server;
        }

        public string Url(string path)
        {
            return Url(port, path);
        }

        public static string Url(int port, string path)
        {
            return String.Format("http://127.0.0.1:{0}/TvServer/streamtv2-tests/{1}", port, path);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(Folder, true);
            File.Delete(pluginCopy);
        }
    }
}
