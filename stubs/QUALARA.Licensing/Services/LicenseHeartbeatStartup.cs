// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): the start-up heartbeat host
// service. It does nothing, so an unreachable licence server can never fail the start.
using Microsoft.Extensions.Hosting;

namespace QUALARA.Licensing.Services
{
    public class LicenseHeartbeatStartup : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
