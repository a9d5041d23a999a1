using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Configuration;

namespace QUALARA.HybridSearch.Services
{
    /// <summary>
    /// Whether the module's log events below Error are written (the logger filter of Startup asks it).
    /// Follows <see cref="HybridSearchSettings.EnableDebugLogging"/>.
    /// </summary>
    public static class HybridSearchLoggingGate
    {
        private static volatile bool _debugEnabled;

        public static bool DebugEnabled => _debugEnabled;

        public static void Refresh(bool enableDebugLogging) => _debugEnabled = enableDebugLogging;
    }

    /// <summary>
    /// Opens or closes the logging gate at start from the stored settings.
    /// </summary>
    public class HybridSearchLoggingInitializer : IHostedService
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public HybridSearchLoggingInitializer(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var settings = await scope.ServiceProvider.GetRequiredService<ISettingFactory>().LoadSettingsAsync<HybridSearchSettings>();
                HybridSearchLoggingGate.Refresh(settings.EnableDebugLogging);
            }
            catch (Exception)
            {
                // No settings yet (before installation): the gate stays closed.
                HybridSearchLoggingGate.Refresh(false);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
