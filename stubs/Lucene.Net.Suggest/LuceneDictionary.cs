// Stands in for Lucene.Net.Suggest's spell checker (Lucene.Net.Search.Spell), which NuGet does not serve here.
using Lucene.Net.Index;
using Lucene.Net.Util;

namespace Lucene.Net.Search.Spell;

/// <summary>A source of words for <see cref="SpellChecker.IndexDictionary"/>.</summary>
public interface IDictionary
{
    /// <summary>Enumerates the words, one <see cref="BytesRef"/> (UTF-8) each.</summary>
    IBytesRefEnumerator GetEntryEnumerator();
}

/// <summary>The terms of one field of an index, as a dictionary.</summary>
public class LuceneDictionary : IDictionary
{
    private readonly IndexReader reader;
    private readonly string field;

    public LuceneDictionary(IndexReader reader, string field)
    {
        this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
        this.field = field ?? throw new ArgumentNullException(nameof(field));
    }

    public virtual IBytesRefEnumerator GetEntryEnumerator()
    {
        var terms = MultiFields.GetTerms(reader, field);
        return terms != null ? terms.GetEnumerator() : TermsEnum.EMPTY;
    }
}
