namespace QUALARA.HybridSearch.Models
{
    /// <summary>
    /// State of the Catalog index, polled by the Configure page.
    /// </summary>
    public class IndexStatusModel
    {
        public bool Exists { get; set; }
        public int ProductCount { get; set; }
        public int CategoryCount { get; set; }
        public int ManufacturerCount { get; set; }
        public int TotalDocuments { get; set; }
        public long IndexSizeBytes { get; set; }
        public string IndexSizeFormatted { get; set; }
        public DateTime? LastIndexedDate { get; set; }
        public string Status { get; set; }
    }
}
