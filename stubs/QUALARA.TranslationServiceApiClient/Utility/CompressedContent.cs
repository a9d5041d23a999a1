// Stands in for the maker's QUALARA.TranslationServiceApiClient library: an HttpContent that sends another
// content gzip- or deflate-compressed (Content-Encoding set accordingly).
using System.IO.Compression;
using System.Net;

namespace QUALARA.TranslationServiceApiClient.Utility
{
    public class CompressedContent : HttpContent
    {
        private readonly HttpContent _content;
        private readonly string _encoding;

        public CompressedContent(HttpContent content, string encodingType)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _encoding = (encodingType ?? "gzip").ToLowerInvariant();
            if (_encoding != "gzip" && _encoding != "deflate")
                throw new InvalidOperationException($"Encoding '{encodingType}' is not supported.");

            foreach (var header in _content.Headers)
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            Headers.ContentLength = null;
            Headers.ContentEncoding.Add(_encoding);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            Stream compressor = _encoding == "gzip"
                ? new GZipStream(stream, CompressionMode.Compress, leaveOpen: true)
                : new DeflateStream(stream, CompressionMode.Compress, leaveOpen: true);
            await using (compressor)
                await _content.CopyToAsync(compressor);
        }

        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _content.Dispose();
            base.Dispose(disposing);
        }
    }
}
