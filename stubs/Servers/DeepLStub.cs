// Stand-in for the DeepL API v2 (prefix /deepl): POST /deepl/v2/translate and GET|POST /deepl/v2/usage,
// as called by the DeepL .NET SDK (DeepL.net 1.22.1) with TranslatorOptions.ServerUrl = "http://127.0.0.1:PORT/deepl".
// Its "translation" is computed from the input: every text node gets "[TARGET] " put before it
// ("Hello <b>world</b>" to DE -> "[DE] Hello <b>[DE] world</b>"); tags, comments, whitespace-only text,
// script/style content and elements named in ignore_tags are kept as they are.
using System.Text;
using System.Text.Json.Nodes;

namespace Servers;

internal static class DeepLStub
{
    public const long CharacterLimit = 500000;
    private static long _characterCount;

    private static readonly HashSet<string> InstructionLanguages = new() { "DE", "EN", "ES", "FR", "IT", "JA", "KO", "ZH" };

    public static void Map(WebApplication app)
    {
        app.MapPost("/deepl/v2/translate", TranslateAsync);
        app.MapMethods("/deepl/v2/usage", new[] { "GET", "POST" }, (HttpRequest req) =>
            !Authorized(req)
                ? AuthFailure()
                : Json.Send(new { character_count = Interlocked.Read(ref _characterCount), character_limit = CharacterLimit }));
    }

    private static IResult AuthFailure() => Json.Send(new { message = "Authorization failure" }, 403);

    /// <summary>
    /// Any non-empty key after the DeepL-Auth-Key scheme passes here. DeepL answers 403 for a key
    /// it does not recognise.
    /// </summary>
    private static bool Authorized(HttpRequest req)
    {
        var header = req.Headers.Authorization.ToString().Trim();
        const string scheme = "DeepL-Auth-Key";
        return header.StartsWith(scheme + " ", StringComparison.OrdinalIgnoreCase)
               && header.Substring(scheme.Length).Trim().Length > 0;
    }

    private static async Task<IResult> TranslateAsync(HttpRequest req)
    {
        if (!Authorized(req)) return AuthFailure();

        // Parameters arrive form-urlencoded (the SDK) or as JSON (DeepL's JSON API); lists are repeated
        // form keys, JSON arrays, or comma-separated strings (ignore_tags).
        var texts = new List<string>();
        string targetLang = null, sourceLang = null;
        var instructions = false;
        var ignoreTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddTags(string csv)
        {
            foreach (var t in (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                ignoreTags.Add(t);
        }

        if (req.HasFormContentType)
        {
            var form = await req.ReadFormAsync();
            texts.AddRange(form["text"].Select(t => t ?? ""));
            targetLang = form["target_lang"].FirstOrDefault();
            sourceLang = form["source_lang"].FirstOrDefault();
            foreach (var v in form["ignore_tags"]) AddTags(v);
            instructions = form.ContainsKey("custom_instructions");
        }
        else
        {
            JsonNode body;
            try { body = await Json.ReadBodyAsync(req); }
            catch (BadJsonException ex) { return Json.Send(new { message = "Invalid JSON: " + ex.Message }, 400); }
            if (body is JsonObject o)
            {
                switch (o["text"])
                {
                    case JsonArray arr: texts.AddRange(arr.Select(n => Json.Scalar(n) ?? "")); break;
                    case JsonNode n when Json.Scalar(n) != null: texts.Add(Json.Scalar(n)); break;
                }
                targetLang = Json.Scalar(o["target_lang"]);
                instructions = o["custom_instructions"] != null;
                sourceLang = Json.Scalar(o["source_lang"]);
                switch (o["ignore_tags"])
                {
                    case JsonArray arr: foreach (var n in arr) AddTags(Json.Scalar(n)); break;
                    case JsonNode n: AddTags(Json.Scalar(n)); break;
                }
            }
        }

        if (texts.Count == 0)
            return Json.Send(new { message = "Parameter 'text' not specified." }, 400);
        if (string.IsNullOrWhiteSpace(targetLang))
            return Json.Send(new { message = "Parameter 'target_lang' not specified." }, 400);

        // target_lang is not checked against any language list, so every code is accepted. DeepL
        // rejects an unsupported target language with 400.
        var target = targetLang.Trim().ToUpperInvariant();
        // As DeepL: custom instructions only for some target languages
        if (instructions && !InstructionLanguages.Contains(target.Split('-')[0]))
            return Json.Send(new { message = "Bad request. Reason: Value for 'custom_instructions': target language " + target + " doesn't support custom_instructions." }, 400);
        // Without source_lang the stub reports EN and detects nothing. DeepL detects the source
        // language from the text.
        var detected = string.IsNullOrWhiteSpace(sourceLang) ? "EN" : sourceLang.Trim().ToUpperInvariant();
        var translations = texts.Select(t =>
        {
            // The counter only grows, until the process restarts, and CharacterLimit is never
            // enforced. DeepL refuses requests past the quota with status 456.
            Interlocked.Add(ref _characterCount, t.Length);
            return new
            {
                detected_source_language = detected,
                text = Translate(t, "[" + target + "] ", ignoreTags),
                billed_characters = t.Length
            };
        }).ToArray();
        return Json.Send(new { translations });
    }

    private static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
    };

    private static readonly HashSet<string> RawTextElements = new(StringComparer.OrdinalIgnoreCase) { "script", "style" };

    /// <summary>Puts <paramref name="prefix"/> before every text node that is not whitespace only.</summary>
    public static string Translate(string s, string prefix, ISet<string> ignoreTags)
    {
        var sb = new StringBuilder(s.Length + 16);
        int i = 0;
        while (i < s.Length)
        {
            if (IsTagStart(s, i) && TryReadMarkup(s, i, out int end, out string name, out bool closing, out bool selfClosing))
            {
                sb.Append(s, i, end - i);
                i = end;
                if (name != null && !closing && !selfClosing && !VoidElements.Contains(name)
                    && (ignoreTags.Contains(name) || RawTextElements.Contains(name)))
                {
                    // Keep the element's content untouched up to (and including) its matching end tag.
                    int close = FindMatchingClose(s, i, name);
                    sb.Append(s, i, close - i);
                    i = close;
                }
                continue;
            }

            int next = i + 1;
            while (next < s.Length && !(IsTagStart(s, next) && TryReadMarkup(s, next, out _, out _, out _, out _))) next++;
            var text = s.AsSpan(i, next - i);
            int lead = 0;
            while (lead < text.Length && char.IsWhiteSpace(text[lead])) lead++;
            if (lead == text.Length)
                sb.Append(text);
            else
                sb.Append(text[..lead]).Append(prefix).Append(text[lead..]);
            i = next;
        }
        return sb.ToString();
    }

    private static bool IsTagStart(string s, int i) =>
        s[i] == '<' && i + 1 < s.Length && (char.IsLetter(s[i + 1]) || s[i + 1] is '/' or '!' or '?');

    /// <summary>Reads a tag, comment, doctype or processing instruction starting at <paramref name="i"/>.</summary>
    private static bool TryReadMarkup(string s, int i, out int end, out string name, out bool closing, out bool selfClosing)
    {
        name = null; closing = false; selfClosing = false; end = -1;
        if (string.CompareOrdinal(s, i, "<!--", 0, 4) == 0)
        {
            int c = s.IndexOf("-->", i + 4, StringComparison.Ordinal);
            if (c < 0) return false;
            end = c + 3;
            return true;
        }

        // Scan to the closing '>' outside quoted attribute values.
        char quote = '\0';
        int j = i + 1;
        for (; j < s.Length; j++)
        {
            char ch = s[j];
            if (quote != '\0') { if (ch == quote) quote = '\0'; }
            else if (ch is '"' or '\'') quote = ch;
            else if (ch == '>') break;
        }
        if (j >= s.Length) return false;
        end = j + 1;

        if (s[i + 1] is '!' or '?') return true;
        int k = i + 1;
        if (s[k] == '/') { closing = true; k++; }
        int start = k;
        while (k < end - 1 && !char.IsWhiteSpace(s[k]) && s[k] != '/' && s[k] != '>') k++;
        name = s.Substring(start, k - start);
        selfClosing = s[end - 2] == '/';
        return name.Length > 0;
    }

    /// <summary>Index just past the end tag that closes an element named <paramref name="name"/> (nesting counted).</summary>
    private static int FindMatchingClose(string s, int from, string name)
    {
        int depth = 1, i = from;
        while (i < s.Length)
        {
            if (IsTagStart(s, i) && TryReadMarkup(s, i, out int end, out string n, out bool closing, out bool selfClosing))
            {
                if (n != null && string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (closing) depth--;
                    else if (!selfClosing) depth++;
                    if (depth == 0) return end;
                }
                i = end;
            }
            else i++;
        }
        return s.Length; // unclosed: the rest stays untouched
    }
}
