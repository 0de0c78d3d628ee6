/*
 * Looks up a barcode in Open Food Facts only and maps the product to a ProductItem with no price,
 * using a null name fallback of "Unknown (barcode)". Every failure returns null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services;

public class OpenProductClient
{
    private readonly HttpClient _http;

    public OpenProductClient()
    {
        // Uses a plain HttpClient with the default handler and no TLS restriction.
        _http = new HttpClient();
    }

    public async Task<ProductItem?> LookupAsync(string barcode)
    {
        try
        {
            var url = $"https://world.openfoodfacts.org/api/v0/product/{barcode}.json";
            var response = await _http.GetFromJsonAsync<OpenFoodResponse>(url);

            // Only status 0 counts as not found; any other status value, such as 1, is mapped into
            // a product.
            if (response == null || response.Status == 0)
                return null;

            var p = response.Product;
            return new ProductItem
            {
                Barcode = barcode,
                Title = p.ProductName ?? $"Unknown ({barcode})",
                Brand = p.Brands,
                Category = p.Categories,
                ImageUrl = p.ImageFrontUrl,
                Price = null,
                IsFallback = false
            };
        }
        catch
        {
            // The bare catch swallows network, HTTP status and JSON errors without logging, so the
            // caller cannot tell a failure from "not found".
            return null;
        }
    }

    private class OpenFoodResponse
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("product")]
        public ProductDetail Product { get; set; } = new();
    }

    private class ProductDetail
    {
        [JsonPropertyName("product_name")]
        public string? ProductName { get; set; }

        [JsonPropertyName("brands")]
        public string? Brands { get; set; }

        [JsonPropertyName("categories")]
        public string? Categories { get; set; }

        [JsonPropertyName("image_front_url")]
        public string? ImageFrontUrl { get; set; }
    }
}
