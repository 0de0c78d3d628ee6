using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

public class AgencyCategoryServiceTests
{
    private readonly AgencyCategoryService _service = new();

    private async Task<AgencyCategory> CreateCategoryAsync(int agencyId, string name)
    {
        Assert.True((await _service.CreateCategoryAsync(agencyId, name, "Descripción")).Success);
        return (await _service.GetCategoriesByAgencyAsync(agencyId)).Single(c => c.Name == name);
    }

    [Fact]
    public async Task CreateListUpdateAndDelete()
    {
        var agency = await AgencyServiceTests.CreateAgencyAsync();
        var category = await CreateCategoryAsync(agency.Id, "Bebidas");

        Assert.Equal((false, "Ya existe una categoría con ese nombre"), await _service.CreateCategoryAsync(agency.Id, "Bebidas"));
        Assert.True((await _service.CreateCategoryAsync(agency.Id + 1000, "Bebidas")).Success);

        Assert.True((await _service.UpdateCategoryAsync(category.Id, "Refrescos")).Success);
        Assert.Equal("Refrescos", Assert.Single(await _service.GetCategoriesByAgencyAsync(agency.Id)).Name);

        Assert.True((await _service.DeleteCategoryAsync(category.Id)).Success);
        Assert.Empty(await _service.GetCategoriesByAgencyAsync(agency.Id));
        Assert.Equal((false, "Categoría no encontrada"), await _service.DeleteCategoryAsync(category.Id));
    }

    [Fact]
    public async Task RenameCarriesAndDeleteIsRefusedWhileARestrictionOrAProductUsesIt()
    {
        var agency = await AgencyServiceTests.CreateAgencyAsync();
        var restricted = await CreateCategoryAsync(agency.Id, "Licores");
        var used = await CreateCategoryAsync(agency.Id, "Lácteos");
        var product = new ProductEntity { Barcode = NewCode(), Title = "Leche" };
        using (var context = new AppDbContext())
        {
            context.CategoryRestrictions.Add(new CategoryRestriction { AgencyId = agency.Id, Category = "Licores", MaxQuantity = 2 });
            context.Products.Add(product);
            context.SaveChanges();
            context.ProductAgencyCategories.Add(new ProductAgencyCategory { ProductId = product.Id, AgencyId = agency.Id, Category = "Lácteos" });
            context.SaveChanges();
        }

        Assert.Equal((false, "Ya existe una categoría con ese nombre"), await _service.UpdateCategoryAsync(used.Id, "Licores"));
        Assert.True((await _service.UpdateCategoryAsync(restricted.Id, "Vinos")).Success);
        Assert.True((await _service.UpdateCategoryAsync(used.Id, "Quesos")).Success);
        Assert.Equal("Quesos", await _service.GetProductCategoryForAgencyAsync(product.Id, agency.Id));

        Assert.Equal((false, "No se puede eliminar la categoría porque tiene restricciones asociadas"), await _service.DeleteCategoryAsync(restricted.Id));
        Assert.Equal((false, "No se puede eliminar la categoría porque hay productos asociados"), await _service.DeleteCategoryAsync(used.Id));
    }

    [Fact]
    public async Task AProductsCategoryForAnAgency()
    {
        var agency = await AgencyServiceTests.CreateAgencyAsync();
        await CreateCategoryAsync(agency.Id, "Limpieza");
        await CreateCategoryAsync(agency.Id, "Hogar");
        var product = new ProductEntity { Barcode = NewCode(), Title = "Cloro", Category = "Household" };
        AddToCloud(product);

        Assert.Equal("Household", await _service.GetProductCategoryForAgencyAsync(product.Id, agency.Id));
        Assert.Equal((false, "La categoría no existe en tu agencia"), await _service.SetProductCategoryForAgencyAsync(product.Id, agency.Id, "Juguetes"));
        Assert.Equal((false, "Producto no encontrado"), await _service.SetProductCategoryForAgencyAsync(-1, agency.Id, "Limpieza"));

        Assert.True((await _service.SetProductCategoryForAgencyAsync(product.Id, agency.Id, "Limpieza")).Success);
        Assert.True((await _service.SetProductCategoryForAgencyAsync(product.Id, agency.Id, "Hogar")).Success);

        Assert.Equal("Hogar", await _service.GetProductCategoryForAgencyAsync(product.Id, agency.Id));
        Assert.Equal("Household", await _service.GetProductCategoryForAgencyAsync(product.Id, agency.Id + 1000));
    }
}
