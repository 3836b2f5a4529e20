// Test stand-in for Google's OAuth token endpoint and the FCM HTTP v1 send endpoint, so that
// recapweb's push notifications can run and be checked without reaching Google.
//   POST /token                                  JWT-bearer grant -> fresh random access token
//   POST /v1/projects/{project}/messages:send    needs a Bearer token issued above (401 otherwise);
//                                                answers the message name, logs the message and
//                                                appends its JSON body as one line to FCM_STUB_LOG
//                                                (default /tmp/recapweb-fcm/messages.jsonl).
// The assertion's signature is not verified: any JWT-shaped assertion gets a token.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5055");
var app = builder.Build();

string messageLog = Environment.GetEnvironmentVariable("FCM_STUB_LOG") ?? "/tmp/recapweb-fcm/messages.jsonl";
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(messageLog)));
var issuedTokens = new ConcurrentDictionary<string, DateTime>();
var fileLock = new object();

string RandomId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

app.MapPost("/token", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Results.BadRequest(new { error = "invalid_request" });
    }
    var form = await request.ReadFormAsync();
    string assertion = form["assertion"];
    if (form["grant_type"] != "urn:ietf:params:oauth:grant-type:jwt-bearer" || string.IsNullOrEmpty(assertion) || assertion.Split('.').Length != 3)
    {
        return Results.BadRequest(new { error = "invalid_grant" });
    }

    string token = "stub-" + RandomId(24);
    issuedTokens[token] = DateTime.UtcNow.AddHours(1);
    app.Logger.LogInformation("Issued access token {Token}", token);
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
});

app.MapPost("/v1/projects/{project}/messages:send", async (string project, HttpRequest request) =>
{
    string auth = request.Headers.Authorization.ToString();
    string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
    if (token == null || !issuedTokens.TryGetValue(token, out DateTime expires) || expires < DateTime.UtcNow)
    {
        return Results.Json(new { error = new { code = 401, status = "UNAUTHENTICATED" } }, statusCode: 401);
    }

    string body = await new StreamReader(request.Body).ReadToEndAsync();
    string line;
    try
    {
        using var json = JsonDocument.Parse(body);
        line = JsonSerializer.Serialize(json.RootElement, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
    catch (JsonException)
    {
        return Results.Json(new { error = new { code = 400, status = "INVALID_ARGUMENT" } }, statusCode: 400);
    }

    string name = $"projects/{project}/messages/{RandomId(8)}";
    app.Logger.LogInformation("Message {Name}: {Body}", name, line);
    lock (fileLock)
    {
        File.AppendAllText(messageLog, line + "\n");
    }
    return Results.Json(new { name });
});

app.Run();
