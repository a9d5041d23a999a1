/*
 * Fills in pictures for product summary models whose Image is null or has no id, changing the
 * items in place. One query takes each product's MainPictureId. For products without one, a second
 * query picks the ProductMediaFiles row with the lowest DisplayOrder. All chosen media files are
 * then loaded in a single IMediaService call and copied into each model's ImageModel. Products
 * that have neither kind of picture are left as they were.
 */
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Web.Models.Catalog;
using Smartstore.Web.Models.Media;

namespace QUALARA.HybridSearch.Services
{
    /// <summary>
    /// Gives search result products that came without an image their picture: the product's main picture,
    /// else its first media file by display order.
    /// </summary>
    public class ProductImageBackfillService
    {
        private readonly SmartDbContext _db;
        private readonly IMediaService _mediaService;

        public ProductImageBackfillService(SmartDbContext db, IMediaService mediaService)
        {
            _db = db;
            _mediaService = mediaService;
        }

        public async Task BackfillAsync(IList<ProductSummaryItemModel> products, CancellationToken cancelToken = default)
        {
            // A null list, or one where every item already has an image id, ends here without
            // touching the database.
            var missing = products?.Where(x => x != null && (x.Image == null || x.Image.Id.GetValueOrDefault() == 0)).ToList();
            if (missing == null || missing.Count == 0)
            {
                return;
            }

            // A product listed twice is queried only once. Both items still get the picture,
            // because the final loop walks missing rather than ids.
            var ids = missing.Select(x => x.Id).Distinct().ToArray();

            var mainPictures = await _db.Products
                .AsNoTracking()
                .Where(x => ids.Contains(x.Id) && x.MainPictureId != null)
                .Select(x => new { x.Id, x.MainPictureId })
                .ToListAsync(cancelToken);

            var fileByProduct = mainPictures.ToDictionary(x => x.Id, x => x.MainPictureId.Value);

            var withoutMain = ids.Where(id => !fileByProduct.ContainsKey(id)).ToArray();
            if (withoutMain.Length > 0)
            {
                // Ordering by ProductId and then DisplayOrder makes each group's First() the
                // lowest-ordered file. For example, files with orders 2 and 0 give the order-0
                // file, because GroupBy keeps the source order within each group.
                var firstFiles = await _db.ProductMediaFiles
                    .AsNoTracking()
                    .Where(x => withoutMain.Contains(x.ProductId))
                    .OrderBy(x => x.ProductId)
                    .ThenBy(x => x.DisplayOrder)
                    .Select(x => new { x.ProductId, x.MediaFileId })
                    .ToListAsync(cancelToken);

                foreach (var group in firstFiles.GroupBy(x => x.ProductId))
                {
                    fileByProduct[group.Key] = group.First().MediaFileId;
                }
            }

            if (fileByProduct.Count == 0)
            {
                return;
            }

            // The ids are made distinct because two products can share one file. A file id the
            // media service does not return is skipped by the TryGetValue in the loop below.
            var files = (await _mediaService.GetFilesByIdsAsync(fileByProduct.Values.Distinct().ToArray(), MediaLoadFlags.AsNoTracking))
                .ToDictionary(x => x.Id);

            foreach (var item in missing)
            {
                if (fileByProduct.TryGetValue(item.Id, out var fileId) && files.TryGetValue(fileId, out var file))
                {
                    // An existing ImageModel whose id is 0 is reused and filled, not replaced.
                    item.Image ??= new ImageModel();
                    item.Image.Populate(file);
                }
            }
        }
    }
}
