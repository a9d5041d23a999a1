/*
 * Mass-duplicates catalog products through an admin POST action. It first loads the Id and Name of
 * every published, non-deleted product at or above a minimum Id. For each source it works in
 * batches: it reloads the full product with its category, manufacturer, specification-attribute,
 * variant-attribute and combination links, then passes it to the product cloner once per copy
 * under a randomized name. After each batch it clears the shared change tracker, which is why the
 * source must be re-queried at the start of every batch. Progress, rate and estimated time are
 * logged per batch, and a plain-text summary is returned.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Smartstore.Core.Catalog.Attributes;
using Smartstore.Core.Catalog.Brands;
using Smartstore.Core.Catalog.Categories;
using Smartstore.Core.Catalog.Products;
using Smartstore.Core.Data;
using Smartstore.Core.Security;
using Smartstore.Web.Controllers;

namespace QUALARA.HybridSearch.Controllers;

/// <summary>
/// The action is reached at the area's hybridsearch/BulkClone path; the action itself declares no
/// id parameter.
/// </summary>
[Route("[area]/hybridsearch/[action]/{id?}")]
public class BulkCloneController : AdminController
{
    /// <summary>
    /// Pool for the two random name-suffix words. Some entries occur twice (for example "Milan",
    /// "Tundra", "Delta", "Tensor"), so those words are picked somewhat more often.
    /// </summary>
    private static readonly string[] _suffixWords =
    [
        "Armin", "Igor", "Sven", "Lukas", "Felix", "Maren", "Petra", "Clara", "Jonas", "Elias",
        "Moritz", "Hanna", "Lena", "Vera", "Marco", "Tobias", "Anton", "Bruno", "Carlo", "Diana",
        "Ernst", "Fritz", "Greta", "Heidi", "Irene", "Julia", "Klaus", "Laura", "Milan", "Nora",
        "Oscar", "Paula", "Robin", "Simon", "Tanja", "Ursel", "Viola", "Wanda", "Xaver", "Yara",
        "Sonne", "Mond", "Stern", "Wolke", "Regen", "Schnee", "Feuer", "Nebel", "Berg", "Fluss",
        "Bach", "Quelle", "Wiese", "Wald", "Heide", "Moor", "Sturm", "Wind", "Frost", "Glut",
        "Blitz", "Donner", "Hagel", "Tau", "Fjord", "Gipfel", "Klippe", "Bucht", "Lagune", "Steppe",
        "Tundra", "Oase", "Adler", "Tiger", "Falke", "Rabe", "Luchs", "Fuchs", "Otter", "Dachs",
        "Marder", "Zobel", "Biber", "Hirsch", "Reiher", "Kranich", "Sperber", "Milan", "Lachs", "Forelle",
        "Barsch", "Hecht", "Delphin", "Robbe", "Pinguin", "Kolibri", "Gecko", "Puma", "Jaguar", "Ozelot",
        "Panther", "Kondor", "Albatros", "Pelikan", "Rubin", "Opal", "Jade", "Korall", "Quarz", "Basalt",
        "Granit", "Marmor", "Stein", "Silber", "Gold", "Kupfer", "Platin", "Titan", "Kobalt", "Nickel",
        "Bernstein", "Saphir", "Topas", "Onyx", "Achat", "Zirkon", "Diamant", "Smaragd", "Obsidian", "Pyrit",
        "Fluorit", "Lapislazuli", "Turmalin", "Karneol", "Chrysolith", "Mondstein",
        "Eiche", "Birke", "Ahorn", "Linde", "Fichte", "Tanne", "Kiefer", "Buche", "Ulme", "Esche",
        "Weide", "Erle", "Zeder", "Lorbeer", "Olive", "Palme", "Bambus", "Lotus", "Orchidee", "Dahlie",
        "Iris", "Jasmin", "Lavendel", "Minze", "Salbei", "Thymian", "Rosmarin", "Enzian", "Edelweiss", "Kaktus",
        "Farn", "Moos",
        "Atlas", "Orion", "Vega", "Nova", "Pulsar", "Quasar", "Comet", "Nebula", "Zenith", "Nadir",
        "Apogee", "Perigee", "Helios", "Luna", "Terra", "Cosmos", "Photon", "Neutron", "Proton", "Elektron",
        "Plasma", "Fusion", "Orbit", "Galaxis", "Meteor", "Astral", "Solar", "Lunar", "Boreal", "Austral",
        "Zenit", "Azimut", "Echo", "Delta", "Sigma", "Alpha", "Beta", "Gamma", "Omega", "Zeta",
        "Theta", "Kappa", "Lambda", "Omikron", "Epsilon", "Iota", "Rho", "Phi", "Aura", "Vita",
        "Aqua", "Ignis", "Ventus", "Lumen", "Nexus", "Vertex", "Apex", "Prism", "Helix", "Matrix",
        "Vektor", "Tensor", "Skalar", "Radius", "Pico", "Nano", "Mikro", "Mega", "Giga", "Tera",
        "Hexa", "Okta", "Pixel", "Laser", "Radar", "Sonar", "Sensor", "Modul", "Chip", "Diode",
        "Flux", "Pulse", "Spark", "Blaze", "Surge", "Torque", "Watt", "Volt", "Signal",
        "Binary", "Cipher", "Vector", "Scalar", "Tensor", "Kernel", "Codec",
        "Nord", "Sued", "Ost", "West", "Polar", "Tropic", "Urban", "Rural", "Arktis", "Sahara",
        "Taiga", "Pampa", "Tundra", "Savanne", "Delta", "Atoll",
        "Alpen", "Ural", "Gobi", "Kongo", "Nil", "Donau", "Elbe", "Rhein",
        "Fjell", "Karst", "Rift", "Mesa", "Canyon", "Plateau", "Caldera", "Krater",
        "Coral", "Ivory", "Ebony", "Amber", "Sage", "Moss", "Clay", "Sand", "Lux", "Neon",
        "Chrom", "Zinn", "Indigo", "Siena", "Ocker", "Umbra", "Azur", "Zinnobar", "Kadmium",
        "Sepia", "Magenta", "Cyan", "Purpur", "Karmin",
        "Drift", "Wave", "Tide", "Surf", "Reef", "Cove", "Peak", "Ridge",
        "Auto", "Lampe", "Tisch", "Stuhl", "Regal", "Uhr", "Kamera", "Radio", "Glocke",
        "Kerze", "Spiegel", "Krone", "Schild", "Anker", "Kompass", "Flagge",
        "Feder", "Nadel", "Kette", "Ring", "Perle",
        "Harfe", "Trommel", "Floete"
    ];

    /// <summary>
    /// Used both for loading sources and for clearing the change tracker after each batch.
    /// </summary>
    private readonly SmartDbContext _db;
    private readonly IProductCloner _productCloner;
    private readonly ILogger<BulkCloneController> _logger;

    public BulkCloneController(
        SmartDbContext db,
        IProductCloner productCloner,
        ILogger<BulkCloneController> logger)
    {
        _db = db;
        _productCloner = productCloner;
        _logger = logger;
    }

    /// <summary>
    /// Clone all products with Id >= minProductId, {copies} times each.
    /// Name gets a random 2-word suffix from a curated pool.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    [Permission("catalog.product.create", true)]
    public async Task<IActionResult> BulkClone(
        int copies = 10000,
        int minProductId = 0,
        int batchSize = 100)
    {
        // Runs once before any cloning, so products created during the run are never treated as
        // sources. Ordering by Id makes sources process in ascending Id order.
        var sourceProducts = await _db.Products
            .AsNoTracking()
            .Where(p => !p.Deleted && p.Published && p.Id >= minProductId)
            .OrderBy(p => p.Id)
            .Select(p => new { p.Id, p.Name })
            .ToListAsync();

        // Happens, for example, when minProductId is above the highest matching Id.
        if (sourceProducts.Count == 0)
        {
            return Content($"No products found with Id >= {minProductId}.");
        }

        var rng = new Random();
        var totalCreated = 0;
        // The long cast keeps the product from overflowing int, e.g. 10000 copies × 300000
        // products = 3,000,000,000.
        var totalTarget = (long)copies * sourceProducts.Count;
        var sw = Stopwatch.StartNew();

        _logger.LogWarning(
            "BulkClone: Starting {Copies} copies of {Products} products (Id >= {MinId}, target={Total})",
            copies, sourceProducts.Count, minProductId, totalTarget);

        foreach (var source in sourceProducts)
        {
            // With copies of zero or less the batch loop is skipped, but the per-product finish
            // line is still logged.
            var remaining = copies;
            var productSw = Stopwatch.StartNew();

            while (remaining > 0)
            {
                // A batchSize of zero or less is treated as 1. With copies 250 and batchSize 100,
                // the batches are 100, 100 and 50.
                var batch = Math.Min(remaining, Math.Max(batchSize, 1));

                // Re-query the source product for each batch, after the change tracker was cleared.
                var product = await _db.Products
                    .Include(x => x.ProductCategories)
                    .Include(x => x.ProductManufacturers)
                    .Include(x => x.ProductSpecificationAttributes)
                    .Include(x => x.ProductVariantAttributes)
                    .Include(x => x.ProductVariantAttributeCombinations)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(x => x.Id == source.Id);

                // Leaving early skips the rest of this product's copies; totalTarget is not
                // reduced, so the logged percentage stays below 100.
                if (product == null)
                {
                    break; // source was deleted
                }

                for (int i = 0; i < batch; i++)
                {
                    // Name suffix: 2 random words from pool plus a number
                    var word1 = _suffixWords[rng.Next(_suffixWords.Length)];
                    // Both picks are independent, so the same word can appear twice in one name.
                    var word2 = _suffixWords[rng.Next(_suffixWords.Length)];
                    // The upper bound is exclusive, giving 1000 to 9998; names are therefore not
                    // guaranteed to be unique.
                    var number = rng.Next(1000, 9999);
                    var overrideName = $"{source.Name}-{word1}-{word2}-{number}";

                    try
                    {
                        // The same loaded product instance serves as the source for every clone in
                        // this batch.
                        await _productCloner.CloneProductAsync(product, overrideName, true, false);
                        // Only successful clones are counted. A failure logs the success count so
                        // far rather than the copy index, and processing continues with the next
                        // copy.
                        totalCreated++;
                    }
                    catch (Exception ex)
                    {
                        // Continue on error but log
                        _logger.LogError(ex, "BulkClone: Failed clone #{Copy} of product {Id}",
                            totalCreated, source.Id);
                    }
                }

                // Decrements by the full batch even when some clones in it failed, so failures are
                // not retried.
                remaining -= batch;
                // Detaches the reloaded product and whatever the cloning left tracked, keeping the
                // tracker from growing across thousands of clones.
                _db.ChangeTracker.Clear();

                // Progress log per batch
                var elapsedSec = sw.Elapsed.TotalSeconds;
                // The rate is measured over the whole run, not per product. The 0.1 s floor avoids
                // dividing by zero right at the start.
                var rate = totalCreated / Math.Max(elapsedSec, 0.1);
                // Failed clones remain in this count, so the ETA includes work that will not be
                // done.
                var remainingItems = totalTarget - totalCreated;
                // Example: 500 created after 20 s gives 25/s; 9500 remaining / 25 = 380 s, logged
                // as 6.3 and shown as "6" min by the F0 format.
                var eta = remainingItems > 0 ? remainingItems / Math.Max(rate, 0.1) : 0;

                _logger.LogInformation(
                    "BulkClone: {Created}/{Total} ({Pct:F1}%) | {Rate:F0}/s | ETA {Eta:F0}min | Product '{Name}' ({Remaining} left)",
                    totalCreated, totalTarget,
                    (totalCreated * 100.0 / totalTarget), rate, eta / 60.0,
                    source.Name, remaining);
            }

            // Per-product completion log
            _logger.LogWarning("BulkClone: Finished product '{Name}' (Id={Id}) in {Sec:F0}s | Total: {Created}",
                source.Name, source.Id, productSw.Elapsed.TotalSeconds, totalCreated);
        }

        sw.Stop();
        // The overall rate uses a 1-second floor on elapsed time, so very short runs report at
        // most totalCreated per second.
        var msg = $"BulkClone completed: {totalCreated} products created from {sourceProducts.Count} originals in {sw.Elapsed.TotalMinutes:F1} min ({totalCreated / Math.Max(sw.Elapsed.TotalSeconds, 1.0):F0}/s)";
        _logger.LogWarning(msg);
        return Content(msg);
    }
}
