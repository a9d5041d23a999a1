// Stands in for Lucene.Net.Suggest's spell checker (Lucene.Net.Search.Spell), which NuGet does not serve here.
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Util;
using Directory = Lucene.Net.Store.Directory;

namespace Lucene.Net.Search.Spell;

/// <summary>
/// Spell checker over its own index: one document per word holding the word ("word", stored) and its
/// character n-grams ("gram{n}", "start{n}", "end{n}"). Suggestions are found by an n-gram query and
/// ranked by Levenshtein similarity (1 - distance / longer length).
/// </summary>
public class SpellChecker : IDisposable
{
    public const string F_WORD = "word";
    private const float BoostStart = 2.0f, BoostEnd = 1.0f;

    private readonly Directory spellIndex;
    private readonly object sync = new();
    private volatile bool disposed;

    /// <summary>Minimum similarity a suggestion must reach (default 0.5).</summary>
    public virtual float Accuracy { get; set; } = 0.5f;

    /// <summary>Uses (and if need be creates) the spell index in <paramref name="spellIndex"/>. The directory is not disposed.</summary>
    public SpellChecker(Directory spellIndex)
    {
        this.spellIndex = spellIndex ?? throw new ArgumentNullException(nameof(spellIndex));
        lock (sync)
        {
            if (!DirectoryReader.IndexExists(spellIndex))
                new IndexWriter(spellIndex, new IndexWriterConfig(LuceneVersion.LUCENE_48, null)).Dispose();
        }
    }

    /// <summary>Adds the dictionary's words (3 chars or longer) that the spell index does not hold yet.</summary>
    public void IndexDictionary(IDictionary dict, IndexWriterConfig config, bool fullMerge)
    {
        if (dict == null) throw new ArgumentNullException(nameof(dict));
        if (config == null) throw new ArgumentNullException(nameof(config));
        lock (sync)
        {
            EnsureOpen();
            var known = ExistingWords();
            using var writer = new IndexWriter(spellIndex, config);
            var words = dict.GetEntryEnumerator();
            while (words.MoveNext())
            {
                var word = words.Current.Utf8ToString();
                if (word.Length < 3 || !known.Add(word)) continue;
                writer.AddDocument(CreateDocument(word));
            }
            if (fullMerge) writer.ForceMerge(1);
            writer.Commit();
        }
    }

    /// <summary>Up to <paramref name="numSug"/> words similar to <paramref name="word"/>, best first.</summary>
    public virtual string[] SuggestSimilar(string word, int numSug)
        => SuggestSimilar(word, numSug, null, null, SuggestMode.SUGGEST_WHEN_NOT_IN_INDEX);

    public virtual string[] SuggestSimilar(string word, int numSug, IndexReader ir, string field, SuggestMode suggestMode)
        => SuggestSimilar(word, numSug, ir, field, suggestMode, Accuracy);

    /// <summary>
    /// With a reader and field, candidates must occur in that field and <paramref name="suggestMode"/> applies;
    /// without them every mode acts as <see cref="SuggestMode.SUGGEST_ALWAYS"/>.
    /// </summary>
    public virtual string[] SuggestSimilar(string word, int numSug, IndexReader ir, string field, SuggestMode suggestMode, float accuracy)
    {
        EnsureOpen();
        if (string.IsNullOrEmpty(word) || numSug <= 0) return Array.Empty<string>();
        // With SUGGEST_ALWAYS this stub still uses a given reader and field, so candidates that do
        // not occur in the field are dropped. Lucene.Net instead sets the reader and field to null
        // in that mode and applies no frequency filter.
        bool useReader = ir != null && field != null;
        int freq = useReader ? ir.DocFreq(new Term(field, word)) : 0;
        // When the word already occurs in the field under SUGGEST_WHEN_NOT_IN_INDEX, this stub
        // returns an empty array. Lucene.Net returns an array holding only the word itself.
        if (useReader && suggestMode == SuggestMode.SUGGEST_WHEN_NOT_IN_INDEX && freq > 0) return Array.Empty<string>();
        int goalFreq = suggestMode == SuggestMode.SUGGEST_MORE_POPULAR ? freq : 0;

        if (!DirectoryReader.IndexExists(spellIndex)) return Array.Empty<string>();
        using var reader = DirectoryReader.Open(spellIndex);
        var searcher = new IndexSearcher(reader);

        var query = new BooleanQuery();
        // The stub stops adding gram clauses two short of BooleanQuery.MaxClauseCount. Lucene.Net
        // adds every gram, so a very long word can exceed the clause limit there.
        int len = word.Length, maxClauses = BooleanQuery.MaxClauseCount - 2;
        for (int ng = MinGram(len); ng <= MaxGram(len) && ng <= len; ng++)
        {
            AddClause(query, "start" + ng, word.Substring(0, ng), BoostStart);
            AddClause(query, "end" + ng, word.Substring(len - ng), BoostEnd);
            for (int i = 0; i + ng <= len && query.Clauses.Count < maxClauses; i++)
                AddClause(query, "gram" + ng, word.Substring(i, ng), 1f);
        }

        var candidates = new List<(string Word, float Score, int Freq)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var hit in searcher.Search(query, 10 * numSug).ScoreDocs)
        {
            var sug = searcher.Doc(hit.Doc).Get(F_WORD);
            if (sug == null || sug == word || !seen.Add(sug)) continue;
            float score = Similarity(word, sug);
            if (score < accuracy) continue;
            int sugFreq = 0;
            if (useReader)
            {
                sugFreq = ir.DocFreq(new Term(field, sug));
                if (sugFreq < 1 || (suggestMode == SuggestMode.SUGGEST_MORE_POPULAR && sugFreq <= goalFreq)) continue;
            }
            candidates.Add((sug, score, sugFreq));
        }
        return candidates
            .OrderByDescending(c => c.Score).ThenByDescending(c => c.Freq).ThenBy(c => c.Word, StringComparer.Ordinal)
            .Take(numSug).Select(c => c.Word).ToArray();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) => disposed = true;

    private void EnsureOpen()
    {
        if (disposed) throw new ObjectDisposedException(nameof(SpellChecker), "Spellchecker has been closed");
    }

    private HashSet<string> ExistingWords()
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        if (!DirectoryReader.IndexExists(spellIndex)) return words;
        using var reader = DirectoryReader.Open(spellIndex);
        var terms = MultiFields.GetTerms(reader, F_WORD);
        if (terms == null) return words;
        var e = terms.GetEnumerator();
        while (e.MoveNext()) words.Add(e.Term.Utf8ToString());
        return words;
    }

    private static Document CreateDocument(string word)
    {
        var doc = new Document { new StringField(F_WORD, word, Field.Store.YES) };
        int len = word.Length;
        for (int ng = MinGram(len); ng <= MaxGram(len) && ng <= len; ng++)
        {
            for (int i = 0; i + ng <= len; i++)
            {
                var gram = word.Substring(i, ng);
                doc.Add(new StringField("gram" + ng, gram, Field.Store.NO));
                if (i == 0) doc.Add(new StringField("start" + ng, gram, Field.Store.NO));
                if (i == len - ng) doc.Add(new StringField("end" + ng, gram, Field.Store.NO));
            }
        }
        return doc;
    }

    private static void AddClause(BooleanQuery query, string field, string text, float boost)
        => query.Add(new TermQuery(new Term(field, text)) { Boost = boost }, Occur.SHOULD);

    private static int MinGram(int len) => len > 5 ? 3 : len == 5 ? 2 : 1;
    private static int MaxGram(int len) => len > 5 ? 4 : len == 5 ? 3 : 2;

    /// <summary>Levenshtein similarity: 1 - edit distance / length of the longer string.</summary>
    private static float Similarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return a.Length == b.Length ? 1f : 0f;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return 1f - (float)prev[b.Length] / Math.Max(a.Length, b.Length);
    }
}
