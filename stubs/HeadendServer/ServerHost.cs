// Stand-in for the Headend server, which is not in this repository. It answers the routes that
// Headend.Client and the desktop call, doing the work through Headend.Data and
// Headend.Core.Accounts over its own SQLite file, on HTTPS with a self-signed certificate.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Headend.Data;
using Headend.Data.Api;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;

namespace HeadendServer;

/// <summary>Where the server keeps its data and what it was started with.</summary>
public sealed class ServerData
{
    public required string Folder { get; init; }
    public string DbPath => Path.Combine(Folder, "headend-server.db");
    public FileStore Files => new(Path.Combine(Folder, "files"));
    public bool RequireTwoFactor { get; init; } = true;
    /// <summary>First-run setup must present it.</summary>
    public required string SetupCode { get; init; }
    public required X509Certificate2 Certificate { get; init; }
    /// <summary>SHA-256 of the certificate, colon-separated uppercase hex pairs: the form
    /// ServerConnection pins.</summary>
    public string Fingerprint => string.Join(":", Certificate.GetCertHash(HashAlgorithmName.SHA256).Select(b => b.ToString("X2")));

    public HeadendDbContext Open(string user = "")
    {
        var db = HeadendDbContext.OpenSqlite(DbPath);
        db.CurrentUser = user;
        return db;
    }
}

public static class ServerHost
{
    /// <summary>
    /// Builds the server from command-line style arguments: --urls (default
    /// https://127.0.0.1:5443), --data FOLDER (or HEADEND_SERVER_DATA; default
    /// $TMPDIR/headend-server-data), --require-two-factor true|false (default true), --setup-code CODE
    /// (or HEADEND_SETUP_CODE; default a fresh random one, printed while the server has no users).
    /// The program runs it; tests start it in-process with --urls https://127.0.0.1:0.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var folder = Path.GetFullPath(config["data"] ?? Environment.GetEnvironmentVariable("HEADEND_SERVER_DATA")
            ?? Path.Combine(Path.GetTempPath(), "headend-server-data"));
        Directory.CreateDirectory(folder);
        var data = new ServerData
        {
            Folder = folder,
            RequireTwoFactor = !string.Equals(config["require-two-factor"], "false", StringComparison.OrdinalIgnoreCase),
            // Asked for by first-run setup, so only someone who can read this server's log can
            // make the first admin.
            SetupCode = config["setup-code"] ?? Environment.GetEnvironmentVariable("HEADEND_SETUP_CODE")
                ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
            Certificate = LoadOrMakeCertificate(folder),
        };
        if (config["urls"] is null) builder.WebHost.UseUrls("https://127.0.0.1:5443");
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.ConfigureHttpsDefaults(h => h.ServerCertificate = data.Certificate);
            k.Limits.MaxRequestBodySize = 1L << 30;    // drawings and documents are uploaded whole
        });
        builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 1L << 30);
        // Kept with the server's data, not in the home folder.
        builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(folder, "keys")));
        builder.Services.AddSingleton(data);
        builder.Services.AddSingleton<Tokens>();
        builder.Services.ConfigureHttpJsonOptions(o => ApiJson.Configure(o.SerializerOptions));
        builder.Services.AddSignalR().AddJsonProtocol(o => ApiJson.Configure(o.PayloadSerializerOptions));
        builder.Services.AddAuthentication(TokenAuth.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuth>(TokenAuth.SchemeName, null);
        builder.Services.AddAuthorization(TokenAuth.AddPolicies);

        var app = builder.Build();
        using (var db = data.Open())
        {
            if (db.Database.GetMigrations().Any()) db.Database.Migrate();
            else db.Database.EnsureCreated();
        }
        app.Use(MapErrors);
        app.UseAuthentication();
        app.UseAuthorization();
        AuthApi.Map(app);
        LibraryApi.Map(app);
        JobsApi.Map(app);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var urls = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses ?? [];
            Console.WriteLine("Headend server stand-in listening on " + string.Join(", ", urls));
            Console.WriteLine("Certificate fingerprint (SHA-256): " + data.Fingerprint);
            Console.WriteLine("Data folder: " + folder);
            using var db = data.Open();
            if (!db.Users.Any()) Console.WriteLine("Setup code for the first admin: " + data.SetupCode);
        });
        return app;
    }

    /// <summary>The address the started server actually listens on (port 0 resolved).</summary>
    public static string Address(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>
    /// Made on first start and kept in the data folder, so a client's pin survives a restart.
    /// </summary>
    private static X509Certificate2 LoadOrMakeCertificate(string folder)
    {
        var path = Path.Combine(folder, "server-certificate.pfx");
        if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=Headend server stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        var pfx = made.Export(X509ContentType.Pfx);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    /// <summary>The project's own exceptions, as the status and { message } ServerConnection reads.</summary>
    private static async Task MapErrors(HttpContext ctx, Func<Task> next)
    {
        try { await next(); }
        catch (Exception e) when (!ctx.Response.HasStarted && Status(e) is { } status)
        {
            ctx.Response.Clear();
            var message = e switch
            {
                DbUpdateConcurrencyException => "Someone else saved this at the same time. Reload and try again.",
                InvalidOperationException => "That item no longer exists.",
                _ => e.Message,
            };
            await Results.Json(new { message }, statusCode: status).ExecuteAsync(ctx);
        }
    }

    private static int? Status(Exception e) => e switch
    {
        ConflictException or DbUpdateConcurrencyException => 409,
        KeyNotFoundException => 404,
        // SingleAsync on an id that isn't there
        InvalidOperationException when e.Message.StartsWith("Sequence contains no") => 404,
        ArgumentException or FormatException or System.Text.Json.JsonException or BadHttpRequestException => 400,
        _ => null,
    };

    public static IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);
}
