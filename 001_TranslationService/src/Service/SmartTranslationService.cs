/*
 * Sends text to a remote translation service over HTTP and reads back the translation with
 * character counts, and also queries usage and license status. The constructor resolves the
 * service base address from settings and fetches a bearer token once; later requests reuse that
 * token and build their URLs relative to the same base. Translate is the public entry that turns
 * any failure into a false result with a status message, while the private static helpers do the
 * HTTP work synchronously and throw on a non-200 HTTP code or a body status other than "200".
 * CheckLicense sends no token and reports any failure as false.
 */
using QUALARA.Licensing;
using QUALARA.TranslationService.Settings;
using QUALARA.TranslationServiceApiClient.Model;
using QUALARA.TranslationServiceApiClient.Models;
using QUALARA.TranslationServiceApiClient.Utility;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Smartstore;
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace QUALARA.TranslationService.Service;

public partial class SmartTranslationService : ICRSTranslationService
{
    #region Fields
    private readonly TranslationSettings _settings;
    //Data Access Service URL
    private readonly Uri _baseUrl;
    //Data Access Service Bearer Token
    private readonly string _bearerToken;

    /// <summary>
    /// Target codes for which Translate swaps the source language for "??" when auto-detection is
    /// requested; Contains compares exact, case-sensitive strings, so "de" and "pt-PT" match but
    /// "DE" or "pt-pt" do not.
    /// </summary>
    private List<string> DeepLLanguageList = new List<string>()
{
     "bg",
    "sv",
    "sl",
    "sk",
    "ru",
    "ro",
    "pt-PT",
    "pt-BR",
    "pt",
    "pl",
    "nl",
    "lv",
    "lt",
    "zh",
    "ja",
    "hu",
    "fr",
    "fi",
    "et",
    "es",
    "en",
    "en-US",
    "en-GB",
    "el",
    "de",
    "da",
    "cs",
    "it",
    "tk",
    "tr" ,
    "uk",
    "ar"
};
    #endregion

    #region Ctor

    /// <summary>
    /// Ctor
    /// </summary>
    /// <param name="settings">Settings</param>
    public SmartTranslationService(TranslationSettings settings)
    {
        _settings = settings;
        // With no URL configured, _baseUrl and _bearerToken stay null: CheckLicense then returns
        // false, GetUsageLive throws to its caller, and Translate fails when it builds its Uri
        // from a null base, reporting the exception message as status.
        if (!_settings.QualaraDataServicesUrl.IsNullOrEmpty())
        {
            // A setting that is not an absolute URI makes this constructor throw
            // UriFormatException. Relative paths resolve against the last slash: a base path
            // ending in /api/ gives /api/translation/tx, but one ending in /api gives
            // /translation/tx because the last segment is replaced.
            _baseUrl = new Uri(_settings.QualaraDataServicesUrl);
        }

        if (_baseUrl != null)
        {
            // The token is fetched once during construction, so building the service waits on the
            // network; a failed fetch leaves null, which later requests still send as the Bearer
            // parameter.
            _bearerToken = GetAuthToken(new AuthUser()
            {
                UserName = _settings.QualaraDataServicesUsername,
                PasswordHash = _settings.QualaraDataServicesPassword
            }, new Uri(_baseUrl, "translation/authentic8"));
        }
    }
    #endregion

    #region Utilities
    /// <summary>
    /// Get Data Access Service authentication token
    /// </summary>
    /// <param name="user">AuthUser instance { Username, Password }</param>
    /// <param name="url">Url of module</param>
    /// <returns>Authentication token</returns>
    private static string GetAuthToken(AuthUser user, Uri url)
    {
        try
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = "POST";
            httpWebRequest.Accept = "application/json";
            httpWebRequest.ContentType = "application/json";
            // The AuthUser is serialized unchanged, so the password setting goes out in the
            // PasswordHash field exactly as stored.
            var json = JsonConvert.SerializeObject(user);
            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json);
            }

            // GetResponse throws WebException for error status codes and network failures, which
            // the catch turns into a null token.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                // Only a 200 response is read; another success code such as 204, or a body that
                // deserializes to null, falls through to the final null.
                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    var result = streamReader.ReadToEnd();
                    var response = JsonConvert.DeserializeObject<AuthResponse>(result);
                    if (response != null)
                    {
                        return response.Token;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // no token: the service's calls report the failure
            return null;
        }

        return null;
    }

    /// <summary>
    /// Gets current service usage
    /// </summary>
    /// <param name="bearerToken">Data Access Service authentication token</param>
    /// <param name="url">Url of module</param>
    /// <param name="data">ServiceUsageRequest instance</param>
    /// <returns>Usage instance</returns>
    private static ServiceUsage GetUsage(string bearerToken, Uri url, ServiceUsageRequest data)
    {
        // A new HttpClient and handler are created and disposed per call, and .Result blocks the
        // calling thread for both the POST and the body read.
        using (var httpClient = new HttpClient(new HttpClientHandler()))
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            using (var question = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json"))
            {
                using (var response = httpClient.PostAsync(url, question).Result)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Invalid responsecode for http request response {response.StatusCode}: {response.ReasonPhrase}");
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var result = response.Content.ReadAsStringAsync().Result;
                        var json = JsonConvert.DeserializeObject<ServiceUsageResponse>(result);

                        if (json != null)
                        {
                            // The body carries its own status: it is compared as the string "200",
                            // and anything else throws with the body's Error text although the
                            // HTTP code was 200.
                            if (json.Status == "200")
                            {
                                return json.Usage;
                            }
                            else
                            {
                                throw new Exception(json.Error);
                            }
                        }
                    }
                }
            }
        }

        // Reached only when the body deserializes to null, so a caller can get null instead of an
        // exception.
        return null;
    }

    #endregion

    #region Methods
    /// <summary>
    /// Live service usage call
    /// </summary>
    public ServiceUsage GetUsageLive()
    {
        // Each call gets a fresh GUID as RequestId; the Google key is set to null, so only the
        // DeepL key is sent.
        var data = new ServiceUsageRequest()
        {
            RequestId = Guid.NewGuid().ToString(),
            DeepLAuthenticationKey = _settings.DeepLAuthenticationKey,
            GoogleAuthenticationKey = null
        };

        return GetUsage(_bearerToken, new Uri(_baseUrl, "translation/usage"), data);
    }

    /// <summary>
    /// Translate text
    /// </summary>
    /// <param name="text">Text to translate</param>
    /// <param name="translation">Translated text</param>
    /// <param name="sourceLanguage">Source language code</param>
    /// <param name="targetLanguage">Target language code</param>
    /// <param name="status">Translation status code</param>
    /// <param name="nrOfChars">Nr of chars</param>
    /// <param name="nrOfCharsEffective">Nr of effective chars</param>
    /// <param name="autoDetectSrcLang">Auto detects source language</param>
    /// <param name="sandbox">Uses DeepL sandbox</param>
    /// <param name="glossaryId">DeepL Glossary Id</param>
    /// <returns>True when the translation succeeded</returns>
    public bool Translate(string text, out string translation, string sourceLanguage, string targetLanguage, out string status, out int nrOfChars, out int nrOfCharsEffective, bool autoDetectSrcLang, bool sandbox, string glossaryId)
    {
        try
        {
            nrOfChars = nrOfCharsEffective = 0;
            translation = string.Empty;
            status = string.Empty;
            // Example: with autoDetectSrcLang true and target "de" the request carries source
            // "??"; with target "ko" the given source is kept, since "ko" is not in
            // DeepLLanguageList.
            if (autoDetectSrcLang)
            {
                if (DeepLLanguageList.Contains(targetLanguage))
                    sourceLanguage = "??";
            }

            var data = new TranslationRequest()
            {
                RequestId = Guid.NewGuid().ToString(),
                SourceLanguage = sourceLanguage,
                TargetLanguage = targetLanguage,
                DeepLAuthenticationKey = _settings.DeepLAuthenticationKey,
                GoogleAuthenticationKey = _settings.GoogleAuthenticationKey,
                Input = text
            };
            // TranslateCompressed also fills status and both counts; when the response body
            // deserializes to null it returns null, and that null is passed back here with a true
            // result.
            translation = TranslateCompressed(_bearerToken, new Uri(_baseUrl, "translation/tx"), data, out status, out nrOfChars, out nrOfCharsEffective, sandbox);

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, whether from the Uri, the network, the timeout, a non-200 code or an
            // API error, ends here: counts go back to 0, the translation to empty, and status
            // holds the exception message, which for API errors already starts with "error from
            // Api:".
            nrOfChars = nrOfCharsEffective = 0;
            status = ex.Message;
            translation = string.Empty; 
            return false;
        }

    }

    /// <summary>
    /// Asks the service whether moduleName may be used with the configured license key and returns
    /// its Allowed flag; an empty URL setting returns false before any request is built.
    /// </summary>
    public bool CheckLicense(string moduleName = "smartstore5.translation")
    {
        try
        {
            using (var httpClient = new HttpClient())
            {
                if(_settings.QualaraDataServicesUrl.IsNullOrEmpty()) return false;
                LicenseRequest data = new LicenseRequest
                {
                    Module = moduleName,
                    Key = _settings.PluginLicenseKey
                };

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(_baseUrl, "translation/mayiuseit"));
                httpWebRequest.Method = "POST";
                httpWebRequest.Accept = "application/json";
                httpWebRequest.ContentType = "application/json";
                var json = JsonConvert.SerializeObject(data);
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                // Error status codes make GetResponse throw, which the catch maps to false; only a
                // 200 with a non-null body returns the server's answer.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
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
        catch (Exception ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Translate text
    /// </summary>
    /// <param name="bearerToken">Data Access Service authentication token</param>
    /// <param name="url">Url of module</param>
    /// <param name="data">TranslationRequest instance</param>
    /// <param name="sandbox">Uses DeepL sandbox</param>
    /// <returns>Translated text</returns>
    private static string TranslateCompressed(string bearerToken, Uri url, TranslationRequest data, out string status, out int nrOfChars, out int nrOfCharsEffective, bool sandbox)
    {
        status = string.Empty;

        // The handler decompresses gzip or deflate replies, matching the Accept-Encoding: gzip
        // header added below.
        var handler = new HttpClientHandler();
        handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        using (var httpClient = new HttpClient(handler))
        {
            // bool.ToString gives "True" or "False", so ToLower makes the header value "true" or
            // "false".
            httpClient.DefaultRequestHeaders.Add("usesandbox", sandbox.ToString().ToLower());
            httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip");
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            // Allows up to fifteen minutes instead of HttpClient's 100-second default; a slower
            // reply makes .Result throw, and Translate reports that as failure.
            httpClient.Timeout = new TimeSpan(0, 15, 0);
            using (var question = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json"))
            {
                using (var compressedInput = new CompressedContent(question, "gzip"))
                {
                    using (var response = httpClient.PostAsync(url, compressedInput).Result)
                    {
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            throw new Exception($"Invalid responsecode for http request response {response.StatusCode}: {response.ReasonPhrase}");
                        }

                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var result = response.Content.ReadAsStringAsync().Result;
                            var json = JsonConvert.DeserializeObject<TranslationResponse>(result);

                            if (json != null)
                            {
                                // On body status "200" the counts come from CharsTotal and
                                // CharsEffective; otherwise status gets the API error text and the
                                // same text is thrown, so Translate's status ends up identical.
                                if (json.Status == "200")
                                {
                                    nrOfChars = json.CharsTotal;
                                    nrOfCharsEffective = json.CharsEffective;
                                    return json.Translation;
                                }
                                else
                                {
                                    status = $"error from Api:{json.Error}";
                                    throw new Exception(status);
                                }
                            }
                        }
                    }
                }
            }
        }
        // Reached only when the body deserializes to null: both counts are zero and no translation
        // is returned.
        nrOfChars = 0;
        nrOfCharsEffective = 0;
        return null;
    }

    /// <summary>
    /// Translate text
    /// </summary>
    /// <param name="bearerToken">Data Access Service authentication token</param>
    /// <param name="url">Url of module</param>
    /// <param name="data">TranslationRequest instance</param>
    /// <param name="sandbox">Uses DeepL sandbox</param>
    /// <returns>Translated text</returns>
    private static string TranslateUncompressed(string bearerToken, Uri url, TranslationRequest data, out string status, bool sandbox = false)
    {
        // Same request and status handling as TranslateCompressed, but the JSON is posted
        // uncompressed, the client keeps HttpClient's default timeout, sandbox defaults to false,
        // and no character counts are read.
        status = string.Empty;
        using (var httpClient = new HttpClient(new HttpClientHandler()))
        {
            httpClient.DefaultRequestHeaders.Add("usesandbox", sandbox.ToString().ToLower());
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            using (var question = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json"))
            {
                using (var response = httpClient.PostAsync(url, question).Result)
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new Exception($"Invalid responsecode for http request response {response.StatusCode}: {response.ReasonPhrase}");
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var result = response.Content.ReadAsStringAsync().Result;
                        var json = JsonConvert.DeserializeObject<TranslationResponse>(result);

                        if (json != null)
                        {
                            if (json.Status == "200")
                            {
                                return json.Translation;
                            }
                            else
                            {
                                status = $"error from Api:{json.Error}";
                                throw new Exception(status);
                            }
                        }
                    }
                }
            }
        }

        return null;
    }
    #endregion
}
