using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services
{
    /// <summary>
    /// Failures come back as null, the same as no match, so the caller can try another source.
    /// </summary>
    public class UpcItemDbClient
    {
        private readonly HttpClient _httpClient;

        public UpcItemDbClient()
        {
            // The trailing slash makes relative paths such as "lookup?..." append to the base path
            // instead of replacing its last segment.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri("https://api.upcitemdb.com/prod/trial/")
            };
        }

        /// <summary>
        /// Lookup by barcode/UPC code.
        /// </summary>
        public async Task<LookupResult?> LookupAsync(string barcode)
        {
            try
            {
                // A non-success status, a network error or unreadable JSON all end in the catch.
                return await _httpClient.GetFromJsonAsync<LookupResult>($"lookup?upc={Uri.EscapeDataString(barcode)}");
            }
            catch
            {
                // UPCItemDB failure, let OpenProductFacts take over
                return null;
            }
        }

        /// <summary>
        /// Search by product name/description text.
        /// </summary>
        public async Task<LookupResult?> SearchByTextAsync(string query)
        {
            // A blank query returns null without sending a request.
            if (string.IsNullOrWhiteSpace(query))
            {
                return null;
            }

            try
            {
                var encodedQuery = Uri.EscapeDataString(query.Trim());
                return await _httpClient.GetFromJsonAsync<LookupResult>($"search?s={encodedQuery}");
            }
            catch
            {
                // If UPCItemDB search fails, return null
                // OpenProductFacts will be tried by the caller
                return null;
            }
        }
    }
}
