// Stand-in for the game's server (stubs/): not part of the launcher. It answers what the launcher's
// status, account, crash-report and update clients send, from data files and folders on this machine.
// Options (all optional): --urls URLS | --port PORT (default https://localhost:5443/), --server-name NAME,
// --news FILE, --accounts FILE, --reports DIR (default ./crash-reports), and for CHANNEL client and
// launcher: --CHANNEL-folder DIR, --CHANNEL-release-id ID, --CHANNEL-revision N, --CHANNEL-version TEXT.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using OBRANOR.Launcher.Integrity;
using OBRANOR.Launcher.Status;
using OBRANOR.StandInServer;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
IConfiguration options = builder.Configuration;
string keys = Path.Combine(AppContext.BaseDirectory, "stand-in-keys");
if (options["urls"] is null)
    builder.WebHost.UseUrls($"https://localhost:{options["port"] ?? "5443"}/");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
using (X509Certificate2 pem = X509Certificate2.CreateFromPemFile(
    Path.Combine(keys, "localhost.crt.pem"), Path.Combine(keys, "localhost.key.pem")))
{
    // Exported and read back so that Windows' TLS, which cannot use an ephemeral PEM key, takes it too.
    X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    builder.WebHost.ConfigureKestrel(kestrel =>
        kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
}

JsonSerializerOptions dataOptions = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
T ReadData<T>(string option) => JsonSerializer.Deserialize<T>(
    File.ReadAllText(options[option] ?? Path.Combine(AppContext.BaseDirectory, option + ".json")), dataOptions)
    ?? throw new InvalidDataException($"The {option} file is empty.");

DateTimeOffset started = DateTimeOffset.UtcNow;
string serverName = options["server-name"] ?? "Stand-in";
LauncherNewsItem[] news = ReadData<LauncherNewsItem[]>("news");
var accounts = new AccountStore(ReadData<AccountStore.Account[]>("accounts"));
string reports = Path.GetFullPath(options["reports"] ?? "crash-reports");

WebApplication app = builder.Build();
RouteGroupBuilder api = app.MapGroup("/api/launcher");
api.MapGet("/status", () => Results.Json(new
{
    servers = new[]
    {
        new { name = serverName, players = accounts.Players, uptimeSeconds = (long)(DateTimeOffset.UtcNow - started).TotalSeconds }
    },
    news,
    accountRules = AccountStore.Rules
}));
accounts.Map(api);
api.MapPost("/crash-reports", async (HttpRequest request) =>
{
    string authorization = request.Headers.Authorization.ToString();
    string? login = accounts.CrashReportLogin(request.Headers["X-R2-Login"].ToString(),
        authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..] : "");
    if (login is null)
        return Results.Unauthorized();
    Directory.CreateDirectory(reports);
    string path = Path.Combine(reports, $"{string.Concat(login.Where(char.IsAsciiLetterOrDigit))}-" +
        $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.zip");
    await using (FileStream file = File.Create(path))
        await request.Body.CopyToAsync(file, request.HttpContext.RequestAborted);
    Console.WriteLine($"Crash report from {login}: {path}");
    return Results.Ok();
});

foreach ((string channel, string purpose, string keyId) in new[]
{
    ("client", "r2.update.client/v1", "stand-in-client-1"),
    ("launcher", "r2.update.launcher/v1", "stand-in-launcher-1")
})
{
    if (options[$"{channel}-folder"] is not string folder)
    {
        Console.WriteLine($"No --{channel}-folder: updates/{channel}/ serves nothing.");
        continue;
    }

    string root = Path.GetFullPath(folder);
    ClientManifest manifest = await ClientManifest.CreateAsync(options[$"{channel}-release-id"] ?? $"{channel}-1",
        ulong.Parse(options[$"{channel}-revision"] ?? "1"), options[$"{channel}-version"] ?? "1.0.0", root,
        new Progress<ClientIntegrityProgress>());
    string envelope = Sign(manifest, purpose, keyId, Path.Combine(keys, $"{channel}-update.key.pem"));
    Dictionary<string, string> files = manifest.Files.ToDictionary(static file => file.RelativePath,
        static file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
    app.MapGet($"/updates/{channel}/{channel}-manifest.json", () => Results.Text(envelope, "application/json"));
    app.MapGet($"/updates/{channel}/{{releaseId}}/{{**path}}", (string releaseId, string path) =>
    {
        // Only the files of the manifest are served, so no path reaches outside the folder. The server
        // decodes every escape of the path but %2F, which a client escaping the whole path sends.
        string? relativePath = null;
        try
        {
            files.TryGetValue(ClientFileChecksum.NormalizeRelativePath(
                path.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase)), out relativePath);
        }
        catch (InvalidDataException)
        {
        }

        string full = Path.GetFullPath(Path.Combine(root, relativePath ?? "."));
        return releaseId == manifest.ReleaseId && relativePath is not null &&
            full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
            ? Results.File(full, "application/octet-stream", enableRangeProcessing: true)
            : Results.NotFound();
    });
    Console.WriteLine($"updates/{channel}/: release {manifest.ReleaseId}, revision {manifest.Revision}, " +
        $"version {manifest.Version}, {manifest.Files.Count} files from {root}");
}

app.Run();

// The envelope SignedReleaseEnvelope verifies: exactly Purpose, KeyId, Payload, Signature, with a P-256
// P1363 signature over the domain line, purpose and key id followed by the manifest's UTF-8 bytes.
static string Sign(ClientManifest manifest, string purpose, string keyId, string keyFile)
{
    byte[] payload = Encoding.UTF8.GetBytes(manifest.ToJson());
    using ECDsa key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(keyFile));
    byte[] signature = key.SignData([.. Encoding.UTF8.GetBytes($"R2-SIGNED-RELEASE-V1\n{purpose}\n{keyId}\n"), .. payload],
        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    return JsonSerializer.Serialize(new
    {
        Purpose = purpose,
        KeyId = keyId,
        Payload = Convert.ToBase64String(payload),
        Signature = Convert.ToBase64String(signature)
    });
}
