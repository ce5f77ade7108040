/*
 * Checks static files served from the tests' folder under wwwroot: content type by extension,
 * escaped names, index pages, missing and unopenable files, and a stopped server.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace StreamTv2.Tests
{
    [Collection("server")]
    public class StaticFileTests
    {
        private readonly ServerFixture fixture;

        public StaticFileTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task ServesAFileWithTheContentTypeOfItsExtension()
        {
            File.WriteAllText(Path.Combine(fixture.Folder, "hello.txt"), "hello");

            HttpResponseMessage response = await fixture.Client.GetAsync(fixture.Url("hello.txt"));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("hello", await response.Content.ReadAsStringAsync());

            File.WriteAllText(Path.Combine(fixture.Folder, "caf\u00e9 2.txt"), "escaped");
            // The escaped path is é as its UTF-8 bytes C3 A9 and a space as 20, which must be
            // decoded to find the file on disk.
            Assert.Equal("escaped", await fixture.Client.GetStringAsync(fixture.Url("caf%C3%A9%202.txt")));
        }

        [Fact]
        public async Task AFileThatCannotBeOpenedAnswers500AndTheServerGoesOn()
        {
            string path = Path.Combine(fixture.Folder, "locked.txt");
            // FileShare.None keeps the file locked while the request runs, so the server cannot
            // open it and is expected to answer 500.
            using (new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                Assert.Equal(HttpStatusCode.InternalServerError, (await fixture.Client.GetAsync(fixture.Url("locked.txt"))).StatusCode);

            // Once the lock is released the same empty file is served, showing the earlier failure
            // left the server working.
            Assert.Equal("", await fixture.Client.GetStringAsync(fixture.Url("locked.txt")));
        }

        [Fact]
        public async Task ANameLeftOutServesTheFoldersIndexAndAMissingFileAnswers404()
        {
            string page = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"></head><body>index</body></html>";
            File.WriteAllText(Path.Combine(fixture.Folder, "index.html"), page);

            // An empty path ends the URL at the folder's slash, which is expected to serve
            // index.html.
            Assert.Equal(page, await fixture.Client.GetStringAsync(fixture.Url("")));
            Assert.Equal(HttpStatusCode.NotFound, (await fixture.Client.GetAsync(fixture.Url("missing.txt"))).StatusCode);
        }

        [Fact]
        public async Task AStoppedServerAnswersNoRequest()
        {
            int port;
            SmallWebServer server = ServerFixture.Start(out port);
            server.Stop();

            // The second server has its own port, and after Stop nothing answers on it, so the
            // request itself fails.
            await Assert.ThrowsAsync<HttpRequestException>(() => fixture.Client.GetAsync(ServerFixture.Url(port, "hello.txt")));
        }
    }
}
