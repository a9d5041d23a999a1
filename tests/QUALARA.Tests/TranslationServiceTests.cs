/*
 * Tests the module's Configure page, licence actions and uninstall through a real shop, plus two
 * translator classes used directly. Each shop test starts its own stub servers and a shop with the
 * real licence service. It then points the licence server override at the stub and sets a DeepL
 * key before any request; the assertions expect the stub to refuse, so the state stays
 * TrialExpired. The cache test wraps a call-counting fake to see which requests reach the wrapped
 * translator.
 */
using Microsoft.Extensions.DependencyInjection;
using QUALARA.Licensing.Storage;
using QUALARA.TranslationService;
using QUALARA.TranslationService.Service;
using QUALARA.TranslationService.Settings;
using QUALARA.TranslationServiceApiClient.Models;
using Smartstore.Core.Configuration;
using Smartstore.Core.Data;
using Xunit;

namespace QUALARA.Tests
{
    public class TranslationServiceTests
    {
        [Fact]
        public async Task Configure_shows_settings_and_licence_state_and_saves_the_form()
        {
            // Await-using declarations are disposed in reverse order, so the shop is disposed
            // before the stub servers it talks to.
            await using var servers = await StubServers.StartAsync();
            using var shop = new ShopFactory();
            var client = shop.Client();
            // The client is created first, which starts the host before the settings are changed.
            PointAtLicenceServer(shop, servers);

            var page = await client.GetStringAsync("/Admin/Translation/Configure");
            // With the licence server refusing, the page shows the TrialExpired state and a link
            // to the scheduling edit page.
            Assert.Contains("id=\"license-state\">TrialExpired<", page);
            Assert.Contains("/Admin/Scheduling/Edit/", page);

            var post = await client.PostAsync("/Admin/Translation/Configure", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["DeepLAuthenticationKey"] = "key-1",
                ["LimitToLanguageCodes"] = "de",
                ["LicenseServerUrlOverride"] = servers.Url + "/license",
                ["HtmlContentIgnoreTags"] = ""
            }));
            Assert.Equal(System.Net.HttpStatusCode.Redirect, post.StatusCode);

            var saved = shop.Run(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<TranslationSettings>());
            Assert.Equal("key-1", saved.DeepLAuthenticationKey);
            Assert.Equal("de", saved.LimitToLanguageCodes);
            // HtmlContentIgnoreTags was posted empty but is saved as this tag list, so an empty
            // field is not stored as empty.
            Assert.Equal("<br><br>;<br><br><br>", saved.HtmlContentIgnoreTags);
        }
    
        /// <summary>
        /// Points the licence server override at the stub's /license path and sets a non-empty
        /// DeepL key. The save result is returned only to fit Run.
        /// </summary>
        private static void PointAtLicenceServer(ShopFactory shop, StubServers servers) => shop.Run(async sp =>
        {
            var settings = await sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<TranslationSettings>();
            settings.LicenseServerUrlOverride = servers.Url + "/license";
            settings.DeepLAuthenticationKey = "k";
            return await sp.GetRequiredService<ISettingFactory>().SaveSettingsAsync(settings);
        });

        private static FormUrlEncodedContent Form(params (string, string)[] fields)
            => new(fields.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));

        [Fact]
        public async Task Licence_actions_get_the_servers_refusal_and_the_check_stays_in_force()
        {
            await using var servers = await StubServers.StartAsync();
            using var shop = new ShopFactory();
            var client = shop.Client();
            PointAtLicenceServer(shop, servers);

            // The activation reply carries success false and the server's refusal text.
            var activate = await (await client.PostAsync("/Admin/Translation/ActivateLicense", Form(("licenseKey", "ABC-123")))).Content.ReadAsStringAsync();
            Assert.Contains("\"success\":false", activate);
            Assert.Contains("request refused", activate);
            // Fetching the public key reports the stub's HTTP 403.
            var fetch = await (await client.PostAsync("/Admin/Translation/FetchPublicKey", null)).Content.ReadAsStringAsync();
            Assert.Contains("HTTP 403", fetch);

            Assert.Contains("true", await (await client.PostAsync("/Admin/Translation/RemoveLicense", null)).Content.ReadAsStringAsync());
            // Removing the licence sets the auto-activation suppressed flag in the state store;
            // AllowAutoActivation clears it again.
            Assert.True(shop.Run(sp => sp.GetRequiredService<ILicenseStateStore>().ReadAutoActivationSuppressedAsync()));
            Assert.Contains("true", await (await client.PostAsync("/Admin/Translation/AllowAutoActivation", null)).Content.ReadAsStringAsync());
            Assert.False(shop.Run(sp => sp.GetRequiredService<ILicenseStateStore>().ReadAutoActivationSuppressedAsync()));

            // After these actions the page still shows TrialExpired, together with the refusal
            // message.
            var page = await client.GetStringAsync("/Admin/Translation/Configure");
            Assert.Contains(">TrialExpired<", page);
            Assert.Contains("request refused", page);

            // TranslateAsync returns false, so the licence check still blocks translation.
            Assert.False(shop.Run(sp => sp.GetRequiredService<ITranslationService>().TranslateAsync(false, true, true, default)));
        }

        [Fact]
        public async Task Uninstall_removes_settings_resources_and_tasks()
        {
            await using var servers = await StubServers.StartAsync();
            using var shop = new ShopFactory();
            var client = shop.Client();
            PointAtLicenceServer(shop, servers);

            // The uninstall response is not checked; the database is checked afterward within one
            // scope.
            await client.PostAsync("/Admin/Module/Uninstall?systemName=QUALARA.TranslationService", null);

            shop.Run(sp =>
            {
                var db = sp.GetRequiredService<SmartDbContext>();
                Assert.False(db.Settings.Any(x => x.Name.StartsWith("TranslationSettings.")));
                Assert.False(db.LocaleStringResources.Any(x => x.ResourceName.StartsWith("Plugins.QUALARA.TranslationService.")));
                Assert.False(db.TaskDescriptors.Any(x => x.Type.StartsWith("QUALARA.TranslationService.")));
                return Task.FromResult(0);
            });
        }

        /// <summary>
        /// Counts every call and answers with the target code and the text joined by a colon. It
        /// fails only for the text "fail".
        /// </summary>
        private class CountingTranslator : ICRSTranslationService
        {
            public int Calls;
            public bool Translate(string text, out string translation, string sourceLanguageCode, string targetLanguageCode, out string status, out int charsUsed, out int charsLimit, bool autoDetectSourceLanguage, bool sandboxMode, string glossaryId)
            {
                Calls++;
                translation = targetLanguageCode + ":" + text;
                status = "ok";
                charsUsed = charsLimit = 0;
                return text != "fail";
            }
            public bool CheckLicense(string moduleName = "smartstore5.translation") => false;
            public ServiceUsage GetUsageLive() => null;
        }

        [Fact]
        public void Duplicate_text_cache_answers_a_repeated_pair_and_not_a_failure()
        {
            var inner = new CountingTranslator();
            var cache = new CachingTranslationService(inner);
            string t;

            // Trace: the first en-de "Save" reaches the inner service (1 call), and the second is
            // answered from the cache (still 1).
            Assert.True(cache.Translate("Save", out t, "en", "de", out _, out _, out _, false, false, null));
            Assert.True(cache.Translate("Save", out t, "en", "de", out _, out _, out _, false, false, null));
            Assert.Equal("de:Save", t);
            Assert.Equal(1, inner.Calls);

            // A new language pair misses the cache (2), and both failed "fail" calls reach the
            // inner service (3 and 4), so failures are not cached.
            cache.Translate("Save", out t, "en", "fr", out _, out _, out _, false, false, null);
            Assert.Equal("fr:Save", t);
            cache.Translate("fail", out _, "en", "de", out _, out _, out _, false, false, null);
            cache.Translate("fail", out _, "en", "de", out _, out _, out _, false, false, null);
            Assert.Equal(4, inner.Calls);
        }

        [Fact]
        public async Task Data_service_translator_refused_at_sign_in_reports_the_failure_per_call()
        {
            await using var servers = await StubServers.StartAsync();
            // The data-services URL points at the licence stub, so the translator's sign-in is
            // refused on its first call.
            var translator = new SmartTranslationService(new TranslationSettings { QualaraDataServicesUrl = servers.Url + "/license/" });

            // Translate returns false, leaves the translation empty and puts the response-code
            // error in status.
            Assert.False(translator.Translate("Save", out var translation, "en", "de", out var status, out _, out _, false, false, null));
            Assert.Equal(string.Empty, translation);
            Assert.StartsWith("Invalid responsecode", status);
        }
    }
}
