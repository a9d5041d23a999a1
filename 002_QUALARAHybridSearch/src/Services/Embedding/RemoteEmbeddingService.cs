/*
 * Turns texts into 1024-dimension unit vectors by posting them to an HTTP endpoint taken from the
 * hybrid-search settings. GenerateBatchEmbeddingsAsync splits the input into requests of at most
 * 64 texts. RequestAsync sends each request as JSON, with a bearer token when a key is set.
 * ParseResponse puts each returned vector at its reported index, checks its length and normalises
 * it. Settings are reloaded on every access to Endpoint and CurrentSettings, so a changed endpoint
 * or key applies from the next call without a new instance.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QUALARA.HybridSearch.Configuration;
using Smartstore.Core.Configuration;

namespace QUALARA.HybridSearch.Services.Embedding;

/// <summary>
/// Embedding service that asks a remote HTTP endpoint (e.g. a BGE-M3 server) for the
/// vectors, in the OpenAI embeddings format:
/// <code>
/// POST {RemoteEmbeddingEndpoint}   {"input": ["text", ...], "model": "bge-m3"}
/// →    {"data": [{"embedding": [...], "index": 0}, ...]}
/// </code>
/// <c>RemoteEmbeddingApiKey</c>, when set, is sent as a bearer token. The vectors have
/// 1024 dimensions (the schema the Qdrant collection is locked to) and are L2-normalised
/// here whatever the server sends.
///
/// SECURITY: the endpoint URL comes from the admin settings, not from user input.
/// </summary>
public sealed class RemoteEmbeddingService : IEmbeddingService, IDisposable
{
    /// <summary>
    /// Every returned vector must have exactly this length. ParseResponse rejects any other length
    /// rather than padding or truncating it.
    /// </summary>
    private const int Dimension = 1024;
    private const string ModelName = "bge-m3";

    /// <summary>Texts per HTTP request.</summary>
    private const int MaxTextsPerRequest = 64;

    private readonly ISettingFactory _settingFactory;
    private readonly ILogger<RemoteEmbeddingService> _logger;
    private readonly HttpClient _http;

    public RemoteEmbeddingService(ISettingFactory settingFactory, ILogger<RemoteEmbeddingService> logger)
    {
        _settingFactory = settingFactory;
        _logger = logger;
        // The 100-second timeout applies to each request, so to each chunk of up to 64 texts, not
        // to a whole batch.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    }

    /// <summary>
    /// Loaded on every access, with no caching in this class, so an admin change to the settings is
    /// seen on the next call.
    /// </summary>
    private HybridSearchSettings CurrentSettings => _settingFactory.LoadSettings<HybridSearchSettings>();

    private string Endpoint => CurrentSettings?.RemoteEmbeddingEndpoint?.Trim();

    public int EmbeddingDimension => Dimension;

    /// <summary>True when an endpoint is configured; whether it answers shows at the first request.</summary>
    public bool IsAvailable => Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public string ProviderName
    {
        get
        {
            // Only the host is shown. Without a parseable absolute URL the fixed fallback label is
            // used.
            return Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri)
                ? $"Remote-BGE-M3 ({uri.Host})"
                : "Remote-BGE-M3 (kein Endpunkt)";
        }
    }

    public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancelToken = default)
    {
        // A single text goes through the batch path. A null text is sent as an empty string there,
        // so index 0 always gets a vector or the call throws.
        var vectors = await GenerateBatchEmbeddingsAsync([text], cancelToken);
        return vectors[0];
    }

    public async Task<float[][]> GenerateBatchEmbeddingsAsync(IList<string> texts, CancellationToken cancelToken = default)
    {
        // Empty input returns at once, before the endpoint check, so it does not fail on a missing
        // configuration.
        if (texts == null || texts.Count == 0)
            return [];

        var endpoint = Endpoint;
        if (!IsAvailable)
            throw new InvalidOperationException("RemoteEmbeddingEndpoint is not configured (absolute http/https URL required).");

        var apiKey = CurrentSettings?.RemoteEmbeddingApiKey;
        var result = new float[texts.Count][];

        for (var offset = 0; offset < texts.Count; offset += MaxTextsPerRequest)
        {
            // Example: 150 texts give offsets 0, 64 and 128 with counts 64, 64 and 22, so three
            // requests are sent.
            var count = Math.Min(MaxTextsPerRequest, texts.Count - offset);
            var chunk = new string[count];
            for (var i = 0; i < count; i++)
            {
                // Null entries are sent as empty strings, so each chunk keeps one input per
                // position and the response indexes still line up with the caller's list.
                chunk[i] = texts[offset + i] ?? string.Empty;
            }

            var vectors = await RequestAsync(endpoint, apiKey, chunk, cancelToken);
            // The chunk's vectors land at the chunk's offset in the result. An exception in any
            // chunk aborts the whole batch, and vectors from earlier chunks are not returned.
            Array.Copy(vectors, 0, result, offset, count);
        }

        return result;
    }

    private async Task<float[][]> RequestAsync(string endpoint, string apiKey, string[] texts, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { input = texts, model = ModelName });

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey.Trim());
        }

        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so that an error response's text can go into
        // the log and the exception.
        var json = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // The body is cut to 500 characters so a large error page does not flood the log or
            // the exception message.
            var snippet = json.Length > 500 ? json[..500] : json;
            _logger.LogWarning("RemoteEmbeddingService: {Url} returned {Status}: {Body}", endpoint, (int)response.StatusCode, snippet);
            throw new HttpRequestException(
                $"Embedding endpoint returned HTTP {(int)response.StatusCode} {response.StatusCode}: {snippet}",
                null,
                response.StatusCode);
        }

        return ParseResponse(json, texts.Length);
    }

    private static float[][] ParseResponse(string json, int expected)
    {
        using var doc = JsonDocument.Parse(json);

        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Embedding response has no 'data' array.");

        var vectors = new float[expected][];
        var position = 0;

        foreach (var item in data.EnumerateArray())
        {
            // An item without a numeric index takes its position in the array. For example, three
            // items without indexes fill slots 0, 1 and 2.
            var index = item.TryGetProperty("index", out var idx) && idx.ValueKind == JsonValueKind.Number
                ? idx.GetInt32()
                : position;
            position++;

            // An index outside 0 to expected−1 would write past the result, so the whole response
            // is rejected.
            if (index < 0 || index >= expected)
                throw new InvalidDataException($"Embedding response index {index} is out of range (0..{expected - 1}).");

            if (!item.TryGetProperty("embedding", out var embedding) || embedding.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException($"Embedding response item {index} has no 'embedding' array.");

            var vector = new float[embedding.GetArrayLength()];
            var i = 0;
            foreach (var v in embedding.EnumerateArray())
            {
                vector[i++] = v.GetSingle();
            }

            if (vector.Length != Dimension)
                throw new InvalidDataException($"Embedding response item {index} has {vector.Length} dimensions, {Dimension} expected.");

            Normalize(vector);
            vectors[index] = vector;
        }

        // Every input must have received a vector. If an index repeats, the later item overwrites
        // the earlier one and the gap it leaves is caught here.
        for (var i = 0; i < expected; i++)
        {
            if (vectors[i] == null)
                throw new InvalidDataException($"Embedding response lacks the vector of input {i}.");
        }

        return vectors;
    }

    private static void Normalize(float[] v)
    {
        double sumSq = 0;
        for (var i = 0; i < v.Length; i++) sumSq += (double)v[i] * v[i];
        var norm = Math.Sqrt(sumSq);
        // A vector with near-zero length is left as it is, to avoid dividing by zero.
        if (norm <= 1e-12) return;
        var inv = (float)(1.0 / norm);
        for (var i = 0; i < v.Length; i++) v[i] *= inv;
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
