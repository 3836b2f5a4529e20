/*
 * Drives the clip and media endpoints end to end through the shared in-memory app, then checks the
 * results in three places: the JSON answers, the database rows read with Scalar, and the files the
 * app writes under its content root, which ffprobe and ffmpeg inspect. Each test registers its own
 * accounts and recaps, so tests share no rows. Media are generated by Make into the Work folder
 * and sent as base64. Push notifications are checked by polling the JSON-lines log that PushLog
 * names. Run starts every external tool and fails the test when a tool exits with a nonzero code.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using recapweb.Models;
using static recapweb.Tests.ApiFixture;

namespace recapweb.Tests
{
    /// <summary>Clip and media jobs: real small files made with ffmpeg, sent base64 as the app does.</summary>
    [Collection("api")]
    public class ClipTests
    {
        /// <summary>
        /// One JSON object per line, each with a message property; FCM_STUB_LOG overrides the path.
        /// </summary>
        private static readonly string PushLog = Environment.GetEnvironmentVariable("FCM_STUB_LOG") ?? "/tmp/recapweb-fcm/messages.jsonl";
        /// <summary>
        /// Created once for the class and shared by every test; each generated file gets a fresh
        /// Guid name, so no two of them collide.
        /// </summary>
        private static readonly string Work = Directory.CreateTempSubdirectory("cliptests").FullName;
        private readonly ApiFixture api;

        public ClipTests(ApiFixture api) => this.api = api;

        /// <summary>
        /// The test expects the 2000x1200 upload to be stored at 1280x768, since 1200 × 1280 / 2000
        /// = 768, and the preview at 1080 wide to be 768 × 1080 / 1280 = 648 high. The uploaded
        /// blue 1600x1600 preview is not what gets stored, because the stored preview must be red
        /// like the video. The 16x16 PNG logos are only converted to JPEG.
        /// </summary>
        [Fact]
        public async Task CreateStoresResizesTheMediaAndBuildsTheStory()
        {
            var user = await api.RegisterConfirmAndLogin("clip");
            ulong recapId = await NewRecap(user);
            string logo = Make("-f lavfi -i color=green:size=16x16 -frames:v 1", "png");

            // Extra keys are merged into the default body that CreateClip builds; one logo string
            // fills all three logo slots.
            Ok(await CreateClip(user, recapId, Video("red", "2000x1200", 2), new()
            {
                ["clipPreviewImg"] = Make("-f lavfi -i color=blue:size=1600x1600 -frames:v 1", "jpg"),
                ["LogoTeam1"] = logo, ["LogoTeam2"] = logo, ["LogoEvent"] = logo,
            }));

            // LastClip assumes the newest clip has the highest id in this recap.
            ulong clipId = LastClip(recapId);
            Assert.Equal($"RecapClipFile/{clipId}.mp4|RecapClipFile/{clipId}.jpg|RecapClipLogoFile/logo1_{clipId}.jpg|RecapClipLogoFile/logo2_{clipId}.jpg|RecapClipLogoFile/logoEvent_{clipId}.jpg",
                Scalar("SELECT CONCAT_WS('|', clipFile, clipPreviewImg, logoTeam1, logoTeam2, logoEvent) FROM clips WHERE clipId = @id", ("@id", clipId)));
            // One output line per stream: the video stream gives its codec and size, and the audio
            // stream gives only its codec.
            Assert.Equal("h264,1280,768\naac", Probe(Stored(clipId + ".mp4"), "stream=codec_name,width,height"));
            Assert.InRange(Convert.ToDouble(Scalar("SELECT duration FROM clips WHERE clipId = @id", ("@id", clipId))), 1.9, 2.1);
            // the preview is the first frame of the stored video, scaled down to 1080
            Assert.Equal("mjpeg,1080,648", Probe(Stored(clipId + ".jpg"), "stream=codec_name,width,height"));
            Assert.Equal("FF0000", Pixel(Stored(clipId + ".jpg")));
            Assert.Equal("mjpeg,16,16", Probe(Path.Combine(api.ContentRoot, "RecapClipLogoFile", $"logoEvent_{clipId}.jpg"), "stream=codec_name,width,height"));
            // A story built from one 2 s clip should last about as long as that clip; the upper
            // bound leaves 0.2 s of slack.
            Assert.InRange(Duration(Story(recapId)), 1.9, 2.2);

            // a clip sent with its preview and no video keeps the preview
            Ok(await CreateClip(user, recapId, null, new() { ["clipPreviewImg"] = logo }));
            Assert.Equal($"RecapClipFile/{LastClip(recapId)}.jpg", Scalar("SELECT clipPreviewImg FROM clips WHERE clipId = @id", ("@id", LastClip(recapId))));
        }

        /// <summary>
        /// Two rounds check who is told of a new clip. In the first, only a hashtag subscriber
        /// exists. In the second, a follower of the owner is added, and both must get the push for
        /// the second clip. The expected push body swaps the two halves of the title and adds the
        /// minute: "Roma, Goal" at minute 12 gives "Goal, Roma (12)", followed by the score line.
        /// </summary>
        [Fact]
        public async Task CreateOnLiveRecapNotifiesHashtagSubscribersAndFollowers()
        {
            var owner = await api.RegisterConfirmAndLogin("cliplive", 6);
            ulong recapId = await NewRecap(owner, live: true);
            string tag = UniqueName("cliptag");
            Ok(await api.PostJson("/api/recap/createrecaphashtag", new { customerId = owner.CustomerId, recapId, hashTags = new[] { tag } }, owner.Token));
            // The hashtag id is read from the database because the create-hashtag answer is only
            // checked for success.
            ulong hashtagId = Convert.ToUInt64(Scalar("SELECT hashtagId FROM hashtag WHERE hashtagName = @n", ("@n", tag)));

            var subscriber = await api.RegisterConfirmAndLogin("cliphs");
            Ok(await api.PostJson("/api/hashtag/subscribe", new { customerId = subscriber.CustomerId, hashtagId }, subscriber.Token));
            // Device registers a device token for the subscriber, and pushes are later matched by
            // this token in the log.
            string subscriberDevice = await Device(subscriber);

            // no follower yet: the hashtag subscriber alone is told of the first clip
            Ok(await CreateClip(owner, recapId, Video("red", "64x64", 1)));
            ulong first = LastClip(recapId);
            // Pushes requires exactly this many messages for the device, so an extra push here
            // would fail the count.
            var pushes = await Pushes(subscriberDevice, 1);
            Assert.Equal("Goal, Roma (12)\nRoma 1-0 Lazio\n▶️ Guarda la clip", Body(pushes[0]));
            Assert.Equal(first.ToString(), pushes[0].GetProperty("data").GetProperty("clipId").GetString());

            var follower = await api.RegisterConfirmAndLogin("clipfol");
            Ok(await api.PostJson("/api/customer/subscribeCustomer", new { customerId = follower.CustomerId, followedCustomerId = owner.CustomerId }, follower.Token));
            string followerDevice = await Device(follower);

            Ok(await CreateClip(owner, recapId, Video("blue", "64x64", 1), title: "Lazio, Rigore"));
            ulong second = LastClip(recapId);
            // The subscriber's log now holds two messages, so index 1 is the one for the second
            // clip; the follower, added after the first clip, must have exactly one.
            foreach (var push in new[] { (await Pushes(followerDevice, 1)).Single(), (await Pushes(subscriberDevice, 2))[1] })
            {
                // Title "Lazio, Rigore" with minute 12 gives "Rigore, Lazio (12)".
                Assert.Equal("Rigore, Lazio (12)\nRoma 1-0 Lazio\n▶️ Guarda la clip", Body(push));
                Assert.Equal(second.ToString(), push.GetProperty("data").GetProperty("clipId").GetString());
            }
        }

        /// <summary>
        /// Error code 12 is the expected answer for a recap owned by someone else. The blocked role
        /// is read from the app's own options, so the test follows the configuration. The zero
        /// count afterwards shows that neither refused call stored a row.
        /// </summary>
        [Fact]
        public async Task CreateIsRefusedToNonOwnersAndToTheBlockedRole()
        {
            var owner = await api.RegisterConfirmAndLogin("clipown");
            var other = await api.RegisterConfirmAndLogin("clipoth");
            ulong recapId = await NewRecap(owner);
            string video = Video("red", "64x64", 1);

            var refused = await CreateClip(other, recapId, video);
            Assert.False(refused.GetProperty("executionStatus").GetBoolean());
            Assert.Equal(12, refused.GetProperty("errorCode").GetInt32());

            int blockedRole = api.Services.GetRequiredService<IOptions<ConfigurationSettings>>().Value.BlockedRole;
            Execute("UPDATE customer SET roleId = @r WHERE customerId = @id", ("@r", blockedRole), ("@id", owner.CustomerId));
            Assert.False((await CreateClip(owner, recapId, video)).GetProperty("executionStatus").GetBoolean());
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM clips WHERE recapId = @r", ("@r", recapId)));

            // an InfluencerVisitatore may add to a recap that is not theirs
            Execute("UPDATE customer SET roleId = 9 WHERE customerId = @id", ("@id", other.CustomerId));
            Ok(await CreateClip(other, recapId, video));
            Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM clips WHERE recapId = @r", ("@r", recapId)));
        }

        /// <summary>
        /// uploadclip must store the new video under the same clip id and resize it as create does,
        /// from 2000x1200 to 1280x768. uploadClipPreview writes a separate file with the
        /// -ClipPreviewImg suffix and scales 1600x1600 to 1080x1080. A clipString that is not
        /// base64 must come back as a failed status inside a success response, since PostJson
        /// asserts a success HTTP code.
        /// </summary>
        [Fact]
        public async Task UploadReplacesTheClipVideoAndPreview()
        {
            var user = await api.RegisterConfirmAndLogin("clipup");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "64x64", 1)));
            ulong clipId = LastClip(recapId);

            Ok(await api.PostJson("/api/clip/uploadclip", new { recapId, customerId = user.CustomerId, clipId, clipString = Video("blue", "2000x1200", 2) }, user.Token));
            Assert.Equal($"RecapClipFile/{clipId}.mp4", Scalar("SELECT clipFile FROM clips WHERE clipId = @id", ("@id", clipId)));
            Assert.Equal("1280,768", Probe(Stored(clipId + ".mp4"), "stream=width,height"));
            Assert.InRange(Duration(Stored(clipId + ".mp4")), 1.9, 2.1);

            string preview = Make("-f lavfi -i color=green:size=1600x1600 -frames:v 1", "jpg");
            Ok(await api.PostJson("/api/clip/uploadClipPreview", new { recapId, customerId = user.CustomerId, clipId, clipString = preview }, user.Token));
            Assert.Equal($"RecapClipFile/{clipId}-ClipPreviewImg.jpg", Scalar("SELECT clipPreviewImg FROM clips WHERE clipId = @id", ("@id", clipId)));
            Assert.Equal("1080,1080", Probe(Stored($"{clipId}-ClipPreviewImg.jpg"), "stream=width,height"));

            var broken = await api.PostJson("/api/clip/uploadClipPreview", new { recapId, customerId = user.CustomerId, clipId, clipString = "not base64!" }, user.Token);
            Assert.False(broken.GetProperty("executionStatus").GetBoolean());
        }

        /// <summary>
        /// The update body repeats the clip's current file paths, so only the title, description
        /// and category change.
        /// </summary>
        [Fact]
        public async Task UpdateChangesTheClipDetails()
        {
            var user = await api.RegisterConfirmAndLogin("clipupd");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "64x64", 1)));
            ulong clipId = LastClip(recapId);

            Ok(await api.PostJson("/api/clip/update", new
            {
                clipId, clipCategory = 3, clipTitle = "Lazio, Parata", clipDescription = "parata & gol",
                clipFile = $"RecapClipFile/{clipId}.mp4", clipPreviewImg = $"RecapClipFile/{clipId}.jpg",
            }, user.Token));

            var clip = (await api.GetJson($"/api/clip/{clipId}/{recapId}")).GetProperty("model");
            Assert.Equal("Lazio, Parata", clip.GetProperty("clipTitle").GetString());
            Assert.Equal("parata & gol", clip.GetProperty("clipDescription").GetString());
            Assert.Equal(3, clip.GetProperty("clipCategory").GetInt32());
            // The team is expected to be the part of the title before the comma: "Lazio, Parata"
            // stores "Lazio".
            Assert.Equal("Lazio", Scalar("SELECT clipTeam FROM clips WHERE clipId = @id", ("@id", clipId)));
        }

        /// <summary>
        /// The test makes two clips, red for 1 s and blue for 2 s. Deleting the red one must remove
        /// its video, its preview, its row and one from the recap's clipCount. The story is then
        /// rebuilt from the blue clip alone, so it lasts about 2 s and starts blue.
        /// </summary>
        [Fact]
        public async Task DeleteRemovesRowAndFilesAndRebuildsTheStory()
        {
            var user = await api.RegisterConfirmAndLogin("clipdel");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "64x64", 1)));
            ulong first = LastClip(recapId);
            Ok(await CreateClip(user, recapId, Video("blue", "64x64", 2)));
            ulong second = LastClip(recapId);

            Ok(await api.PostJson($"/api/clip/delete/{recapId}/{first}", null, user.Token));
            Assert.False(File.Exists(Stored(first + ".mp4")));
            Assert.False(File.Exists(Stored(first + ".jpg")));
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM clips WHERE clipId = @id", ("@id", first)));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT clipCount FROM recaps WHERE recapId = @r", ("@r", recapId))));
            Assert.InRange(Duration(Story(recapId)), 1.9, 2.2);
            Assert.Equal("0000FF", Pixel(Story(recapId)));

            // the last clip goes: so does the story
            Ok(await api.PostJson($"/api/clip/delete/{recapId}/{second}", null, user.Token));
            Assert.False(File.Exists(Story(recapId)));
        }

        /// <summary>
        /// The view is fetched without a token. Asking for the clip under recapId + 1, a recap it
        /// is not in, must give a failed status even though the clip exists.
        /// </summary>
        [Fact]
        public async Task ViewShowsTheClipOfTheRecap()
        {
            var user = await api.RegisterConfirmAndLogin("clipview");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "64x64", 1)));
            ulong clipId = LastClip(recapId);

            var view = await api.GetJson($"/api/clip/{clipId}/{recapId}");
            Ok(view.GetProperty("ss"));
            var clip = view.GetProperty("model");
            Assert.Equal(clipId, clip.GetProperty("clipId").GetUInt64());
            Assert.Equal("Roma, Goal", clip.GetProperty("clipTitle").GetString());
            Assert.Equal(user.CustomerId, clip.GetProperty("customerIdOwner").GetUInt64());
            // EndsWith only requires the stored relative path at the end of the returned value.
            Assert.EndsWith($"RecapClipFile/{clipId}.mp4", clip.GetProperty("clipFile").GetString());

            var elsewhere = await api.GetJson($"/api/clip/{clipId}/{recapId + 1}");
            Assert.False(elsewhere.GetProperty("ss").GetProperty("executionStatus").GetBoolean());
        }

        /// <summary>
        /// Three clips across two recaps, one of them tagged through the Tags key. The recap filter
        /// is compared in creation order, the customer filter after sorting, and the hashtag filter
        /// must return only the tagged clip.
        /// </summary>
        [Fact]
        public async Task ListFindsClipsByRecapCustomerAndHashtag()
        {
            var user = await api.RegisterConfirmAndLogin("cliplist");
            ulong recapA = await NewRecap(user), recapB = await NewRecap(user);
            string tag = UniqueName("cliplisttag");
            Ok(await CreateClip(user, recapA, Video("red", "64x64", 1), new() { ["Tags"] = new[] { tag } }));
            ulong tagged = LastClip(recapA);
            Ok(await CreateClip(user, recapA, Video("red", "64x64", 1)));
            ulong second = LastClip(recapA);
            Ok(await CreateClip(user, recapB, Video("red", "64x64", 1)));
            ulong inB = LastClip(recapB);
            ulong hashtagId = Convert.ToUInt64(Scalar("SELECT hashtagId FROM hashtag WHERE hashtagName = @n", ("@n", tag)));

            Assert.Equal(new[] { tagged, second }, await List(user, new { recapId = recapA }));
            // Sorting the ids in descending order gives inB, second, tagged, because ids grow in
            // creation order.
            Assert.Equal(new[] { inB, second, tagged }, (await List(user, new { customerId = user.CustomerId })).OrderDescending());
            Assert.Equal(new[] { tagged }, await List(user, new { hashtagsIds = new[] { hashtagId } }));
        }

        /// <summary>
        /// A copy keeps the clip id and adds a row in the target recap. The test expects that row's
        /// customerId to be the copier and clipIdOwner to be the source recap, while the view still
        /// reports the original owner. It also expects the ownerId field of the answer to equal the
        /// clip id. A second copy into the same recap must fail with code 99999999.
        /// </summary>
        [Fact]
        public async Task CopyPutsTheClipInMyRecapOnce()
        {
            var owner = await api.RegisterConfirmAndLogin("clipsrc");
            var me = await api.RegisterConfirmAndLogin("clipcopy");
            ulong source = await NewRecap(owner), mine = await NewRecap(me);
            Ok(await CreateClip(owner, source, Video("red", "64x64", 1)));
            ulong clipId = LastClip(source);
            var copy = new { clipId, recapId = mine, customerId = me.CustomerId };

            var copied = await api.PostJson("/api/clip/copyclip", copy, me.Token);
            Ok(copied.GetProperty("ss"));
            Assert.Equal(clipId, copied.GetProperty("ownerId").GetUInt64());
            Assert.Equal($"{me.CustomerId}|{source}", Scalar("SELECT CONCAT_WS('|', customerId, clipIdOwner) FROM clips WHERE clipId = @c AND recapId = @r", ("@c", clipId), ("@r", mine)));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT clipCount FROM recaps WHERE recapId = @r", ("@r", mine))));
            Assert.Equal(owner.CustomerId, (await api.GetJson($"/api/clip/{clipId}/{mine}")).GetProperty("model").GetProperty("customerIdOwner").GetUInt64());
            // The copied 1 s clip alone makes the new story about 1 s long.
            Assert.InRange(Duration(Story(mine)), 0.9, 1.2);

            var again = (await api.PostJson("/api/clip/copyclip", copy, me.Token)).GetProperty("ss");
            Assert.False(again.GetProperty("executionStatus").GetBoolean());
            Assert.Equal(99999999, again.GetProperty("errorCode").GetInt32());

            // deleting the copy leaves the original and its file
            Ok(await api.PostJson($"/api/clip/delete/{mine}/{clipId}", null, me.Token));
            // After the copy is deleted, the only row left for this clip id is the original one in
            // the source recap, and the video file is still on disk.
            Assert.Equal(source, Convert.ToUInt64(Scalar("SELECT recapId FROM clips WHERE clipId = @c", ("@c", clipId))));
            Assert.True(File.Exists(Stored(clipId + ".mp4")));
        }

        /// <summary>
        /// A 2 s silent AAC track replaces the clip's sine tone. With overwrite 0, a new clip row
        /// and file are made and the original keeps its tone; with overwrite 1, the original file
        /// itself is rewritten. Silence is detected as a peak below -80 dB and the tone as a peak
        /// above -30 dB.
        /// </summary>
        [Fact]
        public async Task MergeReplacesTheAudioInANewClipOrInPlace()
        {
            var user = await api.RegisterConfirmAndLogin("clipmerge");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "64x64", 1)));
            ulong clipId = LastClip(recapId);
            string silence = Make("-f lavfi -i anullsrc=r=44100:cl=mono -t 2 -c:a aac", "m4a");

            Ok(await api.PostJson("/api/clip/mergeClip", new { clipId, recapId, audioFile = silence, overwrite = 0 }, user.Token));
            ulong merged = LastClip(recapId);
            Assert.NotEqual(clipId, merged);
            Assert.Equal($"RecapClipFile/{merged}.mp4", Scalar("SELECT clipFile FROM clips WHERE clipId = @id", ("@id", merged)));
            Assert.True(MaxVolume(Stored(merged + ".mp4")) < -80);
            Assert.True(MaxVolume(Stored(clipId + ".mp4")) > -30);

            Ok(await api.PostJson("/api/clip/mergeClip", new { clipId, recapId, audioFile = silence, overwrite = 1 }, user.Token));
            Assert.True(MaxVolume(Stored(clipId + ".mp4")) < -80);
        }

        /// <summary>
        /// Before sorting, the story starts red because the clips are in creation order. After
        /// zOrder puts blue at 0, GROUP_CONCAT by zorder reads blue,red, and the rebuilt story
        /// starts blue.
        /// </summary>
        [Fact]
        public async Task SortReordersTheClipsAndTheStory()
        {
            var user = await api.RegisterConfirmAndLogin("clipsort");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "64x64", 1)));
            ulong red = LastClip(recapId);
            Ok(await CreateClip(user, recapId, Video("blue", "64x64", 1)));
            ulong blue = LastClip(recapId);
            Assert.Equal("FF0000", Pixel(Story(recapId)));

            Ok(await api.PostJson("/api/clip/sort", new { recapId, clipSort = new[] { new { clipId = blue, zOrder = 0 }, new { clipId = red, zOrder = 1 } } }, user.Token));
            Assert.Equal($"{blue},{red}", Scalar("SELECT GROUP_CONCAT(clipId ORDER BY zorder) FROM clips WHERE recapId = @r", ("@r", recapId)));
            Assert.Equal("0000FF", Pixel(Story(recapId)));
        }

        /// <summary>
        /// UniqueNumber gives an id that no clip has, so the counters start empty and show reads 0.
        /// The two updates send show 1 and then show 5, yet show is expected to end at 2, not 6:
        /// each update that names show counts one view whatever number it carries. like and clone
        /// end at 1 each.
        /// </summary>
        [Fact]
        public async Task StatisticsCountViewsLikesAndClones()
        {
            var user = await api.RegisterConfirmAndLogin("clipstat");
            ulong clipId = UniqueNumber();
            var none = await api.GetJson($"/api/clip/getstatistics/{clipId}");
            Assert.Equal(0, none.GetProperty("data").GetProperty("show").GetInt64());

            Ok(await api.PostJson("/api/clip/updatestatistics", new { clipId, like = 1, show = 1 }, user.Token));
            Ok(await api.PostJson("/api/clip/updatestatistics", new { clipId, show = 5, clone = 1 }, user.Token));

            var stats = (await api.GetJson($"/api/clip/getstatistics/{clipId}")).GetProperty("data");
            Assert.Equal((1L, 1L, 2L), (stats.GetProperty("like").GetInt64(), stats.GetProperty("clone").GetInt64(), stats.GetProperty("show").GetInt64()));
        }

        /// <summary>
        /// The story left by the two creates is deleted first, so create/story must rebuild it. The
        /// clips differ in size (320x240 and 160x160), yet the streamed story must be 1280x720 with
        /// audio and last 1 + 2 = 3 s. It must be red at the start and blue in its last 0.3 s. The
        /// media/story request carries no token.
        /// </summary>
        [Fact]
        public async Task StoryIsBuiltAndStreamedAsAPlayableVideoOfTheClipsInOrder()
        {
            var user = await api.RegisterConfirmAndLogin("clipstory");
            ulong recapId = await NewRecap(user);
            Ok(await CreateClip(user, recapId, Video("red", "320x240", 1)));
            Ok(await CreateClip(user, recapId, Video("blue", "160x160", 2)));
            File.Delete(Story(recapId));

            var built = await api.Send(HttpMethod.Get, $"/api/clip/create/story/{recapId}", null, user.Token);
            Assert.Equal(HttpStatusCode.OK, built.StatusCode);

            var streamed = await api.Send(HttpMethod.Get, $"/api/media/story/{recapId}");
            Assert.Equal(HttpStatusCode.OK, streamed.StatusCode);
            Assert.Equal("video/mp4", streamed.Content.Headers.ContentType.MediaType);
            // The streamed bytes are written to disk because ffprobe and ffmpeg read from a path.
            string file = Path.Combine(Work, $"story{recapId}.mp4");
            await File.WriteAllBytesAsync(file, await streamed.Content.ReadAsByteArrayAsync());
            Assert.Equal("h264,1280,720\naac", Probe(file, "stream=codec_name,width,height"));
            Assert.InRange(Duration(file), 2.9, 3.2);
            Assert.Equal("FF0000", Pixel(file));
            Assert.Equal("0000FF", Pixel(file, "-sseof -0.3"));
        }

        /// <summary>
        /// A video and an image are written straight into RecapClipFile, without any clip endpoint,
        /// and the customer ffmpeg helpers are called with paths relative to the content root. The
        /// resize follows the same rule as uploads: 1600x1200 becomes 1080x810 (1200 × 1080 /
        /// 1600), and 2000x1200 becomes 1280x768.
        /// </summary>
        [Fact]
        public async Task FfmpegChecksReadAndResizeServerFiles()
        {
            var user = await api.RegisterConfirmAndLogin("clipff");
            string name = UniqueName("clipff");
            // The folder may not exist yet if no clip has been created earlier in the run.
            Directory.CreateDirectory(Stored(""));
            File.WriteAllBytes(Stored(name + ".mp4"), Convert.FromBase64String(Video("red", "2000x1200", 2)));
            File.WriteAllBytes(Stored(name + ".jpg"), Convert.FromBase64String(Make("-f lavfi -i color=red:size=1600x1200 -frames:v 1", "jpg")));
            try
            {
                var duration = await api.GetJson($"/api/customer/testFfmpeg?VideoPath=RecapClipFile/{name}.mp4", user.Token);
                // The duration arrives as a JSON string and is parsed with the invariant culture,
                // so the decimal point is read the same way on every machine.
                Assert.InRange(double.Parse(duration.GetString(), CultureInfo.InvariantCulture), 1.9, 2.1);

                Assert.Equal("success", (await api.PostJson($"/api/customer/imageResizeFfmpeg?imagePath=RecapClipFile/{name}.jpg", null, user.Token)).GetString());
                Assert.Equal("1080,810", Probe(Stored(name + ".jpg"), "stream=width,height"));

                Assert.Equal("success", (await api.PostJson($"/api/customer/videoResizeFfmpeg?videoPath=RecapClipFile/{name}.mp4", null, user.Token)).GetString());
                Assert.Equal("1280,768", Probe(Stored(name + ".mp4"), "stream=width,height"));

                // A path to a missing file gives an empty string, not a failed HTTP status.
                Assert.Equal("", (await api.GetJson("/api/customer/testFfmpeg?VideoPath=RecapClipFile/none.mp4", user.Token)).GetString());
            }
            finally
            {
                // Cleanup runs even when an assertion fails, since no clip row refers to these
                // files and no delete would remove them.
                File.Delete(Stored(name + ".mp4"));
                File.Delete(Stored(name + ".jpg"));
            }
        }

        private async Task<ulong> NewRecap(Account owner, bool live = false)
        {
            // A live recap uses recapType 1 and starts now; any other recap gets a null start
            // date. The status is checked before the id is read.
            var created = await api.PostJson("/api/recap/create", new
            {
                customerId = owner.CustomerId, recapTitle = "clips of " + owner.Name, recapDescription = "d", recapType = live ? 1 : 0,
                categoryId = 1, isChangeble = true, liveStartDate = live ? DateTime.Now : (DateTime?)null,
            }, owner.Token);
            Ok(created.GetProperty("ss"));
            return created.GetProperty("recapId").GetUInt64();
        }

        /// <summary>
        /// Every clip carries the same match details (Roma against Lazio, 1-0, minute 12), which
        /// the push and team assertions depend on. Entries in more are added or replace the
        /// defaults, and a null video sends clipFile as null.
        /// </summary>
        private Task<JsonElement> CreateClip(Account user, ulong recapId, string video, Dictionary<string, object> more = null, string title = "Roma, Goal")
        {
            var body = new Dictionary<string, object>
            {
                ["recapId"] = recapId, ["customerId"] = user.CustomerId, ["clipType"] = 0, ["clipCategory"] = 1, ["status"] = 1,
                ["clipTitle"] = title, ["clipDescription"] = "a clip", ["clipFile"] = video, ["Team1"] = "Roma", ["Team2"] = "Lazio",
                ["Score"] = "1-0", ["MinutesOfTheMatch"] = "12", ["live_notification"] = true,
            };
            foreach (var (key, value) in more ?? new())
                body[key] = value;
            return api.PostJson("/api/clip/create", body, user.Token);
        }

        private static ulong LastClip(ulong recapId) => Convert.ToUInt64(Scalar("SELECT MAX(clipId) FROM clips WHERE recapId = @r", ("@r", recapId)));

        /// <summary>
        /// Returns the clip ids in the order the list endpoint gives them.
        /// </summary>
        private async Task<ulong[]> List(Account user, object filter) =>
            (await api.PostJson("/api/clip/list", filter, user.Token)).GetProperty("entities").EnumerateArray().Select(c => c.GetProperty("clipId").GetUInt64()).ToArray();

        private async Task<string> Device(Account account)
        {
            // The same unique value serves as device token and device id, so Pushes can find this
            // device's messages by it.
            string token = UniqueName("clipdev");
            Ok(await api.PostJson("/api/customer/refreshToken", new { customerId = account.CustomerId, tokenDevice = token, deviceId = token, deviceName = "test" }, account.Token));
            return token;
        }

        /// <summary>The messages the push stand-in received for a device, once at least count are there.</summary>
        private static async Task<List<JsonElement>> Pushes(string token, int count)
        {
            var found = new List<JsonElement>();
            // Up to 50 rounds, 100 ms apart, about 5 s in all, stopping as soon as at least count
            // messages are found. Each round rereads the whole log and replaces found.
            for (int i = 0; i < 50 && found.Count < count; i++)
            {
                await Task.Delay(100);
                if (!File.Exists(PushLog)) continue;
                // FileShare.ReadWrite lets the log be read while the writing process still holds
                // it open.
                using var log = new FileStream(PushLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The token is matched with its quotes, so a token ending in n1 does not also
                // match one ending in n12.
                found = (await new StreamReader(log).ReadToEndAsync()).Split('\n').Where(l => l.Contains($"\"{token}\""))
                    .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("message").Clone()).ToList();
            }
            // The count must be exact: too many messages fail just as too few do.
            Assert.Equal(count, found.Count);
            return found;
        }

        private static string Body(JsonElement push) => push.GetProperty("notification").GetProperty("body").GetString();

        /// <summary>
        /// Takes the status object itself, often the ss property, and puts it in the failure
        /// message.
        /// </summary>
        private static void Ok(JsonElement status) => Assert.True(status.GetProperty("executionStatus").GetBoolean(), status.ToString());

        /// <summary>
        /// The app writes clip files under its content root, and Story names each story file by its
        /// recap id.
        /// </summary>
        private string Stored(string name) => Path.Combine(api.ContentRoot, "RecapClipFile", name);

        private string Story(ulong recapId) => Path.Combine(api.ContentRoot, "stories", $"{recapId}.mp4");

        /// <summary>A small video of one colour with a tone, as base64.</summary>
        private static string Video(string colour, string size, int seconds) =>
            Make($"-f lavfi -i color={colour}:size={size}:rate=10:duration={seconds} -f lavfi -i sine=duration={seconds} -shortest -pix_fmt yuv420p", "mp4");

        private static string Make(string input, string extension)
        {
            // Each output gets a fresh name in Work; -y overwrites, and -v error keeps ffmpeg
            // quiet unless it fails.
            string file = Path.Combine(Work, $"{Guid.NewGuid():N}.{extension}");
            Run("ffmpeg", $"-v error -y {input} \"{file}\"");
            return Convert.ToBase64String(File.ReadAllBytes(file));
        }

        /// <summary>
        /// csv=p=0 drops the section names, so only the values are printed, comma separated, one
        /// line per section; Trim removes the trailing newline.
        /// </summary>
        private static string Probe(string file, string entries) => Run("ffprobe", $"-v error -show_entries {entries} -of csv=p=0 \"{file}\"").Trim();

        /// <summary>
        /// format=duration prints seconds with a decimal point, which is parsed with the invariant
        /// culture.
        /// </summary>
        private static double Duration(string file) => double.Parse(Probe(file, "format=duration"), CultureInfo.InvariantCulture);

        /// <summary>
        /// This call has no -v error, so the volumedetect report that ffmpeg logs on standard error
        /// reaches the text Run returns. The regex takes the number after max_volume.
        /// </summary>
        private static double MaxVolume(string file) =>
            double.Parse(Regex.Match(Run("ffmpeg", $"-i \"{file}\" -map 0:a -af volumedetect -f null -"), @"max_volume: (\S+) dB").Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>The colour (RRGGBB) at the centre of a frame, the first unless seek says otherwise.</summary>
        private static string Pixel(string file, string seek = "")
        {
            // crop=8:8 takes an 8x8 block from the centre of the frame, and scale=1:1 shrinks it
            // to one pixel, written as three raw RGB bytes.
            string raw = Path.Combine(Work, $"{Guid.NewGuid():N}.rgb");
            Run("ffmpeg", $"-v error -y {seek} -i \"{file}\" -frames:v 1 -vf crop=8:8,scale=1:1 -f rawvideo -pix_fmt rgb24 \"{raw}\"");
            // Each byte is bucketed so that small colour-conversion errors still pass: 250, 2, 3
            // gives FF0000, while any byte from 50 to 200 gives ?? and fails every colour check.
            return string.Concat(File.ReadAllBytes(raw).Select(b => b > 200 ? "FF" : b < 50 ? "00" : "??"));
        }

        /// <summary>Runs ffmpeg or ffprobe; it must succeed. Returns what it printed.</summary>
        private static string Run(string tool, string args)
        {
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill up and stall the tool.
            using var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            var error = process.StandardError.ReadToEndAsync();
            // The returned text is standard output followed by standard error, where ffmpeg prints
            // its log.
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            // A nonzero exit fails the test and reports the command with everything it printed.
            Assert.True(process.ExitCode == 0, $"{tool} {args}: {output}");
            return output;
        }
    }
}
