using System.Text.Json.Serialization;

namespace TalleTro.ScannerApp.Models
{
    public class LookupItem
    {
        public string? Title { get; set; }
        public string? Brand { get; set; }
        public string? Category { get; set; }
        public List<string>? Images { get; set; }

        [JsonPropertyName("lowest_recorded_price")]
        public decimal? LowestRecordedPrice { get; set; }

        public string? Upc { get; set; }
        public string? Ean { get; set; }
    }
}
