// Stand-in for the Qdrant REST API (prefix /qdrant), covering the calls QdrantVectorStore makes:
// GET /collections, GET|PUT|DELETE /collections/{c}, GET /collections/{c}/exists, PUT /collections/{c}/index,
// PUT /collections/{c}/points (upsert), POST /collections/{c}/points (retrieve by ids),
// POST /collections/{c}/points/{search|scroll|delete|count}.
// In-memory collections, cosine similarity (vectors are normalised on upsert, as Qdrant does), payload
// filters with must/should/must_not of {key, match:{value|any|except|text}}, {key, range}, {has_id}, {is_empty},
// {is_null} and nested filters. Answers {"result":...,"status":"ok","time":0}; errors {"status":{"error":...},"time":0}.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

internal static class QdrantStub
{
    private sealed class Point
    {
        public JsonNode Id;      // number (unsigned) or UUID string, as sent
        public float[] Vector;   // normalised
        public JsonObject Payload;
        public long Version;
    }

    private sealed class Collection
    {
        public int Size;
        public string Distance = "Cosine";
        public readonly Dictionary<string, Point> Points = new();
        public readonly Dictionary<string, string> PayloadSchema = new();
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Collections live only in process memory, so every restart begins with none, whereas Qdrant
    /// keeps its collections on disk.
    /// </summary>
    private static readonly Dictionary<string, Collection> Collections = new();
    private static long _operationId;

    private static IResult Ok(object result) => Json.Send(new { result, status = "ok", time = 0 });
    private static IResult Err(int status, string message) => Json.Send(new { status = new { error = message }, time = 0 }, status);
    private static IResult NotFound(string c) => Err(404, $"Not found: Collection `{c}` doesn't exist!");

    private static IResult Op(HttpRequest req, long? operationId = null)
    {
        var wait = req.Query["wait"].ToString();
        var status = string.Equals(wait, "true", StringComparison.OrdinalIgnoreCase) ? "completed" : "acknowledged";
        return Ok(new { operation_id = operationId ?? Interlocked.Increment(ref _operationId), status });
    }

    public static void Map(WebApplication app)
    {
        app.MapGet("/qdrant", () => Json.Send(new { title = "qdrant - vector search engine (stand-in)", version = "1.12.0" }));
        app.MapGet("/qdrant/healthz", () => Results.Text("healthz check passed"));

        app.MapGet("/qdrant/collections", () =>
        {
            lock (Gate)
                return Ok(new { collections = Collections.Keys.OrderBy(k => k).Select(k => new { name = k }).ToArray() });
        });

        app.MapGet("/qdrant/collections/{name}/exists", (string name) =>
        {
            lock (Gate) return Ok(new { exists = Collections.ContainsKey(name) });
        });

        app.MapGet("/qdrant/collections/{name}", (string name) =>
        {
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                // Each indexed field's points entry here is the collection's total point count,
                // while Qdrant counts only the points that carry that field.
                var schema = c.PayloadSchema.ToDictionary(kv => kv.Key, kv => (object)new { data_type = kv.Value, points = c.Points.Count });
                // The status, optimizer status, zero indexed vectors and single segment are fixed
                // values, and vectors_count just mirrors points_count, whereas Qdrant reports the
                // collection's live state.
                return Ok(new
                {
                    status = "green",
                    optimizer_status = "ok",
                    vectors_count = c.Points.Count,
                    indexed_vectors_count = 0,
                    points_count = c.Points.Count,
                    segments_count = 1,
                    config = new { @params = new { vectors = new { size = c.Size, distance = c.Distance } } },
                    payload_schema = schema
                });
            }
        });

        app.MapPut("/qdrant/collections/{name}", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            var vectors = body?["vectors"] as JsonObject;
            int size = vectors?["size"] is JsonValue sv && sv.TryGetValue<int>(out var sz) ? sz : 0;
            if (size <= 0) return Err(400, "Wrong input: 'vectors.size' (a positive integer) is required");
            var distance = Json.Scalar(vectors["distance"]) ?? "Cosine";
            lock (Gate)
            {
                if (Collections.ContainsKey(name)) return Err(409, $"Wrong input: Collection `{name}` already exists!");
                Collections[name] = new Collection { Size = size, Distance = distance };
            }
            return Ok(true);
        });

        app.MapDelete("/qdrant/collections/{name}", (string name) =>
        {
            lock (Gate) return Ok(Collections.Remove(name));
        });

        app.MapPut("/qdrant/collections/{name}/index", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            var field = Json.Scalar(body?["field_name"]);
            if (string.IsNullOrEmpty(field)) return Err(400, "Wrong input: 'field_name' is required");
            var schemaNode = body["field_schema"];
            var schema = Json.Scalar(schemaNode) ?? Json.Scalar((schemaNode as JsonObject)?["type"]) ?? "keyword";
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                c.PayloadSchema[field] = schema;
            }
            return Op(req);
        });

        app.MapPut("/qdrant/collections/{name}/points", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;

            // Either {"points":[{id,vector,payload}]} or {"batch":{"ids":[],"vectors":[],"payloads":[]}}.
            var incoming = new List<(JsonNode Id, JsonNode Vector, JsonNode Payload)>();
            if (body?["points"] is JsonArray pts)
                foreach (var p in pts)
                    incoming.Add((p?["id"], p?["vector"], p?["payload"]));
            else if (body?["batch"] is JsonObject batch && batch["ids"] is JsonArray ids)
                for (int i = 0; i < ids.Count; i++)
                    incoming.Add((ids[i], (batch["vectors"] as JsonArray)?[i], (batch["payloads"] as JsonArray)?[i]));
            else
                return Err(400, "Wrong input: expected 'points' or 'batch'");

            long version;
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                var prepared = new List<Point>();
                foreach (var (idNode, vecNode, payloadNode) in incoming)
                {
                    var key = IdKey(idNode);
                    if (key == null) return Err(400, "Wrong input: point id must be an unsigned integer or a UUID");
                    var vec = ReadVector(vecNode);
                    if (vec == null) return Err(400, "Wrong input: point vector must be an array of numbers");
                    if (vec.Length != c.Size)
                        return Err(400, $"Wrong input: Vector dimension error: expected dim: {c.Size}, got {vec.Length}");
                    prepared.Add(new Point
                    {
                        Id = idNode.DeepClone(),
                        Vector = c.Distance.Equals("Cosine", StringComparison.OrdinalIgnoreCase) ? Normalise(vec) : vec,
                        Payload = payloadNode as JsonObject is { } po ? (JsonObject)po.DeepClone() : new JsonObject(),
                    });
                }
                version = Interlocked.Increment(ref _operationId);
                foreach (var p in prepared)
                {
                    p.Version = version;
                    c.Points[IdKey(p.Id)] = p;
                }
            }
            return Op(req, version);
        });

        // Retrieve points by id.
        app.MapPost("/qdrant/collections/{name}/points", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            var withPayload = body?["with_payload"] ?? JsonValue.Create(true);
            var withVector = body?["with_vector"] ?? body?["with_vectors"];
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                var found = ((body?["ids"] as JsonArray) ?? new JsonArray())
                    .Select(IdKey).Where(k => k != null && c.Points.ContainsKey(k))
                    .Select(k => Render(c.Points[k], null, withPayload, withVector)).ToArray();
                return Ok(found);
            }
        });

        app.MapPost("/qdrant/collections/{name}/points/search", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            var vecNode = body?["vector"];
            // The vector name is dropped and only the bare vector is used, since collections here
            // have one unnamed vector; Qdrant searches the named vector that the request picks.
            if (vecNode is JsonObject named) vecNode = named["vector"]; // {"name":..., "vector":[...]}
            var query = ReadVector(vecNode);
            if (query == null) return Err(400, "Wrong input: 'vector' is required");
            int limit = Int(body["limit"], 10);
            int offset = Int(body["offset"], 0);
            double? threshold = body["score_threshold"] is JsonValue tv && tv.TryGetValue<double>(out var t) ? t : null;
            var withPayload = body["with_payload"];
            var withVector = body["with_vector"] ?? body["with_vectors"];
            var filter = body["filter"] as JsonObject;

            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                if (query.Length != c.Size)
                    return Err(400, $"Wrong input: Vector dimension error: expected dim: {c.Size}, got {query.Length}");
                // Every distance other than Cosine is scored by a raw dot product, with higher
                // scores first. Euclid or Manhattan collections therefore rank differently here
                // than in Qdrant, which puts the smallest distance first for those.
                var q = c.Distance.Equals("Cosine", StringComparison.OrdinalIgnoreCase) ? Normalise(query) : query;
                var hits = c.Points.Values
                    .Where(p => Matches(filter, p))
                    .Select(p => (Point: p, Score: Dot(q, p.Vector)))
                    .Where(h => threshold == null || h.Score >= threshold.Value)
                    .OrderByDescending(h => h.Score)
                    .ThenBy(h => IdKey(h.Point.Id), IdComparer)
                    .Skip(offset).Take(limit)
                    .Select(h => Render(h.Point, h.Score, withPayload, withVector))
                    .ToArray();
                return Ok(hits);
            }
        });

        app.MapPost("/qdrant/collections/{name}/points/scroll", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            int limit = Int(body?["limit"], 10);
            var offsetKey = body?["offset"] is JsonNode on ? IdKey(on) : null;
            var withPayload = body?["with_payload"] ?? JsonValue.Create(true);
            var withVector = body?["with_vector"] ?? body?["with_vectors"];
            var filter = body?["filter"] as JsonObject;
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                var ordered = c.Points.Values
                    .Where(p => Matches(filter, p))
                    .OrderBy(p => IdKey(p.Id), IdComparer)
                    .Where(p => offsetKey == null || IdComparer.Compare(IdKey(p.Id), offsetKey) >= 0)
                    .Take(limit + 1)
                    .ToList();
                var page = ordered.Take(limit).Select(p => Render(p, null, withPayload, withVector)).ToArray();
                var next = ordered.Count > limit ? ordered[limit].Id.DeepClone() : null;
                return Ok(new { points = page, next_page_offset = next });
            }
        });

        app.MapPost("/qdrant/collections/{name}/points/delete", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                if (body?["points"] is JsonArray ids)
                {
                    foreach (var k in ids.Select(IdKey).Where(k => k != null)) c.Points.Remove(k);
                }
                else if (body?["filter"] is JsonObject filter)
                {
                    foreach (var k in c.Points.Where(kv => Matches(filter, kv.Value)).Select(kv => kv.Key).ToList())
                        c.Points.Remove(k);
                }
                else return Err(400, "Wrong input: expected 'points' or 'filter'");
            }
            return Op(req);
        });

        app.MapPost("/qdrant/collections/{name}/points/count", async (string name, HttpRequest req) =>
        {
            var (body, bad) = await ReadObjectAsync(req);
            if (bad != null) return bad;
            var filter = body?["filter"] as JsonObject;
            lock (Gate)
            {
                if (!Collections.TryGetValue(name, out var c)) return NotFound(name);
                return Ok(new { count = c.Points.Values.Count(p => Matches(filter, p)) });
            }
        });
    }

    // ---- request helpers -------------------------------------------------------------------------

    private static async Task<(JsonObject Body, IResult Bad)> ReadObjectAsync(HttpRequest req)
    {
        try
        {
            var node = await Json.ReadBodyAsync(req);
            if (node != null && node is not JsonObject) return (null, Err(400, "Format error in JSON body: expected an object"));
            return ((JsonObject)node, null);
        }
        catch (BadJsonException ex)
        {
            return (null, Err(400, "Format error in JSON body: " + ex.Message));
        }
    }

    private static int Int(JsonNode n, int fallback) =>
        n is JsonValue v && v.TryGetValue<long>(out var l) ? (int)Math.Clamp(l, 0, int.MaxValue)
        : n is JsonValue d && d.TryGetValue<double>(out var dd) ? (int)dd : fallback;

    /// <summary>Canonical id text: decimal for numbers, lower-case for UUIDs; null if invalid.</summary>
    private static string IdKey(JsonNode n)
    {
        if (n is not JsonValue v) return null;
        if (v.GetValueKind() == JsonValueKind.Number)
            return ulong.TryParse(v.ToJsonString(), out var u) ? u.ToString() : null;
        if (v.GetValueKind() == JsonValueKind.String)
        {
            var s = v.GetValue<string>();
            if (Guid.TryParse(s, out var g)) return g.ToString("D");
            return ulong.TryParse(s, out var u2) ? u2.ToString() : null;
        }
        return null;
    }

    /// <summary>Numeric ids first in numeric order, then UUIDs in text order.</summary>
    private static readonly Comparer<string> IdComparer = Comparer<string>.Create((a, b) =>
    {
        bool an = ulong.TryParse(a, out var ua), bn = ulong.TryParse(b, out var ub);
        if (an && bn) return ua.CompareTo(ub);
        if (an != bn) return an ? -1 : 1;
        return string.CompareOrdinal(a, b);
    });

    private static float[] ReadVector(JsonNode n)
    {
        if (n is not JsonArray arr) return null;
        var v = new float[arr.Count];
        for (int i = 0; i < arr.Count; i++)
        {
            if (arr[i] is not JsonValue x || !x.TryGetValue<double>(out var d)) return null;
            v[i] = (float)d;
        }
        return v;
    }

    private static float[] Normalise(float[] v)
    {
        double norm = Math.Sqrt(v.Sum(x => (double)x * x));
        return norm > 0 ? v.Select(x => (float)(x / norm)).ToArray() : (float[])v.Clone();
    }

    private static double Dot(float[] a, float[] b)
    {
        double s = 0;
        for (int i = 0; i < a.Length; i++) s += (double)a[i] * b[i];
        return s;
    }

    private static JsonObject Render(Point p, double? score, JsonNode withPayload, JsonNode withVector)
    {
        var o = new JsonObject { ["id"] = p.Id.DeepClone(), ["version"] = p.Version };
        if (score.HasValue) o["score"] = score.Value;
        var payload = SelectPayload(p.Payload, withPayload);
        if (payload != null) o["payload"] = payload;
        if (withVector is JsonValue wv && wv.TryGetValue<bool>(out var b) && b)
            o["vector"] = new JsonArray(p.Vector.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
        return o;
    }

    /// <summary>with_payload: true/false, ["field", ...], or {"include":[...]} / {"exclude":[...]}.</summary>
    private static JsonObject SelectPayload(JsonObject payload, JsonNode withPayload)
    {
        switch (withPayload)
        {
            case JsonValue v when v.TryGetValue<bool>(out var b):
                return b ? (JsonObject)payload.DeepClone() : null;
            case JsonArray fields:
                return Pick(payload, fields.Select(Json.Scalar).ToHashSet(), include: true);
            case JsonObject sel when sel["include"] is JsonArray inc:
                return Pick(payload, inc.Select(Json.Scalar).ToHashSet(), include: true);
            case JsonObject sel when sel["exclude"] is JsonArray exc:
                return Pick(payload, exc.Select(Json.Scalar).ToHashSet(), include: false);
            default:
                return null;
        }
    }

    private static JsonObject Pick(JsonObject payload, HashSet<string> keys, bool include)
    {
        var o = new JsonObject();
        foreach (var kv in payload)
            if (keys.Contains(kv.Key) == include) o[kv.Key] = kv.Value?.DeepClone();
        return o;
    }

    // ---- filters ---------------------------------------------------------------------------------

    private static bool Matches(JsonObject filter, Point p)
    {
        if (filter == null) return true;
        if (filter["must"] is JsonNode must && !Conditions(must).All(c => Condition(c, p))) return false;
        if (filter["should"] is JsonNode should)
        {
            var list = Conditions(should).ToList();
            if (list.Count > 0 && !list.Any(c => Condition(c, p))) return false;
        }
        if (filter["must_not"] is JsonNode mustNot && Conditions(mustNot).Any(c => Condition(c, p))) return false;
        return true;
    }

    private static IEnumerable<JsonObject> Conditions(JsonNode n) =>
        n is JsonArray a ? a.OfType<JsonObject>() : n is JsonObject o ? new[] { o } : Array.Empty<JsonObject>();

    private static bool Condition(JsonObject c, Point p)
    {
        if (c.ContainsKey("must") || c.ContainsKey("should") || c.ContainsKey("must_not"))
            return Matches(c, p);
        if (c["has_id"] is JsonArray hasId)
            return hasId.Select(IdKey).Contains(IdKey(p.Id));
        if (c["is_empty"] is JsonObject isEmpty)
        {
            var vals = Values(p.Payload, Json.Scalar(isEmpty["key"])).ToList();
            return vals.Count == 0 || vals.All(v => v == null);
        }
        if (c["is_null"] is JsonObject isNull)
            return Values(p.Payload, Json.Scalar(isNull["key"]), flattenArrays: false).Any(v => v == null);

        var key = Json.Scalar(c["key"]);
        if (key == null) return false;
        var values = Values(p.Payload, key).Where(v => v != null).ToList();

        if (c["match"] is JsonObject match)
        {
            if (match.TryGetPropertyValue("value", out var value))
                return values.Any(v => Same(v, value));
            if (match["any"] is JsonArray any)
                return values.Any(v => any.Any(a => Same(v, a)));
            if (match["except"] is JsonArray except)
                return values.Any(v => !except.Any(e => Same(v, e)));
            if (Json.Scalar(match["text"]) is string text)
                return values.Any(v => Json.Scalar(v)?.Contains(text, StringComparison.Ordinal) == true);
            return false;
        }
        if (c["range"] is JsonObject range)
        {
            return values.Any(v =>
            {
                if (v is not JsonValue jv || !jv.TryGetValue<double>(out var d)) return false;
                bool Check(string op, Func<double, double, bool> f) =>
                    range[op] is not JsonValue r || !r.TryGetValue<double>(out var bound) || f(d, bound);
                return Check("gt", (x, y) => x > y) && Check("gte", (x, y) => x >= y)
                    && Check("lt", (x, y) => x < y) && Check("lte", (x, y) => x <= y);
            });
        }
        return false;
    }

    /// <summary>Payload values at a dotted key path ("a.b", "a[].b"); array values are flattened.</summary>
    private static IEnumerable<JsonNode> Values(JsonObject payload, string key, bool flattenArrays = true)
    {
        if (string.IsNullOrEmpty(key)) yield break;
        IEnumerable<JsonNode> current = new JsonNode[] { payload };
        foreach (var rawPart in key.Split('.'))
        {
            var part = rawPart.EndsWith("[]") ? rawPart[..^2] : rawPart;
            var next = new List<JsonNode>();
            foreach (var node in current)
            {
                var objs = node is JsonArray arr ? arr.OfType<JsonObject>() : node is JsonObject obj ? new[] { obj } : Enumerable.Empty<JsonObject>();
                foreach (var o in objs)
                    if (o.TryGetPropertyValue(part, out var child)) next.Add(child);
            }
            current = next;
        }
        foreach (var v in current)
        {
            if (flattenArrays && v is JsonArray a) { foreach (var x in a) yield return x; }
            else yield return v;
        }
    }

    /// <summary>Equality of a payload value and a match value: bool vs bool, integer vs integer, string vs string.</summary>
    private static bool Same(JsonNode payloadValue, JsonNode matchValue)
    {
        if (payloadValue is not JsonValue a || matchValue is not JsonValue b) return false;
        var ka = a.GetValueKind();
        var kb = b.GetValueKind();
        if (ka is JsonValueKind.True or JsonValueKind.False)
            return kb is JsonValueKind.True or JsonValueKind.False && ka == kb;
        if (ka == JsonValueKind.Number && kb == JsonValueKind.Number)
            return a.TryGetValue<double>(out var x) && b.TryGetValue<double>(out var y) && x == y;
        if (ka == JsonValueKind.String && kb == JsonValueKind.String)
            return a.GetValue<string>() == b.GetValue<string>();
        return false;
    }
}
