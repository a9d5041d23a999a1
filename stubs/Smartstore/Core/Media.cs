// Stand-in for Smartstore's media services (Smartstore.Core.Content.Media, .Imaging): file infos with their URLs,
// the media service, albums and the track detection that keeps referenced files from the cleanup.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Smartstore.Core.Content.Media.Imaging;
using Smartstore.Core.Data;

namespace Smartstore.Core.Content.Media
{
    [Flags]
    public enum MediaLoadFlags
    {
        None = 0,
        WithBlob = 1 << 0,
        WithTags = 1 << 1,
        WithTracks = 1 << 2,
        WithFolder = 1 << 3,
        AsNoTracking = 1 << 4
    }

    /// <summary>A media file with its public path.</summary>
    public class MediaFileInfo
    {
        public MediaFileInfo(MediaFile file, string path)
        {
            File = file;
            Path = path;
        }

        public MediaFile File { get; }
        public int Id => File.Id;
        public string Name => File.Name;
        public string Alt => File.Alt;
        public string Title => File.Title;
        public string MimeType => File.MimeType;
        /// <summary>The file's path below the media root ("{id}/{name}").</summary>
        public string Path { get; }
    }

    public interface IMediaService
    {
        Task<IList<MediaFileInfo>> GetFilesByIdsAsync(int[] ids, MediaLoadFlags flags = MediaLoadFlags.AsNoTracking);
        string GetUrl(MediaFileInfo file, ProcessImageQuery query, string host = null, bool doFallback = true);
        string GetUrl(MediaFileInfo file, int thumbnailSize, string host = null, bool doFallback = true);
    }

    /// <summary>Files are served from "/media/{id}/{name}"; a missing file falls back to the placeholder picture.</summary>
    public class MediaService(SmartDbContext db) : IMediaService
    {
        public const string FallbackUrl = "/media/default.png";

        public async Task<IList<MediaFileInfo>> GetFilesByIdsAsync(int[] ids, MediaLoadFlags flags = MediaLoadFlags.AsNoTracking)
        {
            if (ids == null || ids.Length == 0)
                return new List<MediaFileInfo>();
            // The flags argument is ignored here: files always load untracked and without blob,
            // tags, tracks or folder, whereas Smartstore loads what the flags ask for.
            var files = await db.MediaFiles.AsNoTracking().Where(x => ids.Contains(x.Id)).ToListAsync();
            return files.Select(x => new MediaFileInfo(x, $"{x.Id}/{x.Name}")).ToList();
        }

        public string GetUrl(MediaFileInfo file, ProcessImageQuery query, string host = null, bool doFallback = true)
        {
            if (file == null)
                return doFallback ? (host ?? string.Empty) + FallbackUrl : null;
            var url = (host ?? string.Empty) + "/media/" + file.Path;
            var qs = query?.ToQueryString();
            return qs.HasValue() ? url + "?" + qs : url;
        }

        public string GetUrl(MediaFileInfo file, int thumbnailSize, string host = null, bool doFallback = true)
            => GetUrl(file, thumbnailSize > 0 ? new ProcessImageQuery { MaxSize = thumbnailSize } : null, host, doFallback);
    }

    public class MediaAlbum
    {
        public string Name { get; set; }
        public string ResKey { get; set; }
        public bool CanDetectTracks { get; set; }
        public int? Order { get; set; }
    }

    public class AlbumDisplayHint
    {
        public string Color { get; set; }
        public string OverlayIcon { get; set; }
        public string OverlayColor { get; set; }
    }

    public interface IAlbumProvider
    {
        IEnumerable<MediaAlbum> GetAlbums();
        AlbumDisplayHint GetDisplayHint(MediaAlbum album);
    }

    /// <summary>Where an entity references a media file.</summary>
    public class MediaTrack
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int MediaFileId { get; set; }
        public string Property { get; set; }
        public string Album { get; set; }
    }

    /// <summary>The entity properties that hold media file ids, per album.</summary>
    public class TrackedMediaPropertyTable
    {
        private readonly List<(string Album, Type EntityType, string Property)> _properties = new();

        public TrackedMediaPropertyTable(string album) => Album = album;

        public string Album { get; }
        public IReadOnlyList<(string Album, Type EntityType, string Property)> Properties => _properties;

        public void Register<T>(Expression<Func<T, int>> path) => Add(typeof(T), path.Body);
        public void Register<T>(Expression<Func<T, int?>> path) => Add(typeof(T), path.Body);

        private void Add(Type type, Expression body)
        {
            if (body is UnaryExpression u) body = u.Operand;
            _properties.Add((Album, type, ((MemberExpression)body).Member.Name));
        }
    }

    public interface IMediaTrackDetector
    {
        bool MatchAlbum(string albumName);
        void ConfigureTracks(string albumName, TrackedMediaPropertyTable table);
        IAsyncEnumerable<MediaTrack> DetectAllTracksAsync(string albumName, CancellationToken cancelToken = default);
    }
}

namespace Smartstore.Core.Content.Media.Imaging
{
    /// <summary>How to process an image for its URL (thumbnail size).</summary>
    public class ProcessImageQuery
    {
        public int? MaxSize { get; set; }
        public int? MaxWidth { get; set; }
        public int? MaxHeight { get; set; }

        public string ToQueryString()
        {
            var parts = new List<string>();
            if (MaxSize > 0) parts.Add("size=" + MaxSize);
            if (MaxWidth > 0) parts.Add("width=" + MaxWidth);
            if (MaxHeight > 0) parts.Add("height=" + MaxHeight);
            return string.Join("&", parts);
        }
    }
}
