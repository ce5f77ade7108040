/*
 * Checks the module path of the shared server. A request for a module description in the tests'
 * folder is expected to reach the plugin registered under the module's name, and the plugin's
 * ErrorCode is expected to decide the HTTP status. The scripted tests also read back the order in
 * which the server called the plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using StreamTv2.PluginsProvider;
using TvControl;
using Xunit;

namespace StreamTv2.Tests
{
    /// <summary>
    /// The server collection gives these tests the one ServerFixture the other server tests share,
    /// and xunit runs a collection's tests one after another.
    /// </summary>
    [Collection("server")]
    public class ModuleTests
    {
        private readonly ServerFixture fixture;

        public ModuleTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task TheLoadedFilePluginStreamsTheNamedFileWithTheModulesMime()
        {
            string media = Path.GetTempFileName();
            try
            {
                // 200000 bytes fill three of FileService's 65536-byte buffers and leave 3392 for a
                // fourth, so the body only matches if every chunk arrives in order.
                byte[] bytes = new byte[200000];
                new Random(1).NextBytes(bytes);
                File.WriteAllBytes(media, bytes);

                var response = await fixture.Client.GetAsync(fixture.Url("file.xml?file=" + Uri.EscapeDataString(media)));

                // The request names no mime, so this type can only come from the module's fixed
                // mime option.
                Assert.Equal("video/x-test", response.Content.Headers.ContentType.MediaType);
                Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
            }
            finally
            {
                File.Delete(media);
            }
        }

        [Fact]
        public async Task TheFilePluginAnswers404ForAMissingFile()
        {
            // FileService checks File.Exists before opening and returns NotFound, which is
            // expected to come back as 404.
            var response = await fixture.Client.GetAsync(fixture.Url("file.xml?file=" + Uri.EscapeDataString("/nonexistent/streamtv2.ts")));

            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task PluginErrorsAndThrowsAnswer500AndAnUnregisteredModule404()
        {
            // Log writes to the console, so output is captured to inspect it and put back in
            // finally, since the console is shared by the process.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                ScriptedService service = Register(new ScriptedService { Result = () => ErrorCode.InternalError });
                Assert.Equal(HttpStatusCode.InternalServerError, (await fixture.Client.GetAsync(fixture.Url("scripted.xml"))).StatusCode);

                // Requests are handled one after another, so the one before has logged by now.
                File.WriteAllText(Path.Combine(fixture.Folder, "nobody.xml"), "<module name=\"tests.nobody\"/>");
                Assert.Equal(HttpStatusCode.NotFound, (await fixture.Client.GetAsync(fixture.Url("nobody.xml"))).StatusCode);
                Assert.DoesNotContain("Plugin fault", log.ToString());

                // Result is read on every Process call, so swapping it makes the next request
                // throw without registering again.
                service.Result = () => { throw new InvalidOperationException("plugin fault"); };
                Assert.Equal(HttpStatusCode.InternalServerError, (await fixture.Client.GetAsync(fixture.Url("scripted.xml"))).StatusCode);
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public async Task HeartBeatFollowsEveryChunkAndClientDisconnectedComesOnce()
        {
            byte[] media = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // With 4-byte chunks the 10 bytes go out as 4, 4 and 2, hence three heartbeats.
            ScriptedService service = Register(new ScriptedService { Result = () => ErrorCode.Successful, Media = media, Buffer = 4 });

            Assert.Equal(media, await fixture.Client.GetByteArrayAsync(fixture.Url("scripted.xml")));
            // ClientDisconnected may come after the client has read the body, so the test waits
            // for it before reading Calls.
            Assert.True(service.Disconnected.Wait(TimeSpan.FromSeconds(10)));

            string id = service.Calls[0].Substring("Process ".Length);
            Assert.Equal(new[] { "Process " + id, "HeartBeat " + id, "HeartBeat " + id, "HeartBeat " + id, "ClientDisconnected " + id }, service.Calls);
        }

        private ScriptedService Register(ScriptedService service)
        {
            // Each scripted test rewrites this description and uses Replace, since Add throws on a
            // name an earlier test already took.
            File.WriteAllText(Path.Combine(fixture.Folder, "scripted.xml"), "<module name=\"tests.scripted\"/>");
            GlobalPluginsProvider.Instance.Replace(service.Name, service);
            return service;
        }

        private class ScriptedService : IWebService
        {
            public Func<ErrorCode> Result;
            public byte[] Media = new byte[0];
            public int Buffer = 4096;
            public readonly List<string> Calls = new List<string>();
            public readonly ManualResetEventSlim Disconnected = new ManualResetEventSlim();

            public string Name { get { return "tests.scripted"; } }

            public void Initialize(IController controller)
            {}

            public ErrorCode Process(string clientId, RequestDetails details, out Stream media, out string mime)
            {
                Calls.Add("Process " + clientId);
                media = new MemoryStream(Media);
                mime = "application/x-test";
                return Result();
            }

            public bool HeatbeatRequired(string clientId)
            {
                return true;
            }

            public void HeartBeat(string clientId)
            {
                Calls.Add("HeartBeat " + clientId);
            }

            public void ClientDisconnected(string clientId)
            {
                Calls.Add("ClientDisconnected " + clientId);
                Disconnected.Set();
            }

            public int BufferSize(string clientId)
            {
                return Buffer;
            }
        }
    }
}
