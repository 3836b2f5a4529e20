/*
 * Tests the customer endpoints of the web API end to end through the shared ApiFixture. Every test
 * registers fresh accounts, makes HTTP calls with their tokens, and checks both the JSON replies
 * and the database rows read back through ApiFixture.Scalar. Private helpers build the common
 * inputs: Recap and Clip create content for an owner, and Profile builds the update body. Ok, Ids
 * and WaitFor turn replies and log files into assertions. The sample video is encoded once by an
 * ffmpeg process and shared by every Clip call as a lazily built base64 string.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace recapweb.Tests
{
    /// <summary>Customer jobs: profile, account status, search, following, activity, sport categories, likes.</summary>
    [Collection("api")]
    public class CustomerTests
    {
        /// <summary>
        /// One fixture instance is injected by xUnit into every test class of the "api" collection,
        /// so the server, database helpers and log paths are shared across those classes rather
        /// than rebuilt per test.
        /// </summary>
        private readonly ApiFixture api;

        public CustomerTests(ApiFixture api) => this.api = api;

        /// <summary>
        /// Lazy runs the encode at most once per test run, even when several tests call Clip, and
        /// its default mode is thread-safe. The clip is one second of a 160x120 test pattern at 10
        /// fps with a sine tone. -shortest ends it at the shorter stream, and yuv420p fixes the
        /// pixel format. Only the base64 text is kept; the file is removed right after reading.
        /// </summary>
        private static readonly Lazy<string> Video = new(() =>
        {
            // The N format gives 32 hex digits without dashes, so concurrent runs write to
            // distinct temp files.
            string file = Path.Combine(Path.GetTempPath(), $"cust-{Guid.NewGuid():N}.mp4");
            Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration=1:size=160x120:rate=10 -f lavfi -i sine=duration=1 -shortest -pix_fmt yuv420p \"{file}\"");
            string base64 = Convert.ToBase64String(File.ReadAllBytes(file));
            File.Delete(file);
            return base64;
        });

        /// <summary>
        /// Starts the tool and reads all of its standard output before waiting, so a full output
        /// pipe cannot stall the child. A nonzero exit code fails the calling test, and if the tool
        /// cannot be started at all, Process.Start throws. Only standard output is captured and
        /// returned; the ffprobe check uses it as the measured size.
        /// </summary>
        private static string Run(string tool, string args)
        {
            var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// Callers pass either the "ss" sub-object or the whole reply, for endpoints that answer
        /// their status at the top level. The full element is the failure message, so a failing
        /// test shows the server's error code and text.
        /// </summary>
        private static void Ok(JsonElement status) =>
            Assert.True(status.GetProperty("executionStatus").GetBoolean(), status.ToString());

        /// <summary>
        /// Reads one id field from each element of a JSON list and keeps the order. For example,
        /// [{"clipId":7},{"clipId":9}] with "clipId" gives [7, 9]. A JSON null becomes an empty
        /// array, so endpoints that answer null for no results compare equal to an expected empty
        /// list. Any other non-array kind makes EnumerateArray throw.
        /// </summary>
        private static ulong[] Ids(JsonElement list, string name) =>
            list.ValueKind == JsonValueKind.Null ? Array.Empty<ulong>() : list.EnumerateArray().Select(e => e.GetProperty(name).GetUInt64()).ToArray();

        /// <summary>
        /// Creates a recap in category 1 for the owner and answers the id from the reply. With live
        /// set, liveStartDate is placed one hour ahead. The tests below then see that recap counted
        /// in liveCount and listed under recapsLive instead of the ordinary recaps.
        /// </summary>
        private async Task<ulong> Recap(ApiFixture.Account owner, bool live = false)
        {
            var created = await api.PostJson("/api/recap/create", new
            {
                customerId = owner.CustomerId,
                recapTitle = "Partita",
                recapDescription = "test",
                categoryId = 1,
                isChangeble = true,
                liveStartDate = live ? DateTime.Now.AddHours(1) : (DateTime?)null
            }, owner.Token);
            Ok(created.GetProperty("ss"));
            return created.GetProperty("recapId").GetUInt64();
        }

        /// <summary>Adds a clip with a tiny video to the recap as the app does; answers its id.</summary>
        private async Task<ulong> Clip(ApiFixture.Account owner, ulong recapId)
        {
            Ok(await api.PostJson("/api/clip/create", new
            {
                recapId,
                customerId = owner.CustomerId,
                clipTitle = "Roma, Goal",
                clipDescription = "gol",
                status = 1,
                Team1 = "Roma",
                Team2 = "Lazio",
                Score = "1-0",
                MinutesOfTheMatch = "12",
                clipFile = Video.Value
            }, owner.Token));
            // The create reply carries no clip id, so the highest clipId in the recap is read from
            // the database. Each recap in these tests receives a single clip, so that row is the
            // one just added.
            return Convert.ToUInt64(ApiFixture.Scalar("SELECT MAX(clipId) FROM clips WHERE recapId = @r", ("@r", recapId)));
        }

        /// <summary>
        /// Only the account, mail, street and phone vary between calls. The name, description and
        /// other fields are fixed, so tests can read them back and compare them against known
        /// values.
        /// </summary>
        private static object Profile(ApiFixture.Account who, string account, string mail, string street, string phone) => new
        {
            customerId = who.CustomerId,
            account,
            name = "Mario",
            lastname = "Rossi",
            roleId = 5,
            description = "mi piace il calcio",
            addressStreet = street,
            addressCity = "Milano",
            addressProvince = "MI",
            addressZip = "20100",
            addressCountry = "IT",
            mail,
            phoneType = "M",
            phoneNumber = phone
        };

        /// <summary>
        /// Polls up to 50 times, 200 ms apart, which is about ten seconds in all, and answers the
        /// whole file text once the predicate matches. FileShare.ReadWrite lets the file be read
        /// while its writer still holds it open. The predicate sees every entry in the file,
        /// including those from earlier tests, so callers match on a name unique to their own test.
        /// </summary>
        private static async Task<string> WaitFor(string file, Func<string, bool> found)
        {
            for (int i = 0; i < 50; i++)
            {
                if (File.Exists(file))
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    string text = await new StreamReader(stream).ReadToEndAsync();
                    if (found(text))
                        return text;
                }
                await Task.Delay(200);
            }
            Assert.Fail("not found in " + file);
            return null;
        }

        [Fact]
        public async Task ProfileShowsItsCountsAndAnUnknownIdIsAnError()
        {
            var owner = await api.RegisterConfirmAndLogin("prof", 6);
            var fan = await api.RegisterConfirmAndLogin("fan");
            // One ordinary recap with one clip plus one live recap; the asserts below expect
            // recapCount, liveCount and clipsCount to be 1 each, so the live recap is counted
            // apart from recapCount.
            await Clip(owner, await Recap(owner));
            await Recap(owner, live: true);
            // The fan following the owner gives the owner's followersCount of 1 checked below.
            Ok(await api.PostJson("/api/customer/subscribeCustomer", new { customerId = fan.CustomerId, followedCustomerId = owner.CustomerId }, fan.Token));

            var profile = await api.GetJson($"/api/customer/{owner.CustomerId}");
            Ok(profile.GetProperty("ss"));
            Assert.Equal(owner.Name, profile.GetProperty("customer").GetProperty("account").GetString());
            // The profile reply carries the password field as an empty string rather than any
            // stored value.
            Assert.Equal("", profile.GetProperty("customer").GetProperty("passowrd").GetString());
            Assert.Equal(owner.Mail, profile.GetProperty("mails")[0].GetProperty("mail").GetString());
            Assert.Equal(1, profile.GetProperty("recapCount").GetInt32());
            Assert.Equal(1, profile.GetProperty("liveCount").GetInt32());
            Assert.Equal(1, profile.GetProperty("clipsCount").GetInt32());
            Assert.Equal(1, profile.GetProperty("followersCount").GetInt32());
            Assert.Equal(2, (await api.GetJson($"/api/customer/{fan.CustomerId}")).GetProperty("followingCount").GetInt32()); // 266 + owner

            // A freshly generated unique number is used as an id no test registered; the reply
            // fails and carries a null customer.
            var unknown = await api.GetJson($"/api/customer/{ApiFixture.UniqueNumber()}");
            Assert.False(unknown.GetProperty("ss").GetProperty("executionStatus").GetBoolean());
            Assert.Equal(JsonValueKind.Null, unknown.GetProperty("customer").ValueKind);
        }

        [Fact]
        public async Task ProfileDataIsUpdatedReadBackAndTakenNamesAreRefused()
        {
            var me = await api.RegisterConfirmAndLogin("upd");
            var other = await api.RegisterConfirmAndLogin("oth");
            string newMail = ApiFixture.UniqueName("m") + "@mail.example";

            // Two updates with different streets and phones, then a read-back finding exactly one
            // of each, show that an update replaces the address, mail and phone rather than
            // appending. The registration mail is also gone after the update.
            Ok(await api.PostJson("/api/customer/update", Profile(me, me.Name, newMail, "Via Roma 1", "3331234567"), me.Token));
            Ok(await api.PostJson("/api/customer/update", Profile(me, me.Name, newMail, "Via Po 2", "0112223344"), me.Token));

            var profile = await api.GetJson($"/api/customer/{me.CustomerId}");
            Assert.Equal("Mario", profile.GetProperty("customer").GetProperty("name").GetString());
            Assert.Equal("mi piace il calcio", profile.GetProperty("customer").GetProperty("description").GetString());
            Assert.Equal("Via Po 2", Assert.Single(profile.GetProperty("addresses").EnumerateArray()).GetProperty("street").GetString());
            Assert.Equal(newMail, Assert.Single(profile.GetProperty("mails").EnumerateArray()).GetProperty("mail").GetString());
            Assert.Equal("0112223344", Assert.Single(profile.GetProperty("phones").EnumerateArray()).GetProperty("phoneNumber").GetString());

            // Taking another customer's account name is refused with code 10; taking their mail is
            // refused with code 23.
            var takenAccount = await api.PostJson("/api/customer/update", Profile(me, other.Name, newMail, "x", "1"), me.Token);
            Assert.Equal(10, takenAccount.GetProperty("errorCode").GetInt32()); // AccountAlreadyExist
            var takenMail = await api.PostJson("/api/customer/update", Profile(me, me.Name, other.Mail, "x", "1"), me.Token);
            Assert.Equal(23, takenMail.GetProperty("errorCode").GetInt32()); // MailAddressAlreadyExist
            // Without a token the same body is rejected with 401 before any handling.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Post, "/api/customer/update", Profile(me, me.Name, newMail, "x", "1"))).StatusCode);
            // The refused and unauthorized updates left the address from the last successful
            // update.
            Assert.Equal("Via Po 2", (await api.GetJson($"/api/customer/{me.CustomerId}")).GetProperty("addresses")[0].GetProperty("street").GetString());
        }

        [Fact]
        public async Task AddressMailAndPhoneAreRemovedOnlyFromTheirOwner()
        {
            var me = await api.RegisterConfirmAndLogin("rem");
            Ok(await api.PostJson("/api/customer/update", Profile(me, me.Name, me.Mail, "Via Roma 1", "3331234567"), me.Token));
            var profile = await api.GetJson($"/api/customer/{me.CustomerId}");
            ulong address = profile.GetProperty("addresses")[0].GetProperty("addressId").GetUInt64();
            ulong mail = profile.GetProperty("mails")[0].GetProperty("mailId").GetUInt64();
            ulong phone = profile.GetProperty("phones")[0].GetProperty("phoneId").GetUInt64();

            // Shifting the id by a million gives a customer id other than the owner's. The delete
            // below answers success but the address stays, so a mismatched owner is a silent no-op
            // rather than an error.
            ulong stranger = me.CustomerId + 1000000;
            Ok(await api.GetJson($"/api/customer/delete/address/{stranger}/{address}", me.Token));
            Assert.Single((await api.GetJson($"/api/customer/{me.CustomerId}")).GetProperty("addresses").EnumerateArray());

            Ok(await api.GetJson($"/api/customer/delete/address/{me.CustomerId}/{address}", me.Token));
            Ok(await api.GetJson($"/api/customer/delete/mail/{me.CustomerId}/{mail}", me.Token));
            Ok(await api.GetJson($"/api/customer/delete/phone/{me.CustomerId}/{phone}", me.Token));
            profile = await api.GetJson($"/api/customer/{me.CustomerId}");
            Assert.Empty(profile.GetProperty("addresses").EnumerateArray());
            Assert.Empty(profile.GetProperty("mails").EnumerateArray());
            Assert.Empty(profile.GetProperty("phones").EnumerateArray());
        }

        [Fact]
        public async Task ProfilePictureIsStoredResizedAndShown()
        {
            var me = await api.RegisterConfirmAndLogin("pic");
            string source = Path.Combine(Path.GetTempPath(), $"cust-{Guid.NewGuid():N}.jpg");
            // A single 1600x1200 frame. The stored copy is expected at 1080x810: the width is cut
            // to 1080, a factor of 0.675, and the height is scaled by the same factor, 1200 ×
            // 0.675 = 810.
            Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=size=1600x1200 -frames:v 1 \"{source}\"");
            string stored = Path.Combine(api.ContentRoot, "CustomerFileImg", $"{me.CustomerId}.jpg");
            try
            {
                Ok(await api.PostJson("/api/recap/uploadimageprofilo",
                    new { customerId = me.CustomerId, imgString64Base = Convert.ToBase64String(File.ReadAllBytes(source)) }, me.Token));
                // With csv=p=0, ffprobe prints the size as "width,height", with a trailing newline
                // that Trim removes.
                Assert.Equal("1080,810", Run("ffprobe", $"-v error -show_entries stream=width,height -of csv=p=0 \"{stored}\"").Trim());
                // The database keeps the path relative to the content root; the profile reply
                // exposes a URL ending in that path.
                Assert.Equal($"CustomerFileImg/{me.CustomerId}.jpg", ApiFixture.Scalar("SELECT imageProfilo FROM customer WHERE customerId = @id", ("@id", me.CustomerId)));
                Assert.EndsWith($"/CustomerFileImg/{me.CustomerId}.jpg",
                    (await api.GetJson($"/api/customer/{me.CustomerId}")).GetProperty("customer").GetProperty("imageProfilo").GetString());

                // customerId 0 is refused even with decodable data, and "@@" is refused as not
                // being base64; both replies report status at the top level.
                var noCustomer = await api.PostJson("/api/recap/uploadimageprofilo", new { customerId = 0, imgString64Base = "AAAA" }, me.Token);
                Assert.False(noCustomer.GetProperty("executionStatus").GetBoolean());
                var notBase64 = await api.PostJson("/api/recap/uploadimageprofilo", new { customerId = me.CustomerId, imgString64Base = "@@" }, me.Token);
                Assert.False(notBase64.GetProperty("executionStatus").GetBoolean());
            }
            finally
            {
                // Runs even when an assert fails, so the stored and source images do not stay
                // behind; File.Delete does not throw for a missing file.
                File.Delete(stored);
                File.Delete(source);
            }
        }

        [Fact]
        public async Task DeletedBaseAccountIsRestoredByLoggingIn()
        {
            var me = await api.RegisterConfirmAndLogin("del");
            // For a customer registered without a second argument, delete sets status 2 and stamps
            // dateDeleted with today's date.
            Ok(await api.GetJson($"/api/customer/delete/{me.CustomerId}", me.Token));
            Assert.Equal(2, Convert.ToInt32(ApiFixture.Scalar("SELECT status FROM customer WHERE customerId = @id", ("@id", me.CustomerId))));
            Assert.Equal(DateTime.UtcNow.Date, Convert.ToDateTime(ApiFixture.Scalar("SELECT dateDeleted FROM customer WHERE customerId = @id", ("@id", me.CustomerId))).Date);

            // A wrong password is refused and leaves the account deleted.
            var wrong = await api.PostJson("/api/authentication/login", new { account = me.Name, password = me.Password + "x", locale = "it" });
            Assert.False(wrong.GetProperty("ss").GetProperty("executionStatus").GetBoolean());
            Assert.Equal(2, Convert.ToInt32(ApiFixture.Scalar("SELECT status FROM customer WHERE customerId = @id", ("@id", me.CustomerId))));
            // A correct login on a deleted account within the window restores status 1 and clears
            // dateDeleted to NULL.
            await api.Login(me.Name, me.Password);
            Assert.Equal(1, Convert.ToInt32(ApiFixture.Scalar("SELECT status FROM customer WHERE customerId = @id", ("@id", me.CustomerId))));
            Assert.Equal(DBNull.Value, ApiFixture.Scalar("SELECT dateDeleted FROM customer WHERE customerId = @id", ("@id", me.CustomerId)));

            // Deleting an id that no one registered fails.
            var unknown = await api.GetJson($"/api/customer/delete/{ApiFixture.UniqueNumber()}", me.Token);
            Assert.False(unknown.GetProperty("executionStatus").GetBoolean());

            // Past 30 days the account stays deleted.
            ApiFixture.Execute("UPDATE customer SET status = 2, dateDeleted = CURDATE() - INTERVAL 31 DAY WHERE customerId = @id", ("@id", me.CustomerId));
            var late = await api.PostJson("/api/authentication/login", new { account = me.Name, password = me.Password, locale = "it" });
            Assert.Equal((int)recapweb.Interfaces.ResultCode.InvalidUser, late.GetProperty("ss").GetProperty("errorCode").GetInt32());
        }

        [Fact]
        public async Task DeletedCertifiedAccountIsDisabledAndWhoCopiedItsClipsIsTold()
        {
            // The creator's clip is copied by a second customer into a recap of their own; that
            // copy links the copier to the creator's deletion below.
            var creator = await api.RegisterConfirmAndLogin("cre", 6);
            var copier = await api.RegisterConfirmAndLogin("cop");
            ulong clipId = await Clip(creator, await Recap(creator));
            var copy = await api.PostJson("/api/clip/copyclip", new { clipId, recapId = await Recap(copier), customerId = copier.CustomerId }, copier.Token);
            Ok(copy.GetProperty("ss"));
            string device = ApiFixture.UniqueName("tokdel");
            // A unique device token for the copier lets the push entry for this test be told apart
            // in the shared log.
            Ok(await api.PostJson("/api/customer/refreshToken", new { customerId = copier.CustomerId, tokenDevice = device, deviceId = device }, copier.Token));

            // Deleting a customer registered with 6 gives status 0 rather than 2, and the later
            // login fails with code 5.
            Ok(await api.GetJson($"/api/customer/delete/{creator.CustomerId}", creator.Token));

            Assert.Equal(0, Convert.ToInt32(ApiFixture.Scalar("SELECT status FROM customer WHERE customerId = @id", ("@id", creator.CustomerId))));
            var login = await api.PostJson("/api/authentication/login", new { account = creator.Name, password = creator.Password, locale = "it" });
            Assert.Equal(5, login.GetProperty("ss").GetProperty("errorCode").GetInt32()); // UserNotEnabled
            // The push log path comes from FCM_STUB_LOG, with a fixed fallback under /tmp.
            string fcmLog = Environment.GetEnvironmentVariable("FCM_STUB_LOG") ?? "/tmp/recapweb-fcm/messages.jsonl";
            // Only the first log line naming this test's device is checked for the deletion text.
            string push = (await WaitFor(fcmLog, t => t.Contains(device))).Split('\n').First(l => l.Contains(device));
            Assert.Contains($"Elimazione account {creator.Name}", push);
            // The mail log is split into messages at "MESSAGE FOLLOWS"; one message must carry
            // both the deletion subject for the creator and the copier's address.
            await WaitFor(ApiFixture.SmtpLog, t => t.Split("MESSAGE FOLLOWS").Any(m => m.Contains($"Subject: Elimazione account {creator.Name}") && m.Contains("To: " + copier.Mail)));
        }

        [Fact]
        public async Task StatusSetForACustomerDecidesItsLogin()
        {
            var admin = await api.RegisterConfirmAndLogin("adm", admin: true);
            var user = await api.RegisterConfirmAndLogin("sta");

            // The admin sets the status through the URL with no body. Status 0 makes login fail
            // with code 5, and setting it back to 1 lets the login succeed again.
            Ok(await api.PostJson($"/api/customer/status/{user.CustomerId}/0", null, admin.Token));
            var refused = await api.PostJson("/api/authentication/login", new { account = user.Name, password = user.Password, locale = "it" });
            Assert.Equal(5, refused.GetProperty("ss").GetProperty("errorCode").GetInt32()); // UserNotEnabled

            Ok(await api.PostJson($"/api/customer/status/{user.CustomerId}/1", null, admin.Token));
            await api.Login(user.Name, user.Password);
        }

        [Fact]
        public async Task CustomersAreFoundByFilterAndAtRandom()
        {
            var me = await api.RegisterConfirmAndLogin("find");
            // Asserts the reply succeeded and answers the customer ids it lists.
            ulong[] Found(JsonElement list) { Ok(list.GetProperty("ss")); return Ids(list.GetProperty("customers"), "customerId"); }

            // Dropping the first character of the account name still finds exactly this customer,
            // so the account filter matches part of a name.
            Assert.Equal(new[] { me.CustomerId }, Found(await api.PostJson("/api/customer/list", new { account = me.Name[1..] })));
            // A longer string built around the account name, combined with role 5 and status 1,
            // still matches only this customer.
            Assert.Equal(new[] { me.CustomerId }, Found(await api.PostJson("/api/customer/list", new { account = $"Name{me.Name} Last", roleId = 5, status = 1 })));
            Assert.Equal(new[] { me.CustomerId }, Found(await api.PostJson("/api/customer/list", new { customerId = me.CustomerId, name = me.Name, lastName = "Las" })));
            // Each of these filters alone excludes the customer: role 6, status 2, or a deletion
            // date of today.
            Assert.Empty(Found(await api.PostJson("/api/customer/list", new { account = me.Name, roleId = 6 })));
            Assert.Empty(Found(await api.PostJson("/api/customer/list", new { account = me.Name, status = 2 })));
            Assert.Empty(Found(await api.PostJson("/api/customer/list", new { account = me.Name, dateDeleted = DateTime.Today })));

            var random = await api.GetJson("/api/customer/randomListCustomers");
            Ok(random.GetProperty("ss"));
            // The random list answers between 1 and 10 customers.
            Assert.InRange(random.GetProperty("customers").GetArrayLength(), 1, 10);
        }

        [Fact]
        public async Task FollowIsKeptOnceAndUnfollowRemovesIt()
        {
            var me = await api.RegisterConfirmAndLogin("fol");
            var star = await api.RegisterConfirmAndLogin("star");
            object follow = new { customerId = me.CustomerId, followedCustomerId = star.CustomerId };
            const string count = "SELECT COUNT(*) FROM customersubscriptions WHERE customerId = @a AND followedCustomerId = @b";

            Ok(await api.PostJson("/api/customer/subscribeCustomer", follow, me.Token));
            // A repeated follow succeeds again but leaves a single subscription row.
            Ok(await api.PostJson("/api/customer/subscribeCustomer", follow, me.Token));
            Assert.Equal(1L, Convert.ToInt64(ApiFixture.Scalar(count, ("@a", me.CustomerId), ("@b", star.CustomerId))));

            Ok(await api.PostJson("/api/customer/unsubscribeCustomer", follow, me.Token));
            Assert.Equal(0L, Convert.ToInt64(ApiFixture.Scalar(count, ("@a", me.CustomerId), ("@b", star.CustomerId))));
        }

        [Fact]
        public async Task FollowListsShowBothDirections()
        {
            var me = await api.RegisterConfirmAndLogin("lst");
            var star = await api.RegisterConfirmAndLogin("lstar");
            Ok(await api.PostJson("/api/customer/subscribeCustomer", new { customerId = me.CustomerId, followedCustomerId = star.CustomerId }, me.Token));

            // For the follower, both followersList and listCustomersFollowed include the followed
            // customer.
            foreach (string url in new[] { $"/api/customer/followersList/{me.CustomerId}", $"/api/listCustomersFollowed/{me.CustomerId}" })
            {
                var followed = await api.GetJson(url, me.Token);
                Ok(followed.GetProperty("ss"));
                Assert.Contains(star.CustomerId, Ids(followed.GetProperty("customers"), "customerId"));
            }
            // The reverse list for the followed customer answers exactly the follower.
            var toStar = await api.GetJson($"/api/customer/followersListToMe/{star.CustomerId}", me.Token);
            Assert.Equal(new[] { me.CustomerId }, Ids(toStar.GetProperty("customers"), "customerId"));

            // When no one follows the customer, the list is null and the status carries the
            // empty-list message.
            var none = await api.GetJson($"/api/customer/followersListToMe/{me.CustomerId}", me.Token);
            Assert.Equal(JsonValueKind.Null, none.GetProperty("customers").ValueKind);
            Assert.Equal("The list is Empty", none.GetProperty("ss").GetProperty("errorMessage").GetString());
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Get, $"/api/customer/followersList/{me.CustomerId}")).StatusCode);
        }

        [Fact]
        public async Task ActivityShowsRecapsAndClipsOfFollowedCustomersAndHashtags()
        {
            var me = await api.RegisterConfirmAndLogin("act");
            var star = await api.RegisterConfirmAndLogin("astar", 6);
            ulong recapId = await Recap(star);
            ulong clipId = await Clip(star, recapId);
            ulong liveId = await Recap(star, live: true);
            string tag = ApiFixture.UniqueName("tag");
            // The hashtag id is looked up by listing its unique name. The customer then subscribes
            // to it, and it is attached to the clip and the recap; addRecap takes an array of
            // hashtag ids.
            Ok(await api.PostJson("/api/hashtag/create", new { hashtagName = tag }, me.Token));
            ulong hashtagId = (await api.PostJson("/api/hashtag/list", new { hashtagName = tag })).GetProperty("entities")[0].GetProperty("hashtagId").GetUInt64();
            Ok(await api.PostJson("/api/hashtag/subscribe", new { customerId = me.CustomerId, hashtagId }, me.Token));
            Ok(await api.PostJson("/api/hashtag/addClip", new { hashtagId, clipId }, me.Token));
            Ok(await api.PostJson("/api/hashtag/addRecap", new { hashtagId = new[] { hashtagId }, recapId }, me.Token));
            Ok(await api.PostJson("/api/customer/subscribeCustomer", new { customerId = me.CustomerId, followedCustomerId = star.CustomerId }, me.Token));

            // This endpoint wraps its result in "data", with its status inside it.
            var activity = (await api.GetJson($"/api/customer/listActivityCustomersFollowed/{me.CustomerId}", me.Token)).GetProperty("data");
            Ok(activity.GetProperty("ss"));
            // The customer list can hold more than the followed star, so the star is picked out by
            // id.
            var followed = activity.GetProperty("customers").EnumerateArray().Single(c => c.GetProperty("customerId").GetUInt64() == star.CustomerId);
            // The followed customer's description is expected to be "test account".
            Assert.Equal("test account", followed.GetProperty("description").GetString());
            // The ordinary recap, holding its clip, is the only entry under recaps, while the live
            // recap appears only under recapsLive.
            var recap = Assert.Single(followed.GetProperty("recaps").EnumerateArray());
            Assert.Equal(recapId, recap.GetProperty("recapId").GetUInt64());
            Assert.Equal(new[] { clipId }, Ids(recap.GetProperty("clips"), "clipId"));
            Assert.Equal(new[] { liveId }, Ids(followed.GetProperty("recapsLive"), "recapId"));
            Assert.Equal(new[] { hashtagId }, Ids(activity.GetProperty("hashtags"), "hashtagId"));

            // Activity by hashtag lists the tagged clip and recap, and the recap again carries its
            // own clip.
            var byTag = (await api.GetJson($"/api/customer/listActivityHashtagsFollowed/{me.CustomerId}", me.Token)).GetProperty("data");
            Ok(byTag.GetProperty("ss"));
            var hashtag = Assert.Single(byTag.GetProperty("hashtags").EnumerateArray());
            Assert.Equal(new[] { clipId }, Ids(hashtag.GetProperty("clips"), "clipId"));
            Assert.Equal(new[] { recapId }, Ids(hashtag.GetProperty("recaps"), "recapId"));
            Assert.Equal(new[] { clipId }, Ids(hashtag.GetProperty("recaps")[0].GetProperty("clips"), "clipId"));

            var tags = await api.GetJson($"/api/listHashtagsFollowed/{me.CustomerId}", me.Token);
            Assert.Equal(new[] { hashtagId }, Ids(tags.GetProperty("entities"), "hashtagId"));
            // The customer id goes in the query string and the body is null.
            var clips = await api.PostJson($"/api/clip/followedList?customerId={me.CustomerId}", null, me.Token);
            Ok(clips.GetProperty("ss"));
            Assert.Contains(clipId, Ids(clips.GetProperty("entities"), "clipId"));
        }

        [Fact]
        public async Task SportCategoriesArePickedAndDropped()
        {
            var me = await api.RegisterConfirmAndLogin("spo");
            string name = ApiFixture.UniqueName("Calcio");
            Ok(await api.PostJson("/api/customer/createSportCategories", new { categoryDescription = name }, me.Token));
            // The shared category list is a bare JSON array, so the new category's id is found by
            // its unique name.
            ulong categoryId = (await api.GetJson("/api/customer/listSportCategories", me.Token)).EnumerateArray()
                .Single(c => c.GetProperty("categoryDescription").GetString() == name).GetProperty("categoryId").GetUInt64();
            object pick = new { customerId = me.CustomerId, categoryId };
            string mine = $"/api/customer/listSportCategories/{me.CustomerId}";

            Ok(await api.PostJson("/api/customer/subscribeSportCategories", pick, me.Token));
            var picked = await api.GetJson(mine, me.Token);
            Assert.False(picked.GetProperty("hasError").GetBoolean());
            // Order sorts the ids, so the check does not depend on the order of the reply.
            Assert.Equal(new ulong[] { 1, categoryId }, Ids(picked.GetProperty("data"), "categoryId").Order()); // 1 is given at registration

            Ok(await api.PostJson("/api/customer/unsubscribeSportCategories", pick, me.Token));
            Assert.Equal(new ulong[] { 1 }, Ids((await api.GetJson(mine, me.Token)).GetProperty("data"), "categoryId"));
            // Deleting the created category keeps it out of the shared list for later runs.
            Ok(await api.GetJson($"/api/customer/deleteSportCategory/{categoryId}", me.Token));
        }

        [Fact]
        public async Task SportCategoriesAreCreatedRenamedAndDeleted()
        {
            var me = await api.RegisterConfirmAndLogin("cat");
            string name = ApiFixture.UniqueName("Tennis");
            async Task<JsonElement[]> Named(string n) =>
                (await api.GetJson("/api/customer/listSportCategories", me.Token)).EnumerateArray().Where(c => c.GetProperty("categoryDescription").GetString() == n).ToArray();

            Ok(await api.PostJson("/api/customer/createSportCategories", new { categoryDescription = name }, me.Token));
            ulong id = Assert.Single(await Named(name)).GetProperty("categoryId").GetUInt64();

            // Renaming keeps the id: the old name no longer matches and the new name matches the
            // same category.
            Ok(await api.PostJson("/api/customer/modifycategory", new { id, description = name + "X" }, me.Token));
            Assert.Empty(await Named(name));
            Assert.Equal(id, Assert.Single(await Named(name + "X")).GetProperty("categoryId").GetUInt64());

            Ok(await api.GetJson($"/api/customer/deleteSportCategory/{id}", me.Token));
            Assert.Empty(await Named(name + "X"));
        }

        [Fact]
        public async Task LikedClipIsAFavouriteUntilUnliked()
        {
            var me = await api.RegisterConfirmAndLogin("like");
            var star = await api.RegisterConfirmAndLogin("lkstar");
            ulong clipId = await Clip(star, await Recap(star));
            object like = new { customerId = me.CustomerId, clipId };
            string favourites = $"/api/clip/favoriteList/{me.CustomerId}";
            // Reads the like counter of the clip straight from its statistics row.
            long Likes() => Convert.ToInt64(ApiFixture.Scalar("SELECT clipLike FROM clipstatistics WHERE clipId = @c", ("@c", clipId)));

            // Two likes plus a statistics update with like = 1 end with a single favourite row and
            // a like count of 1.
            Ok(await api.PostJson("/api/customer/likeClip", like, me.Token));
            Ok(await api.PostJson("/api/customer/likeClip", like, me.Token));
            Ok(await api.PostJson("/api/clip/updatestatistics", new { clipId, like = 1 }, me.Token));
            var liked = await api.GetJson(favourites, me.Token);
            Ok(liked.GetProperty("ss"));
            Assert.Equal(new[] { clipId }, Ids(liked.GetProperty("entities"), "clipId"));
            Assert.Equal(1L, Convert.ToInt64(ApiFixture.Scalar("SELECT COUNT(*) FROM customer_preferiti WHERE customerId = @m", ("@m", me.CustomerId))));
            Assert.Equal(1, Likes());
            // who never liked it takes no like away
            Ok(await api.PostJson("/api/customer/unLikeClip", new { customerId = star.CustomerId, clipId }, star.Token));
            Assert.Equal(1, Likes());

            // Unliking empties the favourites and brings the count to 0; a second unlike leaves it
            // at 0 rather than going below.
            Ok(await api.PostJson("/api/customer/unLikeClip", like, me.Token));
            Assert.Empty(Ids((await api.GetJson(favourites, me.Token)).GetProperty("entities"), "clipId"));
            Assert.Equal(0L, Convert.ToInt64(ApiFixture.Scalar("SELECT COUNT(*) FROM customer_preferiti WHERE customerId = @m", ("@m", me.CustomerId))));
            Assert.Equal(0, Likes());
            Ok(await api.PostJson("/api/customer/unLikeClip", like, me.Token));
            Assert.Equal(0, Likes());
        }
    }
}
