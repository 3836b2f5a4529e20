/*
 * Drives the running API over HTTP to check the account flows: sign-up and mail confirmation,
 * login and its lockout, login by mail, device tokens for push, password change, admin reset, and
 * the push path to the local FCM server in stubs/fcm. Each test creates its own accounts through
 * ApiFixture, so no test depends on another's data. Results are checked three ways: the
 * ss.errorCode in the JSON answer, rows read straight from the database with ApiFixture.Scalar,
 * and the mails the SMTP server writes to its log, read from an offset taken before the action.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using recapweb.Interfaces;

namespace recapweb.Tests
{
    /// <summary>
    /// All classes in the api collection share one ApiFixture, and xUnit runs the tests of one
    /// collection one at a time.
    /// </summary>
    [Collection("api")]
    public class AccountTests
    {
        private readonly ApiFixture api;

        public AccountTests(ApiFixture api) => this.api = api;

        /// <summary>
        /// errorCode 0 means success. Other values are compared with ResultCode members cast to
        /// int.
        /// </summary>
        private static int Code(JsonElement answer) => answer.GetProperty("ss").GetProperty("errorCode").GetInt32();

        /// <summary>
        /// The password is always "Pw-" plus the account, so tests can log in without keeping it.
        /// Two mail addresses are sent, the second prefixed with "second.". roleId 5 is the role
        /// that login reports as Base.
        /// </summary>
        private Task<JsonElement> Register(string account, string mail, ulong roleId = 5) =>
            api.PostJson("/api/authentication/register", new
            {
                account,
                password = "Pw-" + account,
                name = "Mario",
                lastname = "Rossi",
                description = "account test",
                status = 0,
                roleId,
                addresses = new[] { new { street = "Via Roma 1", city = "Milano", province = "MI", zip = "20100", country = "IT" } },
                mail = new[] { mail, "second." + mail },
                phonenumbers = new[] { new { type = "M", number = "3331234567" } },
                external = false
            });

        private Task<JsonElement> Login(string account, string password) =>
            api.PostJson("/api/authentication/login", new { account, password, locale = "it" });

        /// <summary>
        /// Taken before an action so that MailTo reads only what the SMTP server wrote after it.
        /// The size is 0 when the log does not exist yet.
        /// </summary>
        private static long SmtpSize() => File.Exists(ApiFixture.SmtpLog) ? new FileInfo(ApiFixture.SmtpLog).Length : 0;

        /// <summary>The last mail to <paramref name="to"/> that the SMTP server printed after offset <paramref name="from"/>.</summary>
        private static async Task<string> MailTo(string to, long from)
        {
            // Up to 50 attempts 200 ms apart, about ten seconds, because the mail may be written
            // after the API has answered.
            for (int i = 0; i < 50; i++)
            {
                // FileShare.ReadWrite lets the file be opened while the SMTP server still has it
                // open for writing.
                using (var log = new FileStream(ApiFixture.SmtpLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    log.Seek(from, SeekOrigin.Begin);
                    string mail = (await new StreamReader(log).ReadToEndAsync())
                        .Split("---------- MESSAGE FOLLOWS ----------").LastOrDefault(m => m.Contains("To: " + to + "\n") || m.Contains("To: " + to + "\r"));
                    if (mail != null)
                        return mail;
                }
                await Task.Delay(200);
            }
            // Assert.Fail throws, so the return statement only satisfies the compiler.
            Assert.Fail("no mail to " + to);
            return null;
        }

        /// <summary>
        /// Takes the run of non-space characters after the phrase and one separator character. The
        /// result is an empty string when the mail has no such line.
        /// </summary>
        private static string MailedPassword(string mail) => Regex.Match(mail, @"La nuova password . (\S+)").Groups[1].Value;

        [Fact]
        public async Task AliveAndVersion()
        {
            var alive = await api.GetJson("/api/authentication");
            // The root route answers a fixed two-item array, which serves as a liveness check.
            Assert.Equal(new[] { "user", "password" }, alive.EnumerateArray().Select(e => e.GetString()));
            Assert.Equal("v.7", (await api.GetJson("/api/authentication/apiversion")).GetString());
        }

        [Fact]
        public async Task SignUpMailsTheLinkThatEnablesTheAccount()
        {
            string account = ApiFixture.UniqueName("sign");
            string mail = account + "@mail.example";
            long before = SmtpSize();

            var registered = await Register(account, mail);
            Assert.Equal(0, Code(registered));
            ulong id = registered.GetProperty("customerId").GetUInt64();
            Assert.True(id > 0);
            Assert.False(string.IsNullOrEmpty(registered.GetProperty("smid").GetString()));
            Assert.Equal(mail, registered.GetProperty("email").GetString());
            // Both mail addresses from Register are stored, one row each.
            Assert.Equal(2L, ApiFixture.Scalar("SELECT COUNT(*) FROM customermailaddress WHERE customerId = @id", ("@id", id)));
            Assert.Equal("3331234567", ApiFixture.Scalar("SELECT phoneNumber FROM customerphonetable WHERE customerId = @id", ("@id", id)));
            Assert.Equal("Milano", ApiFixture.Scalar("SELECT city FROM customerdata WHERE customerId = @id", ("@id", id)));

            var early = await Login(account, "Pw-" + account);
            // Before confirmation, both password login and login by mail answer UserNotEnabled.
            Assert.Equal((int)ResultCode.UserNotEnabled, Code(early));
            Assert.Equal((int)ResultCode.UserNotEnabled, Code(await api.PostJson("/api/authentication/facebook", new { mail })));

            string link = Regex.Match(await MailTo(mail, before), @"http\S+/ws/api/authentication/confirm/\S+").Value;
            // The link ends with the customer id and the registrationId stored for it, so the
            // mailed link carries exactly the stored value.
            Assert.EndsWith($"/confirm/{id}/" + ApiFixture.Scalar("SELECT registrationId FROM customer WHERE customerId = @id", ("@id", id)), link);
            // The link is absolute and includes the /ws path base, so it is requested as given
            // rather than through a relative route.
            var confirmed = await api.Client.GetAsync(new Uri(link));
            // The confirm route answers text rather than JSON, and the test looks only for one
            // word in it.
            Assert.Contains("successo", await confirmed.Content.ReadAsStringAsync());

            var login = await Login(account, "Pw-" + account);
            Assert.Equal(0, Code(login));
            Assert.Equal(id, login.GetProperty("customerId").GetUInt64());
        }

        [Fact]
        public async Task SignUpRefusesSpaceAndTakenAccountOrMail()
        {
            var user = await api.RegisterConfirmAndLogin("taken");
            string fresh = ApiFixture.UniqueName("free");

            var spaced = await Register("with " + fresh, fresh + "@mail.example");
            Assert.Equal((int)ResultCode.AccountSpaceCharacter, Code(spaced));
            Assert.False(spaced.GetProperty("ss").GetProperty("executionStatus").GetBoolean());
            // Each refusal is checked separately: a taken account with a free mail, then a free
            // account with a taken mail.
            Assert.Equal((int)ResultCode.AccountAlreadyExist, Code(await Register(user.Name, fresh + "@mail.example")));
            Assert.Equal((int)ResultCode.MailAddressAlreadyExist, Code(await Register(fresh, user.Mail)));
            // LIKE with a leading % matches both "with fresh" and "fresh". A count of 0 therefore
            // proves that neither refused sign-up using the fresh name stored a customer.
            Assert.Equal(0L, ApiFixture.Scalar("SELECT COUNT(*) FROM customer WHERE account LIKE @a", ("@a", "%" + fresh)));
        }

        [Fact]
        public async Task LoginAnswersATokenTheAuthorizedRoutesAccept()
        {
            var user = await api.RegisterConfirmAndLogin("login");

            var login = await Login(user.Name, user.Password);
            Assert.Equal(0, Code(login));
            Assert.Equal(user.CustomerId, login.GetProperty("customerId").GetUInt64());
            Assert.Equal(5UL, login.GetProperty("roleId").GetUInt64());
            Assert.Equal("Base", login.GetProperty("roleDescription").GetString());
            Assert.Equal(user.Mail, login.GetProperty("email").GetString());

            // Without a bearer token the protected route answers 401; the login token makes it
            // answer 200.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Get, "/api/customer/listSportCategories")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Get, "/api/customer/listSportCategories", null, login.GetProperty("token").GetString())).StatusCode);
        }

        [Fact]
        public async Task LoginRefusesWrongPasswordAndEmptyField()
        {
            var user = await api.RegisterConfirmAndLogin("badpw");

            var wrong = await Login(user.Name, user.Password + "x");
            Assert.Equal((int)ResultCode.BadPassword, Code(wrong));
            // A failed login answers token as JSON null rather than leaving the field out.
            Assert.Equal(JsonValueKind.Null, wrong.GetProperty("token").ValueKind);
            Assert.Equal((int)ResultCode.BadParameters, Code(await Login(user.Name, " ")));

            // A right password clears the count; five wrong ones in a row lock the account.
            Assert.Equal(0, Code(await Login(user.Name, user.Password)));
            for (int i = 0; i < 5; i++)
                Assert.Equal((int)ResultCode.BadPassword, Code(await Login(user.Name, user.Password + "x")));
            // The sixth attempt uses the right password, so the answer shows the lock rather than
            // one more bad password.
            Assert.Equal((int)ResultCode.MaxPasswordRetry, Code(await Login(user.Name, user.Password)));
        }

        [Fact]
        public async Task LoginByMail()
        {
            var user = await api.RegisterConfirmAndLogin("mail");

            // The facebook route logs in by mail alone, with no password, and its token works on
            // protected routes.
            var login = await api.PostJson("/api/authentication/facebook", new { mail = user.Mail });
            Assert.Equal(0, Code(login));
            Assert.Equal(user.CustomerId, login.GetProperty("customerId").GetUInt64());
            Assert.Equal(HttpStatusCode.OK, (await api.Send(HttpMethod.Get, "/api/customer/listSportCategories", null, login.GetProperty("token").GetString())).StatusCode);

            Assert.Equal((int)ResultCode.UserNotFound, Code(await api.PostJson("/api/authentication/facebook", new { mail = "no." + user.Mail })));
        }

        [Fact]
        public async Task DeviceIsRegisteredForPushAndDroppedAtLogout()
        {
            var user = await api.RegisterConfirmAndLogin("device");
            string token = ApiFixture.UniqueName("tok");
            // Filters on deviceId, so it reads only the row of the device that was sent with an
            // id.
            const string sql = "SELECT tokenDevice FROM customerdevice WHERE customerId = @id AND deviceId = 'phone1'";

            foreach (string tokenDevice in new[] { token + "a", token + "b" })
            {
                var refreshed = await api.PostJson("/api/customer/refreshToken",
                    new { customerId = user.CustomerId, tokenDevice, deviceId = "phone1", deviceName = "Pixel", deviceType = "android" }, user.Token);
                Assert.True(refreshed.GetProperty("executionStatus").GetBoolean());
            }
            // The same device keeps one row, with its latest token.
            Assert.Equal(token + "b", ApiFixture.Scalar(sql, ("@id", user.CustomerId)));
            Assert.Equal(1L, ApiFixture.Scalar("SELECT COUNT(*) FROM customerdevice WHERE customerId = @id", ("@id", user.CustomerId)));

            // Devices sent without an id are kept for each customer.
            var other = await api.RegisterConfirmAndLogin("device");
            foreach (var account in new[] { user, other })
                Assert.True((await api.PostJson("/api/customer/refreshToken", new { customerId = account.CustomerId, tokenDevice = token + account.CustomerId }, account.Token)).GetProperty("executionStatus").GetBoolean());
            // The tokens end in each customer id, so the two values differ and both rows can be
            // found.
            Assert.Equal(2L, ApiFixture.Scalar("SELECT COUNT(*) FROM customerdevice WHERE tokenDevice IN (@a, @b)", ("@a", token + user.CustomerId), ("@b", token + other.CustomerId)));

            // Logout is called without a bearer token and names only the customer and the device.
            var logout = await api.PostJson("/api/authentication/logout", new { customerId = user.CustomerId, deviceId = "phone1" });
            Assert.True(logout.GetProperty("executionStatus").GetBoolean());
            // Null means the query found no row, so logout removed the device row it named.
            Assert.Null(ApiFixture.Scalar(sql, ("@id", user.CustomerId)));
        }

        [Fact]
        public async Task ChangePasswordLetsOnlyTheNewOneLogIn()
        {
            var user = await api.RegisterConfirmAndLogin("chpw");
            string newpwd = "New-" + user.Password;

            var wrongOld = await api.Send(HttpMethod.Post, "/api/customer/password/change", new { account = user.Name, oldpwd = "wrong", newpwd }, user.Token);
            // A wrong old password comes back as HTTP 500 rather than an error code inside a 200
            // answer. The password stays unchanged, as the next call with the original password
            // shows.
            Assert.Equal(HttpStatusCode.InternalServerError, wrongOld.StatusCode);

            var changed = await api.Send(HttpMethod.Post, "/api/customer/password/change", new { account = user.Name, oldpwd = user.Password, newpwd }, user.Token);
            Assert.Equal(HttpStatusCode.OK, changed.StatusCode);

            Assert.Equal((int)ResultCode.BadPassword, Code(await Login(user.Name, user.Password)));
            Assert.Equal(0, Code(await Login(user.Name, newpwd)));
        }

        /// <summary>
        /// Sends the admin's smid in the EX-RECAP-COOKIE header and, when given, a bearer token.
        /// The status is always expected to be 200, so refusals show up only in executionStatus and
        /// errorCode.
        /// </summary>
        private async Task<ServiceAnswer> Reset(HttpMethod method, string url, object body, string smid, string token)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = JsonContent.Create(body);
            request.Headers.Add("EX-RECAP-COOKIE", smid);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await api.Client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonSerializer.Deserialize<ServiceAnswer>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A record compares by value, so Assert.Equal checks both fields at once. Its property
        /// names match the JSON keys exactly.
        /// </summary>
        private record ServiceAnswer(bool executionStatus, int errorCode);

        [Fact]
        public async Task AdminResetsPasswordByMailAndByIdAndMailsTheNewOne()
        {
            var user = await api.RegisterConfirmAndLogin("reset");
            string admin = ApiFixture.UniqueName("admin");
            var registered = await Register(admin, admin + "@mail.example");
            ApiFixture.MakeAdmin(registered.GetProperty("customerId").GetUInt64());
            // The admin is registered but never confirmed. The smid from its registration answer
            // is all the reset routes receive to identify it.
            string smid = registered.GetProperty("smid").GetString();

            long before = SmtpSize();
            // Reset by mail is sent with no bearer token, only the smid header.
            Assert.Equal(new ServiceAnswer(true, 0), await Reset(HttpMethod.Post, "/api/customer/admin/resetpwd", new { mail = user.Mail }, smid, null));
            string byMail = MailedPassword(await MailTo(user.Mail, before));
            Assert.Equal(0, Code(await Login(user.Name, byMail)));

            before = SmtpSize();
            // Reset by id is a GET and carries the target user's token, not the admin's.
            Assert.Equal(new ServiceAnswer(true, 0), await Reset(HttpMethod.Get, $"/api/customer/admin/resetpwd/{user.CustomerId}", null, smid, user.Token));
            string byId = MailedPassword(await MailTo(user.Mail, before));
            // Each reset mails a new password, and only the latest one logs in.
            Assert.NotEqual(byMail, byId);
            Assert.Equal((int)ResultCode.BadPassword, Code(await Login(user.Name, byMail)));
            Assert.Equal(0, Code(await Login(user.Name, byId)));
        }

        [Fact]
        public async Task PasswordResetRefusesANonAdminSmid()
        {
            var user = await api.RegisterConfirmAndLogin("noreset");
            string other = ApiFixture.UniqueName("plain");
            // A plain role-5 account whose smid comes from the registration answer.
            string smid = (await Register(other, other + "@mail.example")).GetProperty("smid").GetString();
            var refused = new ServiceAnswer(false, (int)ResultCode.ActionNotAllowed);

            Assert.Equal(refused, await Reset(HttpMethod.Post, "/api/customer/admin/resetpwd", new { mail = user.Mail }, smid, null));
            Assert.Equal(refused, await Reset(HttpMethod.Get, $"/api/customer/admin/resetpwd/{user.CustomerId}", null, smid, user.Token));
            // The user's password is unchanged after both refused resets.
            Assert.Equal(0, Code(await Login(user.Name, user.Password)));
        }

        [Fact]
        public async Task PushCheckReachesTheStandIn()
        {
            var user = await api.RegisterConfirmAndLogin("push");
            string device = ApiFixture.UniqueName("verify");
            // The same default path the FCM server in stubs/fcm writes to when FCM_STUB_LOG is
            // unset.
            string messages = Environment.GetEnvironmentVariable("FCM_STUB_LOG") ?? "/tmp/recapweb-fcm/messages.jsonl";

            Assert.True((await api.GetJson($"/api/clip/VerifyToken/{device}", user.Token)).GetBoolean());
            // The message is sent in the background.
            for (int i = 0; i < 50 && !(File.Exists(messages) && File.ReadAllText(messages).Contains($"\"token\":\"{device}\"")); i++)
                await Task.Delay(200);
            // Checked after polling for up to ten seconds. The server writes each message as
            // compact JSON without escaping, so the token appears literally as "token":"value".
            Assert.Contains($"\"token\":\"{device}\"", File.ReadAllText(messages));

            // The stand-in's send endpoint takes only tokens it issued.
            Assert.Equal(HttpStatusCode.Unauthorized, (await api.Send(HttpMethod.Get, "/api/authentication/accesstoken")).StatusCode);
            // The send route accepts only tokens that its own /token route issued, so a 200 shows
            // recapweb obtained this token there.
            string accessToken = (await api.GetJson("/api/authentication/accesstoken", user.Token)).GetString();
            using var standIn = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:5055/v1/projects/recapweb-test/messages:send")
            {
                Content = JsonContent.Create(new { message = new { token = device + "-access" } })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            Assert.Equal(HttpStatusCode.OK, (await standIn.SendAsync(request)).StatusCode);
        }
    }
}
