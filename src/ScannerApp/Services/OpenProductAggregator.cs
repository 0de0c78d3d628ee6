/*
 * Looks up a barcode in three Open Facts databases at the same time and turns the first hit into a
 * ProductItem with no price. A text search can stand in for the barcode: it takes the first search
 * hit's code and feeds it back into the barcode lookup. FetchFrom wraps each GET and turns
 * exceptions and null bodies into null, so one failing site does not fail the whole lookup. All
 * requests made by an instance share one HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services;

public class OpenProductAggregator
{
    private readonly HttpClient _http;

    public OpenProductAggregator()
    {
        // Every request made through this client is limited to TLS 1.2 or 1.3.
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
        };

        _http = new HttpClient(handler);
    }

    public async Task<ProductItem?> LookupAsync(string barcode)
    {
        // The three requests start before any await, so they run at the same time. The barcode is
        // put into each URL without escaping.
        var foodTask  = FetchFrom($"https://world.openfoodfacts.org/api/v0/product/{barcode}.json");
        var beautyTask = FetchFrom($"https://world.openbeautyfacts.org/api/v0/product/{barcode}.json");
        var petTask   = FetchFrom($"https://world.openpetfoodfacts.org/api/v0/product/{barcode}.json");

        // FetchFrom catches every exception, so WhenAll completes normally and the .Result reads
        // below neither block nor throw.
        await Task.WhenAll(foodTask, beautyTask, petTask);

        // Priority order is beauty, then food, then pet: when a barcode exists in both the beauty
        // and food databases, the beauty data wins. Null responses and any status other than 1 are
        // skipped.
        foreach (var res in new[] { beautyTask.Result, foodTask.Result, petTask.Result })
        {
            if (res?.Status == 1)
            {
                return new ProductItem
                {
                    Barcode = barcode,
                    Title = res.Product.ProductName ?? $"Unknown ({barcode})",
                    Brand = res.Product.Brands,
                    Category = res.Product.Categories,
                    ImageUrl = res.Product.ImageFrontUrl,
                    Price = null,
                    IsFallback = false
                };
            }
        }

        // Reached when none of the three sources reports status 1.
        return null;
    }

    /// <summary>
    /// Search products by text when barcode lookup fails.
    /// </summary>
    public async Task<ProductItem?> SearchByTextAsync(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return null;

        try
        {
            // Take first few words, filter out very short words and numbers
            var words = searchText.Split(new[] { ' ', ',', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length > 2 && !w.All(char.IsDigit))
                .Take(5)
                .ToArray();

            // When every word is filtered out, no request is sent.
            if (words.Length == 0)
                return null;

            var query = string.Join(" ", words);
            var escapedQuery = Uri.EscapeDataString(query);
            // Only the food database is searched. Up to three results are requested, but only the
            // first is used.
            var url = $"https://world.openfoodfacts.org/cgi/search.pl?action=process&search_terms={escapedQuery}&json=1&page_size=3";

            LoggerService.Log($"Searching OpenFoodFacts for: {query}");
            LoggerService.Log($"GET → {url}");

            var response = await _http.GetFromJsonAsync<SearchResponse>(url);

            if (response?.Products != null && response.Products.Count > 0)
            {
                LoggerService.Log($"OpenFoodFacts search returned {response.Products.Count} products");
                
                var product = response.Products[0];
                // The search hit's code is preferred; id is used only when code is null.
                var barcode = product.Code ?? product.Id;
                LoggerService.Log($"First product: Code={product.Code}, Id={product.Id}, Name={product.ProductName}");
                
                if (!string.IsNullOrWhiteSpace(barcode))
                {
                    LoggerService.Success($"Found product via text search: {barcode}");
                    // The result can still be null if no barcode source reports status 1. When a
                    // product is found, its Barcode is the search hit's code, not the search text.
                    return await LookupAsync(barcode);
                }
                
                LoggerService.Log("Product found but no barcode available");
            }
            else
            {
                LoggerService.Log("No products found in OpenFoodFacts search");
            }

            return null;
        }
        catch (Exception ex)
        {
            // Network and JSON errors, including those from the nested LookupAsync, are logged by
            // message only, and the method returns null instead of throwing.
            LoggerService.Error($"Text search failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the parsed response whatever its status, so a status 0 reply comes back non-null and
    /// LookupAsync decides whether it counts. Only exceptions and null bodies become null.
    /// </summary>
    private async Task<OpenResponse?> FetchFrom(string url)
    {
        try
        {
            LoggerService.Log($"GET → {url}");
            var response = await _http.GetFromJsonAsync<OpenResponse>(url);

            if (response == null)
            {
                LoggerService.Error("NULL response");
                return null;
            }

            LoggerService.Log($"STATUS: {response.Status}");
            return response;
        }
        catch (Exception ex)
        {
            LoggerService.Error($"Exception calling {url}");
            LoggerService.Error(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Product defaults to an empty ProductDetail, so res.Product is non-null when the JSON has no
    /// "product" key.
    /// </summary>
    private class OpenResponse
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

    private class SearchResponse
    {
        [JsonPropertyName("products")]
        public List<SearchProduct>? Products { get; set; }
    }

    /// <summary>
    /// Code and Id are both nullable, and SearchByTextAsync accepts either as the barcode.
    /// </summary>
    private class SearchProduct
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("product_name")]
        public string? ProductName { get; set; }
    }
}
