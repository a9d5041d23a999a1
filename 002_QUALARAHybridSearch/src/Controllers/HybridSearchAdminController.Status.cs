/*
 * Builds an admin JSON status snapshot for hybrid search: the available languages, the working
 * language, four hybrid settings, and per-language row counts of category centroids and category
 * similarities. When a category id is passed, it also returns that category's centroid rows and
 * its top similarity rows as a diagnostic probe. Every query is read-only and runs without change
 * tracking.
 */
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Domain.HybridMenu;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Localization;
using Microsoft.AspNetCore.Mvc;
using Smartstore.Web.Controllers;

namespace QUALARA.HybridSearch.Controllers;

public partial class HybridSearchAdminController : AdminController
{
    [HttpGet]
    public async Task<IActionResult> GetStatus(int? testCategoryId, [FromServices] ILanguageService languageService)
    {
        var languages = await languageService.GetAllLanguagesAsync();
        var workingLangId = Services.WorkContext.WorkingLanguage.Id;

        // Counts are grouped per language in the database, so a language with no rows is left out
        // of the list rather than reported as zero.
        var categoryCounts = await _db.QualaraCategoryCentroids()
            .AsNoTracking()
            .GroupBy(c => c.LanguageId)
            .Select(g => new { LanguageId = g.Key, Count = g.Count() })
            .ToListAsync();

        var similarityCounts = await _db.QualaraCategorySimilarities()
            .AsNoTracking()
            .GroupBy(s => s.LanguageId)
            .Select(g => new { LanguageId = g.Key, Count = g.Count() })
            .ToListAsync();

        object? testResult = null;
        if (testCategoryId.HasValue)
        {
            var testRows = await _db.QualaraCategoryCentroids()
                .AsNoTracking()
                .Where(c => c.CategoryId == testCategoryId.Value)
                .Select(c => new { c.LanguageId, c.ProductCount, c.ComputedOnUtc })
                .ToListAsync();

            // Take(50) applies across all languages after sorting by language then rank, so with
            // 30 rows per language the first language returns all 30 and the second only 20.
            var similarityTop = await _db.QualaraCategorySimilarities()
                .AsNoTracking()
                .Where(s => s.CategoryA == testCategoryId.Value)
                .OrderBy(s => s.LanguageId)
                .ThenBy(s => s.Rank)
                .Select(s => new { s.LanguageId, s.CategoryB, s.Rank, s.Score })
                .Take(50)
                .ToListAsync();

            testResult = new { categoryId = testCategoryId.Value, centroids = testRows, similarityTop };
        }

        return Json(new
        {
            workingLanguageId = workingLangId,
            languages = languages.Select(l => new { id = l.Id, languageCulture = l.LanguageCulture, name = l.Name }).ToArray(),
            settings = new
            {
                enableVectorSearch = _hybridSettings.EnableVectorSearch,
                hybridMenuEnabled = _hybridSettings.HybridMenuEnabled,
                hybridMenuShowRelated = _hybridSettings.HybridMenuShowRelated,
                hybridMenuRelatedTopN = _hybridSettings.HybridMenuRelatedTopN,
            },
            categoryCentroids = categoryCounts,
            categorySimilarity = similarityCounts,
            test = testResult
        });
    }
}
