/*
 * Integration tests for the recap endpoints: creating plain and live recaps, editing, deleting,
 * listing, clip order, and the clips and live states of a recap. Push notifications are not
 * captured in memory. Each push is read back as one JSON line of PushLog and filtered by the
 * device token that Device registered, so Follower and Device must run before the event that sends
 * the push. Media comes from ffmpeg through Ffmpeg and the shared Video. Limits and folders are
 * read from the app's IConfiguration through api.Services.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using static recapweb.Tests.ApiFixture;

namespace recapweb.Tests
{
    /// <summary>Recap jobs: create, edit, browse, clips in a recap, live recaps, subscriptions, notifications.</summary>
    [Collection("api")]
    public class RecapTests
    {
        /// <summary>
        /// Path of the log holding one JSON message per line. The FCM_STUB_LOG environment variable
        /// overrides the default.
        /// </summary>
        private static readonly string PushLog = Environment.GetEnvironmentVariable("FCM_STUB_LOG") ?? "/tmp/recapweb-fcm/messages.jsonl";
        /// <summary>
        /// Two years ahead at 10:00 today, used as a live start date that is always in the future.
        /// </summary>
        private static readonly DateTime Future = DateTime.Today.AddYears(2).AddHours(10);
        // 1600 pixels wide, so that the upload is seen scaled down to 1280.
        private static readonly Lazy<string> Video = new(() => Convert.ToBase64String(Ffmpeg("-f lavfi -i testsrc=duration=1:size=1600x64:rate=5 -f lavfi -i sine=duration=1 -shortest -pix_fmt yuv420p", "mp4")));

        private readonly ApiFixture api;

        public RecapTests(ApiFixture api) => this.api = api;

        [Fact]
        public async Task RecapIsCreatedPlainAndLiveAndFollowersHearOfTheLive()
        {
            var basic = await api.RegisterConfirmAndLogin("rcbase");
            // owner is registered with the extra argument 6 and basic without it. Only owner's
            // live recaps are accepted, while basic's is refused below.
            var owner = await api.RegisterConfirmAndLogin("rcown", 6);
            string fan = await Follower(owner);

            ulong plain = await Create(basic, "Plain");
            var model = (await api.GetJson($"/api/recap/{plain}")).GetProperty("model");
            Assert.Equal("Plain", model.GetProperty("recapTitle").GetString());
            Assert.Equal(JsonValueKind.Null, model.GetProperty("liveStartDate").ValueKind);

            // basic asks for a live recap and is refused under "ss" with errorCode 1, and the
            // count below shows no row was written anyway.
            var refused = await api.PostJson("/api/recap/create", new { customerId = basic.CustomerId, recapTitle = "Refused", recapDescription = "d", categoryId = 1, liveStartDate = Future }, basic.Token);
            Assert.False(Ss(refused).GetProperty("executionStatus").GetBoolean());
            Assert.Equal(1, Ss(refused).GetProperty("errorCode").GetInt32());
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM recaps WHERE customerId = @c AND recapTitle = 'Refused'", ("@c", basic.CustomerId))));

            ulong live = await Create(owner, "Live match", Future, true);
            // The follower's device must have a push whose data carries the new recap id and whose
            // body contains the title.
            Assert.Contains(Pushes(fan), m => Data(m, "recapId") == live.ToString() && Body(m).Contains("Live match"));
        }

        [Fact]
        public async Task RecapIsEditedAndItsUpdateIsAnnounced()
        {
            var owner = await api.RegisterConfirmAndLogin("rcupd");
            string fan = await Follower(owner);
            ulong recapId = await Create(owner, "Before");

            // Every editable field is changed at once and then read back, including recapType 2
            // and isAddClipOnTop.
            Ok(await api.PostJson("/api/recap/update", new { recapId, recapTitle = "After edit", recapDescription = "new text", recapType = 2, categoryId = 1, isAddClipOnTop = true }, owner.Token));
            var model = (await api.GetJson($"/api/recap/{recapId}")).GetProperty("model");
            Assert.Equal("After edit", model.GetProperty("recapTitle").GetString());
            Assert.Equal("new text", model.GetProperty("recapDescription").GetString());
            Assert.Equal(2, model.GetProperty("recapType").GetInt32());
            Assert.True(model.GetProperty("isAddClipOnTop").GetBoolean());

            // updated/{id} sends the announcement, and its body carries the new title, so it reads
            // the recap as saved.
            Ok(await api.PostJson($"/api/recap/updated/{recapId}", new { }, owner.Token));
            Assert.Contains(Pushes(fan), m => Data(m, "recapId") == recapId.ToString() && Body(m).Contains("After edit"));

            var missing = await api.PostJson($"/api/recap/updated/{UniqueNumber()}", new { }, owner.Token);
            // For an unknown recap the answer is errorCode 25 at the top level.
            Assert.Equal(25, missing.GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task RecapIsDeleted()
        {
            var owner = await api.RegisterConfirmAndLogin("rcdel");
            ulong recapId = await Create(owner, "Gone");

            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, $"/api/recap/delete/{recapId}")).StatusCode);
            Ok(await api.PostJson($"/api/recap/delete/{recapId}", new { }, owner.Token));
            var read = await api.GetJson($"/api/recap/{recapId}");
            // A deleted recap is read back with ss.executionStatus false and a null model.
            Assert.False(Ss(read).GetProperty("executionStatus").GetBoolean());
            Assert.Equal(JsonValueKind.Null, read.GetProperty("model").ValueKind);
        }

        [Fact]
        public async Task CoverAndPreviewVideoAreStored()
        {
            var owner = await api.RegisterConfirmAndLogin("rccov");
            string fan = await Follower(owner);
            ulong recapId = await Create(owner, "Covered");
            byte[] image = Ffmpeg("-f lavfi -i color=c=red:s=16x16 -frames:v 1", "png");

            // The cover is stored byte for byte under RecapFileImg with a .jpg name, although the
            // bytes are PNG.
            Ok(await api.PostJson("/api/recap/uploadcover", new { recapId, imgString64Base = Convert.ToBase64String(image) }, owner.Token));
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(api.ContentRoot, "RecapFileImg", $"{recapId}.jpg")));
            Assert.EndsWith($"RecapFileImg/{recapId}.jpg", (await api.GetJson($"/api/recap/{recapId}")).GetProperty("model").GetProperty("recapCover").GetString());
            // With no image in the body the upload is refused.
            Assert.False((await api.PostJson("/api/recap/uploadcover", new { recapId }, owner.Token)).GetProperty("executionStatus").GetBoolean());

            // The preview upload takes the same body as clip/create. The clip is found afterwards
            // by its description, "preview".
            Ok(await api.PostJson("/api/recap/uploadRecapPreviewFile", ClipBody(owner, recapId, "preview"), owner.Token));
            ulong clipId = ClipId(recapId, "preview");
            Assert.Equal($"RecapClipFile/{clipId}.mp4", Scalar("SELECT clipFile FROM clips WHERE clipId = @id", ("@id", clipId)));
            Assert.Equal($"RecapClipFile/{clipId}.jpg", Scalar("SELECT clipPreviewImg FROM clips WHERE clipId = @id", ("@id", clipId)));
            Assert.True(File.Exists(Path.Combine(api.ContentRoot, "RecapClipFile", $"{clipId}.jpg")));
            // ffprobe prints the width of each stream, one per line. The first line must read
            // 1280, since the 1600-pixel source is scaled down when stored.
            var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=width -of csv=p=0 \"{Path.Combine(api.ContentRoot, "RecapClipFile", $"{clipId}.mp4")}\"") { RedirectStandardOutput = true });
            Assert.Equal("1280", (await probe.StandardOutput.ReadToEndAsync()).Trim().Split('\n')[0]);
            // The preview upload also sends followers a push whose body contains "pubblicato".
            Assert.Contains(Pushes(fan), m => Data(m, "recapId") == recapId.ToString() && Body(m).Contains("pubblicato"));
        }

        [Fact]
        public async Task RecapIsViewedWithItsClipsInTheOrderSet()
        {
            var owner = await api.RegisterConfirmAndLogin("rcord");
            ulong recapId = await Create(owner, "Ordered");
            var clips = new List<ulong>();
            foreach (string name in new[] { "first", "second", "third" })
                clips.Add(await CreateClip(owner, recapId, name));
            // Without an order set, clips come back in the order they were created.
            Assert.Equal(clips, ClipIds(await api.GetJson($"/api/recap/{recapId}")));

            // Keys are clip ids as strings and values are positions. With third at 0, first at 1
            // and second at 2, the view must list third, first, second.
            var order = new Dictionary<string, int> { [clips[2].ToString()] = 0, [clips[0].ToString()] = 1, [clips[1].ToString()] = 2 };
            Ok(await api.PostJson("/api/recap/setClipsOrder", new { recapId, clipOrder = order }, owner.Token));
            var view = await api.GetJson($"/api/recap/{recapId}");
            Assert.Equal(new[] { clips[2], clips[0], clips[1] }, ClipIds(view));
            Assert.Equal("Ordered", view.GetProperty("model").GetProperty("recapTitle").GetString());
            Assert.False(Ss(await api.GetJson($"/api/recap/{UniqueNumber()}")).GetProperty("executionStatus").GetBoolean());
        }

        [Fact]
        public async Task RecapsAreSearchedByFilter()
        {
            var owner = await api.RegisterConfirmAndLogin("rcsea");
            string word = UniqueName("w");
            ulong one = await Create(owner, "One", description: $"about {word} here");
            ulong two = await Create(owner, "Two");

            // Order is not part of the customerId filter's contract, so both sides are sorted
            // before comparing.
            Assert.Equal(new[] { one, two }.Order(), Ids(await api.PostJson("/api/recap/list", new { customerId = owner.CustomerId }, owner.Token)).Order());
            // The description filter finds the recap whose description contains the word from
            // UniqueName.
            Assert.Equal(new[] { one }, Ids(await api.PostJson("/api/recap/list", new { recapDescription = word }, owner.Token)));
            Assert.Equal(new[] { two }, Ids(await api.PostJson("/api/recap/list", new { recapId = two }, owner.Token)));
        }

        [Fact]
        public async Task CustomerRecapsAreListedPlainAndPagedWithOpenLivesOnTop()
        {
            var owner = await api.RegisterConfirmAndLogin("rcpag", 6);
            ulong a = await Create(owner, "Page a"), b = await Create(owner, "Page b"), c = await Create(owner, "Page c");
            ulong live = await Create(owner, "Page live", Future);

            // The path form with an empty body lists only the three plain recaps; the live one is
            // left out.
            Assert.Equal(new[] { a, b, c }.Order(), Ids(await api.PostJson($"/api/recap/customerList/{owner.CustomerId}", new { })).Order());
            // With takeNumber 2 and a excluded, the page holds three ids: the open live on top,
            // then b and c. The live is not counted in takeNumber.
            var page = Ids(await api.PostJson("/api/recap/customerList", new { customerId = owner.CustomerId, takeNumber = 2, recapIdsExclude = new[] { a } }));
            Assert.Equal(live, page[0]);
            Assert.Equal(new[] { b, c }.Order(), page.Skip(1).Order());
            // The title filter matches only b, yet the open live is still put in front.
            Assert.Equal(new[] { live, b }, Ids(await api.PostJson("/api/recap/customerList", new { customerId = owner.CustomerId, recapTitle = "Page b" })));
        }

        [Fact]
        public async Task RecapsAreDiscoveredWithoutTheExcludedOnes()
        {
            var owner = await api.RegisterConfirmAndLogin("rcdis");
            // A category from UniqueNumber holds no other recaps, so getrecommended for it returns
            // exactly these two.
            ulong category = UniqueNumber();
            ulong one = await Create(owner, "Disc one", category: category), two = await Create(owner, "Disc two", category: category);

            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Get, "/api/recap/listRandomRecaps")).StatusCode);
            Assert.InRange(Ids(await api.GetJson("/api/recap/listRandomRecaps", owner.Token)).Count, 1, 10);
            // Every recommended recap must carry only its own clips in clips_.
            foreach (var recap in (await api.GetJson("/api/recap/getrecommended")).GetProperty("entities").EnumerateArray())
                Assert.All(recap.GetProperty("clips_").GetProperty("entities").EnumerateArray(), clip => Assert.Equal(recap.GetProperty("recapId").GetUInt64(), clip.GetProperty("recapId").GetUInt64()));
            Assert.Equal(new[] { one, two }.Order(), Ids(await api.GetJson($"/api/recap/getrecommended/{category}")).Order());
            // For this customer, excluding one leaves only two.
            Assert.Equal(new[] { two }, Ids(await api.PostJson("/api/recap/getrecommendednew", new { customerId = owner.CustomerId, recapIdsExclude = new[] { one }, officialChannels = false })));
        }

        [Fact]
        public async Task SubscribersAreNotifiedUntilTheyUnsubscribe()
        {
            var owner = await api.RegisterConfirmAndLogin("rcsub");
            var reader = await api.RegisterConfirmAndLogin("rcrdr");
            string device = await Device(reader);
            ulong recapId = await Create(owner, "Subscribed");
            var subscription = new { customerId = reader.CustomerId, recapId };

            Ok(await api.PostJson("/api/recap/subscribeRecap", subscription, reader.Token));
            Ok(await api.PostJson("/api/recap/notifyRecap", new { recapId }, owner.Token));
            // Pushes reads the whole log each time, so counts add up over the test. Still one
            // after the second notify means the unsubscribed reader got nothing new.
            Assert.Single(Pushes(device));

            Ok(await api.PostJson("/api/recap/unsubscribeRecap", subscription, reader.Token));
            Ok(await api.PostJson("/api/recap/notifyRecap", new { recapId }, owner.Token));
            Assert.Single(Pushes(device));
        }

        [Fact]
        public async Task RecapIsTaggedAndItsTagsAreRead()
        {
            var owner = await api.RegisterConfirmAndLogin("rctag");
            ulong recapId = await Create(owner, "Tagged");
            string[] tags = { UniqueName("tag"), UniqueName("tag") };

            Ok(await api.PostJson("/api/recap/createrecaphashtag", new { customerId = owner.CustomerId, recapId, hashTags = tags }, owner.Token));
            // The second call repeats tags[0], and the read below must still show each name once.
            Ok(await api.PostJson("/api/recap/createrecaphashtag", new { customerId = owner.CustomerId, recapId, hashTags = new[] { tags[0] } }, owner.Token));
            var read = await api.GetJson($"/api/hashtag/getbyrecapId/{recapId}", owner.Token);
            Assert.Equal(tags.Order(), read.GetProperty("entities").EnumerateArray().Select(h => h.GetProperty("hashtagName").GetString()).Order());
        }

        [Fact]
        public async Task ClipIsPutIntoALiveRecapAndTakenOut()
        {
            var owner = await api.RegisterConfirmAndLogin("rcadd", 6);
            ulong source = await Create(owner, "Source");
            ulong clipId = await CreateClip(owner, source, "shared");
            ulong live = await Create(owner, "Open live", Future, true);
            var link = new { recapId = live, clipId };

            Ok(await api.PostJson("/api/recap/addClip", link, owner.Token));
            var view = await api.GetJson($"/api/recap/{live}");
            Assert.Equal(new[] { clipId }, ClipIds(view));
            Assert.Equal(1, view.GetProperty("model").GetProperty("clipCount").GetInt32());
            // Adding the same clip to the same recap twice is refused.
            Assert.False((await api.PostJson("/api/recap/addClip", link, owner.Token)).GetProperty("executionStatus").GetBoolean());

            Ok(await api.PostJson("/api/recap/removeClip", link, owner.Token));
            Assert.Empty(ClipIds(await api.GetJson($"/api/recap/{live}")));
            // removeClip unlinks the clip from the live recap only; it stays in the recap it was
            // created in.
            Assert.Equal(new[] { clipId }, ClipIds(await api.GetJson($"/api/recap/{source}")));
        }

        [Fact]
        public async Task ClipIsRefusedWhereTheRecapRuleOrTheLimitForbidsIt()
        {
            var owner = await api.RegisterConfirmAndLogin("rcref", 6);
            ulong source = await Create(owner, "Source");
            ulong clipId = await CreateClip(owner, source, "refused");
            ulong full = await Create(owner, "Full live", Future, true);
            // The configured clip limit, used to fill the full recap exactly to it.
            int max = api.Services.GetRequiredService<IConfiguration>().GetValue<int>("ConfigurationSettings:MaxClipAllowedForRecap");
            // Stand-in rows for the clips already in the full recap; negative ids, which no clip ever gets.
            for (int i = 1; i <= max; i++)
                Execute("INSERT INTO clips (clipId, recapId, customerId, clipIdOwner) VALUES (@i, @r, @c, @r)", ("@i", -i), ("@r", full), ("@c", owner.CustomerId));
            try
            {
                // Four recaps, each expected to refuse the clip with errorCode 12. The first is
                // plain but changeable, the second a live not marked changeable, and the third a
                // changeable live that started yesterday. The last is the live already holding max
                // clips. The array is built in order, so the recaps are created one after another.
                foreach (ulong recapId in new[] { await Create(owner, "Plain changeable", changeable: true), await Create(owner, "Fixed live", Future), await Create(owner, "Started live", DateTime.Now.AddDays(-1), true), full })
                {
                    Assert.Equal(12, (await api.PostJson("/api/recap/addClip", new { recapId, clipId }, owner.Token)).GetProperty("errorCode").GetInt32());
                    Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM clips WHERE recapId = @r AND clipId = @c", ("@r", recapId), ("@c", clipId))));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the inserted rows with negative ids do not
                // stay in the shared database.
                Execute("DELETE FROM clips WHERE recapId = @r AND clipId < 0", ("@r", full));
            }
        }

        [Fact]
        public async Task LiveIsActivatedClosedAndDisabledWhenOver()
        {
            var owner = await api.RegisterConfirmAndLogin("rclive", 6);
            ulong clipId = await CreateClip(owner, await Create(owner, "Source"), "late");
            ulong live = await Create(owner, "Run live", Future, true), open = await Create(owner, "Still open", Future, true);
            DateTime start = Future.AddDays(3);

            // attivateLive replaces the live start date, and the start read back must equal the
            // value sent.
            Ok(await api.PostJson("/api/recap/attivateLive", new { recapId = live, liveStartDate = start }, owner.Token));
            Assert.Equal(start, Model(await api.GetJson($"/api/recap/{live}")).GetProperty("liveStartDate").GetDateTime());
            // closeJaldeTro sets liveEndDate, which is what disablejaldetro acts on next.
            Ok(await api.PostJson("/api/recap/closeJaldeTro", new { recapId = live }, owner.Token));
            Assert.NotEqual(JsonValueKind.Null, Model(await api.GetJson($"/api/recap/{live}")).GetProperty("liveEndDate").ValueKind);

            // Called without a token. Afterwards only the closed live loses isChangeble, while the
            // open one keeps it, so adding the clip fails on the first and succeeds on the second.
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Get, "/api/recap/disablejaldetro")).StatusCode);
            Assert.False(Model(await api.GetJson($"/api/recap/{live}")).GetProperty("isChangeble").GetBoolean());
            Assert.True(Model(await api.GetJson($"/api/recap/{open}")).GetProperty("isChangeble").GetBoolean());
            Assert.False((await api.PostJson("/api/recap/addClip", new { recapId = live, clipId }, owner.Token)).GetProperty("executionStatus").GetBoolean());
            Ok(await api.PostJson("/api/recap/addClip", new { recapId = open, clipId }, owner.Token));
        }

        [Fact]
        public async Task LiveRecapsAndTheirParticipantsAreListed()
        {
            var owner = await api.RegisterConfirmAndLogin("rcbrw", 6);
            var fan = await api.RegisterConfirmAndLogin("rcfan");
            // fan follows owner, so listRecapsLiveCheSegue for fan includes owner's lives.
            Ok(await api.PostJson("/api/customer/subscribeCustomer", new { customerId = fan.CustomerId, followedCustomerId = owner.CustomerId }, fan.Token));
            ulong plain = await Create(owner, "Plain");
            ulong clipId = await CreateClip(owner, plain, "livepart");
            ulong open = await Create(owner, "Open", Future, true), closed = await Create(owner, "Closed", Future, true);
            Ok(await api.PostJson("/api/recap/addClip", new { recapId = open, clipId }, owner.Token));
            Ok(await api.PostJson("/api/recap/closeJaldeTro", new { recapId = closed }, owner.Token));

            // listRecapsLive lists closed lives too, but listAvailableJaldeTro lists only the open
            // one.
            Assert.Equal(new[] { open, closed }.Order(), Ids(await api.GetJson($"/api/recap/listRecapsLive/{owner.CustomerId}")).Order());
            Assert.Equal(new[] { open }, Ids(await api.GetJson($"/api/recap/listAvailableJaldeTro/{owner.CustomerId}", owner.Token)));
            // Filtered to owner's recaps, so any other account fan follows cannot change the
            // result.
            var followed = (await api.GetJson($"/api/recap/listRecapsLiveCheSegue/{fan.CustomerId}", fan.Token)).GetProperty("entities").EnumerateArray()
                .Where(r => r.GetProperty("customerId").GetUInt64() == owner.CustomerId).ToList();
            Assert.Equal(new[] { open, closed }.Order(), followed.Select(r => r.GetProperty("recapId").GetUInt64()).Order());
            Assert.Equal(new[] { clipId }, followed.Single(r => r.GetProperty("recapId").GetUInt64() == open).GetProperty("clips").EnumerateArray().Select(c => c.GetProperty("clipId").GetUInt64()));
            var customers = await api.GetJson($"/api/recap/listCustomersJaldeTro/{open}", owner.Token);
            // Owner is the only participant, as the only customer who put a clip into the open
            // live.
            Assert.Equal(new[] { owner.CustomerId }, customers.GetProperty("customers").EnumerateArray().Select(c => c.GetProperty("customerId").GetUInt64()));
        }

        [Fact]
        public async Task LiveNotificationsReachTheFollowersOnly()
        {
            var owner = await api.RegisterConfirmAndLogin("rcntf", 6);
            string fan = await Follower(owner);
            string stranger = await Device(await api.RegisterConfirmAndLogin("rcstr"));
            ulong live = await Create(owner, "Derby", Future, true);

            // Without title or message the default live text is used. With them, {0} in the
            // message is replaced by the recap title: "Soon: {0}" for Derby gives "Soon: Derby".
            // clipId 7 travels in the data as the string "7".
            Ok(await api.PostJson("/api/recap/notifyJaldeTro", new { recapId = live }, owner.Token));
            Ok(await api.PostJson("/api/recap/notifyJaldeTro", new { recapId = live, title = "Kick-off", message = "Soon: {0}", clipId = 7 }, owner.Token));
            Ok(await api.PostJson("/api/recap/notifyRecap", new { recapId = live }, owner.Token));
            // notifyRecap also sets liveEndDate on the live recap.
            Assert.NotEqual(JsonValueKind.Null, Model(await api.GetJson($"/api/recap/{live}")).GetProperty("liveEndDate").ValueKind);
            Ok(await api.PostJson("/api/recap/notifyRecapTokens", new { recapId = live }, owner.Token));

            var received = Pushes(fan).Where(m => Data(m, "recapId") == live.ToString()).ToList();
            // Five pushes: the one from Create, since Derby is a changeable live, then one for
            // each of the four notify calls, in the order they were made.
            Assert.Equal(5, received.Count);
            Assert.Contains("Derby sta per iniziare", Body(received[1]));
            Assert.Equal("Kick-off", received[2].GetProperty("message").GetProperty("notification").GetProperty("title").GetString());
            Assert.Equal("Soon: Derby", Body(received[2]));
            Assert.Equal("7", Data(received[2], "clipId"));
            Assert.Contains("Guarda il recap Derby", Body(received[3]));
            Assert.Contains("Derby è terminato", Body(received[4]));
            // stranger registered a device but follows no one, so nothing reaches it.
            Assert.Empty(Pushes(stranger));
            Assert.Equal(25, (await api.PostJson("/api/recap/notifyJaldeTro", new { recapId = UniqueNumber() }, owner.Token)).GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task LeftoverStoryListsAreCleared()
        {
            string folder = api.Services.GetRequiredService<IConfiguration>()["ConfigurationSettings:TempFolder"];
            // The leftover is named by a bare 32-character Guid, the other file by UniqueName. The
            // test expects only the first kind to be removed.
            string leftover = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".txt"), other = Path.Combine(folder, UniqueName("keep") + ".txt");
            // One line in the form ffmpeg's concat input uses.
            File.WriteAllText(leftover, "file 'x.mp4'");
            File.WriteAllText(other, "keep");
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Post, "/api/recap/puliscifilesserver")).StatusCode);
                Assert.False(File.Exists(leftover));
                Assert.True(File.Exists(other));
            }
            finally
            {
                // The file that must survive is deleted here, so it does not stay in the shared
                // temp folder.
                File.Delete(other);
            }
        }

        /// <summary>
        /// A null live date makes a plain recap. The body field is spelt isChangeble, and category
        /// defaults to 1.
        /// </summary>
        private async Task<ulong> Create(Account owner, string title, DateTime? live = null, bool changeable = false, ulong category = 1, string description = "d")
        {
            var created = await api.PostJson("/api/recap/create", new { customerId = owner.CustomerId, recapTitle = title, recapDescription = description, recapType = 1, categoryId = category, liveStartDate = live, isChangeble = changeable }, owner.Token);
            Ok(Ss(created));
            return created.GetProperty("recapId").GetUInt64();
        }

        /// <summary>
        /// Shared by clip/create and uploadRecapPreviewFile. description is also the key ClipId
        /// searches by, so it must be unique within the recap.
        /// </summary>
        private object ClipBody(Account owner, ulong recapId, string description) =>
            new { recapId, customerId = owner.CustomerId, clipTitle = "Team, Goal", clipDescription = description, clipFile = Video.Value, status = 1, Team1 = "A", Team2 = "B", Score = "1-0", MinutesOfTheMatch = "10" };

        private async Task<ulong> CreateClip(Account owner, ulong recapId, string description)
        {
            Ok(await api.PostJson("/api/clip/create", ClipBody(owner, recapId, description), owner.Token));
            return ClipId(recapId, description);
        }

        /// <summary>
        /// Reads the clip id from the clips table, since neither upload returns it.
        /// </summary>
        private static ulong ClipId(ulong recapId, string description) =>
            Convert.ToUInt64(Scalar("SELECT clipId FROM clips WHERE recapId = @r AND clipDescription = @d", ("@r", recapId), ("@d", description)));

        /// <summary>A new customer who follows owner and has registered a device; answers its token.</summary>
        private async Task<string> Follower(Account owner)
        {
            var fan = await api.RegisterConfirmAndLogin("rcflw");
            // Following is done before the device is registered, and both must be in place before
            // the event whose push the test reads.
            Ok(await api.PostJson("/api/customer/subscribeCustomer", new { customerId = fan.CustomerId, followedCustomerId = owner.CustomerId }, fan.Token));
            return await Device(fan);
        }

        /// <summary>
        /// The token doubles as the device id and is the value written as message.token in the push
        /// log.
        /// </summary>
        private async Task<string> Device(Account account)
        {
            string token = UniqueName("device");
            Ok(await api.PostJson("/api/customer/refreshToken", new { customerId = account.CustomerId, tokenDevice = token, deviceId = token, deviceName = "phone", deviceType = "android" }, account.Token));
            return token;
        }

        /// <summary>
        /// A missing log gives an empty list. Clone keeps each element usable after its
        /// JsonDocument goes away, and every line must hold message.token or GetProperty throws.
        /// </summary>
        private static List<JsonElement> Pushes(string token) => !File.Exists(PushLog) ? new List<JsonElement>() :
            File.ReadAllLines(PushLog).Select(l => JsonDocument.Parse(l).RootElement.Clone())
                .Where(m => m.GetProperty("message").GetProperty("token").GetString() == token).ToList();

        private static string Body(JsonElement push) => push.GetProperty("message").GetProperty("notification").GetProperty("body").GetString();

        /// <summary>
        /// Answers null when the push has no data or lacks the key, so comparisons fail instead of
        /// throwing.
        /// </summary>
        private static string Data(JsonElement push, string key) =>
            push.GetProperty("message").TryGetProperty("data", out var data) && data.TryGetProperty(key, out var value) ? value.GetString() : null;

        /// <summary>
        /// input holds the ffmpeg source options and extension picks the output format. The temp
        /// file is deleted once read, and a failed run shows up when the file is read.
        /// </summary>
        private static byte[] Ffmpeg(string input, string extension)
        {
            string file = Path.Combine(Path.GetTempPath(), $"recaptest-{Guid.NewGuid():N}.{extension}");
            using var ffmpeg = Process.Start("ffmpeg", $"-v error -y {input} \"{file}\"");
            ffmpeg.WaitForExit();
            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);
            return bytes;
        }

        private static JsonElement Ss(JsonElement response) => response.GetProperty("ss");
        private static JsonElement Model(JsonElement recapInfo) => recapInfo.GetProperty("model");
        private static void Ok(JsonElement status) => Assert.True(status.GetProperty("executionStatus").GetBoolean(), status.ToString());
        /// <summary>
        /// Recap ids from the "entities" array, in the order the server sent them.
        /// </summary>
        private static List<ulong> Ids(JsonElement list) => list.GetProperty("entities").EnumerateArray().Select(r => r.GetProperty("recapId").GetUInt64()).ToList();
        /// <summary>
        /// Clip ids from the top-level "clips" array of a recap view, in display order.
        /// </summary>
        private static List<ulong> ClipIds(JsonElement recapInfo) => recapInfo.GetProperty("clips").EnumerateArray().Select(c => c.GetProperty("clipId").GetUInt64()).ToList();
    }
}
