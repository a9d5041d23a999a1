// Stand-in for a remote (OpenAI-style) embedding endpoint (prefix /embed), pointed at by
// HybridSearchSettings.RemoteEmbeddingEndpoint: POST /embed or /embed/v1/embeddings with
// {"input": string | [strings], "model": ...} -> {"object":"list","data":[{"object":"embedding","embedding":[...],"index":0}],"model":...}.
// Vectors have 1024 dimensions computed from the text: signed feature hashing (FNV-1a 32-bit) of the
// lower-cased words (weight 1) and the character trigrams of each word padded with spaces (weight 0.5),
// L2-normalised. Same text -> same vector; texts sharing words/trigrams -> high cosine similarity.
using System.Text;
using System.Text.Json.Nodes;

namespace Servers;

internal static class EmbeddingStub
{
    public const int Dimension = 1024;

    public static void Map(WebApplication app)
    {
        app.MapGet("/embed", () => Json.Send(new { status = "ok", dimension = Dimension }));
        app.MapPost("/embed", EmbedAsync);
        app.MapPost("/embed/v1/embeddings", EmbedAsync);
        app.MapPost("/embed/embeddings", EmbedAsync);
    }

    /// <summary>
    /// No Authorization header is checked, whereas the OpenAI API answers 401 without a valid key.
    /// The model name is only echoed back, and a dimensions parameter is ignored, so every vector
    /// has 1024 entries.
    /// </summary>
    private static async Task<IResult> EmbedAsync(HttpRequest req)
    {
        JsonNode body;
        try { body = await Json.ReadBodyAsync(req); }
        catch (BadJsonException ex) { return Error("Invalid JSON: " + ex.Message); }
        if (body is not JsonObject o) return Error("Body must be a JSON object with 'input'.");

        var input = o["input"];
        var texts = new List<string>();
        switch (input)
        {
            case JsonArray arr:
                foreach (var n in arr)
                {
                    var t = Json.Scalar(n);
                    if (t == null) return Error("'input' must be a string or an array of strings.");
                    texts.Add(t);
                }
                break;
            case JsonNode n when Json.Scalar(n) != null:
                texts.Add(Json.Scalar(n));
                break;
            default:
                return Error("'input' is required (a string or an array of strings).");
        }

        var model = Json.Scalar(o["model"]) ?? "stub-hash-embedding-1024";
        var data = texts.Select((t, i) => new { @object = "embedding", embedding = Embed(t), index = i }).ToArray();
        // Usage is a count of the words Words() yields, not of tokens from OpenAI's tokenizer, so
        // it differs from what OpenAI would report.
        int tokens = texts.Sum(t => Words(t).Count());
        return Json.Send(new
        {
            @object = "list",
            data,
            model,
            usage = new { prompt_tokens = tokens, total_tokens = tokens }
        });
    }

    private static IResult Error(string message) =>
        Json.Send(new { error = new { message, type = "invalid_request_error" } }, 400);

    private static IEnumerable<string> Words(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
        }
        if (sb.Length > 0) yield return sb.ToString();
    }

    public static float[] Embed(string text)
    {
        var v = new double[Dimension];
        foreach (var w in Words(text ?? ""))
        {
            Add(v, "w:" + w, 1.0);
            var padded = " " + w + " ";
            for (int i = 0; i + 3 <= padded.Length; i++)
                Add(v, "t:" + padded.Substring(i, 3), 0.5);
        }
        double norm = Math.Sqrt(v.Sum(x => x * x));
        var result = new float[Dimension];
        if (norm > 0)
            for (int i = 0; i < Dimension; i++) result[i] = (float)(v[i] / norm);
        return result;
    }

    private static void Add(double[] v, string feature, double weight)
    {
        uint h = Fnv1a(feature);
        int bucket = (int)(h % Dimension);
        double sign = (h & 0x80000000u) != 0 ? -1.0 : 1.0;
        v[bucket] += sign * weight;
    }

    private static uint Fnv1a(string s)
    {
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            h ^= b;
            h *= 16777619;
        }
        return h;
    }
}
