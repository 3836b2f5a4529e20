using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;

namespace recapweb.Tests
{
    /// <summary>
    /// The real program (Program.cs, src/appsettings.json) in memory, over the MariaDB, SMTP server and
    /// Firebase stand-in that scripts/services.sh starts. Shared by every test class of the "api"
    /// collection.
    /// </summary>
    public class ApiFixture : WebApplicationFactory<Program>
    {
        public const string ConnectionString = "server=127.0.0.1;port=3306;database=recap;user=recap;password=recap;";
        /// <summary>Where aiosmtpd prints the mails it receives (scripts/services.sh).</summary>
        public static readonly string SmtpLog = Environment.GetEnvironmentVariable("SMTP_LOG") ?? "/tmp/recapweb/smtp.log";

        // Account names, mail addresses and ids made by this run do not clash with earlier runs.
        private static readonly string RunId = DateTime.UtcNow.ToString("yyMMddHHmmss");
        private static long counter;

        private HttpClient client;
        public HttpClient Client => client ??= CreateClient();

        public string ContentRoot => Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;

        public static string UniqueName(string prefix = "t") => $"{prefix}{RunId}n{Interlocked.Increment(ref counter)}";

        /// <summary>A number no earlier run has used, for ids the test picks itself.</summary>
        public static ulong UniqueNumber() => ulong.Parse(RunId) * 1000 + (ulong)Interlocked.Increment(ref counter);

        public async Task<HttpResponseMessage> Send(HttpMethod method, string url, object body = null, string token = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = JsonContent.Create(body);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await Client.SendAsync(request);
        }

        /// <summary>POST with a JSON body; the answer must be a success and is returned as JSON.</summary>
        public async Task<JsonElement> PostJson(string url, object body, string token = null) =>
            await ReadJson(await Send(HttpMethod.Post, url, body, token));

        public async Task<JsonElement> GetJson(string url, string token = null) =>
            await ReadJson(await Send(HttpMethod.Get, url, null, token));

        private static async Task<JsonElement> ReadJson(HttpResponseMessage response)
        {
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text}");
            return JsonDocument.Parse(text).RootElement.Clone();
        }

        public record Account(ulong CustomerId, string Token, string Name, string Password, string Mail);

        /// <summary>
        /// Registers a new account as the app does, confirms it with the code stored in the customer
        /// row (the one the confirmation mail carries), optionally makes it an admin, and logs in.
        /// </summary>
        public async Task<Account> RegisterConfirmAndLogin(string prefix = "u", ulong roleId = 5, bool admin = false)
        {
            string account = UniqueName(prefix);
            string password = "Pw-" + account;
            string mail = account + "@mail.example";

            var registered = await PostJson("/api/authentication/register", new
            {
                account,
                password,
                name = "Name" + account,
                lastname = "Last",
                description = "test account",
                status = 0,
                roleId,
                addresses = Array.Empty<object>(),
                mail = new[] { mail },
                phonenumbers = Array.Empty<object>(),
                external = false
            });
            Assert.True(registered.GetProperty("ss").GetProperty("executionStatus").GetBoolean(), registered.ToString());
            Assert.Equal(0, registered.GetProperty("ss").GetProperty("errorCode").GetInt32());
            ulong customerId = registered.GetProperty("customerId").GetUInt64();

            string code = (string)Scalar("SELECT registrationId FROM customer WHERE customerId = @id", ("@id", customerId));
            var confirm = await Send(HttpMethod.Get, $"/api/authentication/confirm/{customerId}/{code}");
            Assert.Contains("successo", await confirm.Content.ReadAsStringAsync());

            if (admin)
                MakeAdmin(customerId);

            return new Account(customerId, await Login(account, password), account, password, mail);
        }

        /// <summary>Logs in and returns the bearer token.</summary>
        public async Task<string> Login(string account, string password)
        {
            var login = await PostJson("/api/authentication/login", new { account, password, locale = "it" });
            Assert.True(login.GetProperty("ss").GetProperty("executionStatus").GetBoolean(), login.ToString());
            return login.GetProperty("token").GetString();
        }

        /// <summary>Test data setup: role 8 is the admin role.</summary>
        public static void MakeAdmin(ulong customerId) =>
            Execute("UPDATE customer SET roleId = 8 WHERE customerId = @id", ("@id", customerId));

        public static object Scalar(string sql, params (string name, object value)[] parameters)
        {
            using var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using var command = Command(connection, sql, parameters);
            return command.ExecuteScalar();
        }

        public static int Execute(string sql, params (string name, object value)[] parameters)
        {
            using var connection = new MySqlConnection(ConnectionString);
            connection.Open();
            using var command = Command(connection, sql, parameters);
            return command.ExecuteNonQuery();
        }

        private static MySqlCommand Command(MySqlConnection connection, string sql, (string name, object value)[] parameters)
        {
            var command = new MySqlCommand(sql, connection);
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            return command;
        }
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture> { }
}
