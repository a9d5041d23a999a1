// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): the HTTP calls to the licence server.
using System.Net.Http.Json;
using System.Text.Json;

namespace QUALARA.Licensing.Services
{
    internal static class LicenseHttp
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

        public static string Url(string serverUrl, string path)
            => string.IsNullOrWhiteSpace(serverUrl) ? null : serverUrl.Trim().TrimEnd('/') + path;

        public static async Task<(int Code, bool Ok, string Body)> PostAsync(string url, object payload, CancellationToken ct)
        {
            using var resp = await Http.PostAsJsonAsync(url, payload, ct);
            return ((int)resp.StatusCode, resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync(ct));
        }

        public static async Task<(int Code, bool Ok, string Body)> GetAsync(string url, CancellationToken ct)
        {
            using var resp = await Http.GetAsync(url, ct);
            return ((int)resp.StatusCode, resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync(ct));
        }

        /// <summary>The server's error text: the JSON "error"/"message" field, else the body itself.</summary>
        public static string ErrorText(int code, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return $"HTTP {code} from the licence server.";
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var name in new[] { "error", "Error", "message", "Message" })
                    {
                        if (doc.RootElement.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
                            return el.GetString();
                    }
                }
            }
            catch (JsonException) { }
            return body.Length > 500 ? body[..500] : body;
        }
    }
}
