using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

public class ProductRepositoryServiceTests
{
    [Fact]
    public async Task SavedProductIsInBothStoresUpdatedAndFoundByItsTwinCodes()
    {
        var repository = new ProductRepositoryService();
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
        var repository = new ProductRepositoryService();

        Assert.False(await repository.SaveProductAsync(new ProductItem { Barcode = " ", Title = "Sin código" }));
    }

    [Fact]
    public async Task SearchListCountAndDelete()
    {
        var repository = new ProductRepositoryService();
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
        var repository = new ProductRepositoryService();
        var localOnly = NewCode();
        var cloudOnly = NewCode();
        AddToCloud(new ProductEntity { Barcode = cloudOnly, Title = "Solo en la nube" });
        await repository.SaveProductAsync(new ProductItem { Barcode = localOnly, Title = "Local" });
        await new AppDbContext().Products.Where(p => p.Barcode == localOnly).ExecuteDeleteAsync();

        Assert.True(await repository.SyncLocalFromCloudAsync());

        Assert.Equal("Solo en la nube", (await repository.GetProductByBarcodeFromLocalAsync(cloudOnly))?.Title);
        Assert.Null(await repository.GetProductByBarcodeFromLocalAsync(localOnly));

        Assert.True(await repository.FlushLocalDatabaseAsync());

        Assert.Empty(await repository.GetAllProductsByBarcodeFromLocalAsync(cloudOnly));
        Assert.NotNull(await repository.GetProductByBarcodeFromCloudAsync(cloudOnly));
    }

    [Fact]
    public async Task ProductsReadFromTheCloudAreKeptInTheLocalStore()
    {
        var repository = new ProductRepositoryService();
        var codes = new[] { NewCode(), NewCode(), NewCode() };
        AddToCloud(codes.Select(code => new ProductEntity { Barcode = code, Title = "Nube" }).ToArray());

        Assert.Equal(codes[0], (await repository.GetProductByBarcodeAsync(codes[0]))?.Barcode);
        Assert.NotNull(await repository.GetProductByBarcodeFromLocalAsync(codes[0]));

        Assert.Contains(await repository.GetAllProductsAsync(), p => p.Barcode == codes[2]);
        foreach (var code in codes)
        {
            Assert.NotNull(await repository.GetProductByBarcodeFromLocalAsync(code));
        }
    }

    [Fact]
    public async Task ABarcodeInsertedMeanwhileByAnotherUserIsUpdatedInstead()
    {
        var repository = new ProductRepositoryService();
        var code = "race-" + NewCode();
        using var otherUser = new AppDbContext();
        // A cloud store that holds one row a barcode, as a hand-made Supabase table may
        otherUser.Database.ExecuteSqlRaw("CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Products_Race\" ON \"Products\" (\"Barcode\") WHERE \"Barcode\" LIKE 'race-%'");
        using (var transaction = otherUser.Database.BeginTransaction())
        {
            otherUser.Products.Add(new ProductEntity { Barcode = code, Title = "Del otro usuario" });
            otherUser.SaveChanges();

            var save = repository.SaveProductAsync(new ProductItem { Barcode = code, Title = "Mío" });
            // The insert waits for the other user's row, then meets it
            for (var i = 0; i < 100 && !otherUser.Database.SqlQueryRaw<bool>("SELECT EXISTS (SELECT FROM pg_locks WHERE NOT granted) AS \"Value\"").Single(); i++)
            {
                await Task.Delay(50);
            }
            transaction.Commit();
            await save;
        }

        Assert.Equal("Mío", new AppDbContext().Products.Single(p => p.Barcode == code).Title);
    }

    [Fact]
    public async Task ACloudThatDoesNotAnswerAtStartIsLeftAside()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            ProductRepositoryService? repository = null;
            DatabaseConfigServiceTests.WithConnectionString(
                $"Host=127.0.0.1;Port={((IPEndPoint)silent.LocalEndpoint).Port};Database=x;Username=x;Password=x;Timeout=2",
                () => repository = new ProductRepositoryService());

            var watch = Stopwatch.StartNew();
            Assert.Null(await repository!.GetProductByBarcodeAsync(NewCode()));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(1), $"{watch.Elapsed}");
        }
        finally
        {
            silent.Stop();
        }
    }
}
