// Outside servers stand-in host: one loopback-only ASP.NET Core program that serves, each under its own
// path prefix, plain stand-ins for DeepL API v2 (/deepl), the QUALARA licence server (/license),
// Qdrant REST (/qdrant) and a remote embedding endpoint (/embed). In-memory state only.
// Usage: dotnet run --project stubs/Servers -- --urls http://127.0.0.1:5100
using Servers;

var builder = WebApplication.CreateBuilder(args);

// Only the port(s) of --urls / ASPNETCORE_URLS are used; the host is always 127.0.0.1.
var urls = builder.Configuration["urls"];
if (string.IsNullOrWhiteSpace(urls)) urls = "http://127.0.0.1:5100";
var ports = new List<int>();
foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    // "http://*:5100" and "http://+:5100" are no valid Uri hosts; swap them before parsing.
    var fixedUrl = u.Replace("://*", "://localhost").Replace("://+", "://localhost");
    if (!Uri.TryCreate(fixedUrl, UriKind.Absolute, out var uri))
        throw new ArgumentException($"Cannot read the url '{u}' (expected e.g. http://127.0.0.1:5100).");
    ports.Add(uri.Port);
}
// Kestrel binds exactly these loopback addresses (any other host in --urls is replaced by 127.0.0.1).
builder.WebHost.UseUrls(ports.Distinct().Select(p => $"http://127.0.0.1:{p}").ToArray());
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

var app = builder.Build();

app.MapGet("/", () => Results.Json(new
{
    servers = new[] { "/deepl", "/license", "/qdrant", "/embed" },
    note = "outside-server stand-ins (loopback only, in-memory)"
}));

DeepLStub.Map(app);
LicenseStub.Map(app);
QdrantStub.Map(app);
EmbeddingStub.Map(app);

app.Run();
