using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;
using static ScannerApp.Tests.TestSetup;

namespace ScannerApp.Tests;

public class AuthenticationServiceTests
{
    private readonly AuthenticationService _service = new();

    private async Task<(Agency Agency, string Username)> CreateUserAsync(string password)
    {
        var agency = await AgencyServiceTests.CreateAgencyAsync();
        var username = Unique("maria");
        Assert.Equal((true, "Usuario creado exitosamente"),
            await _service.CreateUserAsync(username, password, "María Pérez", "maria@example.com", agency.Id, UserRole.AgencyAdmin, 1));
        return (agency, username);
    }

    [Fact]
    public async Task CreatedUserSignsInWithItsAgency()
    {
        var (agency, username) = await CreateUserAsync("secreta");

        var (success, _, user) = await _service.LoginAsync(username, "secreta");

        Assert.True(success);
        Assert.Equal(("María Pérez", UserRole.AgencyAdmin, true, agency.Code), (user?.FullName, user?.Role, user?.IsActive, user?.Agency?.Code));
        Assert.NotEqual("secreta", new AppDbContext().Users.Single(u => u.Username == username).PasswordHash);
    }

    [Fact]
    public async Task TheReadmesFirstSuperAdminSignsIn()
    {
        var username = Unique("admin");
        using (var context = new AppDbContext())
        {
            context.Database.ExecuteSqlRaw("CREATE EXTENSION IF NOT EXISTS pgcrypto");
            context.Database.ExecuteSql($"""
                INSERT INTO "Users" ("Username", "PasswordHash", "FullName", "Role", "IsActive", "CreatedAt")
                VALUES ({username}, crypt('cambia-esta-clave', gen_salt('bf')), 'Super administrador', 0, true, now());
                """);
        }

        var (success, _, user) = await _service.LoginAsync(username, "cambia-esta-clave");
        SessionService.Instance.SetCurrentUser(user!);

        Assert.True(success);
        Assert.True(SessionService.Instance.IsSuperAdmin);
    }

    [Fact]
    public async Task CreateRefusesMissingFieldsAndADuplicateUsername()
    {
        var (agency, username) = await CreateUserAsync("secreta");

        Assert.Equal((false, "El nombre de usuario ya existe"), await _service.CreateUserAsync(username, "otra", "Otra", null, agency.Id, UserRole.User, 1));
        Assert.Equal((false, "El nombre de usuario es requerido"), await _service.CreateUserAsync(" ", "otra", "Otra", null, agency.Id, UserRole.User, 1));
        Assert.Equal((false, "La contraseña es requerida"), await _service.CreateUserAsync("otro", "", "Otra", null, agency.Id, UserRole.User, 1));
        Assert.Equal((false, "El nombre completo es requerido"), await _service.CreateUserAsync("otro", "otra", "", null, agency.Id, UserRole.User, 1));
    }

    [Fact]
    public async Task UpdateChangesTheRoleAndThePasswordOnlyWhenOneIsGiven()
    {
        var (_, username) = await CreateUserAsync("primera");
        var id = (await _service.LoginAsync(username, "primera")).User!.Id;

        Assert.True((await _service.UpdateUserAsync(id, "María P.", null, UserRole.User, true, null)).Success);
        var updated = (await _service.LoginAsync(username, "primera")).User;
        Assert.Equal(("María P.", UserRole.User), (updated?.FullName, updated?.Role));

        Assert.True((await _service.UpdateUserAsync(id, "María P.", null, UserRole.User, true, "segunda")).Success);
        Assert.False((await _service.LoginAsync(username, "primera")).Success);
        Assert.True((await _service.LoginAsync(username, "segunda")).Success);

        Assert.Equal((false, "Usuario no encontrado"), await _service.UpdateUserAsync(-1, "X", null, UserRole.User, true, null));
    }

    [Fact]
    public async Task LoginRefusals()
    {
        var (agency, username) = await CreateUserAsync("secreta");

        Assert.Equal("Ingresa usuario y contraseña", (await _service.LoginAsync(username, "")).Message);
        Assert.Equal("Usuario o contraseña incorrectos", (await _service.LoginAsync(username, "mala")).Message);
        Assert.Equal("Usuario o contraseña incorrectos", (await _service.LoginAsync(Unique("nadie"), "secreta")).Message);

        await new AgencyService().UpdateAgencyAsync(agency.Id, agency.Name, false);
        Assert.Equal((false, "La agencia del usuario está inactiva", null), await _service.LoginAsync(username, "secreta"));

        var id = new AppDbContext().Users.Single(u => u.Username == username).Id;
        await _service.UpdateUserAsync(id, "María Pérez", null, UserRole.AgencyAdmin, false, null);
        Assert.Equal((false, "El usuario está inactivo", null), await _service.LoginAsync(username, "secreta"));
    }
}
