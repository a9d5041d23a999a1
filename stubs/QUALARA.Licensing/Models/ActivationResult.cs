// Stand-in for the maker's QUALARA.Licensing library (it never grants a licence): the outcome of an activation.
namespace QUALARA.Licensing.Models
{
    public class ActivationResult
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public DateTime? ValidFromUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
    }
}
