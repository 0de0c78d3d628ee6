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
}
