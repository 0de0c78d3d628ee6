using System.Reflection;
using Microsoft.Data.Sqlite;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

public class SavedListServiceTests
{
    private readonly SavedListService _service = new();

    private static List<ProductItem> Items(params (string Barcode, int Quantity)[] items) =>
        items.Select(i => new ProductItem { Barcode = i.Barcode, Title = "Producto " + i.Barcode, Price = 1.25m, Quantity = i.Quantity, Variant = "500ml" }).ToList();

    [Fact]
    public async Task SaveOverwriteListLoadConvertAndDelete()
    {
        var user = SignIn(agencyId: 7);
        var name = Unique("Pedido");

        var saved = await _service.SaveListAsync(name, Items(("111", 2), ("222", 1)));

        Assert.Equal((7, user.Id), (saved.AgencyId, saved.CreatedByUserId));
        Assert.True(await _service.ListNameExistsAsync(name));
        Assert.False(await _service.ListNameExistsAsync(name, excludeListId: saved.Id));

        await _service.UpdateListAsync(saved.Id, name, Items(("333", 5)));

        Assert.Contains(await _service.GetAllListsAsync(), l => l.Id == saved.Id && l.UpdatedAt != null);
        var loaded = await _service.GetListByIdAsync(saved.Id);
        var item = Assert.Single(_service.ConvertToProductItems(loaded!));
        Assert.Equal(("333", "Producto 333", 5, 1.25m, "500ml"), (item.Barcode, item.Title, item.Quantity, item.Price, item.Variant));

        Assert.True(await _service.DeleteListAsync(saved.Id));
        Assert.False(await _service.DeleteListAsync(saved.Id));
        Assert.Null(await _service.GetListByIdAsync(saved.Id));
        Assert.False(await _service.ListNameExistsAsync(name));
    }

    [Fact]
    public async Task SavingWithoutASignedInUserIsRefused()
    {
        SessionService.Instance.ClearSession();

        await Assert.ThrowsAsync<Exception>(() => _service.SaveListAsync(Unique("Lista"), Items(("111", 1))));
    }

    [Fact]
    public async Task ListsSurviveANewStartOfTheProgram()
    {
        SignIn(agencyId: 3);
        var saved = await _service.SaveListAsync(Unique("Inventario"), Items(("444", 3)));
        await _service.DeleteListAsync((await _service.SaveListAsync(Unique("Borrador"), Items(("555", 1)))).Id);

        NewStart();
        using (new LocalDbContext()) { }
        SqliteConnection.ClearAllPools();

        Assert.Equal(3, Assert.Single((await _service.GetListByIdAsync(saved.Id))!.Items).Quantity);
    }

    [Fact]
    public async Task AStoreWithForeignKeyFaultsIsRecreatedBeforeItsFirstUse()
    {
        SignIn(agencyId: 4);
        using (var db = new LocalDbContext())
        {
            db.SavedListItems.Add(new SavedListItem { SavedListId = -1, Barcode = "666" });
            db.SaveChanges();
        }

        NewStart();
        var saved = await _service.SaveListAsync(Unique("Nueva"), Items(("777", 2)));
        SqliteConnection.ClearAllPools();

        Assert.Equal(2, Assert.Single((await _service.GetListByIdAsync(saved.Id))!.Items).Quantity);
        Assert.False(new LocalDbContext().SavedListItems.Any(i => i.SavedListId == -1));
    }

    // A new start runs the local store's compatibility check again, and reads the file anew
    private static void NewStart()
    {
        typeof(LocalDbContext).GetField("_migrationChecked", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        SqliteConnection.ClearAllPools();
    }
}
