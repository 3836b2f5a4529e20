/*
 * Tests for three endpoints: the sponsor banner maintenance endpoints, video streaming from the
 * stories folder, and the test mail endpoint. Results are checked in the answers, in files under
 * the fixture's content root, in clipsbanner rows read with Scalar, and in the text the SMTP
 * server writes to ApiFixture.SmtpLog.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace recapweb.Tests
{
    /// <summary>
    /// In the xUnit collection "api", so these tests do not run in parallel with the other classes
    /// of that collection.
    /// </summary>
    [Collection("api")]
    public class MaintenanceMediaTests
    {
        private readonly ApiFixture api;

        public MaintenanceMediaTests(ApiFixture api) => this.api = api;

        [Fact]
        public async Task SponsorBannerIsAddedReadAndRemoved()
        {
            var user = await api.RegisterConfirmAndLogin("banner");
            // No clip is created: the banner is keyed only by this number, and the number also
            // names the banner file.
            ulong clipId = ApiFixture.UniqueNumber();
            // Only the first and last bytes look like JPEG markers. The test needs the server to
            // write the decoded bytes unchanged, and checks this against the file.
            byte[] image = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9 };
            string file = Path.Combine(api.ContentRoot, "BannerFile", $"banner{clipId}.jpg");

            var unauthorized = await api.Send(HttpMethod.Get, $"/api/maintenance/banner/get/{clipId}");
            Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);

            var added = await api.PostJson("/api/maintenance/banner/add",
                new { clipId, uri = "https://sponsor.example/promo", bannerImage = Convert.ToBase64String(image) }, user.Token);
            Assert.True(added.GetProperty("executionStatus").GetBoolean());
            Assert.Equal(image, File.ReadAllBytes(file));
            // The database keeps the path relative to the content root, while the get call returns
            // a longer value that only ends with it.
            Assert.Equal($"BannerFile/banner{clipId}.jpg", ApiFixture.Scalar("SELECT filepath FROM clipsbanner WHERE clipId = @id", ("@id", clipId)));

            var banner = await api.GetJson($"/api/maintenance/banner/get/{clipId}", user.Token);
            Assert.Equal(clipId, banner.GetProperty("clipId").GetUInt64());
            Assert.Equal("https://sponsor.example/promo", banner.GetProperty("uri").GetString());
            Assert.EndsWith($"BannerFile/banner{clipId}.jpg", banner.GetProperty("bannerImage").GetString());

            // Removal is a GET. It deletes the file, but the clipsbanner row stays, with its uri
            // cleared.
            var removed = await api.GetJson($"/api/maintenance/banner/remove/{clipId}", user.Token);
            Assert.True(removed.GetProperty("executionStatus").GetBoolean());
            Assert.False(File.Exists(file));
            Assert.Equal("", ApiFixture.Scalar("SELECT uri FROM clipsbanner WHERE clipId = @id", ("@id", clipId)));

            var cleared = await api.GetJson($"/api/maintenance/banner/get/{clipId}", user.Token);
            // Once cleared, get answers with clipId 0 instead of an error.
            Assert.Equal(0UL, cleared.GetProperty("clipId").GetUInt64());
        }

        [Fact]
        public async Task StoryIsStreamedFromTheStoriesFolder()
        {
            ulong recapId = ApiFixture.UniqueNumber();
            string folder = Path.Combine(api.ContentRoot, "stories");
            string file = Path.Combine(folder, $"{recapId}.mp4");
            Directory.CreateDirectory(folder);
            // A one-second 64x64 mp4 named after the recap id. yuv420p keeps the output in a
            // widely playable pixel format, and the exit code is checked before any request is
            // made.
            var ffmpeg = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration=1:size=64x64:rate=10 -pix_fmt yuv420p \"{file}\"");
            await ffmpeg.WaitForExitAsync();
            Assert.Equal(0, ffmpeg.ExitCode);
            try
            {
                var response = await api.Send(HttpMethod.Get, $"/api/media/story/{recapId}");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("video/mp4", response.Content.Headers.ContentType.MediaType);
                Assert.Equal(File.ReadAllBytes(file), await response.Content.ReadAsByteArrayAsync());

                var request = new HttpRequestMessage(HttpMethod.Get, $"/api/media/story/{recapId}");
                // Asking for bytes 0 to 99 must give 206 Partial Content and exactly 100 bytes, so
                // the endpoint serves ranges.
                request.Headers.Range = new RangeHeaderValue(0, 99);
                var part = await api.Client.SendAsync(request);
                Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
                Assert.Equal(100, (await part.Content.ReadAsByteArrayAsync()).Length);
            }
            finally
            {
                // The video is removed even when an assertion fails, so the stories folder does
                // not collect files.
                File.Delete(file);
            }
        }

        [Fact]
        public async Task TestMailReachesTheSmtpServer()
        {
            // The log's current length marks where this test's mail will start, so earlier mails
            // in the same log are skipped. A missing log counts as length 0.
            long before = File.Exists(ApiFixture.SmtpLog) ? new FileInfo(ApiFixture.SmtpLog).Length : 0;

            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Get, "/api/media/mail/test")).StatusCode);
            var user = await api.RegisterConfirmAndLogin("mailtest");
            var response = await api.Send(HttpMethod.Get, "/api/media/mail/test", null, user.Token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Mail send", await response.Content.ReadAsStringAsync());

            string received = "";
            // Polls up to 50 times at 200 ms, about ten seconds, because the mail reaches the log
            // after the HTTP answer.
            for (int i = 0; i < 50 && !received.Contains("Test recap mail"); i++)
            {
                await Task.Delay(200);
                // FileShare.ReadWrite lets the log be opened while the SMTP server still has it
                // open for writing.
                using var log = new FileStream(ApiFixture.SmtpLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                log.Seek(before, SeekOrigin.Begin);
                received = await new StreamReader(log).ReadToEndAsync();
            }
            Assert.Contains("Subject: Verifica OVH", received);
            Assert.Contains("test.user@mail.example", received);
            Assert.Contains("Test recap mail", received);
        }
    }
}
