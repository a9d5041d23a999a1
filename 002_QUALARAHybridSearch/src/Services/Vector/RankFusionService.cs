using QUALARA.HybridSearch.Services.Vector;

namespace QUALARA.HybridSearch.Services.Vector;

/// <summary>Reciprocal Rank Fusion (RRF) — merges Lucene + vector results without needing score normalization.</summary>
public class RankFusionService
{
    /// <summary>
    /// RRF merge formula: score = Σ 1 / (k + rank), where k=60 prevents single-source dominance.
    /// Items appearing in both result lists get boosted scores.
    /// </summary>
    public IList<RrfResult> Merge(IList<int> luceneProductIds, IList<VectorSearchResult> vectorResults, int k = 60, double vectorWeight = 1.0)
    {
        var scores = new Dictionary<int, RrfResult>();

        // Add Lucene results (rank 0, 1, 2...)
        for (int i = 0; i < luceneProductIds.Count; i++)
        {
            var productId = luceneProductIds[i];
            // Ranks are 1-based. With k=60, the top hit scores 1/61 ≈ 0.0164 and the tenth scores
            // 1/70 ≈ 0.0143.
            double score = 1.0 / (k + i + 1);

            // If a Lucene id appears twice, its later, lower-scored occurrence overwrites the
            // earlier one.
            scores[productId] = new RrfResult(productId, score, InLucene: true, InVector: false);
        }

        // Add vector results (rank 0, 1, 2...) and combine
        for (int i = 0; i < vectorResults.Count; i++)
        {
            var productId = vectorResults[i].ProductId;
            // vectorWeight scales only the vector contribution. At 1.0, both lists count equally.
            double rrfScore = vectorWeight * (1.0 / (k + i + 1));

            // A product at Lucene rank 0 and vector rank 2 scores 1/61 + 1/63 ≈ 0.0323. That beats
            // any item found by one list alone, which tops out at 0.0164.
            if (scores.TryGetValue(productId, out var existing))
            {
                // Product found by BOTH Lucene and Vector — boost its score
                scores[productId] = new RrfResult(
                    productId,
                    existing.RrfScore + rrfScore,
                    InLucene: true,
                    InVector: true
                );
            }
            else
            {
                scores[productId] = new RrfResult(productId, rrfScore, InLucene: false, InVector: true);
            }
        }

        return scores.Values.OrderByDescending(r => r.RrfScore).ToList();
    }
}
