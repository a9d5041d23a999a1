/*
 * Lowercases query text with the invariant culture and returns null or empty input unchanged.
 */
namespace QUALARA.HybridSearch.Services.Embedding;

internal static class EmbeddingQueryNormalizer
{
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return text.ToLowerInvariant();
    }
}
