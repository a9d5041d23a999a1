// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): one heartbeat to the licence server.
namespace QUALARA.Licensing.Services
{
    public class LicenseHeartbeat
    {
        internal const string StatusUnreachable = "unreachable";
        private readonly QualaraLicenseOptions _options;

        public LicenseHeartbeat(QualaraLicenseOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>POST {server}/crslicense/heartbeat. Never activates and never unlocks anything.</summary>
        public async Task<TriggerHeartbeatResult> SendAsync(string licenseKey, string shopUrl, CancellationToken cancellationToken = default)
        {
            var url = LicenseHttp.Url(_options.LicenseServerUrl, "/crslicense/heartbeat");
            if (url == null)
                return new TriggerHeartbeatResult { Sent = false, Status = "no-server-url", Error = "LicenseServerUrl is empty." };
            try
            {
                var (code, ok, body) = await LicenseHttp.PostAsync(url, new
                {
                    licenseKey,
                    moduleName = _options.ModuleName,
                    moduleVersion = _options.ModuleVersion,
                    shopUrl
                }, cancellationToken);
                return new TriggerHeartbeatResult
                {
                    Sent = true,
                    Status = ok ? $"http-{code}-unverified" : $"http-{code}",
                    Error = LicenseHttp.ErrorText(code, body)
                };
            }
            catch (Exception ex)
            {
                return new TriggerHeartbeatResult { Sent = true, Status = StatusUnreachable, Error = ex.Message };
            }
        }
    }
}
