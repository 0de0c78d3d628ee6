using System.Runtime.CompilerServices;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

// The services share the session, the local stores and the cloud database: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScannerApp.Tests;

internal static class TestSetup
{
    // As the program does at start: the cloud tables exist before anyone signs in
    [ModuleInitializer]
    internal static void CreateCloudTables()
    {
        using var context = new AppDbContext();
        context.Database.EnsureCreated();
    }

    private static readonly Random Random = new();

    /// <summary>
    /// Twelve random digits, the length of a UPC-A code; a fresh one per test keeps rows left by
    /// earlier runs out of the way.
    /// </summary>
    public static string NewCode() => string.Concat(Enumerable.Range(0, 12).Select(_ => Random.Next(10)));

    public static string Unique(string prefix) => $"{prefix}-{Random.Next(100000, 999999)}";

    public static void AddToCloud(params ProductEntity[] products)
    {
        using var context = new AppDbContext();
        context.Products.AddRange(products);
        context.SaveChanges();
    }

    public static User SignIn(int agencyId)
    {
        var user = new User { Id = Random.Next(1, 100000), Username = Unique("user"), FullName = "Test", AgencyId = agencyId };
        // The session is one shared instance, a reason the tests run one at a time.
        SessionService.Instance.SetCurrentUser(user);
        return user;
    }
}
