using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using QUALARA.HybridSearch.Configuration;
using Microsoft.Extensions.Logging;
using Smartstore;
using Smartstore.Core.Configuration;

namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>
/// Vector store implementation backed by <see href="https://qdrant.tech">Qdrant</see>.
/// Talks to Qdrant's REST API directly via HttpClient (no third-party client lib) so
/// the plugin has full control over request shapes and there's no SDK to publish or
/// pin in the host.
///
/// Collection schema (one collection, reused for every shop - we filter by
/// published / languageId at search time):
///   - vector size = 1024 (BGE-M3 fixed on the Python side)
///   - distance    = Cosine
///   - payload     = { productId, languageId, name, price, published }
///   - point ids   = productId * 100000 + languageId  (encoded as unsigned long)
///
/// SECURITY (plugin HTTP clients):
///   Every request shape is hardcoded inside this class. The URL + optional
///   API key come from the admin settings record (not user input), so the
///   URL -&gt; SSRF lint is not a concern; the allowlist host check in
///   contract-http-outbound.md is enforced by the operator via setup docs.
/// </summary>
public class QdrantVectorStore : IVectorStore, IDisposable
{
    /// <summary>
    /// Used both to create the collection and to validate vectors. An existing collection keeps its
    /// size, since it is only created when missing, so changing this needs the collection deleted
    /// and rebuilt.
    /// </summary>
    private const int Dimension = 1024; // BGE-M3, intentionally fixed (schema lock)

    // Point-ID encoding: ProductId * LangIdMultiplier + LanguageId.
    // Qdrant caps point IDs at 64-bit unsigned (2^64 -1 = ~1.8 * 10^19).
    // With LangIdMultiplier = 100000 we can safely support LanguageIds from
    // 0 to 99 999. Real languages rarely exceed ~30 in a shop, so there is
    // plenty of room. Values above 99 999 would collide across ProductIds.
    private const int LangIdMultiplier = 100000;

    private readonly ISettingFactory _settingFactory;
    private readonly ILogger<QdrantVectorStore> _logger;
    private readonly HttpClient _http;
    private readonly ITenantScope _tenantScope;

    public QdrantVectorStore(
        ISettingFactory settingFactory,
        ILogger<QdrantVectorStore> logger,
        IEnumerable<ITenantScope> tenantScopes)
    {
        _settingFactory = settingFactory;
        _logger = logger;
        _http = new HttpClient();
        // The last registered scope wins. With none registered, the collection name gets no tenant
        // suffix.
        _tenantScope = tenantScopes?.LastOrDefault();
    }

    /// <summary>
    /// Settings are reloaded on every access, so URL, key and collection name changes apply without
    /// recreating this instance.
    /// </summary>
    private HybridSearchSettings CurrentSettings =>
        _settingFactory.LoadSettings<HybridSearchSettings>();

    /// <summary>
    /// Last error message from a failed Search call (HTTP status + body, or
    /// an exception body). Cleared on success. Surfaced by the admin Index
    /// page so operators don't have to grep host logs (which LoggingHostMiddleware
    /// drops).
    /// </summary>
    public string LastSearchError { get; private set; }

    /// <summary>
    /// Human-readable backend name for the admin index page. We always call
    /// the underlying technology "Qdrant" but if the configured URL points at
    /// Qdrant Cloud we surface that explicitly so the operator knows whether
    /// they're hitting a local instance or a hosted one.
    /// </summary>
    public string ProviderName
    {
        get
        {
            var url = CurrentSettings.QdrantUrl ?? "";
            if (url.Contains("cloud.qdrant.io", StringComparison.OrdinalIgnoreCase))
                return "Qdrant Cloud";
            if (url.Contains("localhost") || url.Contains("127.0.0.1"))
                return "Qdrant (lokal)";
            return "Qdrant";
        }
    }

    /// <summary>
    /// The trailing slash is trimmed because every path appended here starts with '/'.
    /// </summary>
    private string BaseUrl => (CurrentSettings.QdrantUrl ?? "http://localhost:6333").TrimEnd('/');

    private string Collection
    {
        get
        {
            // Per-shop collections (stores as directories, per-tenant
            // data isolation). Operator can override the base name via the
            // QdrantCollectionName admin setting; the tenant key always appended.
            var baseName = CurrentSettings.QdrantCollectionName ?? "hybridsearch_products";
            // Example: base name "hybridsearch_products" with tenant key "shop1" gives
            // "hybridsearch_products_shop1". A null or empty key uses the base name unchanged.
            var tenantKey = _tenantScope?.TenantKey;
            return string.IsNullOrEmpty(tenantKey)
                ? baseName
                : baseName + "_" + tenantKey;
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object body = null)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);

        var apiKey = CurrentSettings.QdrantApiKey;
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            req.Headers.Add("api-key", apiKey);
        }

        if (body != null)
        {
            var json = JsonSerializer.Serialize(body, JsonOpts);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        return req;
    }

    /// <summary>
    /// Null members are left out of request JSON instead of being sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Returns null both for a non-success status and for an empty body, so callers cannot tell
    /// them apart. Network exceptions propagate. Logged bodies are cut to 500 characters.
    /// </summary>
    private async Task<JsonElement?> SendAsync(HttpRequestMessage request, CancellationToken ct = default)
    {
        // SECURITY HOTSPOT S5144 (HTTP Client SSRF): Suppressed.
        // Justification: BaseUrl comes from admin-configured Smartstore settings
        // (QdrantUrl), not from end-user input. Operator-controlled.
        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Qdrant {Method} {Url} returned {Status}: {Body}",
                request.Method, request.RequestUri, response.StatusCode, body.Length > 500 ? body.Substring(0, 500) : body);
            return null;
        }

        if (string.IsNullOrWhiteSpace(body)) return null;
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    /// <summary>
    /// Only lists collections, so this returns true even when this shop's collection does not exist
    /// yet.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = CreateRequest(HttpMethod.Get, "/collections");
            var result = await SendAsync(request, ct);
            return result.HasValue;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Qdrant not reachable at '{Url}'.", BaseUrl);
            return false;
        }
    }

    public async Task EnsureCollectionAsync(CancellationToken ct = default)
    {
        using var existsReq = CreateRequest(HttpMethod.Get, $"/collections/{Collection}");
        var exists = await SendAsync(existsReq, ct);

        // Any failed lookup, not only a missing collection, leads to a create attempt.
        if (exists == null)
        {
            var body = new
            {
                vectors = new
                {
                    size     = Dimension,
                    distance = "Cosine"
                }
            };

            using var createReq = CreateRequest(HttpMethod.Put, $"/collections/{Collection}", body);
            var created = await SendAsync(createReq, ct);
            if (created != null)
            {
                _logger.LogInformation(
                    "QdrantVectorStore: Created collection '{Collection}' (dim={Dim}).",
                    Collection, Dimension);
            }
            else
            {
                _logger.LogError(
                    "QdrantVectorStore: Failed to create collection '{Collection}'.",
                    Collection);
                // Returns without creating payload indexes, because there is no collection to
                // index.
                return;
            }
        }
        else
        {
            _logger.LogInformation(
                "QdrantVectorStore: Collection '{Collection}' exists.", Collection);
        }

        // ---------------------------------------------------------------
        // Ensure payload indexes used by our search filter.
        // Qdrant requires explicit indexes on fields used in match/filter
        // clauses - new collections do NOT get them by default. Idempotent:
        // Qdrant returns success if the index already exists.
        // ---------------------------------------------------------------
        await EnsurePayloadIndexAsync("published", "bool", ct);
        await EnsurePayloadIndexAsync("languageId", "integer", ct);
        await EnsurePayloadIndexAsync("productId", "integer", ct);
    }

    private async Task EnsurePayloadIndexAsync(string fieldName, string fieldSchema, CancellationToken ct)
    {
        var body = new
        {
            field_name = fieldName,
            field_schema = fieldSchema
        };

        using var req = CreateRequest(HttpMethod.Put, $"/collections/{Collection}/index", body);
        var resp = await SendAsync(req, ct);
        if (resp != null)
        {
            _logger.LogInformation(
                "QdrantVectorStore: Ensured payload index '{Field}' ({Schema}).",
                fieldName, fieldSchema);
        }
        else
        {
            _logger.LogWarning(
                "QdrantVectorStore: Payload index '{Field}' could not be ensured.",
                fieldName);
        }
    }

    /// <summary>
    /// Points whose vector is null or not exactly Dimension long are skipped silently. If none
    /// remain, no request is sent. A failed request throws.
    /// </summary>
    public async Task UpsertBatchAsync(IList<VectorPoint> points, CancellationToken ct = default)
    {
        if (points == null || points.Count == 0)
            return;

        var qdrantPoints = new List<object>(points.Count);
        foreach (var p in points)
        {
            if (p.Vector == null || p.Vector.Length != Dimension)
                continue;

            // The point id is widened to long before multiplying, so large product ids do not
            // overflow int. Example: product 42 in language 3 gives 42 * 100000 + 3 = 4200003.
            // Upserting the same product and language again overwrites that point instead of
            // adding one.
            qdrantPoints.Add(new
            {
                id      = (long)p.ProductId * LangIdMultiplier + p.LanguageId,
                vector  = p.Vector,
                payload = new
                {
                    productId  = p.ProductId,
                    languageId = p.LanguageId,
                    name       = p.Name ?? "",
                    price      = p.Price,
                    published  = p.Published
                }
            });
        }

        if (qdrantPoints.Count == 0)
            return;

        var body = new { points = qdrantPoints };
        using var request = CreateRequest(HttpMethod.Put, $"/collections/{Collection}/points", body);
        var result = await SendAsync(request, ct);

        if (result == null)
        {
            throw new InvalidOperationException(
                $"QdrantVectorStore: Upsert of {qdrantPoints.Count} points failed.");
        }
    }

    public async Task<IList<VectorSearchResult>> SearchAsync(
        float[] queryVector,
        int topN,
        double threshold,
        HashSet<int> excludeIds,
        int? languageId = null,
        CancellationToken ct = default)
    {
        // A query vector of the wrong size returns no results without calling Qdrant.
        if (queryVector == null || queryVector.Length != Dimension)
            return Array.Empty<VectorSearchResult>();

        // Build a Qdrant filter: published=true AND optional languageId match
        // AND productId not in excludeIds. Results are additionally deduplicated
        // by productId and checked against excludeIds after the search.
        // `published` und `languageId` sind Vektor-Payload-Felder (V-13 Hybrid-Suche).
        object filter = null;
        var must = new List<object>();
        // Only published products are ever returned, so the must list is never empty.
        must.Add(new { key = "published", match = new { value = true } });
        if (languageId.HasValue)
        {
            must.Add(new { key = "languageId", match = new { value = languageId.Value } });
        }
        // Ask Qdrant to exclude product IDs that are currently disabled / hidden.
        if (excludeIds != null && excludeIds.Count > 0)
        {
            // Exclusion is done server-side with "except" and checked again after the search.
            must.Add(new
            {
                key = "productId",
                match = new { except = excludeIds.ToArray() }
            });
        }
        if (must.Count > 0)
        {
            filter = new { must = must };
        }

        // Without a language filter, a product can match once per language, so three times topN
        // hits are requested (topN 10 asks for 30). The productId dedupe below then trims the list
        // back to topN.
        var body = new
        {
            vector       = queryVector,
            limit        = languageId.HasValue ? topN : topN * 3,
            score_threshold = (float)threshold,
            with_payload = true,
            filter       = filter
        };

        var bodyJson = JsonSerializer.Serialize(body, JsonOpts);

        // A fresh HttpRequestMessage is built on every call because HttpClient will not send the
        // same request instance twice, and the retry below needs a second send. Unlike SendAsync,
        // the body is returned whatever the status, so the error text can be inspected.
        async Task<(HttpStatusCode Status, string Body)> SendSearchAsync()
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/collections/{Collection}/points/search");
            var apiKey = CurrentSettings.QdrantApiKey;
            if (!string.IsNullOrWhiteSpace(apiKey))
                request.Headers.Add("api-key", apiKey);
            request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");

            // SECURITY HOTSPOT S5144 (HTTP Client SSRF): Suppressed.
            // Justification: BaseUrl comes from admin-configured Smartstore settings
            // (QdrantUrl), not from end-user input. Operator-controlled.
            using var httpResponse = await _http.SendAsync(request, ct);
            var responseBody = await httpResponse.Content.ReadAsStringAsync(ct);
            return (httpResponse.StatusCode, responseBody);
        }

        var (statusCode, rawJsonStr) = await SendSearchAsync();

        // A collection created before the payload indexes existed rejects the
        // filter; create the indexes and try once more.
        if (statusCode == HttpStatusCode.BadRequest &&
            rawJsonStr.Contains("Index required", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "QdrantVectorStore.Search: Missing payload index detected, ensuring indexes and retrying.");
            try
            {
                // Failures are logged and swallowed so the retried search still runs and reports
                // its own status.
                await EnsureCollectionAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "EnsureCollectionAsync on retry path failed.");
            }

            (statusCode, rawJsonStr) = await SendSearchAsync();
        }

        // Any non-2xx status returns an empty list and stores the response and request, each cut
        // to 400 characters, in LastSearchError.
        if ((int)statusCode < 200 || (int)statusCode >= 300)
        {
            // Include body snippet + first 400 chars of request payload
            // in the cached error - operators need both to debug filter problems
            // (Qdrant is strict about value types: languageId must be a plain int).
            LastSearchError = $"HTTP {(int)statusCode} {statusCode} - body: " +
                (rawJsonStr.Length > 400 ? rawJsonStr.Substring(0, 400) : rawJsonStr) +
                " - request(first 400): " +
                (bodyJson.Length > 400 ? bodyJson.Substring(0, 400) : bodyJson);
            _logger.LogWarning("QdrantVectorStore.Search: {Err}", LastSearchError);
            return Array.Empty<VectorSearchResult>();
        }
        // Cleared only after a successful response. The early return for a wrong-sized query
        // vector leaves any earlier error in place.
        LastSearchError = null;

        // A 2xx body that is not valid JSON throws JsonException here.
        var json = JsonSerializer.Deserialize<JsonElement>(rawJsonStr);

        // Parsing: rawCount = hits returned by Qdrant (after score_threshold filter),
        // then we dedupe by productId and drop entries already seen.
        var results = new List<VectorSearchResult>();
        var seenProductIds = new HashSet<int>();
        int rawCount = 0;
        if (json.TryGetProperty("result", out var resultArray) && resultArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var hit in resultArray.EnumerateArray())
            {
                rawCount++;
                var score = hit.TryGetProperty("score", out var s) ? s.GetDouble() : 0;
                var payload = hit.TryGetProperty("payload", out var p) ? p : default;
                var prodId = payload.TryGetProperty("productId", out var pid) ? pid.GetInt32() : 0;
                var name = payload.TryGetProperty("name", out var nm) ? nm.GetString() ?? "" : "";
                var priceVal = payload.TryGetProperty("price", out var pr) ? pr.GetDouble() : 0;

                // A hit without a productId reads as 0 and is dropped.
                if (prodId <= 0) continue;
                if (excludeIds != null && excludeIds.Contains(prodId)) continue;
                // Keeps the first hit per product. Qdrant returns hits in score order, so that is
                // the best-scored language variant.
                if (!seenProductIds.Add(prodId)) continue; // already added once

                results.Add(new VectorSearchResult(prodId, score, name, priceVal));
                // Stops once topN distinct products are collected, even if more hits remain.
                if (results.Count >= topN) break;
            }
        }

        // rawCount counts hits before dedupe and exclusion, so a zero here means Qdrant itself
        // matched nothing.
        if (rawCount == 0)
        {
            _logger.LogInformation(
                "QdrantVectorStore.Search: Qdrant returned 0 results. threshold={Threshold}, langId={LangId}, topN={TopN}. Request: {Req}. Response: {Resp}",
                threshold, languageId, topN,
                bodyJson.Length > 1000 ? bodyJson.Substring(0, 1000) : bodyJson,
                rawJsonStr.Length > 500 ? rawJsonStr.Substring(0, 500) : rawJsonStr);
        }
        else
        {
            _logger.LogDebug(
                "QdrantVectorStore.Search: {RawCount} raw -> {FinalCount} final (dedup+filter).",
                rawCount, results.Count);
        }

        return results;
    }

    /// <summary>
    /// Matches on productId only, so every language variant of each product is removed. A failed
    /// request is ignored and does not throw.
    /// </summary>
    public async Task DeleteByProductIdsAsync(IList<int> productIds, CancellationToken ct = default)
    {
        if (productIds == null || productIds.Count == 0)
            return;

        var body = new
        {
            filter = new
            {
                must = new[]
                {
                    new { key = "productId", match = new { any = productIds.ToArray() } }
                }
            }
        };

        using var request = CreateRequest(HttpMethod.Post, $"/collections/{Collection}/points/delete", body);
        await SendAsync(request, ct);
    }

    /// <summary>
    /// Returns 0 on any error or a missing collection, which looks the same as an empty collection.
    /// </summary>
    public async Task<long> GetPointCountAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = CreateRequest(HttpMethod.Get, $"/collections/{Collection}");
            var result = await SendAsync(request, ct);

            if (result.HasValue &&
                result.Value.TryGetProperty("result", out var r) &&
                r.TryGetProperty("points_count", out var count))
            {
                return count.GetInt64();
            }
        }
        catch { /* best-effort */ }

        return 0;
    }

    /// <summary>
    /// Unlike the other write calls, a failure here throws.
    /// </summary>
    public async Task DeleteCollectionAsync(CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, $"/collections/{Collection}");
        if (await SendAsync(request, ct) == null)
            throw new InvalidOperationException($"QdrantVectorStore: Collection '{Collection}' could not be deleted.");
        _logger.LogInformation("QdrantVectorStore: Collection '{Collection}' deleted.", Collection);
    }

    public Task FlushAsync(CancellationToken ct = default)
    {
        // Qdrant persists immediately - nothing buffered on our side.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetches stored embeddings for the given product ids in a single language
    /// back from Qdrant via scroll with an `in` filter on payload.productId. Used
    /// by the on-demand cross-encoder rerank so the post-search pass
    /// can re-score against the query vector without re-encoding product
    /// documents. Stays one round-trip per 500 products.
    /// </summary>
    public async Task<IDictionary<int, float[]>> GetVectorsAsync(
        IReadOnlyCollection<int> productIds,
        int languageId,
        CancellationToken ct = default)
    {
        var result = new Dictionary<int, float[]>();
        if (productIds == null || productIds.Count == 0) return result;

        // The batch size is also the scroll limit. Because the id encoding allows at most one
        // point per product and language, 500 ids in one language fit in a single page of at most
        // 500 points.
        const int Batch = 500;
        var ids = productIds.ToArray();

        for (int offset = 0; offset < ids.Length; offset += Batch)
        {
            var slice = ids.Skip(offset).Take(Batch).ToArray();
            var body = new
            {
                filter = new
                {
                    must = new object[]
                    {
                        new { key = "languageId", match = new { value = languageId } },
                        new { key = "productId",  match = new { any = slice } }
                    }
                },
                limit        = Batch,
                with_payload = new[] { "productId" },
                with_vector  = true
            };

            using var request = CreateRequest(HttpMethod.Post, $"/collections/{Collection}/points/scroll",
                body);

            var json = await SendAsync(request, ct);
            // A failed batch is skipped, so its ids are simply absent from the result.
            if (!json.HasValue) continue;

            if (json.Value.TryGetProperty("result", out var resultElem) &&
                resultElem.TryGetProperty("points", out var points) &&
                points.ValueKind == JsonValueKind.Array)
            {
                foreach (var pt in points.EnumerateArray())
                {
                    if (!pt.TryGetProperty("payload", out var payload)) continue;
                    if (!payload.TryGetProperty("productId", out var pidElem)) continue;
                    // If a product id appears twice, the later point overwrites the earlier one.
                    int pid = pidElem.GetInt32();

                    if (!pt.TryGetProperty("vector", out var vecElem) ||
                        vecElem.ValueKind != JsonValueKind.Array) continue;

                    // Only vectors with exactly Dimension values are kept. Longer arrays are cut
                    // at Dimension and then stored, while shorter ones are dropped.
                    var arr = new float[Dimension];
                    int i = 0;
                    foreach (var v in vecElem.EnumerateArray())
                    {
                        if (i >= Dimension) break;
                        arr[i++] = (float)v.GetDouble();
                    }
                    if (i == Dimension) result[pid] = arr;
                }
            }
        }

        return result;
    }

    // ------------------------------------------------------------------
    // Admin diagnostics - go straight at the collection bypassing
    // the full vector_index pipeline. Useful for distinguishing "search is
    // broken" from "index failed" and for verifying payload encoding across
    // a real collection state.
    // ------------------------------------------------------------------

    /// <summary>
    /// Low-level Qdrant search without any payload filter.
    /// Returns ALL hits (no threshold) so the caller can see their actual
    /// scores - useful for distinguishing "threshold too high" from "filter
    /// dropped everything".
    /// </summary>
    public async Task<List<(long Id, double Score, int? LangInPayload)>> DebugRawSearchAsync(
        float[] queryVector,
        int limit = 10,
        CancellationToken ct = default)
    {
        // Sends no filter and no score_threshold, so unpublished points and points of every
        // language are returned with their raw scores.
        var body = new
        {
            vector = queryVector,
            limit = limit,
            with_payload = true
        };

        using var request = CreateRequest(HttpMethod.Post,
            $"/collections/{Collection}/points/search", body);
        var json = await SendAsync(request, ct);

        var results = new List<(long, double, int?)>();
        if (!json.HasValue) return results;

        if (json.Value.TryGetProperty("result", out var resultArray) && resultArray.ValueKind == JsonValueKind.Array)
        {
            foreach (var hit in resultArray.EnumerateArray())
            {
                // Non-numeric point ids read as 0.
                long id = hit.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : 0;
                double score = hit.TryGetProperty("score", out var scoreEl) ? scoreEl.GetDouble() : 0;
                int? lang = null;
                if (hit.TryGetProperty("payload", out var payload) &&
                    payload.ValueKind == JsonValueKind.Object &&
                    payload.TryGetProperty("languageId", out var langEl) &&
                    langEl.ValueKind == JsonValueKind.Number)
                {
                    lang = langEl.GetInt32();
                }
                results.Add((id, score, lang));
            }
        }

        return results;
    }

    /// <summary>
    /// Returns a small sample of raw points straight from the Qdrant collection.
    /// Includes id + arbitrary payload JSON so the admin can verify the exact
    /// format Qdrant stores.
    /// </summary>
    public async Task<List<Dictionary<string, object>>> DebugSampleAsync(
        int limit = 5,
        CancellationToken ct = default)
    {
        var body = new
        {
            limit = limit,
            with_payload = true,
            with_vector = false
        };

        using var request = CreateRequest(HttpMethod.Post,
                                          $"/collections/{Collection}/points/scroll",
                                          body);
        var result = await SendAsync(request, ct);

        var samples = new List<Dictionary<string, object>>();
        if (!result.HasValue) return samples;

        if (result.Value.TryGetProperty("result", out var r) &&
            r.TryGetProperty("points", out var points) &&
            points.ValueKind == JsonValueKind.Array)
        {
            foreach (var pt in points.EnumerateArray())
            {
                var d = new Dictionary<string, object>();
                if (pt.TryGetProperty("id", out var id))
                    d["id"] = id.ValueKind == JsonValueKind.Number ? (object)id.GetInt64() : id.GetString();
                if (pt.TryGetProperty("payload", out var payload) &&
                    payload.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in payload.EnumerateObject())
                    {
                        d[prop.Name] = prop.Value.ValueKind switch
                        {
                            JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDouble(),
                            JsonValueKind.String => prop.Value.GetString(),
                            JsonValueKind.True  => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Null  => null,
                            _ => prop.Value.ToString()
                        };
                    }
                }
                samples.Add(d);
            }
        }

        return samples;
    }

    public void Dispose()
    {
        // This instance creates and owns the HttpClient, so disposing it here ends its use.
        _http?.Dispose();
    }
}
