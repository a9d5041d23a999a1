/*
 * Calls the DeepL REST API directly over HTTP instead of through the SDK, behind the same
 * ICRSTranslationService interface. DeepLTranslationServiceDirect creates one DeepLTranslator from
 * the configured key and forwards translation and usage calls to it, blocking on the async
 * translate task. CheckLicense sends the same JSON license request as DeepLTranslationService.
 * DeepLTranslator posts a JSON body to the translate endpoint and reads only the first returned
 * translation into DeepLTranslationResponse, while usage comes back as raw JSON. This path applies
 * no custom instructions, HTML tag handling or placeholder handling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using QUALARA.TranslationService.Service;
using QUALARA.TranslationService.Settings;
using QUALARA.TranslationServiceApiClient.Model;
using QUALARA.TranslationServiceApiClient.Models;
using Mapster;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Smartstore;

namespace QUALARA.TranslationService.Services;

public partial class DeepLTranslationServiceDirect : ICRSTranslationService
{
    /// <summary>
    /// The translator owns one HttpClient that every translate request on this service reuses.
    /// </summary>
    protected readonly DeepLTranslator _translator;
    private readonly TranslationSettings _settings;
    private readonly System.Uri _baseUrl;
    private readonly string _bearerToken;

    public DeepLTranslationServiceDirect(TranslationSettings settings)
	{
        _settings = settings;
        if (!_settings.QualaraDataServicesUrl.IsNullOrEmpty())
        {
            _baseUrl = new System.Uri(_settings.QualaraDataServicesUrl);
        }

        _translator = new DeepLTranslator(settings.DeepLAuthenticationKey);
    }

    /// <summary>
    /// Same request and outcomes as in DeepLTranslationService: false for a missing URL, a non-OK
    /// status, a null body or any exception.
    /// </summary>
    public bool CheckLicense(string moduleName = "smartstore5.translation")
    {
        try
        {
            using (var httpClient = new HttpClient())
            {
                if (_settings.QualaraDataServicesUrl.IsNullOrEmpty())
                {
                    return false;
                }
                var baseUrl = new Uri(_settings.QualaraDataServicesUrl);
                var request = new LicenseRequest()
                {
                    Module = moduleName,
                    Key = _settings.PluginLicenseKey
                };

                var webRequest = (HttpWebRequest)WebRequest.Create(new Uri(baseUrl, "translation/mayiuseit"));
                webRequest.Method = "POST";
                webRequest.Accept = "application/json";
                webRequest.ContentType = "application/json";

                var postData = JsonConvert.SerializeObject(request);

                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(postData);
                }

                var httpResponse = (HttpWebResponse)webRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var result = streamReader.ReadToEnd();
                        var response = JsonConvert.DeserializeObject<LicenseResponse>(result);
                        if (response != null)
                        {
                            return response.Allowed;
                        }
                    }
                }

                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task<ServiceUsage> GetUsageLiveAsync()
    {
        try
        {
            // GetUsage blocks. A non-numeric field value leaves its count at 0, while a missing
            // field throws when ToString is called on null.
            var result = _translator.GetUsage();
            var charCount = 0L;
            var charLimit = 0L;
            long.TryParse(result["character_count"].ToString(), out charCount);
            long.TryParse(result["character_limit"].ToString(), out charLimit);
            return new ServiceUsage
            {
                Character = new ServiceUsage.Detail
                {
                    Count = charCount,
                    Limit = charLimit
                }
            };
        }
        catch (Exception)
        {
            throw;
        }
        return null;
    }

    public bool Translate(string text, out string translation, string sourceLanguage, string targetLanguage, out string status, out int nrOfChars, out int nrOfCharsEffective, bool autoDetectSrcLang, bool sandbox, string glossaryId)
    {
        status = string.Empty;
        nrOfChars = nrOfCharsEffective = 0;
        try
        {
            // Auto-detection is requested by sending no source language.
            var task = _translator.TranslateText(text, autoDetectSrcLang ? null : sourceLanguage, targetLanguage, glossaryId);
            translation = task.Result;
            // A failed HTTP status makes TranslateText return null, so this gives false with an
            // error status rather than throwing.
            status = translation != null ? "ok" : "error no translation from DeepL";
            return translation != null;
        }
        catch (Exception ex)
        {
            translation = string.Empty;
            throw ex;
        }
    }

    ServiceUsage ICRSTranslationService.GetUsageLive()
    {
        return GetUsageLiveAsync().Result;
    }
}

// Minimal DeepL REST client that works without the DeepL SDK
public class DeepLTranslator
{
    private readonly string _apiKey;
    private readonly HttpClient _httpClient;
    private readonly HttpClientHandler _httpClientHandler;

    public DeepLTranslator(string apiKey)
    {
        _apiKey = apiKey;
        _httpClientHandler = new HttpClientHandler();
        _httpClient = new HttpClient(_httpClientHandler, true);
        // The trailing slash on the base address makes the relative path "translate" resolve under
        // v2.
        _httpClient.BaseAddress = new Uri("https://api.deepl.com/v2/");
        // Every request carries the key in the DeepL-Auth-Key authorization scheme.
        _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("DeepL-Auth-Key", _apiKey);
    }

    /// <summary>
    /// The text is sent as a one-element array, since the API takes a list of texts; source_lang
    /// and glossary_id are left out when empty. A non-success status or an empty translations list
    /// returns null.
    /// </summary>
    public async Task<string> TranslateText(string text, string sourceLanguage, string targetLanguage, string glossaryId)
    {
        var requestData = new Dictionary<string, object>
        {
            { "text", new[] { text } },
            { "target_lang", targetLanguage }
        };
        if (!string.IsNullOrEmpty(sourceLanguage))
            requestData["source_lang"] = sourceLanguage;
        if (!string.IsNullOrEmpty(glossaryId))
            requestData["glossary_id"] = glossaryId;

        var jsonContent = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

        var response = await _httpClient.PostAsync("translate", jsonContent);

        if (response.IsSuccessStatusCode)
        {
            var responseBody = await response.Content.ReadAsStringAsync();
            var translationResponse = JsonConvert.DeserializeObject<DeepLTranslationResponse>(responseBody);
            if (translationResponse != null && translationResponse.Translations != null && translationResponse.Translations.Count > 0)
            { 
                return translationResponse.Translations[0].Text;
            }
        }

        return null;
    }

    public JObject GetUsage()
    {
        // Uses its own HttpWebRequest with the key in an Authorization header instead of the
        // shared HttpClient. A non-success status makes GetResponse throw, and the body is parsed
        // as a JSON object.
        var req = (HttpWebRequest)HttpWebRequest.Create("https://api.deepl.com/v2/usage");
        req.Method = "GET";
        req.Headers.Add("Authorization", "DeepL-Auth-Key " + _apiKey);
        var streamResponse = (HttpWebResponse)req.GetResponse();
        var stream = streamResponse.GetResponseStream();
        var strResponse = "";
        using (StreamReader r = new StreamReader(stream))
        {
            strResponse = r.ReadToEnd();
        }
        return JObject.Parse(strResponse);
    }
}

/// <summary>
/// Only the translations array and the text of each entry are mapped; the deserializer ignores any
/// other fields in the reply.
/// </summary>
public class DeepLTranslationResponse
{
    [JsonProperty("translations")]
    public List<DeepLTranslation> Translations { get; set; }
}

public class DeepLTranslation
{
    [JsonProperty("text")]
    public string Text { get; set; }
}
