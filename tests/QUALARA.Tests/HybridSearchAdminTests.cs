using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Xunit;

namespace QUALARA.Tests
{
    /// <summary>The HybridSearch admin jobs through the shop as it loads the module.</summary>
    public class HybridSearchAdminTests : IAsyncLifetime
    {
        private const string Admin = "/Admin/hybridsearch/";
        private StubServers _servers;
        private ShopFactory _shop;
        private HttpClient _client;
        private string _token;

        public async Task InitializeAsync()
        {
            _servers = await StubServers.StartAsync();
            _shop = new ShopFactory();
            _client = _shop.Client();
            _shop.ChangeSettings<HybridSearchSettings>(s => s.LicenseServerUrlOverride = _servers.Url + "/license");
            await PostFormAsync("Configure", ("LicenseServerUrlOverride", _servers.Url + "/license"), ("Enabled", "true"), ("MinTermLength", "3"));
        }

        public async Task DisposeAsync()
        {
            _shop.Dispose();
            await _servers.DisposeAsync();
        }

        private async Task<HttpResponseMessage> PostFormAsync(string action, params (string, string)[] fields)
        {
            if (_token == null)
            {
                var page = await _client.GetStringAsync(Admin + "Configure");
                _token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            }
            var form = fields.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)).Append(new("__RequestVerificationToken", _token));
            return await _client.PostAsync(Admin + action, new FormUrlEncodedContent(form));
        }

        private HybridSearchSettings Settings() => _shop.Run(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<HybridSearchSettings>());

        [Fact]
        public async Task Module_installs_its_tables_settings_resources_and_tasks()
        {
            var counts = _shop.Run(sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                return Task.FromResult((
                    db.DataProvider.HasColumn("HybridSearch_IndexBacklog", "Id") && db.DataProvider.HasColumn("QualaraHybridMenu", "Id"),
                    db.LocaleStringResources.Count(x => x.ResourceName.StartsWith("Plugins.QUALARA.HybridSearch.")),
                    db.TaskDescriptors.Count(x => x.Type.StartsWith("QUALARA.HybridSearch.Tasks."))));
            });
            Assert.True(counts.Item1);
            Assert.True(counts.Item2 > 0);
            Assert.Equal(3, counts.Item3);
        }

        [Fact]
        public async Task Configure_shows_the_licence_state_and_saves_the_form()
        {
            var page = await _client.GetStringAsync(Admin + "Configure");
            Assert.Contains(">TrialExpired<", page);
            Assert.Equal(3, Settings().MinTermLength);
            Assert.Equal(_servers.Url + "/license", Settings().LicenseServerUrlOverride);
        }

        [Fact]
        public async Task Reset_to_tuned_defaults_overwrites_the_saved_values()
        {
            var reset = await PostFormAsync("ResetToTunedDefaults");
            Assert.Equal(HttpStatusCode.Redirect, reset.StatusCode);
            Assert.Equal(2, Settings().MinTermLength);
        }

        [Fact]
        public async Task Settings_export_as_json_and_as_code()
        {
            Assert.Contains("\"MinTermLength\":3", await _client.GetStringAsync(Admin + "ExportSettings"));
            Assert.Contains("MinTermLength = 3,", await _client.GetStringAsync(Admin + "ExportSettingsAsCode"));
        }

        [Fact]
        public async Task Licence_actions_get_the_licence_servers_refusal()
        {
            var activate = await (await PostFormAsync("ActivateLicense", ("licenseKey", "ABC-123"))).Content.ReadAsStringAsync();
            Assert.Contains("\"success\":false", activate);
            Assert.Contains("request refused", activate);
            Assert.Contains("request refused", await (await PostFormAsync("FetchLicensePublicKey")).Content.ReadAsStringAsync());
            Assert.Contains("\"success\":true", await (await PostFormAsync("RemoveLicense")).Content.ReadAsStringAsync());
            Assert.Contains("\"success\":true", await (await PostFormAsync("AllowAutoActivation")).Content.ReadAsStringAsync());

            var trial = await _client.GetStringAsync(Admin + "GetTrialStatus");
            Assert.Contains("\"trialExpired\":true", trial);
            Assert.Contains("\"trialDurationDays\":0", trial);
        }

        [Fact]
        public async Task Status_lists_languages_and_settings()
        {
            var status = await _client.GetStringAsync(Admin + "GetStatus");
            Assert.Contains("\"languageCulture\":\"de-DE\"", status);
            Assert.Contains("\"enableVectorSearch\":false", status);
        }
    }
}
