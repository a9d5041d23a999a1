using Smartstore.Core.Content.Media;
using Smartstore.Core.Data;
using Smartstore.Data;
using Microsoft.EntityFrameworkCore;
using QUALARA.HybridSearch.Domain;
using QUALARA.HybridSearch.Domain.HybridMenu;

namespace QUALARA.HybridSearch.Services.HybridMenu
{
    /// <summary>
    /// Media album provider for the hybrid-menu plugin. Registers a dedicated
    /// "hybridmenu" album that tracks <c>QualaraHybridMenuRecord.BgPictureId</c>, so
    /// the media cleanup knows the files referenced by that column are
    /// still in use and will not delete them.
    /// </summary>
    public sealed class HybridMenuAlbumProvider : IAlbumProvider, IMediaTrackDetector
    {
        /// <summary>Album name exposed by GetAlbums / used by MatchAlbum.</summary>
        public const string AlbumName = "hybridmenu";

        private readonly SmartDbContext _db;

        public HybridMenuAlbumProvider(SmartDbContext db)
        {
            _db = db;
        }

        /// <summary>Yields the album metadata (resource key is the plugin's friendly name).</summary>
        public IEnumerable<MediaAlbum> GetAlbums()
        {
            // CanDetectTracks marks the album as able to report its tracks through
            // DetectAllTracksAsync.
            yield return new MediaAlbum
            {
                Name = AlbumName,
                ResKey = "Plugins.FriendlyName.QUALARA.HybridSearch",
                CanDetectTracks = true
            };
        }

        /// <summary>No display hint needed.</summary>
        public AlbumDisplayHint GetDisplayHint(MediaAlbum album)
        {
            return null;
        }

        /// <summary>Match our album name exactly (case-sensitive).</summary>
        public bool MatchAlbum(string albumName)
        {
            // Plain string equality, so "HybridMenu" or null does not match.
            return albumName == AlbumName;
        }

        /// <summary>
        /// Registers the tracked media property — <c>BgPictureId</c>.
        /// </summary>
        public void ConfigureTracks(string albumName, TrackedMediaPropertyTable table)
        {
            // Must name the same property that DetectAllTracksAsync reports, so registered and
            // detected tracks refer to the same column.
            table.Register<QualaraHybridMenuRecord>(x => x.BgPictureId);
        }

        /// <summary>
        /// Yields a media track for every <c>QualaraHybridMenuRecord</c> with a <c>BgPictureId</c>
        /// (paged to avoid loading the whole table at once).
        /// </summary>
        public async IAsyncEnumerable<MediaTrack> DetectAllTracksAsync(
            string albumName,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancelToken = default)
        {
            // Zero means no picture, so such rows are never reported as tracks. Rows are read in
            // pages of 1000, ordered by Id.
            var pager = new FastPager<QualaraHybridMenuRecord>(
                _db.QualaraHybridMenuRecords().AsNoTracking().Where(x => x.BgPictureId != 0), 1000);

            // Out returns false once the pager has no further page, which ends the loop. Only Id
            // and BgPictureId are read per row.
            while ((await pager.ReadNextPageAsync(x => new { x.Id, x.BgPictureId }, x => x.Id, cancelToken)).Out(out var page))
            {
                foreach (var item in page)
                {
                    yield return new MediaTrack
                    {
                        EntityId = item.Id,
                        EntityName = nameof(QualaraHybridMenuRecord),
                        MediaFileId = item.BgPictureId,
                        Property = nameof(QualaraHybridMenuRecord.BgPictureId),
                    };
                }
            }
        }
    }
}
