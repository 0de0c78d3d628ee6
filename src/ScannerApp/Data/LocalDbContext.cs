using System;
using System.Threading.Tasks;
using TalleTro.ScannerApp.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace TalleTro.ScannerApp.Data
{
    public class LocalDbContext : DbContext
    {
        /// <summary>
        /// Shared by all instances, so the compatibility check runs only for the first context
        /// created in the process.
        /// </summary>
        private static bool _migrationChecked = false;

        public LocalDbContext() 
        { 
            if (!_migrationChecked)
            {
                // Set before the check runs, so a check that throws is not retried by later
                // contexts.
                _migrationChecked = true;
                // Blocks the constructor; Task.Run keeps the awaits off the caller's
                // synchronization context so the wait does not depend on it.
                Task.Run(EnsureDatabaseCompatibilityAsync).GetAwaiter().GetResult();
            }
        }

        public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options) 
        {
            if (!_migrationChecked)
            {
                _migrationChecked = true;
                // Same one-time check as the parameterless constructor.
                Task.Run(EnsureDatabaseCompatibilityAsync).GetAwaiter().GetResult();
            }
        }

        public DbSet<SavedList> SavedLists { get; set; }
        public DbSet<SavedListItem> SavedListItems { get; set; }

        private async Task EnsureDatabaseCompatibilityAsync()
        {
            try
            {
                // Create tables if they don't exist
                await Database.EnsureCreatedAsync();

                // Check if there are any foreign key issues by trying to read schema
                using var connection = Database.GetDbConnection();
                await connection.OpenAsync();

                using var command = connection.CreateCommand();
                // Works even with enforcement off (ForeignKeys=false); returns one row per
                // violating reference, none when the data is consistent.
                command.CommandText = "PRAGMA foreign_key_check;";
                using var reader = await command.ExecuteReaderAsync();

                // If foreign key check returns rows or errors, the database has constraint violations
                if (reader.HasRows)
                {
                    Services.LoggerService.Log("Detected foreign key issues in saved_lists.db. Recreating database...");
                    // Reader and connection are closed first so the file is not held open when it
                    // is deleted.
                    await reader.CloseAsync();
                    await connection.CloseAsync();
                    await RecreateDatabaseAsync();
                    return;
                }

                // Database is compatible
            }
            catch (Exception ex)
            {
                // Log the error
                if (ex.Message.Contains("FOREIGN KEY") || ex.Message.Contains("foreign key"))
                {
                    // Matched in both casings; any other error is only logged and the existing
                    // database is kept.
                    Services.LoggerService.Log($"Foreign key error detected: {ex.Message}. Recreating database...");
                    await RecreateDatabaseAsync();
                }
                else
                {
                    Services.LoggerService.Log($"Database initialization check: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Deletes saved_lists.db and rebuilds the schema from the model, losing all saved lists.
        /// Errors are logged, not thrown.
        /// </summary>
        private async Task RecreateDatabaseAsync()
        {
            try
            {
                // Delete the old database file
                var localPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleTro",
                    "ScannerApp",
                    "saved_lists.db"
                );

                // Close any connections, pooled ones too
                await Database.CloseConnectionAsync();
                // Pooled connections could otherwise keep the file open and make the delete fail.
                SqliteConnection.ClearPool((SqliteConnection)Database.GetDbConnection());
                
                // Small delay to ensure connection is fully closed
                await Task.Delay(100);

                // Delete the file
                if (System.IO.File.Exists(localPath))
                {
                    System.IO.File.Delete(localPath);
                    Services.LoggerService.Log("Old saved_lists.db deleted");
                }

                // Create fresh database - create tables immediately
                await Database.EnsureCreatedAsync();

                Services.LoggerService.Success("✓ saved_lists.db recreated successfully without foreign key constraints");
            }
            catch (Exception ex)
            {
                Services.LoggerService.Error($"Failed to recreate saved_lists.db", ex);
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // True when options were passed to the constructor; then this path and the ForeignKeys
            // setting are not applied.
            if (!optionsBuilder.IsConfigured)
            {
                // Same path that RecreateDatabaseAsync deletes; keep the two in step.
                var localPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleTro",
                    "ScannerApp",
                    "saved_lists.db"
                );

                // Ensure directory exists
                var directory = System.IO.Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                // Use ForeignKeys=False to disable strict referential integrity for offline-first sync compatibility
                var connectionStringBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = localPath,
                    ForeignKeys = false
                };

                optionsBuilder.UseSqlite(connectionStringBuilder.ToString());
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Indexes for faster lookup
            modelBuilder.Entity<SavedList>().HasIndex(l => l.Name);
            modelBuilder.Entity<SavedList>().HasIndex(l => l.CreatedAt);

            // Navigation properties are not mapped in the local store
            modelBuilder.Entity<SavedList>().Ignore(l => l.Agency);
            modelBuilder.Entity<SavedList>().Ignore(l => l.CreatedBy);
            // Ignored types get no table and no foreign key from EnsureCreated.
            modelBuilder.Ignore<Agency>().Ignore<User>().Ignore<CategoryRestriction>();

            // Ensure required columns are not null
            modelBuilder.Entity<SavedList>().Property(l => l.AgencyId).IsRequired();
            // Stored as plain NOT NULL ids with no reference to an agency or user table.
            modelBuilder.Entity<SavedList>().Property(l => l.CreatedByUserId).IsRequired();

            // Relationship for cascading delete - this is the one relationship we keep
            modelBuilder.Entity<SavedListItem>()
                .HasOne(i => i.SavedList)
                .WithMany(l => l.Items)
                .HasForeignKey(i => i.SavedListId)
                .OnDelete(DeleteBehavior.Cascade);

            // Index for fast lookup of items by list
            modelBuilder.Entity<SavedListItem>()
                .HasIndex(i => i.SavedListId);

            // NOTE: Agency and CreatedBy relationships are NOT configured to prevent FK constraint
            // This allows proper sync without the FK constraint errors (code 787)
        }
    }
}
