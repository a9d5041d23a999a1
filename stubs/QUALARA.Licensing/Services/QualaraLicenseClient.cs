// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): fetches the server's public key.
namespace QUALARA.Licensing.Services
{
    public class QualaraLicenseClient
    {
        private readonly string _moduleName;
        private readonly string _moduleVersion;
        private readonly string _serverUrl;

        public QualaraLicenseClient(string moduleName, string moduleVersion, string licenseServerUrl)
        {
            _moduleName = moduleName;
            _moduleVersion = moduleVersion;
            _serverUrl = licenseServerUrl;
        }

        /// <summary>GET {server}/crslicense/publickey; the "publicKey" field, or null on any failure.</summary>
        public async Task<string> GetPublicKeyAsync(CancellationToken cancellationToken = default)
        {
            var url = LicenseHttp.Url(_serverUrl, "/crslicense/publickey");
            if (url == null)
                return null;
            try
            {
                var (_, ok, body) = await LicenseHttp.GetAsync(url, cancellationToken);
                if (!ok)
                    return null;
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("publicKey", out var pk) ? pk.GetString() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
