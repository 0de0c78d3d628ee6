using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

public class ProductRepositoryServiceTests
{
    [Fact]
    public async Task SavedProductIsInBothStoresUpdatedAndFoundByItsTwinCodes()
    {
        var repository = await Started(new ProductRepositoryService());
        var code = NewCode();

        Assert.True(await repository.SaveProductAsync(new ProductItem { Barcode = code, Title = "Jabón", Price = 1.5m }));
        Assert.True(await repository.SaveProductAsync(new ProductItem { Barcode = code, Title = "Jabón de avena", Price = 2m }));

        var local = Assert.Single(await repository.GetAllProductsByBarcodeFromLocalAsync(code));
        var cloud = Assert.Single(await repository.GetAllProductsByBarcodeFromCloudAsync(code));
        Assert.Equal(("Jabón de avena", 2m), (local.Title, local.Price));
        Assert.Equal(("Jabón de avena", 2m), (cloud.Title, cloud.Price));
        Assert.Equal(code, (await repository.GetProductByBarcodeAsync("0" + code))?.Barcode);
        Assert.Equal(code, (await repository.GetProductByBarcodeFromCloudAsync(" ]E00" + code))?.Barcode);
        Assert.Single(await repository.GetAllProductsByBarcodeFromLocalAsync("]E0" + code));
    }

    [Fact]
    public async Task SaveRefusesAProductWithoutBarcode()
    {
        var repository = await Started(new ProductRepositoryService());

        Assert.False(await repository.SaveProductAsync(new ProductItem { Barcode = " ", Title = "Sin código" }));
    }

    [Fact]
    public async Task SearchListCountAndDelete()
    {
        var repository = await Started(new ProductRepositoryService());
        var code = NewCode();
        var word = Unique("Avellanas");

        await repository.SaveProductAsync(new ProductItem { Barcode = code, Title = $"Crema de {word}", Brand = "Norte" });

        Assert.Equal(code, Assert.Single(await repository.SearchProductsAsync(word.ToUpperInvariant())).Barcode);
        Assert.Contains(await repository.GetAllProductsAsync(), p => p.Barcode == code);
        var count = await repository.GetProductCountAsync();

        await repository.DeleteProductAsync("0" + code);

        Assert.Null(await repository.GetProductByBarcodeAsync(code));
        Assert.Equal(count - 1, await repository.GetProductCountAsync());
    }

    [Fact]
    public async Task SyncCopiesTheCloudStoreAndFlushEmptiesTheLocalOne()
    {
        var repository = await Started(new ProductRepositoryService());
        var localOnly = NewCode();
        var cloudOnly = NewCode();
        AddToCloud(new ProductEntity { Barcode = cloudOnly, Title = "Solo en la nube" });
        await repository.SaveProductAsync(new ProductItem { Barcode = localOnly, Title = "Local" });
        await new TalleTro.ScannerApp.Data.AppDbContext().Products.Where(p => p.Barcode == localOnly).ExecuteDeleteAsync();

        Assert.True(await repository.SyncLocalFromCloudAsync());

        Assert.Equal("Solo en la nube", (await repository.GetProductByBarcodeFromLocalAsync(cloudOnly))?.Title);
        Assert.Null(await repository.GetProductByBarcodeFromLocalAsync(localOnly));

        Assert.True(await repository.FlushLocalDatabaseAsync());

        Assert.Empty(await repository.GetAllProductsByBarcodeFromLocalAsync(cloudOnly));
        Assert.NotNull(await repository.GetProductByBarcodeFromCloudAsync(cloudOnly));
    }
}
