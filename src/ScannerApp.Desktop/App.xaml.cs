/*
 * At startup, if a database configuration exists, the database schema is created with
 * EnsureCreated before the login window opens. Any failure there is logged, and the login window
 * still opens.
 */
using System;
using System.Windows;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Services;
using TalleTro.ScannerApp.Windows;

namespace TalleTro.ScannerApp
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // A new cloud database gets its tables before anyone signs in
            if (new DatabaseConfigService().HasConfiguration())
            {
                try
                {
                    using var context = new AppDbContext();
                    // EnsureCreated does nothing when the database already exists, so later schema
                    // changes are not applied by this call.
                    context.Database.EnsureCreated();
                }
                catch (Exception ex)
                {
                    LoggerService.Error("Failed to prepare the cloud database: " + ex.Message, ex);
                }
            }

            new LoginWindow().Show();
        }
    }
}
