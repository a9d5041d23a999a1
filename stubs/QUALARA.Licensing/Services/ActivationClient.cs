// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): asks the licence server to
// activate a key. There is no signature verification here, so every answer counts as a refusal.
using QUALARA.Licensing.Models;

namespace QUALARA.Licensing.Services
{
    public class ActivationClient
    {
        private readonly QualaraLicenseOptions _options;

        public ActivationClient(QualaraLicenseOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>POST {server}/crslicense/activate. Always Success = false, with the server's error text.</summary>
        public async Task<ActivationResult> ActivateAsync(string licenseKey, string shopUrl, CancellationToken cancellationToken = default)
        {
            var url = LicenseHttp.Url(_options.LicenseServerUrl, "/crslicense/activate");
            if (url == null)
                return new ActivationResult { Success = false, Error = "LicenseServerUrl is empty." };
            try
            {
                var (code, _, body) = await LicenseHttp.PostAsync(url, new
                {
                    licenseKey,
                    moduleName = _options.ModuleName,
                    moduleVersion = _options.ModuleVersion,
                    shopUrl
                }, cancellationToken);
                // A success answer would have to carry a signed licence; nothing here can verify one.
                return new ActivationResult { Success = false, Error = LicenseHttp.ErrorText(code, body) };
            }
            catch (Exception ex)
            {
                return new ActivationResult { Success = false, Error = ex.Message };
            }
        }
    }
}
