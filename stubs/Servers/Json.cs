// Shared JSON helpers for the outside-server stand-ins (DeepL, licence server, Qdrant, embeddings).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Servers;

internal static class Json
{
    /// <summary>Property names are written exactly as given (no camelCase policy).</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = null,
        DictionaryKeyPolicy = null,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // '<', '>' and quotes stay readable, as DeepL sends them
    };

    public static IResult Send(object body, int status = 200) =>
        Results.Json(body, Options, "application/json", status);

    /// <summary>Reads the request body as JSON; null when empty, throws BadJsonException when malformed.</summary>
    public static async Task<JsonNode> ReadBodyAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            return JsonNode.Parse(text);
        }
        catch (JsonException ex)
        {
            throw new BadJsonException(ex.Message);
        }
    }

    /// <summary>A JSON string, number or bool as text ("1", "true", "html"); null otherwise.</summary>
    public static string Scalar(JsonNode node)
    {
        if (node is not JsonValue v) return null;
        return v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number => v.ToJsonString(),
            _ => null
        };
    }
}

internal sealed class BadJsonException(string message) : Exception(message);
