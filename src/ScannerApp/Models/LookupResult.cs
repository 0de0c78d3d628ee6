/*
 * Holds a deserialized product lookup response: a total count, a code string and the list of
 * matched items.
 */
namespace TalleTro.ScannerApp.Models
{
    public class LookupResult
    {
        public int Total { get; set; }
        public string Code { get; set; } = string.Empty;
        public List<LookupItem> Items { get; set; } = new();
    }
}
