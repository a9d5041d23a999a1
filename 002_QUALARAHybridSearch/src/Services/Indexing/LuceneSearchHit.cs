/*
 * Wraps a stored Lucene document and its score, reading typed field values by name with fallbacks
 * such as 0, null or default DateTime when a field is absent.
 */
using Lucene.Net.Documents;
using Smartstore.Core.Search;

namespace QUALARA.HybridSearch.Services.Indexing;

/// <summary>
/// Hit implementation for Lucene queries.
/// </summary>
public class LuceneSearchHit : ISearchHit
{
    private readonly Document _doc;

    public LuceneSearchHit(Document doc, float score)
    {
        _doc = doc;
        Score = score;
    }

    public int EntityId => GetInt("id");

    public float Score { get; }

    public int GetInt(string name) => _doc.GetField(name)?.GetInt32Value() ?? 0;

    public double GetDouble(string name) => _doc.GetField(name)?.GetDoubleValue() ?? 0.0;

    /// <summary>
    /// A missing field reads as 0, so it gives false.
    /// </summary>
    public bool GetBoolean(string name) => GetInt(name) > 0;

    public string GetString(string name) => _doc.GetField(name)?.GetStringValue();

    public string GetString(string name, string languageSeoCode)
    {
        var localizedName = name + '_' + languageSeoCode;
        // Prefers the localized field, e.g. "name_de" for name "name" and code "de", then falls
        // back to the plain field.
        return _doc.GetField(localizedName)?.GetStringValue() ?? _doc.GetField(name)?.GetStringValue();
    }

    public DateTime GetDateTime(string name)
    {
        var value = _doc.GetField(name)?.GetInt64Value() ?? 0L;
        // Reads the stored value as UTC ticks; zero, negative or missing values give
        // default(DateTime).
        return value <= 0L ? default(DateTime) : new DateTime(value, DateTimeKind.Utc);
    }

    public IEnumerable<string> GetStoredFieldNames()
    {
        // Distinct is needed because a document may hold several fields with one name.
        return _doc.Fields.Select(f => f.Name).Distinct();
    }
}
