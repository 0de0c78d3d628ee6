using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services
{
    /// <summary>
    /// Resolves barcodes or free text to a product by trying cheaper sources before the online
    /// endpoints.
    /// </summary>
    public class SmartLookupService
    {
        private readonly UpcItemDbClient _upc;
        private readonly OpenProductAggregator _openAgg;
        private readonly ProductCacheService _cache;
        private readonly ProductRepositoryService _repository;

        public SmartLookupService()
        {
            _upc = new UpcItemDbClient();
            _openAgg = new OpenProductAggregator();
            _cache = new ProductCacheService();
            _repository = new ProductRepositoryService();
        }

        /// <summary>
        /// Returns null in two cases: when a database holds more than one product for the barcode,
        /// so the caller must offer a choice, or when nothing is found at all. The barcode path
        /// never returns null on a miss, since it ends with a fallback item.
        /// </summary>
        public async Task<ProductItem?> ResolveAsync(string barcode, string? contextDescription = null)
        {
            // Order: memory cache, local database, cloud database, then the online endpoints.
            // If several products are found in a database, the UI shows a selection dialog.

            // Step 1: Verificar caché en memoria primero (volátil)
            if (_cache.TryGet(barcode, out var cached))
            {
                LoggerService.Log($"→ Found in memory cache: {barcode}");
                return cached;
            }

            // Step 2: Verificar BD local - retorna una lista (puede tener múltiples variantes)
            LoggerService.Log($"→ Searching LOCAL database: {barcode}");
            var localProducts = await _repository.GetAllProductsByBarcodeFromLocalAsync(barcode);
            if (localProducts.Count > 0)
            {
                LoggerService.Success($"→ Found {localProducts.Count} product(s) in LOCAL database");
                if (localProducts.Count > 1)
                {
                    LoggerService.Log($"→ Multiple products found locally. UI will show selection dialog.");
                    // Nothing is cached here, so the next scan of this barcode queries the local
                    // database again.
                    return null; // Search should not auto-select, let UI handle selection
                }
                // Single product found
                var localProduct = localProducts[0];
                _cache.Add(localProduct);
                return localProduct;
            }

            // Step 3: Verificar BD en la nube directamente en Supabase
            LoggerService.Log($"→ Not found locally. Searching CLOUD database (Supabase): {barcode}");
            var cloudProducts = await _repository.GetAllProductsByBarcodeFromCloudAsync(barcode);
            if (cloudProducts.Count > 0)
            {
                LoggerService.Success($"→ Found {cloudProducts.Count} product(s) in CLOUD database");
                if (cloudProducts.Count > 1)
                {
                    LoggerService.Log($"→ Multiple products found in cloud. UI will show selection dialog.");
                    return null; // Search should not auto-select, let UI handle selection
                }
                // Single product found
                var cloudProduct = cloudProducts[0];
                // Saved through the repository so later scans find it before reaching the cloud.
                // Only single matches are saved.
                await _repository.SaveProductAsync(cloudProduct);
                _cache.Add(cloudProduct);
                return cloudProduct;
            }

            // Step 4: Only now consume the API (no producto encontrado en BD local ni en la nube)
            LoggerService.Log($"→ Not found in databases. Searching UPCItemDB endpoint: {barcode}");
            var upcResult = await _upc.LookupAsync(barcode);
            // Only the first item is used, even when UPCItemDB returns several.
            if (upcResult != null && upcResult.Total > 0 && upcResult.Items.Count > 0)
            {
                var product = new ProductItem
                {
                    Barcode = barcode,
                    Title = upcResult.Items[0].Title,
                    Brand = upcResult.Items[0].Brand,
                    Category = upcResult.Items[0].Category,
                    ImageUrl = upcResult.Items[0].Images?.FirstOrDefault(),
                    Price = upcResult.Items[0].LowestRecordedPrice,
                    IsFallback = false
                };
                // Cached before saving. If the save throws, the product stays in memory and the
                // next lookup returns it from step 1.
                _cache.Add(product);
                
                LoggerService.Log($"→ Product found via UPCItemDB. Saving to LOCAL and CLOUD databases...");
                await _repository.SaveProductAsync(product);
                LoggerService.Success($"→ Product saved to both databases. Now available for all users.");
                return product;
            }

            // Try OpenProductFacts
            LoggerService.Log($"→ Not found in UPCItemDB. Searching OpenProductFacts endpoint: {barcode}");
            var openProduct = await _openAgg.LookupAsync(barcode);
            if (openProduct != null)
            {
                _cache.Add(openProduct);
                
                LoggerService.Log($"→ Product found via OpenProductFacts. Saving to LOCAL and CLOUD databases...");
                await _repository.SaveProductAsync(openProduct);
                LoggerService.Success($"→ Product saved to both databases. Now available for all users.");
                
                return openProduct;
            }

            // Producto fallback con el texto OCR si está presente
            // (sin guardar en BD, sólo para que el usuario lo vea y pueda editar antes de guardar)
            LoggerService.Log($"→ Not found in any endpoint. Creating fallback product with OCR text.");
            // For example, "  Leche 1L " becomes title "Leche 1L" with category "OCR Description".
            // With no description, barcode "123" gives "Unknown product (123)" and
            // "Uncategorized".
            var fallbackTitle = string.IsNullOrWhiteSpace(contextDescription)
                ? $"Unknown product ({barcode})"
                : contextDescription.Trim();
            var fallbackCategory = string.IsNullOrWhiteSpace(contextDescription) ? "Uncategorized" : "OCR Description";
            var fallback = new ProductItem
            {
                Barcode = barcode,
                Title = fallbackTitle,
                Brand = "N/A",
                Category = fallbackCategory,
                ImageUrl = null,
                Price = null,
                IsFallback = true
            };
            // DO NOT cache empty fallback products
            LoggerService.Log($"→ Fallback product created (NOT saved to database yet).");
            // Left out of the cache, so every rescan retries the databases and endpoints in case
            // the product has been added since.
            return fallback;
        }

        /// <summary>
        /// Lookup products by description text (no barcode).
        /// Used when searching by product name/description only.
        /// </summary>
        public async Task<ProductItem?> ResolveByTextAsync(string text)
        {
            LoggerService.Log($"Text-only lookup: {text}");

            // Try UPCItemDB product search endpoint
            var upcResult = await _upc.SearchByTextAsync(text);
            if (upcResult != null && upcResult.Total > 0 && upcResult.Items.Count > 0)
            {
                var item = upcResult.Items[0];
                // Upc takes precedence over Ean. When both are missing the product has an empty
                // barcode.
                var barcode = item.Upc ?? item.Ean ?? "";
                var product = new ProductItem
                {
                    Barcode = barcode,
                    Title = item.Title,
                    Brand = item.Brand,
                    Category = item.Category,
                    ImageUrl = item.Images?.FirstOrDefault(),
                    Price = item.LowestRecordedPrice,
                    IsFallback = false
                };
                // Text results are cached but never saved to either database.
                _cache.Add(product);
                LoggerService.Success($"→ Found via UPCItemDB text search: {product.Title}");
                return product;
            }

            // Try OpenFoodFacts text search as fallback
            LoggerService.Log($"→ OpenFoodFacts text search: {text}");
            var openProduct = await _openAgg.SearchByTextAsync(text);
            if (openProduct != null)
            {
                _cache.Add(openProduct);
                LoggerService.Success($"→ Found via OpenFoodFacts text search: {openProduct.Title}");
                return openProduct;
            }

            // No product found — create OCR text fallback (normal search, NOT barcode search)
            LoggerService.Log($"No products found via text search. Using OCR text as description.");
            var fallback = new ProductItem
            {
                Barcode = "",
                Title = text,
                Brand = "Unknown",
                Category = "OCR Description",
                ImageUrl = null,
                Price = null,
                IsFallback = true
            };
            // Unlike the barcode fallback, this one is cached, even though its Barcode is empty.
            _cache.Add(fallback);
            LoggerService.Log($"Fallback product created: Title='{fallback.Title}', Category='{fallback.Category}'");
            return fallback;
        }
    }
}
