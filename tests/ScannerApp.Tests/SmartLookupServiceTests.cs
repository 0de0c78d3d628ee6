/*
 * Tests the expected order of product lookup by barcode: local store, cloud store, then the
 * stubbed web sources. They also check which results get saved locally and the fallback for an
 * unknown code or description. NewCode gives a random 12-digit code so rows left by earlier runs
 * in the shared stores don't collide.
 */
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

// The web steps reach stubs/product_api.py, whose catalogue.json holds the codes and titles used here
public class SmartLookupServiceTests
{
    [Fact]
    public async Task FoundInTheLocalStore()
    {
        var code = NewCode();
        await new ProductRepositoryService().SaveProductAsync(new ProductItem { Barcode = code, Title = "Arroz", IsRestricted = true, RestrictionReason = "Solo mayores" });
        // Deleting the cloud row leaves the local copy as the only place the lookup can find the
        // product.
        await new AppDbContext().Products.Where(p => p.Barcode == code).ExecuteDeleteAsync();

        var product = await new SmartLookupService().ResolveAsync(code);

        Assert.Equal(("Arroz", true, "Solo mayores"), (product?.Title, product?.IsRestricted, product?.RestrictionReason));
    }

    [Fact]
    public async Task FoundOnlyInTheCloudStoreIsThenSavedLocally()
    {
        var code = NewCode();
        // The cloud row holds the code with a leading zero (e.g. "123456789012" is stored as
        // "0123456789012"), so the lookup must match the 12-digit code to its 13-digit form.
        AddToCloud(new ProductEntity { Barcode = "0" + code, Title = "Frijoles", Brand = "Sierra" });

        var product = await new SmartLookupService().ResolveAsync(code);

        Assert.Equal(("Frijoles", false), (product?.Title, product?.IsFallback));
        // Reading the local store directly shows the cloud hit was copied there.
        Assert.Equal("Frijoles", (await new ProductRepositoryService().GetProductByBarcodeFromLocalAsync(code))?.Title);
    }

    [Fact]
    public async Task SeveralProductsUnderOneCodeAreLeftToTheCaller()
    {
        var code = NewCode();
        AddToCloud(new ProductEntity { Barcode = code, Title = "Jugo", Variant = "250ml" },
                   new ProductEntity { Barcode = code, Title = "Jugo", Variant = "1L" });

        // With two cloud rows under one code the lookup returns null, while the repository still
        // returns both, leaving the choice of variant to the caller.
        Assert.Null(await new SmartLookupService().ResolveAsync(code));
        Assert.Equal(2, (await new ProductRepositoryService().GetAllProductsByBarcodeFromCloudAsync(code)).Count);
    }

    [Fact]
    public async Task FoundByUpcItemDbIsSavedLocally()
    {
        var lookup = new SmartLookupService();

        var product = await lookup.ResolveAsync("012345678905");

        Assert.Equal(("Crema Dental Menta Fresca", "Sonrisa", 3.49m, "https://images.example/crema-dental.jpg"),
                     (product?.Title, product?.Brand, product?.Price, product?.ImageUrl));
        Assert.Equal("Crema Dental Menta Fresca", (await new ProductRepositoryService().GetProductByBarcodeFromLocalAsync("012345678905"))?.Title);
    }

    [Fact]
    public async Task FoundByOpenBeautyFactsWhenUpcItemDbHasNothing()
    {
        var product = await new SmartLookupService().ResolveAsync("3600523456789");

        Assert.Equal(("Champu Suave Almendras", "Nativa", false), (product?.Title, product?.Brand, product?.IsFallback));
    }

    [Fact]
    public async Task AnUnknownCodeGivesAnUnsavedFallback()
    {
        var code = NewCode();

        // The surrounding spaces in the description are expected to be trimmed in the fallback
        // title.
        var product = await new SmartLookupService().ResolveAsync(code, " Galletas sueltas ");

        Assert.Equal((true, "Galletas sueltas", "OCR Description"), (product?.IsFallback, product?.Title, product?.Category));
        // The fallback is not stored anywhere, so a later scan of the same code finds nothing
        // saved.
        Assert.Null(await new ProductRepositoryService().GetProductByBarcodeAsync(code));
    }

    [Fact]
    public async Task SearchByDescriptionThroughUpcItemDbThenOpenFoodFactsElseFallback()
    {
        var lookup = new SmartLookupService();

        // Each description is meant to resolve by a different route: UpcItemDb, OpenFoodFacts, and
        // none.
        var upc = await lookup.ResolveByTextAsync("refresco cola");
        var food = await lookup.ResolveByTextAsync("Galletas de Avena 500");
        var none = await lookup.ResolveByTextAsync("nada parecido");

        Assert.Equal(("049000028911", "Refresco de Cola Lata 355 ml"), (upc?.Barcode, upc?.Title));
        Assert.Equal(("7501234567894", "Galletas de Avena con Miel", false), (food?.Barcode, food?.Title, food?.IsFallback));
        Assert.Equal((true, "nada parecido"), (none?.IsFallback, none?.Title));
    }
}
