/*
 * Builds and starts the recapweb web API. It binds the configuration sections to option classes,
 * registers the shared services, and sets up JWT bearer authentication and CORS. It then sets the
 * SmidEncoder key and the middleware order before serving the controllers.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using recapweb.Extensions;
using recapweb.Helper;
using recapweb.Interfaces;
using recapweb.Models;
using recapweb.Models.DataBase;
using recapweb.Notifications;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

builder.Services.ConfigureLoggerService();
builder.Services.Configure<ConnectionStrings>(config.GetSection("ConnectionStrings"));
builder.Services.Configure<ConfigurationSettings>(config.GetSection("ConfigurationSettings"));
// A relative RootFolder is taken from the content root, where FileHelper saves the files.
builder.Services.PostConfigure<ConfigurationSettings>(c => c.RootFolder = Path.Combine(builder.Environment.ContentRootPath, c.RootFolder));
builder.Services.Configure<SmtpSettings>(config.GetSection("SmtpSettings"));
builder.Services.Configure<Jwt>(config.GetSection("Jwt"));

builder.Services.AddScoped<IConnectionStringManager, ConnectionStringManager>();
builder.Services.AddSingleton<IFileHelper, FileHelper>();
builder.Services.AddSingleton<IPushNotifications, PushNotifications>();

// Read once at startup. The signing key is the UTF-8 bytes of Jwt.key, and tokens must carry the
// configured Issuer and ClientId as audience.
var jwt = config.GetSection("Jwt").Get<Jwt>();
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = jwt.Issuer,
        ValidAudience = jwt.ClientId,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.key))
    });
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
builder.Services.AddControllers();

var app = builder.Build();

// Set before app.Run so that the static key is in place before any request reaches SmidEncoder.
SmidEncoder.Key = app.Services.GetRequiredService<IOptions<ConfigurationSettings>>().Value.SmidKey;

app.ConfigureExceptionHandler(app.Services.GetRequiredService<ILoggerManager>());
// The confirmation link in the registration mail is WebPath + "ws/api/...".
app.UsePathBase("/ws");
// Routing comes after UsePathBase, so routes are matched on the path with /ws removed.
// Authentication must come before authorization so that [Authorize] sees the bearer user.
app.UseRouting();
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
