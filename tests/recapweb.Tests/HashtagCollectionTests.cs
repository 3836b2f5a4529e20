/*
 * Integration tests that drive the hashtag and collection endpoints over HTTP through the shared
 * ApiFixture and check the JSON answers, the database and the content folder. Each test registers
 * its own accounts and builds what it needs through the private helpers Hashtag, Recap and
 * Collection. Hashtag and clip ids that the API does not return are read straight from the
 * database with Scalar. Ok and the Ids family then read each answer: Ok checks executionStatus and
 * Ids pulls id lists out of a named array. Video calls ffmpeg to make a small clip for the clip
 * upload.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using static recapweb.Tests.ApiFixture;

namespace recapweb.Tests
{
    /// <summary>Hashtag jobs (create, browse, tag clips and recaps, subscribe, follow) and collection jobs.</summary>
    [Collection("api")]
    public class HashtagCollectionTests
    {
        // A red 16x16 PNG: the cover is saved as .jpg and ffmpeg re-encodes it as a real JPEG.
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAIAAACQkWg2AAAACXBIWXMAAAABAAAAAQBPJcTWAAAAF0lEQVR4nGP4w8BAEiJN9aiGUQ1DSgMA9a78AVcOhtgAAAAASUVORK5CYII=";

        /// <summary>
        /// Set by xUnit through the constructor; every request, account and database read in these
        /// tests goes through it.
        /// </summary>
        private readonly ApiFixture api;

        public HashtagCollectionTests(ApiFixture api) => this.api = api;

        [Fact]
        public async Task HashtagIsCreatedRenamedAndRemovedFromTheCustomer()
        {
            var owner = await api.RegisterConfirmAndLogin("hcown");
            string name = UniqueName("ht");

            // The name is sent split by a space and padded on both sides, while Hashtag looks the
            // id up with spaces removed. Finding the row therefore shows the server stored the
            // name without spaces.
            ulong id = await Hashtag(owner, $" {name[..3]} {name[3..]} ");
            // Creating the same name again must still succeed and return the same id, and the
            // count below shows no second row was added.
            Assert.Equal(id, await Hashtag(owner, name));
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT count(*) FROM hashtag WHERE hashtagName = @n", ("@n", name))));
            // A name of blanks only is refused with errorCode 19 at the top level of the answer.
            Assert.Equal(19, (await api.PostJson("/api/hashtag/create", new { hashtagName = " " }, owner.Token)).GetProperty("errorCode").GetInt32());
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, "/api/hashtag/create", new { hashtagName = name })).StatusCode);

            Ok(await api.PostJson("/api/hashtag/update", new { hashtagId = id, hashtagName = name + "new" }, owner.Token));
            // The list filter is sent without a token, so reading hashtags needs no login.
            var renamed = await api.PostJson("/api/hashtag/list", new { hashtagId = id });
            Assert.Equal(name + "new", renamed.GetProperty("entities")[0].GetProperty("hashtagName").GetString());

            // The customer's hashtags are the ones given to the customer's recaps.
            Ok(await api.PostJson("/api/recap/createrecaphashtag", new { customerId = owner.CustomerId, recapId = await Recap(owner), hashTags = new[] { name + "new" } }, owner.Token));
            // getbycustomerId puts its ids under "hashtags", not "entities", which is why
            // CustomerHashtags reads that array.
            Assert.Equal(new[] { id }, CustomerHashtags(await api.GetJson($"/api/hashtag/getbycustomerId/{owner.CustomerId}", owner.Token)));
            Ok(await api.PostJson("/api/hashtag/delete", new { customerId = owner.CustomerId, hashtagId = id }, owner.Token));
            // Deleting with a customerId only detaches the hashtag from that customer: the next
            // line still finds it by id.
            Assert.Empty(CustomerHashtags(await api.GetJson($"/api/hashtag/getbycustomerId/{owner.CustomerId}", owner.Token)));
            Assert.Equal(new[] { id }, await Find(new { hashtagId = id }));
        }

        [Fact]
        public async Task HashtagsAreFoundByEachFilter()
        {
            // Two accounts are needed: owner's hashtags are reached through owner's recap, and
            // fan's only through a subscription. This keeps the filters' results apart.
            var owner = await api.RegisterConfirmAndLogin("hcfil");
            var fan = await api.RegisterConfirmAndLogin("hcfan");
            string name = UniqueName("hf") + "z";
            ulong id = await Hashtag(owner, name);
            ulong other = await Hashtag(owner, UniqueName("hf"));
            // The owner filters read the customer's hashtags, given to the customer's recaps.
            Ok(await api.PostJson("/api/recap/createrecaphashtag", new { customerId = owner.CustomerId, recapId = await Recap(owner), hashTags = new[] { name } }, owner.Token));
            Ok(await api.PostJson("/api/hashtag/subscribe", new { hashtagId = other, customerId = fan.CustomerId }, fan.Token));

            // Each filter is tried alone and must return only id. The name filter is given
            // name[2..], a fragment without the first two characters, so it is matched on part of
            // the name.
            Assert.Equal(new[] { id }, await Find(new { hashtagId = id }));
            Assert.Equal(new[] { id }, await Find(new { hashtagName = name[2..] }));
            Assert.Equal(new[] { id }, await Find(new { ownerCustomerName = "Name" + owner.Name }));
            Assert.Equal(new[] { id }, await Find(new { ownerCustomerId = owner.CustomerId }));
            // The related-customers filter follows subscriptions: fan subscribed only to other, so
            // only other comes back.
            Assert.Equal(new[] { other }, await Find(new { relatedCustomerIds = new[] { fan.CustomerId } }));
            // Combined filters must all match: fan's hashtag is not on owner's recaps, so together
            // they give nothing.
            Assert.Empty(await Find(new { relatedCustomerIds = new[] { fan.CustomerId }, ownerCustomerName = "Name" + owner.Name }));

            // Called without a token. At least one hashtag exists by now, so the test expects
            // between 1 and 10 entries.
            var random = await api.GetJson("/api/hashtag/randomListHashtags");
            Ok(random.GetProperty("ss"));
            Assert.InRange(random.GetProperty("entities").GetArrayLength(), 1, 10);

            var missing = await api.GetJson($"/api/hashtag/{UniqueNumber()}");
            // For an unknown id the status sits under "ss", unlike create and update, which answer
            // with it at the top level.
            Assert.Equal(12, missing.GetProperty("ss").GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task ClipIsTaggedFoundByItsHashtagAndUntagged()
        {
            var owner = await api.RegisterConfirmAndLogin("hcclip");
            ulong recapId = await Recap(owner);
            // The clip is uploaded with the ffmpeg video from Video in base64.
            Ok(await api.PostJson("/api/clip/create", new { recapId, customerId = owner.CustomerId, clipTitle = "Team, Goal", clipDescription = "d", status = 1, Team1 = "A", Team2 = "B", Score = "1-0", MinutesOfTheMatch = "10", clipFile = Video() }, owner.Token));
            // clip/create does not return the id. The recap is new and holds only this clip, so
            // reading by recapId finds exactly it.
            ulong clipId = Convert.ToUInt64(Scalar("SELECT clipId FROM clips WHERE recapId = @r", ("@r", recapId)));
            ulong id = await Hashtag(owner, UniqueName("hc"));

            Ok(await api.PostJson("/api/hashtag/addClip", new { hashtagId = id, clipId }, owner.Token));
            // The same link is checked from both sides: in the hashtag's "clips" array and through
            // the hashtagsIds filter of clip/list.
            Assert.Equal(new[] { clipId }, Ids(await api.GetJson($"/api/hashtag/{id}"), "clips", "clipId"));
            Assert.Equal(new[] { clipId }, Ids(await api.PostJson("/api/clip/list", new { hashtagsIds = new[] { id } }, owner.Token), "entities", "clipId"));

            Ok(await api.PostJson("/api/hashtag/removeClip", new { hashtagId = id, clipId }, owner.Token));
            Assert.Empty(Ids(await api.GetJson($"/api/hashtag/{id}"), "clips", "clipId"));
            Assert.Empty(Ids(await api.PostJson("/api/clip/list", new { hashtagsIds = new[] { id } }, owner.Token), "entities", "clipId"));
        }

        [Fact]
        public async Task RecapIsTaggedShowsItsTagsAndIsUntagged()
        {
            var owner = await api.RegisterConfirmAndLogin("hcrec");
            ulong recapId = await Recap(owner);
            ulong first = await Hashtag(owner, UniqueName("hr"));
            ulong second = await Hashtag(owner, UniqueName("hr"));

            // addRecap takes an array of hashtag ids, so both links are made in one call.
            Ok(await api.PostJson("/api/hashtag/addRecap", new { hashtagId = new[] { first, second }, recapId }, owner.Token));
            // RecapTags sorts the ids, so this expects first below second, as first was created
            // before second.
            Assert.Equal(new[] { first, second }, RecapTags(await api.GetJson($"/api/hashtag/getbyrecapId/{recapId}")));
            var hashtag = await api.GetJson($"/api/hashtag/{first}");
            Assert.Equal(new[] { recapId }, Ids(hashtag, "recaps", "recapId"));
            // Recap sends no liveStartDate, so the recap is listed under "recaps" and never under
            // "recapsLive".
            Assert.Empty(Ids(hashtag, "recapsLive", "recapId"));

            Ok(await api.PostJson("/api/hashtag/removeRecap", new { hashtagId = new[] { first }, recapId }, owner.Token));
            Assert.Equal(new[] { second }, RecapTags(await api.GetJson($"/api/hashtag/getbyrecapId/{recapId}")));
            Assert.Empty(Ids(await api.GetJson($"/api/hashtag/{first}"), "recaps", "recapId"));

            // A tag given by createrecaphashtag is the same link, so removeRecap takes it off too.
            string name = UniqueName("hr");
            Ok(await api.PostJson("/api/recap/createrecaphashtag", new { customerId = owner.CustomerId, recapId, hashTags = new[] { name } }, owner.Token));
            // Hashtag on an existing name returns that name's id, so third is the hashtag that
            // createrecaphashtag made.
            ulong third = await Hashtag(owner, name);
            Assert.Equal(new[] { recapId }, Ids(await api.GetJson($"/api/hashtag/{third}"), "recaps", "recapId"));
            // One call removes both the addRecap link and the createrecaphashtag link, leaving the
            // recap without tags.
            Ok(await api.PostJson("/api/hashtag/removeRecap", new { hashtagId = new[] { second, third }, recapId }, owner.Token));
            Assert.Empty(RecapTags(await api.GetJson($"/api/hashtag/getbyrecapId/{recapId}")));
        }

        [Fact]
        public async Task HashtagIsSubscribedListedAndUnsubscribed()
        {
            var fan = await api.RegisterConfirmAndLogin("hcsub");
            ulong id = await Hashtag(fan, UniqueName("hs"));

            Ok(await api.PostJson("/api/hashtag/subscribe", new { hashtagId = id, customerId = fan.CustomerId }, fan.Token));
            // The followed list lives at /api/listHashtagsFollowed, outside /api/hashtag, and
            // needs the token.
            Assert.Equal(new[] { id }, Ids(await api.GetJson($"/api/listHashtagsFollowed/{fan.CustomerId}", fan.Token), "entities", "hashtagId"));
            // The subscription also shows through the relatedCustomerIds filter of hashtag/list,
            // and the unsubscribe below clears both.
            Assert.Equal(new[] { id }, await Find(new { relatedCustomerIds = new[] { fan.CustomerId } }));

            Ok(await api.PostJson("/api/hashtag/unsubscribe", new { hashtagId = id, customerId = fan.CustomerId }, fan.Token));
            Assert.Empty(Ids(await api.GetJson($"/api/listHashtagsFollowed/{fan.CustomerId}", fan.Token), "entities", "hashtagId"));
            Assert.Empty(await Find(new { relatedCustomerIds = new[] { fan.CustomerId } }));
        }

        [Fact]
        public async Task HashtagIsFollowedListedAndUnfollowed()
        {
            var fan = await api.RegisterConfirmAndLogin("hcfol");
            string name = UniqueName("hw");
            ulong id = await Hashtag(fan, name);

            // Without a token the request is stopped before the body is read.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, "/api/hashtag/follow", new { hashtagId = id, customerId = fan.CustomerId })).StatusCode);
            var other = await api.RegisterConfirmAndLogin("hcfox");
            // A logged-in customer naming someone else's customerId gets executionStatus false
            // rather than an HTTP error.
            Assert.False((await api.PostJson("/api/hashtag/follow", new { hashtagId = id, customerId = fan.CustomerId }, other.Token)).GetProperty("executionStatus").GetBoolean());
            Ok(await api.PostJson("/api/hashtag/follow", new { hashtagId = id, customerId = fan.CustomerId }, fan.Token));
            // myfollowedhashtag answers with a bare JSON array, with no entities wrapper or
            // status.
            var followed = await api.GetJson($"/api/hashtag/myfollowedhashtag/{fan.CustomerId}", fan.Token);
            Assert.Equal(id, followed[0].GetProperty("hashtagId").GetUInt64());
            Assert.Equal(name, followed[0].GetProperty("hashtagName").GetString());
            Assert.Equal(1, followed.GetArrayLength());

            Ok(await api.PostJson("/api/hashtag/unfollow", new { hashtagId = id, customerId = fan.CustomerId }, fan.Token));
            Assert.Equal(0, (await api.GetJson($"/api/hashtag/myfollowedhashtag/{fan.CustomerId}", fan.Token)).GetArrayLength());
        }

        [Fact]
        public async Task CollectionIsCreatedWithCoverAndRecapsEditedAndDeleted()
        {
            var owner = await api.RegisterConfirmAndLogin("hccol");
            ulong first = await Recap(owner), second = await Recap(owner);

            // The title holds a non-ASCII letter to check it survives the round trip unchanged.
            var created = await api.PostJson("/api/collection/create", new { CustomerId = owner.CustomerId, Title = "Best of è", RecapIds = new[] { first }, Cover = Png }, owner.Token);
            Ok(created.GetProperty("ss"));
            ulong id = created.GetProperty("collectionId").GetUInt64();
            var model = (await api.GetJson($"/api/collection/{id}")).GetProperty("model");
            Assert.Equal("Best of è", model.GetProperty("title").GetString());
            // Cover holds the PNG from Png, yet the stored cover path ends in .jpg under
            // CollectionFileImg.
            Assert.EndsWith($"CollectionFileImg/{id}.jpg", model.GetProperty("cover").GetString());
            Assert.Equal(new[] { first }, Ids(model, "recaps", "recapId"));
            byte[] cover = File.ReadAllBytes(Path.Combine(api.ContentRoot, "CollectionFileImg", $"{id}.jpg"));
            // The first two bytes must be the JPEG start marker, so a PNG copied as-is would fail
            // here.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, cover[..2]);

            // Update trims the title and replaces the recap list rather than adding to it: first
            // is gone afterwards.
            Ok(await api.PostJson("/api/collection/update", new { Id = id, CustomerId = owner.CustomerId, Title = " Renamed ", RecapIds = new[] { second } }, owner.Token));
            model = (await api.GetJson($"/api/collection/{id}")).GetProperty("model");
            Assert.Equal("Renamed", model.GetProperty("title").GetString());
            Assert.Equal(new[] { second }, Ids(model, "recaps", "recapId"));

            var other = await api.RegisterConfirmAndLogin("hccox");
            // Another customer's token is refused even though the body names the real owner, and
            // the title below stays unchanged.
            Assert.False((await api.PostJson("/api/collection/update", new { Id = id, CustomerId = owner.CustomerId, Title = "Not mine" }, other.Token)).GetProperty("executionStatus").GetBoolean());
            Assert.Equal("Renamed", (await api.GetJson($"/api/collection/{id}")).GetProperty("model").GetProperty("title").GetString());
            // Delete by another customer answers errorCode 29 at the top level.
            Assert.Equal(29, (await api.PostJson("/api/collection/delete", new { CustomerId = other.CustomerId, CollectionId = id }, other.Token)).GetProperty("errorCode").GetInt32());
            Ok(await api.PostJson("/api/collection/delete", new { CustomerId = owner.CustomerId, CollectionId = id }, owner.Token));
            // After delete the collection is read with a null model and no rows left in
            // collectionsrecaps.
            Assert.Equal(JsonValueKind.Null, (await api.GetJson($"/api/collection/{id}")).GetProperty("model").ValueKind);
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM collectionsrecaps WHERE collectionId = @c", ("@c", id))));

            // A recap id from UniqueNumber matches no recap, so create is refused with errorCode
            // 25 under "ss".
            var refused = await api.PostJson("/api/collection/create", new { CustomerId = owner.CustomerId, Title = "x", RecapIds = new[] { UniqueNumber() } }, owner.Token);
            Assert.Equal(25, refused.GetProperty("ss").GetProperty("errorCode").GetInt32());

            // Recaps may be added later: a collection is created and renamed without any.
            var empty = await api.PostJson("/api/collection/create", new { CustomerId = owner.CustomerId, Title = "Empty" }, owner.Token);
            Ok(empty.GetProperty("ss"));
            ulong emptyId = empty.GetProperty("collectionId").GetUInt64();
            Ok(await api.PostJson("/api/collection/update", new { Id = emptyId, CustomerId = owner.CustomerId, Title = "Still empty" }, owner.Token));
            Assert.Equal("Still empty", (await api.GetJson($"/api/collection/{emptyId}")).GetProperty("model").GetProperty("title").GetString());
        }

        [Fact]
        public async Task RecapIsPutIntoACollectionAndTakenOutOnlyByItsOwner()
        {
            var owner = await api.RegisterConfirmAndLogin("hcadd");
            var other = await api.RegisterConfirmAndLogin("hcaxx");
            ulong recapId = await Recap(owner);
            ulong id = await Collection(owner);
            // link acts as the owner. foreign names the same collection and recap but acts as
            // other, with other's token.
            object link = new { CustomerId = owner.CustomerId, CollectionId = id, RecapId = recapId };
            object foreign = new { CustomerId = other.CustomerId, CollectionId = id, RecapId = recapId };

            // A stranger adding to owner's collection gets errorCode 29.
            Assert.Equal(29, (await api.PostJson("/api/collection/addrecap", foreign, other.Token)).GetProperty("errorCode").GetInt32());
            Ok(await api.PostJson("/api/collection/addrecap", link, owner.Token));
            Assert.Equal(new[] { recapId }, Ids((await api.GetJson($"/api/collection/{id}")).GetProperty("model"), "recaps", "recapId"));
            // Adding the same recap twice gives errorCode 27, and an unknown collection gives
            // errorCode 28.
            Assert.Equal(27, (await api.PostJson("/api/collection/addrecap", link, owner.Token)).GetProperty("errorCode").GetInt32());
            Assert.Equal(28, (await api.PostJson("/api/collection/addrecap", new { CustomerId = owner.CustomerId, CollectionId = UniqueNumber(), RecapId = recapId }, owner.Token)).GetProperty("errorCode").GetInt32());

            Assert.Equal(29, (await api.PostJson("/api/collection/deleterecap", foreign, other.Token)).GetProperty("errorCode").GetInt32());
            Ok(await api.PostJson("/api/collection/deleterecap", link, owner.Token));
            Assert.Empty(Ids((await api.GetJson($"/api/collection/{id}")).GetProperty("model"), "recaps", "recapId"));
            // Removing a recap that is no longer linked gives errorCode 26.
            Assert.Equal(26, (await api.PostJson("/api/collection/deleterecap", link, owner.Token)).GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task CollectionsAreSorted()
        {
            var owner = await api.RegisterConfirmAndLogin("hcsrt");
            var other = await api.RegisterConfirmAndLogin("hcsrx");
            ulong first = await Collection(owner), second = await Collection(owner);
            // With no sort set, the list is newest first, so second comes before first.
            Assert.Equal(new[] { second, first }, CollectionIds(await api.GetJson($"/api/collection/list/{owner.CustomerId}")));

            // zOrder values are ascending positions: first gets 1 and second gets 2, so first now
            // leads.
            Ok(await api.PostJson("/api/collection/sort", new { customerId = owner.CustomerId, collectionSort = new[] { new { collectionId = first, zOrder = 1 }, new { collectionId = second, zOrder = 2 } } }, owner.Token));
            Assert.Equal(new[] { first, second }, CollectionIds(await api.GetJson($"/api/collection/list/{owner.CustomerId}")));

            // other's sort request is still answered with success, but it must not move owner's
            // collections.
            Ok(await api.PostJson("/api/collection/sort", new { customerId = other.CustomerId, collectionSort = new[] { new { collectionId = first, zOrder = 9 } } }, other.Token));
            Assert.Equal(new[] { first, second }, CollectionIds(await api.GetJson($"/api/collection/list/{owner.CustomerId}")));
        }

        [Fact]
        public async Task CollectionsAreBrowsed()
        {
            var owner = await api.RegisterConfirmAndLogin("hcbrw");
            var other = await api.RegisterConfirmAndLogin("hcbrx");
            ulong recapId = await Recap(owner);
            ulong id = await Collection(owner, recapId), foreign = await Collection(other);

            // The unfiltered list holds collections of every customer, including other tests', so
            // only membership is checked.
            var all = CollectionIds(await api.GetJson("/api/collection/list"));
            Assert.Contains(id, all);
            Assert.Contains(foreign, all);
            var mine = await api.GetJson($"/api/collection/list/{owner.CustomerId}");
            Assert.Equal(new[] { id }, CollectionIds(mine));
            // Listed collections carry their recaps with details; "Recap" is the title that Recap
            // always sets.
            Assert.Equal("Recap", mine.GetProperty("entities")[0].GetProperty("recaps")[0].GetProperty("recapTitle").GetString());

            var one = (await api.GetJson($"/api/collection/{id}")).GetProperty("model");
            Assert.Equal(owner.CustomerId, one.GetProperty("customerId").GetUInt64());
            Assert.Equal(new[] { recapId }, Ids(one, "recaps", "recapId"));
            // An unknown id is answered with a null model, not an HTTP error.
            Assert.Equal(JsonValueKind.Null, (await api.GetJson($"/api/collection/{UniqueNumber()}")).GetProperty("model").ValueKind);
        }

        /// <summary>
        /// Creates the hashtag, or reuses it when the name exists, then reads its id from the
        /// hashtag table. The lookup name has plain spaces removed to match how the server stores
        /// it.
        /// </summary>
        private async Task<ulong> Hashtag(Account owner, string name)
        {
            Ok(await api.PostJson("/api/hashtag/create", new { hashtagName = name }, owner.Token));
            return Convert.ToUInt64(Scalar("SELECT hashtagId FROM hashtag WHERE hashtagName = @n", ("@n", name.Replace(" ", ""))));
        }

        /// <summary>
        /// Creates a plain recap titled "Recap" in category 1, with no live date, and returns the
        /// id from the answer.
        /// </summary>
        private async Task<ulong> Recap(Account owner)
        {
            var created = await api.PostJson("/api/recap/create", new { customerId = owner.CustomerId, recapTitle = "Recap", recapDescription = "d", categoryId = 1 }, owner.Token);
            Ok(created.GetProperty("ss"));
            return created.GetProperty("recapId").GetUInt64();
        }

        /// <summary>
        /// recapIds may be empty; the title comes from UniqueName so each collection is told apart.
        /// </summary>
        private async Task<ulong> Collection(Account owner, params ulong[] recapIds)
        {
            var created = await api.PostJson("/api/collection/create", new { CustomerId = owner.CustomerId, Title = UniqueName("c"), RecapIds = recapIds }, owner.Token);
            Ok(created.GetProperty("ss"));
            return created.GetProperty("collectionId").GetUInt64();
        }

        /// <summary>
        /// Posts the filter without a token and returns hashtag ids in the order the server listed
        /// them.
        /// </summary>
        private async Task<ulong[]> Find(object filter)
        {
            var found = await api.PostJson("/api/hashtag/list", filter);
            Ok(found.GetProperty("ss"));
            return Ids(found, "entities", "hashtagId");
        }

        /// <summary>
        /// ffmpeg makes a one-second 160x120 test pattern at 10 frames per second with a sine tone,
        /// and -shortest ends it with the shorter stream. The temp file has a Guid in its name so
        /// parallel runs do not clash, and it is deleted once read. The exit code is not checked,
        /// so a failed run shows up when the file is read.
        /// </summary>
        private static string Video()
        {
            string file = Path.Combine(Path.GetTempPath(), $"hashtagtest-{Guid.NewGuid():N}.mp4");
            using (var ffmpeg = Process.Start("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration=1:size=160x120:rate=10 -f lavfi -i sine=duration=1 -shortest \"{file}\""))
                ffmpeg.WaitForExit();
            string base64 = Convert.ToBase64String(File.ReadAllBytes(file));
            File.Delete(file);
            return base64;
        }

        /// <summary>
        /// Puts the whole status object in the failure message, so an errorCode is visible when a
        /// step fails.
        /// </summary>
        private static void Ok(JsonElement status) => Assert.True(status.GetProperty("executionStatus").GetBoolean(), status.ToString());
        /// <summary>
        /// GetProperty throws KeyNotFoundException when the named array or id field is missing, so
        /// an answer of the wrong shape fails the test.
        /// </summary>
        private static ulong[] Ids(JsonElement parent, string list, string id) => parent.GetProperty(list).EnumerateArray().Select(e => e.GetProperty(id).GetUInt64()).ToArray();
        private static ulong[] RecapTags(JsonElement list) => Ids(list, "entities", "hashtagId").Order().ToArray();
        private static ulong[] CustomerHashtags(JsonElement list) => Ids(list, "hashtags", "hashtagId");
        private static ulong[] CollectionIds(JsonElement list) => Ids(list, "entities", "id");
    }
}
