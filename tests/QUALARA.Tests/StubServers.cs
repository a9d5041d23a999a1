/*
 * Starts a separate minimal web app on the loopback address and maps four stubs' routes from the
 * aliased servers assembly onto it. StartAsync hands back the base URL, so tests can point shop
 * settings at it. DisposeAsync stops and releases the app.
 */
extern alias servers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace QUALARA.Tests
{
    /// <summary>The outside-server stand-ins of stubs/Servers, on a free loopback port.</summary>
    public sealed class StubServers : IAsyncDisposable
    {
        private WebApplication _app;

        public string Url { get; private set; }

        public static async Task<StubServers> StartAsync()
        {
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the OS pick a free port, and the bound address is read from app.Urls
            // only after StartAsync.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // Clearing the providers keeps stub logging out of test output.
            builder.Logging.ClearProviders();
            var app = builder.Build();
            servers::Servers.DeepLStub.Map(app);
            servers::Servers.LicenseStub.Map(app);
            servers::Servers.QdrantStub.Map(app);
            servers::Servers.EmbeddingStub.Map(app);
            await app.StartAsync();
            return new StubServers { _app = app, Url = app.Urls.First() };
        }

        public async ValueTask DisposeAsync() => await _app.DisposeAsync();
    }
}
