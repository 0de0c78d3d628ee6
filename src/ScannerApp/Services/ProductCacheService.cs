/*
 * Keeps an in-memory map from barcode to product with no expiry or size limit. The first item
 * stored for a barcode is kept.
 */
using System.Collections.Generic;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services;

public class ProductCacheService
{
    private readonly Dictionary<string, ProductItem> _cache = new();

    public bool TryGet(string barcode, out ProductItem? item)
    {
        return _cache.TryGetValue(barcode, out item);
    }

    public void Add(ProductItem item)
    {
        // Adding a barcode that is already present is ignored rather than overwritten, so the
        // first item stays.
        if (!_cache.ContainsKey(item.Barcode))
            _cache[item.Barcode] = item;
    }
}
