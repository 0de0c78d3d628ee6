using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

public class AgencyServiceTests
{
    private readonly AgencyService _service = new();

    internal static async Task<Agency> CreateAgencyAsync()
    {
        var code = Unique("ag").ToLowerInvariant();
        Assert.Equal((true, "Agencia creada exitosamente"), await new AgencyService().CreateAgencyAsync(code, "Agencia " + code));
        return (await new AgencyService().GetAllAgenciesAsync()).Single(a => a.Code == code.ToUpperInvariant());
    }

    [Fact]
    public async Task CreateUpperCasesTheCodeAndRefusesADuplicate()
    {
        var agency = await CreateAgencyAsync();

        Assert.True(agency.IsActive);
        Assert.Equal((false, "El código de agencia ya existe"), await _service.CreateAgencyAsync(agency.Code.ToLowerInvariant(), "Otra"));
    }

    [Theory]
    [InlineData("", "Norte", "El código es requerido")]
    [InlineData("NOR", " ", "El nombre es requerido")]
    [InlineData("NO", "Norte", "El código debe tener entre 3 y 50 caracteres")]
    [InlineData("NOR_1", "Norte", "El código solo puede contener letras, números y guiones")]
    public async Task CreateRefusesMissingOrMalformedFields(string code, string name, string message)
    {
        Assert.Equal((false, message), await _service.CreateAgencyAsync(code, name));
    }

    [Fact]
    public async Task UpdateThenDeleteOnlyWithoutUsers()
    {
        var agency = await CreateAgencyAsync();

        Assert.True((await _service.UpdateAgencyAsync(agency.Id, "Agencia Sur", false)).Success);
        var updated = await _service.GetAgencyByIdAsync(agency.Id);
        Assert.Equal(("Agencia Sur", false), (updated?.Name, updated?.IsActive));
        Assert.Equal((false, "Agencia no encontrada"), await _service.UpdateAgencyAsync(-1, "X", true));

        await new AuthenticationService().CreateUserAsync(Unique("cajero"), "clave", "Cajero", null, agency.Id, UserRole.User, 1);
        Assert.Equal((false, "No se puede eliminar la agencia porque tiene usuarios asociados"), await _service.DeleteAgencyAsync(agency.Id));

        var empty = await CreateAgencyAsync();
        Assert.True((await _service.DeleteAgencyAsync(empty.Id)).Success);
        Assert.Null(await _service.GetAgencyByIdAsync(empty.Id));
    }
}
