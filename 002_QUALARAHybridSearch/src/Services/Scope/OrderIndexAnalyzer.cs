/*
 * Supplies index analysis settings for an order search index. Keyword analysis is the default, and
 * only for search is one analyzer entry returned, covering the listed order, customer and address
 * fields under the first language's culture.
 */
using System.Collections.Generic;
using System.Linq;
using Smartstore.Core.Localization;
using Smartstore.Core.Search.Indexing;

namespace QUALARA.HybridSearch.Services.Scope
{
    public class OrderIndexAnalyzer : IIndexAnalyzer
    {
        public IndexAnalyzerType? GetDefaultAnalyzerType(IndexAnalysisReason reason,IIndexStore indexStore)
            => IndexAnalyzerType.Keyword;

        public IList<IndexAnalyzerInfo> GetAnalyzerInfos(IndexAnalysisReason reason,IList<Language> languages,IIndexStore indexStore)
        {
            var list = new List<IndexAnalyzerInfo>();
            // Only the first language is used, and with an empty list or a null culture the entry
            // falls back to "en-US".
            var culture = languages.FirstOrDefault()?.LanguageCulture ?? "en-US";
            // For any other reason the returned list stays empty.
            if (reason == IndexAnalysisReason.Search)
            {
                list.Add(new(culture, null,
                    "ordernumber","customername","customeremail",
                    "billingname","billingcity","billingzip","billingcompany",
                    "shippingcity","productnames","productskus","ponumber","paymentmethod","name","email","company",
                    "customernumber","username","phone","city","street","zip","country"));
            }
            return list;
        }
    }
}
