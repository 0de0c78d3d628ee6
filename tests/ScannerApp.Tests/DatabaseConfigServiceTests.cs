using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Services;

namespace ScannerApp.Tests;

public class DatabaseConfigServiceTests
{
    private static readonly string AppSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    internal static void WithConnectionString(string connectionString, Action check)
    {
        var original = File.ReadAllText(AppSettings);
        try
        {
            File.WriteAllText(AppSettings, $"{{\"ConnectionStrings\": {{\"DefaultConnection\": \"{connectionString}\"}}}}");
            check();
        }
        finally
        {
            File.WriteAllText(AppSettings, original);
        }
    }

    [Fact]
    public void TheConfiguredConnectionStringIsRead()
    {
        var config = new DatabaseConfigService();

        Assert.StartsWith("Host=localhost;", config.GetDatabaseConnectionString());
        Assert.True(config.HasConfiguration());
    }

    [Fact]
    public void APlaceholderCountsAsNone()
    {
        WithConnectionString("Host=YOUR_HOST;Password=[YOUR_PASSWORD]", () =>
        {
            Assert.Equal("", new DatabaseConfigService().GetDatabaseConnectionString());
            Assert.False(new DatabaseConfigService().HasConfiguration());
        });
    }

    [Fact]
    public void TheUriFormReachesTheDatabase()
    {
        WithConnectionString("postgresql://postgres:postgres@localhost:5432/scannerapp_test", () =>
        {
            Assert.True(new DatabaseConfigService().HasConfiguration());
            using var context = new AppDbContext();
            Assert.True(context.Database.CanConnect());
        });
    }
}
