// Stands in for Lucene.Net.Suggest's spell checker (Lucene.Net.Search.Spell), which NuGet does not serve here.
namespace Lucene.Net.Search.Spell;

/// <summary>How <see cref="SpellChecker.SuggestSimilar(string,int,Lucene.Net.Index.IndexReader,string,SuggestMode)"/>
/// treats the word and its candidates against the reader/field it is given.</summary>
public enum SuggestMode
{
    /// <summary>Suggest only when the word does not occur in the given field (nothing otherwise).</summary>
    SUGGEST_WHEN_NOT_IN_INDEX = 0,
    /// <summary>Suggest only words with a higher document frequency in the given field than the word.</summary>
    SUGGEST_MORE_POPULAR = 1,
    /// <summary>Always suggest.</summary>
    SUGGEST_ALWAYS = 2,
}
