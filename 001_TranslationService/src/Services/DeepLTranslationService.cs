/*
 * Translates text through the DeepL SDK and checks a plugin license over HTTP. Translate blocks on
 * SingleText. SingleText builds html tag-handling options and adds the configured custom
 * instructions unless the target language is excluded. It then translates the whole text, or, when
 * PreserveHtmlStructure is on and the text contains '<', passes it to TranslateHtmlPerNodeAsync,
 * which rewrites the inner HTML of text-carrying elements in batches. When DeepL rejects custom
 * instructions, the target language is appended to the shared excluded-languages setting, the
 * optional callback is told, and SingleText calls itself again. SingleTextKeepingPlaceholders is a
 * separate path that shields placeholder tokens by wrapping them in p tags.
 */
using System.Net;
using System.Text.RegularExpressions;
using QUALARA.TranslationService.Service;
using QUALARA.TranslationService.Settings;
using QUALARA.TranslationServiceApiClient.Models;
using DeepL;
using Mapster;
using Smartstore;
using HtmlAgilityPack;

namespace QUALARA.TranslationService.Services;

public partial class DeepLTranslationService : ICRSTranslationService
{
    protected readonly Translator _translator;
    private readonly TranslationSettings _settings;
    private readonly Uri _baseUrl;
    private readonly string _bearerToken;
    /// <summary>
    /// Called with the target language code after that code is added to the excluded list; null
    /// when the one-argument constructor is used.
    /// </summary>
    private readonly Func<string, Task> _onCustomInstructionsRejected;

    public DeepLTranslationService(TranslationSettings settings)
        : this(settings, null)
    {
    }

    public DeepLTranslationService(TranslationSettings settings, Func<string, Task> onCustomInstructionsRejected)
    {
        _settings = settings;
        if (!_settings.QualaraDataServicesUrl.IsNullOrEmpty())
        {
            _baseUrl = new Uri(_settings.QualaraDataServicesUrl);
        }

        // NullEmpty passes an empty DeepLServerUrl as null, so the translator is left on its
        // default server.
        _translator = new Translator(settings.DeepLAuthenticationKey, new TranslatorOptions { ServerUrl = settings.DeepLServerUrl.NullEmpty() });

        _onCustomInstructionsRejected = onCustomInstructionsRejected;
    }

    // True if this target language is in the excluded list
    private bool IsInstructionsExcluded(string targetLanguageCode)
    {
        // An unset excluded list or a blank target means nothing is excluded.
        if (string.IsNullOrWhiteSpace(_settings.DeepLInstructionsExcludedLanguages) ||
            string.IsNullOrWhiteSpace(targetLanguageCode))
        {
            return false;
        }

        var target = targetLanguageCode.Trim();
        // The setting is a comma-separated list, trimmed and compared ignoring case: with "
        // de,EN-GB ," and target "en-gb", the entries are "de", "EN-GB" and "", the empty one is
        // skipped, and "EN-GB" matches, so the result is true.
        foreach (var lang in _settings.DeepLInstructionsExcludedLanguages.Split(','))
        {
            var trimmed = lang.Trim();
            if (trimmed.Length > 0 && string.Equals(trimmed, target, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
    // True if DeepL rejected custom_instructions for this request
    private static bool IsCustomInstructionsUnsupported(Exception ex)
    {
        // Walks the InnerException chain, so a DeepLException wrapped in another exception is
        // still found; both phrases must appear in the same message.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is DeepL.DeepLException &&
                e.Message?.Contains("custom_instructions", StringComparison.OrdinalIgnoreCase) == true &&
                e.Message?.Contains("doesn't support", StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }
        }

        return false;
    }
    // Append this language code to DeepLInstructionsExcludedLanguages for future requests
    private async Task RememberUnsupportedAsync(string targetLanguageCode)
    {
        if (string.IsNullOrWhiteSpace(targetLanguageCode))
        {
            return;
        }

        // Rebuilds the list without blank entries, so a stored "de,,fr " plus a new "it" is
        // written back as "de,fr,it".
        var existing = (_settings.DeepLInstructionsExcludedLanguages ?? string.Empty)
            .Split(',')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

        // A code already in the list ends here, and the callback is not called again.
        if (existing.Any(p => string.Equals(p, targetLanguageCode, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        existing.Add(targetLanguageCode);
        // Only the in-memory settings object changes here; IsInstructionsExcluded reads the same
        // object, so later requests for this language are sent without instructions.
        _settings.DeepLInstructionsExcludedLanguages = string.Join(",", existing);

        if (_onCustomInstructionsRejected != null)
        {
            // Errors from the callback are swallowed so that SingleText can still retry.
            try
            {
                await _onCustomInstructionsRejected(targetLanguageCode).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Ignore failures of the callback
            }
        }
    }

    public async Task<ServiceUsage> GetUsageLiveAsync()
    {
        // Mapster maps the SDK usage result onto ServiceUsage by matching member names.
        var usage = await _translator.GetUsageAsync();
        return usage.Adapt<ServiceUsage>();
    }

    public bool Translate(string text, out string translation, string sourceLanguage, string targetLanguage, out string status, out int nrOfChars, out int nrOfCharsEffective, bool autoDetectSrcLang, bool sandbox, string glossaryId)
    {
        try
        {
            nrOfChars = nrOfCharsEffective = 0;
            // Whitespace-only input is returned unchanged with status ok and no request is sent.
            if (text.Trim().Length == 0)
            {
                translation = text;
                status = "ok";
                return true;
            }

            if (autoDetectSrcLang)
            {
                // "??" is the marker that SingleText turns into null, which leaves source
                // detection to DeepL.
                sourceLanguage = "??";
            }

            translation = SingleText(targetLanguage, text, sourceLanguage, glossaryId).Result.Value;
            status = "ok";
            // A null or empty translation returns false even though status says ok.
            return translation != null && translation != string.Empty;
        }
        catch (Exception ex)
        {
            // ex.ToString includes inner exceptions, so a wrapped RequestEntityTooLarge error
            // raised through .Result is still found; any other exception is thrown again.
            if (ex.ToString().ToLower().Contains("requestentitytoolarge"))
            {
                nrOfChars = nrOfCharsEffective = 0;
                translation = string.Empty;
                status = "error request entity too large";
                return false;
            }
            else
            {
                throw ex;
            }
        }
    }

    /// <summary>Translate HTML by the elements that carry text, keeping the surrounding markup; sends up to 50 nodes per request.</summary>
    private async Task<string> TranslateHtmlPerNodeAsync(string html, string sourceLanguageCode, string targetLanguageCode, TextTranslateOptions opt)
    {
        // OptionOutputOriginalCase keeps tag casing on output, and OptionWriteEmptyNodes set to
        // false keeps empty elements from being written in closed form.
        var doc = new HtmlDocument { OptionWriteEmptyNodes = false, OptionOutputOriginalCase = true };
        doc.LoadHtml(html);

        var units = new List<HtmlNode>();
        CollectLeafUnits(doc.DocumentNode, units);

        // Units whose text is only whitespace are not sent and stay as they are.
        var toTranslate = units.Where(u => !string.IsNullOrWhiteSpace(u.InnerText)).ToList();
        // Loose text directly at the top level belongs to no unit and would stay untranslated, so
        // in that case, as when nothing was collected, the whole input goes out as one request.
        if (toTranslate.Count == 0 || doc.DocumentNode.ChildNodes.Any(c => c.NodeType == HtmlNodeType.Text && !string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(c.InnerText))))
        {   // no text units found, or text at the top level: translate the whole input
            var one = await _translator.TranslateTextAsync(html, sourceLanguageCode, targetLanguageCode, opt);
            return one.Text;
        }

        int start = 0;
        while (start < toTranslate.Count)
        {
            // Batches of 50: for 120 units, requests of 50, 50 and 20 are sent. Each unit's
            // InnerHtml is sent, so inline markup inside it travels with its text.
            var chunk = toTranslate.Skip(start).Take(50).ToList();
            var texts = chunk.Select(u => u.InnerHtml).ToArray();
            var results = await _translator.TranslateTextAsync(texts, sourceLanguageCode, targetLanguageCode, opt);
            // Results are written back by position; the bound on results.Length stops a shorter
            // reply from indexing past its end.
            for (int j = 0; j < chunk.Count && j < results.Length; j++)
            {
                chunk[j].InnerHtml = results[j].Text;
            }
            start += 50;
        }
        return doc.DocumentNode.InnerHtml;
    }

    // Collects elements that carry their own text; descends into the others
    private static void CollectLeafUnits(HtmlNode node, List<HtmlNode> units)
    {
        if (node.ChildNodes == null) return;
        foreach (var child in node.ChildNodes)
        {
            // Only elements can become units; text and comment nodes at this level are passed over
            // here.
            if (child.NodeType != HtmlNodeType.Element) continue;
            // The listed tags are skipped together with all their children.
            switch (child.Name.ToLowerInvariant())
            {
                case "style": case "script": case "input": 
                case "br": case "hr": case "img": case "link": case "x":
                    continue;
            }
            // An element with non-blank direct text becomes one unit and is not searched further;
            // otherwise the search goes one level deeper. For <div><p>Hi <b>you</b></p></div>, div
            // has no direct text, so p is the unit and b is sent inside it.
            if (child.ChildNodes.Any(c => c.NodeType == HtmlNodeType.Text && !string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(c.InnerText))))
                units.Add(child);
            else
                CollectLeafUnits(child, units);
        }
    }

    /// <summary>Translates one text (HTML per node when PreserveHtmlStructure is on), with the custom instructions unless the target language is excluded.</summary>
    public async Task<KeyValuePair<string, string>> SingleText(string targetLanguageCode, string text, string sourceLanguageCode = null, string glossaryId = null)
    {
        // An empty string and "??" both mean no source language, which lets DeepL detect it.
        if (sourceLanguageCode == string.Empty || sourceLanguageCode == "??")
        {
            sourceLanguageCode = null;
        }

        // html tag handling is set on every request, including the non-HTML path; an empty
        // glossaryId becomes null.
        var options = new TextTranslateOptions { TagHandling = "html", OutlineDetection = true, GlossaryId = glossaryId.NullEmpty() };
        if (!_settings.DeepLInstructions.IsNullOrEmpty() && !IsInstructionsExcluded(targetLanguageCode))
        {
            options.CustomInstructions.Add(_settings.DeepLInstructions);
        }

        try
        {
            // This path returns the caller's source code, which is null when detecting, rather
            // than a detected language.
            if (_settings.PreserveHtmlStructure && text.Contains('<'))
            {
                return new KeyValuePair<string, string>(sourceLanguageCode, await TranslateHtmlPerNodeAsync(text, sourceLanguageCode, targetLanguageCode, options));
            }

            var result = await _translator.TranslateTextAsync(text, sourceLanguageCode, targetLanguageCode, options);
            return new KeyValuePair<string, string>(result.DetectedSourceLanguageCode, result.Text);
        }
        catch (Exception ex) when (options.CustomInstructions.Count > 0 && IsCustomInstructionsUnsupported(ex))
        {
            await RememberUnsupportedAsync(targetLanguageCode);
            return await SingleText(targetLanguageCode, text, sourceLanguageCode, glossaryId);
        }
    }

    public async Task<KeyValuePair<string, string>> SingleTextKeepingPlaceholders(string targetLanguageCode, string text, string sourceLanguageCode = null, string glossaryId = null)
    {
        try
        {
            // Wrap placeholders like {*2} in <p> so they are kept as they are
            var list = Regex.Matches(text, "(\\s*{[\\#\\*\\$]\\d+}\\s*)");
            foreach (var match in list)
            {
                var wrapped = string.Format("<p>{0}</p>", match.ToString().Trim());
                text = text.Replace(match.ToString(), wrapped);
            }

            // No custom instructions are added on this path.
            var options = new TextTranslateOptions();
            options.IgnoreTags.Add("{*0}");
            options.IgnoreTags.Add("{#0}");
            options.IgnoreTags.Add("{{*0}}");
            // Listing p as an ignored tag leaves the wrapped placeholders untranslated.
            options.IgnoreTags.Add("<p>");
            options.IgnoreTags.Add("</p>");
            options.TagHandling = "html";
            options.OutlineDetection = true;

            if (sourceLanguageCode == string.Empty || sourceLanguageCode == "??")
            {
                sourceLanguageCode = null;
            }

            var result = await _translator.TranslateTextAsync(text, sourceLanguageCode, targetLanguageCode, options);

            var translationResponse = result.Text;
            // Each wrapper is swapped back for its original match, whitespace included; this only
            // finds wrappers that come back from DeepL exactly as they were sent.
            foreach (var match in list)
            {
                var wrapped = string.Format("<p>{0}</p>", match.ToString().Trim());
                translationResponse = translationResponse.Replace(wrapped, match.ToString());
            }

            return new KeyValuePair<string, string>(result.DetectedSourceLanguageCode, translationResponse);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Blocks on the async usage query to meet the synchronous interface member.
    /// </summary>
    QUALARA.TranslationServiceApiClient.Models.ServiceUsage ICRSTranslationService.GetUsageLive()
    {
        return GetUsageLiveAsync().Result;
    }

    /// <summary>
    /// Posts the module name and license key as JSON to the data services URL and returns the
    /// Allowed flag. A missing URL, a non-OK status, a null body or any exception gives false.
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
                var request = new QUALARA.TranslationServiceApiClient.Model.LicenseRequest()
                {
                    Module = moduleName,
                    Key = _settings.PluginLicenseKey
                };

                // Uri resolution keeps the base path only up to its last '/': a base ending in
                // /api/ keeps api, while one ending in /api drops it.
                var webRequest = (HttpWebRequest)WebRequest.Create(new Uri(baseUrl, "translation/mayiuseit"));
                webRequest.Method = "POST";
                webRequest.Accept = "application/json";
                webRequest.ContentType = "application/json";

                var postData = Newtonsoft.Json.JsonConvert.SerializeObject(request);

                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(postData);
                }

                // GetResponse throws for error status codes, and the catch below turns that into
                // false.
                var httpResponse = (HttpWebResponse)webRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var result = streamReader.ReadToEnd();
                        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<QUALARA.TranslationServiceApiClient.Model.LicenseResponse>(result);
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
}
