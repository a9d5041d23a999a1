using Microsoft.Extensions.DependencyInjection;
using QUALARA.TranslationService.Settings;
using Smartstore.Core.Configuration;
using Xunit;

namespace QUALARA.Tests
{
    public class TranslationServiceTests
    {
        [Fact]
        public async Task Configure_shows_settings_and_licence_state_and_saves_the_form()
        {
            using var shop = new ShopFactory();
            var client = shop.Client();

            var page = await client.GetStringAsync("/Admin/Translation/Configure");
            Assert.Contains("id=\"license-state\">TrialExpired<", page);
            Assert.Contains("/Admin/Scheduling/Edit/", page);

            var post = await client.PostAsync("/Admin/Translation/Configure", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["DeepLAuthenticationKey"] = "key-1",
                ["LimitToLanguageCodes"] = "de",
                ["HtmlContentIgnoreTags"] = ""
            }));
            Assert.Equal(System.Net.HttpStatusCode.Redirect, post.StatusCode);

            var saved = shop.Run(sp => sp.GetRequiredService<ISettingFactory>().LoadSettingsAsync<TranslationSettings>());
            Assert.Equal("key-1", saved.DeepLAuthenticationKey);
            Assert.Equal("de", saved.LimitToLanguageCodes);
            Assert.Equal("<br><br>;<br><br><br>", saved.HtmlContentIgnoreTags);
        }
    }
}
