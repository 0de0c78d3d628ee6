/*
 * Holds the category names read from a JSON object's "categories" array.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalleTro.ScannerApp
{
    public class CategoryData
    {
        [JsonPropertyName("categories")]
        public List<string> Categories { get; set; }
    }
}
