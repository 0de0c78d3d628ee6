/*
 * Stores product records in a local SQLite file and, when a cloud database can be reached at
 * startup, also mirrors writes to it and fills local gaps from it. The constructor builds the
 * local EF Core context and, when configuration exists, a cloud context, blocking until each is
 * initialized; it sets the shared `_useSupabase` flag that every cloud path checks before using
 * the cloud context. Writes go local first, then to the cloud, both through SaveToContextAsync,
 * which upserts by barcode and handles save conflicts. Reads query the local store first, and
 * single-product, list and search reads copy cloud-only hits into it. Barcode lookups also match
 * scanner-prefixed and 12/13-digit forms of the same code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using Microsoft.EntityFrameworkCore;

namespace TalleTro.ScannerApp.Services
{
    /// <summary>
    /// Repository service for managing products in a local database and, when configured, the Supabase cloud database
    /// </summary>
    public class ProductRepositoryService
    {
        /// <summary>
        /// Stays null when no cloud configuration exists; cloud methods check it together with
        /// `_useSupabase` before using it.
        /// </summary>
        private readonly AppDbContext? _supabaseContext;
        /// <summary>
        /// Created first in the constructor and never null afterwards, so local paths use it
        /// without a null check.
        /// </summary>
        private readonly AppDbContext _localContext;
        /// <summary>
        /// Starts false and becomes true only inside InitializeSupabaseDatabaseAsync after a
        /// successful connection test and schema creation, so a cloud that is configured but
        /// unreachable leaves every method on the local store alone.
        /// </summary>
        private bool _useSupabase;

        /// <summary>
        /// Both initializations run synchronously via Task.Run(...).GetAwaiter().GetResult(), so
        /// once the constructor returns, `_useSupabase` holds its final value and the local schema
        /// exists.
        /// </summary>
        public ProductRepositoryService()
        {
            // Always initialize local database first
            _localContext = CreateLocalDbContext();

            // Initialize local database before the first query on its context
            Task.Run(InitializeLocalDatabaseAsync).GetAwaiter().GetResult();

            // Check if Supabase is configured
            var configService = new DatabaseConfigService();
            // Only when configuration exists is the cloud context created; otherwise
            // `_supabaseContext` stays null.
            if (configService.HasConfiguration())
            {
                try
                {
                    // The parameterless AppDbContext constructor is used here, unlike the local
                    // context, which receives explicit SQLite options.
                    _supabaseContext = new AppDbContext();

                    // Initialize database before the first query on its context; the cloud is used once it has started
                    Task.Run(InitializeSupabaseDatabaseAsync).GetAwaiter().GetResult();
                }
                catch
                {
                    // Reached when building the cloud context or its startup check throws; the
                    // flag is set again so cloud paths stay disabled.
                    _useSupabase = false;
                    LoggerService.Log("Supabase configuration found but failed to initialize. Using local database only.");
                }
            }
            else
            {
                _useSupabase = false;
                LoggerService.Log("No Supabase configuration. Using local database only.");
            }
        }

        /// <summary>
        /// Builds the context for the local SQLite file under the user's local application data
        /// folder, creating the folder first so SQLite can create the file on first open.
        /// </summary>
        private AppDbContext CreateLocalDbContext()
        {
            // The same path is also computed in InitializeLocalDatabaseAsync, so both must be
            // changed together.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalleTro", "ScannerApp", "products_local.db");

            // Ensure directory exists
            var directory = Path.GetDirectoryName(path);
            // GetDirectoryName returns null or empty for a root-only path, so the check avoids
            // calling CreateDirectory with nothing.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The connection string is only the file path; SQLite creates the file when the first
            // connection opens.
            var options = new DbContextOptionsBuilder<AppDbContext>()
                .UseSqlite($"Data Source={path}")
                .Options;

            return new AppDbContext(options);
        }

        /// <summary>
        /// Any failure is logged with the database path and swallowed, so construction still
        /// completes even when the local file cannot be created.
        /// </summary>
        private async Task InitializeLocalDatabaseAsync()
        {
            try
            {
                // Ensure the database directory exists
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleTro", "ScannerApp", "products_local.db");
                // Repeats the directory check from CreateLocalDbContext so initialization still
                // works if the folder has been removed since.
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // EnsureCreatedAsync only builds the schema for a database that does not exist
                // yet; an existing file keeps its old table layout, which is why the column check
                // follows.
                await _localContext.Database.EnsureCreatedAsync();

                // Check if columns exist before trying to add them (for existing databases)
                await MigrateLocalDatabaseSchemaAsync();

                // Logged only when both schema creation and the migration check returned without
                // throwing.
                LoggerService.Log("Local SQLite database initialized successfully");
            }
            catch (Exception ex)
            {
                // Failures from EnsureCreatedAsync and CreateDirectory end up here; errors inside
                // the migration step are caught in that method instead.
                LoggerService.Error("Failed to initialize local database", ex);
                var dbPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleTro", "ScannerApp", "products_local.db");
                LoggerService.Log($"Database path: {dbPath}");
            }
        }

        /// <summary>
        /// Brings an older Products table up to date by adding the two restriction columns when
        /// they are missing; running it on an up-to-date table changes nothing.
        /// </summary>
        private async Task MigrateLocalDatabaseSchemaAsync()
        {
            // Every failure, including a missing Products table, is logged as a note and swallowed
            // rather than stopping startup.
            try
            {
                // Check if the Products table has the new columns
                using var connection = _localContext.Database.GetDbConnection();
                await connection.OpenAsync();

                using var command = connection.CreateCommand();
                // SQLite returns one row per column of the table, with the column name in the
                // second field (index 1).
                command.CommandText = "PRAGMA table_info(Products)";

                // A missing table yields no rows, so both flags stay false and the ALTER
                // statements below run and fail into the catch.
                using var reader = await command.ExecuteReaderAsync();
                var hasIsRestricted = false;
                var hasRestrictionReason = false;

                // Only the names are compared, exactly and case-sensitively; column types and
                // defaults are not checked.
                while (await reader.ReadAsync())
                {
                    // For example, a table with only Id, Barcode and Title leaves both flags
                    // false, so both columns are added.
                    var columnName = reader.GetString(1);
                    if (columnName == "IsRestricted") hasIsRestricted = true;
                    if (columnName == "RestrictionReason") hasRestrictionReason = true;
                }
                // The reader is closed before the same command object is given new text and
                // executed.
                reader.Close();

                // Add missing columns if they don't exist
                if (!hasIsRestricted)
                {
                    LoggerService.Log("Adding missing column: IsRestricted");
                    // SQLite requires a default when adding a NOT NULL column; existing rows get
                    // 0, so old products read as not restricted.
                    command.CommandText = "ALTER TABLE Products ADD COLUMN IsRestricted INTEGER NOT NULL DEFAULT 0";
                    await command.ExecuteNonQueryAsync();
                }

                if (!hasRestrictionReason)
                {
                    LoggerService.Log("Adding missing column: RestrictionReason");
                    // Added as nullable TEXT, so existing rows get NULL for the reason.
                    command.CommandText = "ALTER TABLE Products ADD COLUMN RestrictionReason TEXT";
                    await command.ExecuteNonQueryAsync();
                }

                // The success message is logged only when at least one column was added, not on an
                // already current table.
                if (!hasIsRestricted || !hasRestrictionReason)
                {
                    LoggerService.Success("✓ Database schema migrated successfully");
                }
            }
            catch (Exception ex)
            {
                // If migration fails, log but don't crash the app
                // The error might occur if columns already exist or other issues
                LoggerService.Log($"Schema migration check completed (may already be up to date): {ex.Message}");
            }
        }

        /// <summary>
        /// Decides whether the cloud is used: `_useSupabase` becomes true only after a connection
        /// test within five seconds and schema creation both succeed.
        /// </summary>
        private async Task InitializeSupabaseDatabaseAsync()
        {
            // Guard for the case where the constructor did not create a cloud context.
            if (_supabaseContext == null) return;

            try
            {
                // Use a cancellation token with timeout
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));

                // The five-second token limits only this connection test; the schema creation
                // below runs without a timeout.
                if (!await _supabaseContext.Database.CanConnectAsync(cts.Token))
                {
                    LoggerService.Log("Cannot connect to Supabase. Will use local database only.");
                    return;
                }
                // Creates the tables only when the cloud database does not exist yet; an existing
                // schema is left as it is.
                await _supabaseContext.Database.EnsureCreatedAsync();
                // From here on every cloud branch in the class is active.
                _useSupabase = true;
                LoggerService.Log("Supabase database initialized successfully");
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket, timeout and other failures each log a message and leave `_useSupabase`
                // false, so the app runs on the local store.
                LoggerService.Log($"Network error connecting to Supabase: {ex.Message}. Using local database only.");
            }
            catch (TaskCanceledException)
            {
                // Thrown when the five-second token cancels the connection test.
                LoggerService.Log("Connection timeout to Supabase. Using local database only.");
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Failed to initialize Supabase database: {ex.Message}. Using local database only.");
            }
        }

        /// <summary>
        /// Save a product to both local and cloud databases
        /// </summary>
        public async Task<bool> SaveProductAsync(ProductItem product)
        {
            // A blank barcode is rejected before either store is touched, because every upsert and
            // lookup keys on the barcode.
            if (string.IsNullOrWhiteSpace(product.Barcode))
            {
                LoggerService.Error("Cannot save product: Barcode is required", null);
                return false;
            }

            // The result is true when either store accepted the product, so a local failure with a
            // successful cloud save still reports success.
            bool localSuccess = false;
            bool supabaseSuccess = false;

            // Try to save to local database (critical)
            try
            {
                // SaveToContextAsync catches its own errors and returns false, so this catch only
                // guards against anything thrown outside that handling.
                localSuccess = await SaveToContextAsync(_localContext, product, "local");
            }
            catch (Exception ex)
            {
                LoggerService.Error("Failed to save product to local database", ex);
            }

            // Try to save to Supabase if configured (optional)
            if (_useSupabase && _supabaseContext != null)
            {
                try
                {
                    // A cloud failure is only logged; the local copy already written is kept.
                    supabaseSuccess = await SaveToContextAsync(_supabaseContext, product, "Supabase");
                }
                catch (Exception ex)
                {
                    LoggerService.Log($"Failed to save product to Supabase (will continue with local only): {ex.Message}");
                }
            }

            // Return true if at least local save succeeded
            return localSuccess || supabaseSuccess;
        }

        /// <summary>
        /// Upserts one product by exact barcode: updates the stored row when one exists, otherwise
        /// inserts a new one. Returns true on save and false on any unhandled error, which is
        /// logged.
        /// </summary>
        private async Task<bool> SaveToContextAsync(AppDbContext context, ProductItem product, string dbName)
        {
            try
            {
                // Matches the barcode exactly, without the scanner-prefix or 12/13-digit variants
                // the read methods use.
                var existing = await context.Products
                    .FirstOrDefaultAsync(p => p.Barcode == product.Barcode);

                // Every mapped field is overwritten from the incoming product; only Barcode,
                // CreatedAt and the key are left untouched.
                if (existing != null)
                {
                    // Update existing product with conflict resolution
                    var existingUpdate = existing.UpdatedAt;

                    // Null or empty incoming values replace stored ones here, unlike the merge in
                    // ResolveConcurrencyConflictAsync, which keeps non-empty stored text.
                    existing.Title = product.Title;
                    existing.Brand = product.Brand;
                    existing.Category = product.Category;
                    existing.ImageUrl = product.ImageUrl;
                    existing.Price = product.Price;
                    existing.IsFallback = product.IsFallback;
                    existing.IsRestricted = product.IsRestricted;
                    existing.RestrictionReason = product.RestrictionReason;
                    // UpdatedAt becomes the current UTC time; the previous value was captured
                    // above so a conflict can tell whether someone else wrote in between.
                    existing.UpdatedAt = DateTime.UtcNow;

                    // The entity is already tracked, so Update marks all of its properties as
                    // modified rather than only the changed ones.
                    context.Products.Update(existing);

                    try
                    {
                        // A concurrency conflict raised here is handled below; any other save
                        // error falls through to the outer catch and returns false.
                        await context.SaveChangesAsync();
                        LoggerService.Log($"Updated product in {dbName} database: {product.Barcode}");
                        return true;
                    }
                    catch (DbUpdateConcurrencyException concurrencyEx)
                    {
                        // Handle concurrency conflict - another user updated the same row
                        LoggerService.Log($"Concurrency conflict detected in {dbName} for product {product.Barcode}. Reloading and retrying...");

                        // Reload the entity from database
                        await context.Entry(existing).ReloadAsync();

                        // Re-fetch the current state
                        var current = await context.Products
                            .FirstOrDefaultAsync(p => p.Barcode == product.Barcode);

                        // Null means the row is gone from the store, so the product is not
                        // recreated.
                        if (current != null)
                        {
                            // Apply merge strategy: keep newer data (last-write-wins with server timestamp preference)
                            if (current.UpdatedAt > existingUpdate)
                            {
                                // Server has newer data, update with our changes
                                current.Title = product.Title;
                                // The same field copy as the first attempt, applied to the
                                // reloaded row.
                                current.Brand = product.Brand;
                                current.Category = product.Category;
                                current.ImageUrl = product.ImageUrl;
                                current.Price = product.Price;
                                current.IsFallback = product.IsFallback;
                                current.IsRestricted = product.IsRestricted;
                                current.RestrictionReason = product.RestrictionReason;
                                // A stored UpdatedAt later than the captured one means another
                                // writer saved after this method read the row; the fields are
                                // still overwritten with the incoming values.
                                current.UpdatedAt = DateTime.UtcNow;

                                try
                                {
                                    // A second conflict in this branch is not returned as failure
                                    // but passed on to the field-by-field merge.
                                    await context.SaveChangesAsync();
                                    LoggerService.Log($"Product updated after resolving concurrency conflict in {dbName}: {product.Barcode}");
                                    return true;
                                }
                                catch (DbUpdateConcurrencyException)
                                {
                                    // Still conflicting, use last-write-wins (force our data)
                                    LoggerService.Log($"Persistent concurrency conflict in {dbName} for {product.Barcode}. Using last-write-wins strategy.");
                                    // Only reached from the branch where the stored row was newer.
                                    return await ResolveConcurrencyConflictAsync(context, product, dbName);
                                }
                            }
                            else
                            {
                                // Our data is newer or equal, force update
                                current.Title = product.Title;
                                // Identical field copy to the branch above; the branches differ
                                // only in how a repeated conflict is handled.
                                current.Brand = product.Brand;
                                current.Category = product.Category;
                                current.ImageUrl = product.ImageUrl;
                                current.Price = product.Price;
                                current.IsFallback = product.IsFallback;
                                current.IsRestricted = product.IsRestricted;
                                current.RestrictionReason = product.RestrictionReason;
                                current.UpdatedAt = DateTime.UtcNow;

                                // No conflict handler here: a second conflict goes to the outer
                                // catch and the method returns false.
                                await context.SaveChangesAsync();
                                LoggerService.Log($"Product updated after reload in {dbName}: {product.Barcode}");
                                return true;
                            }
                        }

                        // Product was deleted by another user, don't recreate
                        LoggerService.Error($"Concurrency conflict: product {product.Barcode} was deleted from {dbName} database", concurrencyEx);
                        // Example: a row removed by another writer before the retry makes the
                        // re-query return null, giving false here.
                        return false;
                    }
                }
                else
                {
                    // Create new product entity
                    var entity = ProductEntity.FromProductItem(product);

                    // Builds the new row with ProductEntity.FromProductItem, so that mapping
                    // decides CreatedAt and UpdatedAt for new rows.
                    context.Products.Add(entity);

                    try
                    {
                        // A unique-key clash from another writer is caught below only when the
                        // inner provider message contains "unique" or "duplicate"; other save
                        // errors go to the outer catch.
                        await context.SaveChangesAsync();
                        LoggerService.Log($"Saved new product to {dbName} database: {product.Barcode}");
                        return true;
                    }
                    catch (DbUpdateException ex) when (
                        ex.InnerException?.Message?.Contains("unique") == true ||
                        ex.InnerException?.Message?.Contains("duplicate") == true)
                    {
                        // Duplicate barcode - another user created the same product
                        LoggerService.Log($"Product {product.Barcode} was created by another user. Updating instead...");
                        // Detaching stops the failed insert from being sent again on the next save
                        // in this context.
                        context.Entry(entity).State = EntityState.Detached;

                        // Fetch the existing record and update it
                        return await SaveToContextAsync(context, product, dbName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything not handled above, including errors from the reload, so
                // callers only ever see true or false.
                LoggerService.Error($"Failed to save product to {dbName} database", ex);
                return false;
            }
        }

        /// <summary>
        /// Resolve concurrency conflicts by using last-write-wins strategy with server data preference
        /// </summary>
        private async Task<bool> ResolveConcurrencyConflictAsync(AppDbContext context, ProductItem product, string dbName)
        {
            // Last step after repeated conflicts: re-reads the row and merges field by field,
            // preferring non-empty and longer text. Returns true once the merge or a re-insert is
            // saved.
            try
            {
                // Fetch the current server data
                var serverData = await context.Products
                    .FirstOrDefaultAsync(p => p.Barcode == product.Barcode);

                // If the row vanished meanwhile it is inserted again from the incoming product,
                // unlike SaveToContextAsync, which gives up on a deleted row.
                if (serverData == null)
                {
                    // Product was deleted, create it fresh
                    var newEntity = ProductEntity.FromProductItem(product);
                    // A failing insert here goes to the catch below and yields false.
                    context.Products.Add(newEntity);
                    await context.SaveChangesAsync();
                    LoggerService.Log($"Product recreated after deletion in {dbName}: {product.Barcode}");
                    return true;
                }

                // Merge strategy: prefer non-null values from our product, but keep server metadata
                if (string.IsNullOrWhiteSpace(serverData.Title) || (!string.IsNullOrWhiteSpace(product.Title) && product.Title.Length > serverData.Title.Length))
                    serverData.Title = product.Title;

                // Text fields follow one rule: take ours when the stored value is blank, or when
                // ours is non-blank and longer. Example: stored "Milk" (4 characters) and incoming
                // "Whole Milk 1L" (13) keep the incoming one.
                if (string.IsNullOrWhiteSpace(serverData.Brand) || (!string.IsNullOrWhiteSpace(product.Brand) && product.Brand.Length > serverData.Brand?.Length))
                    serverData.Brand = product.Brand;

                // Same longer-or-missing rule as Title and Brand.
                if (string.IsNullOrWhiteSpace(serverData.Category) || (!string.IsNullOrWhiteSpace(product.Category) && product.Category.Length > serverData.Category?.Length))
                    serverData.Category = product.Category;

                // The image URL and price are only filled in when the stored one is missing; a
                // stored value is never replaced.
                if (string.IsNullOrWhiteSpace(serverData.ImageUrl) && !string.IsNullOrWhiteSpace(product.ImageUrl))
                    serverData.ImageUrl = product.ImageUrl;

                // A stored price is kept even if the incoming price differs.
                if (serverData.Price == null && product.Price != null)
                    serverData.Price = product.Price;

                // The merged row stays a fallback only when both sides are; stored true and
                // incoming false give false.
                serverData.IsFallback = product.IsFallback && serverData.IsFallback;
                // Restriction fields always take the incoming values, even when they clear a
                // stored restriction.
                serverData.IsRestricted = product.IsRestricted;
                serverData.RestrictionReason = product.RestrictionReason;
                // Stamped with the current UTC time so later readers see this merge as the newest
                // write.
                serverData.UpdatedAt = DateTime.UtcNow;

                await context.SaveChangesAsync();
                LoggerService.Log($"Product merged after concurrency conflict in {dbName}: {product.Barcode}");
                return true;
            }
            catch (Exception ex)
            {
                LoggerService.Error($"Failed to resolve concurrency conflict in {dbName}", ex);
                return false;
            }
        }

        /// <summary>
        /// Get all products prioritizing local database
        /// </summary>
        public async Task<List<ProductItem>> GetAllProductsAsync()
        {
            // Local rows come first (newest CreatedAt first), then cloud-only rows (also newest
            // first), so the combined list is not sorted as a whole.
            var results = new List<ProductItem>();
            // Holds the local barcodes so the cloud query can skip products already listed.
            var foundBarcodes = new HashSet<string>();

            // Always load from local database first (priority)
            try
            {
                // A local read failure is logged and the method continues with the cloud, which
                // then excludes nothing.
                var localProducts = await _localContext.Products
                    .OrderByDescending(p => p.CreatedAt)
                    .ToListAsync();

                foreach (var entity in localProducts)
                {
                    results.Add(entity.ToProductItem());
                    foundBarcodes.Add(entity.Barcode);
                }
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error loading products from local database: {ex.Message}");
            }

            // Then load from Supabase if configured (to get products missing locally)
            if (_useSupabase && _supabaseContext != null)
            {
                try
                {
                    // The exclusion set is sent into the cloud query, so only barcodes absent
                    // locally are downloaded.
                    var supabaseProducts = await _supabaseContext.Products
                        .Where(p => !foundBarcodes.Contains(p.Barcode))
                        .OrderByDescending(p => p.CreatedAt)
                        .ToListAsync();

                    foreach (var entity in supabaseProducts)
                    {
                        // Each cloud-only product is also written to the local store, so a later
                        // call finds it locally; that save's result is ignored.
                        var product = entity.ToProductItem();
                        results.Add(product);

                        // Sync to local database
                        await SaveToContextAsync(_localContext, product, "local");
                    }
                }
                catch (Exception ex)
                {
                    LoggerService.Log($"Error loading products from Supabase: {ex.Message}");
                }
            }

            // Errors from either store are only logged, so an empty list may mean no products or a
            // failed read.
            return results;
        }

        /// <summary>
        /// Get a product by barcode - LOCAL DATABASE ONLY
        /// </summary>
        public async Task<ProductItem?> GetProductByBarcodeFromLocalAsync(string barcode)
        {
            // Any error is logged and returned as null, so callers cannot tell "not found" from a
            // failed query.
            try
            {
                // BarcodeHelper supplies the accepted spellings of the scanned code, and the first
                // stored row matching any of them is returned.
                var variants = BarcodeHelper.GetSearchVariants(barcode);
                var localProduct = await _localContext.Products
                    .FirstOrDefaultAsync(p => variants.Contains(p.Barcode));
                // Returns null when nothing matches; entity mapping goes through ToProductItem.
                return localProduct?.ToProductItem();
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error searching local database: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get ALL products by barcode from LOCAL database only (no Supabase)
        /// </summary>
        public async Task<List<ProductItem>> GetAllProductsByBarcodeFromLocalAsync(string barcode)
        {
            // Returns every local row matching the cleaned barcode or its 12/13-digit partner,
            // newest first; errors give an empty list.
            try
            {
                // Scanner prefixes are stripped before the length checks, so they do not change
                // the digit count.
                var cleaned = BarcodeHelper.CleanScannerPrefix(barcode);

                // Create search variants for 12 <-> 13 digit conversion
                string? variant1 = null;
                string? variant2 = null;

                // Only all-digit codes get a second variant; anything else is matched exactly as
                // cleaned.
                if (cleaned.All(char.IsDigit))
                {
                    // Example: "123456789012" (12 digits) also searches "0123456789012".
                    if (cleaned.Length == 12)
                    {
                        variant1 = cleaned;
                        // A leading zero turns a 12-digit code into its 13-digit form.
                        variant2 = "0" + cleaned;
                    }
                    else if (cleaned.Length == 13 && cleaned.StartsWith("0"))
                    {
                        variant1 = cleaned;
                        // Example: "0123456789012" also searches "123456789012"; a 13-digit code
                        // not starting with 0 has no partner.
                        variant2 = cleaned.Substring(1);
                    }
                    else
                    {
                        // Other lengths, such as 8 or 14 digits, search only the cleaned code.
                        variant1 = cleaned;
                    }
                }
                else
                {
                    // Non-digit input is searched as-is after prefix cleaning.
                    variant1 = cleaned;
                }

                LoggerService.Log($"Searching LOCAL DB for: {variant1}" + (variant2 != null ? $" or {variant2}" : ""));

                // When variant2 is null the second comparison is false, so only variant1 is
                // matched.
                var localProducts = await _localContext.Products
                    .Where(p => p.Barcode == variant1 || (variant2 != null && p.Barcode == variant2))
                    .OrderByDescending(p => p.CreatedAt)
                    .ToListAsync();

                // Unlike GetProductByBarcodeFromLocalAsync, every match is returned, not just the
                // first.
                var results = localProducts.Select(e => e.ToProductItem()).ToList();

                if (results.Count > 0)
                {
                    LoggerService.Success($"✓ Found {results.Count} product(s) in LOCAL DB");
                }
                else
                {
                    LoggerService.Log($"→ Not found in LOCAL DB");
                }

                return results;
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error searching local database: {ex.Message}");
                return new List<ProductItem>();
            }
        }

        /// <summary>
        /// Get a product by barcode from CLOUD ONLY (Supabase)
        /// </summary>
        public async Task<ProductItem?> GetProductByBarcodeFromCloudAsync(string barcode)
        {
            // Returns null without a query when the cloud was not enabled at startup.
            if (!_useSupabase || _supabaseContext == null)
                return null;

            try
            {
                // Same variant matching as the local single lookup, run against the cloud store.
                var variants = BarcodeHelper.GetSearchVariants(barcode);
                var supabaseProduct = await _supabaseContext.Products
                    .FirstOrDefaultAsync(p => variants.Contains(p.Barcode));
                return supabaseProduct?.ToProductItem();
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error searching Supabase: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Get ALL products by barcode from CLOUD ONLY (Supabase)
        /// </summary>
        public async Task<List<ProductItem>> GetAllProductsByBarcodeFromCloudAsync(string barcode)
        {
            // Returns an empty list without a query when the cloud was not enabled at startup.
            if (!_useSupabase || _supabaseContext == null)
                return new List<ProductItem>();

            try
            {
                var cleaned = BarcodeHelper.CleanScannerPrefix(barcode);

                // Create search variants for 12 <-> 13 digit conversion
                string? variant1 = null;
                string? variant2 = null;

                // Same 12/13-digit variant rules as GetAllProductsByBarcodeFromLocalAsync; the two
                // blocks must stay in step for local and cloud searches to agree.
                if (cleaned.All(char.IsDigit))
                {
                    if (cleaned.Length == 12)
                    {
                        variant1 = cleaned;
                        variant2 = "0" + cleaned;
                    }
                    else if (cleaned.Length == 13 && cleaned.StartsWith("0"))
                    {
                        variant1 = cleaned;
                        variant2 = cleaned.Substring(1);
                    }
                    else
                    {
                        variant1 = cleaned;
                    }
                }
                else
                {
                    variant1 = cleaned;
                }

                LoggerService.Log($"Searching CLOUD DB (Supabase) for: {variant1}" + (variant2 != null ? $" or {variant2}" : ""));

                // Results are newest first by CreatedAt; errors are logged and give an empty list.
                var supabaseProducts = await _supabaseContext.Products
                    .Where(p => p.Barcode == variant1 || (variant2 != null && p.Barcode == variant2))
                    .OrderByDescending(p => p.CreatedAt)
                    .ToListAsync();

                var results = supabaseProducts.Select(e => e.ToProductItem()).ToList();

                if (results.Count > 0)
                {
                    LoggerService.Success($"✓ Found {results.Count} product(s) in CLOUD DB (Supabase)");
                }
                else
                {
                    LoggerService.Log($"→ Not found in CLOUD DB");
                }

                return results;
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error searching Supabase: {ex.Message}");
                return new List<ProductItem>();
            }
        }

        /// <summary>
        /// Get a product by barcode - prioritizes local database
        /// </summary>
        public async Task<ProductItem?> GetProductByBarcodeAsync(string barcode)
        {
            // First check local database (priority)
            var localProduct = await GetProductByBarcodeFromLocalAsync(barcode);
            // A local hit returns at once, so the cloud is only queried on a local miss.
            if (localProduct != null)
                return localProduct;

            // Then check Supabase if available
            var supabaseProduct = await GetProductByBarcodeFromCloudAsync(barcode);
            // A cloud hit is copied into the local store before returning so the next scan is
            // served locally; a failed copy is only logged.
            if (supabaseProduct != null)
            {
                // Sync to local database
                await SaveToContextAsync(_localContext, supabaseProduct, "local");
                return supabaseProduct;
            }

            // Null when neither store has the code or both lookups failed.
            return null;
        }

        /// <summary>
        /// Delete a product from both databases
        /// </summary>
        public async Task DeleteProductAsync(string barcode)
        {
            // The same variant list is used for both stores so the local and cloud deletes match
            // the same spellings of the code.
            var variants = BarcodeHelper.GetSearchVariants(barcode);

            // Delete from local database
            try
            {
                // Only the first matching row is removed from each store; a second row under
                // another variant stays.
                var localProduct = await _localContext.Products
                    .FirstOrDefaultAsync(p => variants.Contains(p.Barcode));
                if (localProduct != null)
                {
                    _localContext.Products.Remove(localProduct);
                    await _localContext.SaveChangesAsync();
                    LoggerService.Log($"Deleted product from local database: {barcode}");
                }
            }
            catch (Exception ex)
            {
                LoggerService.Error($"Failed to delete product from local database: {barcode}", ex);
            }

            // Delete from Supabase if available
            if (_useSupabase && _supabaseContext != null)
            {
                try
                {
                    // Runs even when the local delete failed; each store's error is logged on its
                    // own.
                    var supabaseProduct = await _supabaseContext.Products
                        .FirstOrDefaultAsync(p => variants.Contains(p.Barcode));
                    if (supabaseProduct != null)
                    {
                        _supabaseContext.Products.Remove(supabaseProduct);
                        await _supabaseContext.SaveChangesAsync();
                        LoggerService.Log($"Deleted product from Supabase: {barcode}");
                    }
                }
                catch (Exception ex)
                {
                    LoggerService.Log($"Failed to delete product from Supabase: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Get total product count - local database plus products only in Supabase
        /// </summary>
        public async Task<int> GetProductCountAsync()
        {
            // Counts local rows plus cloud rows whose barcode is absent locally. Example: 10 local
            // rows and 15 cloud rows, 8 of them not local, give 18.
            int count = 0;
            var foundBarcodes = new HashSet<string>();

            // Get count from local database
            try
            {
                // All local barcodes are loaded so the cloud count can exclude them; a local
                // failure is swallowed and leaves the count at 0.
                var localBarcodes = await _localContext.Products.Select(p => p.Barcode).ToListAsync();
                foreach (var b in localBarcodes)
                {
                    foundBarcodes.Add(b);
                    count++;
                }
            }
            catch { }

            // Add count from Supabase if needed (for products not in local)
            if (_useSupabase && _supabaseContext != null)
            {
                try
                {
                    // The exclusion set is sent in the cloud query; a failure here is swallowed
                    // and only the local count is returned.
                    var supabaseCount = await _supabaseContext.Products
                        .Where(p => !foundBarcodes.Contains(p.Barcode))
                        .CountAsync();
                    count += supabaseCount;
                }
                catch { }
            }

            // Failures are not reported, so a 0 may mean an empty store or a failed read.
            return count;
        }

        /// <summary>
        /// Search products by text - from local database first
        /// </summary>
        public async Task<List<ProductItem>> SearchProductsAsync(string searchText)
        {
            // Blank input returns an empty list without querying either store.
            if (string.IsNullOrWhiteSpace(searchText))
                return new List<ProductItem>();

            // Both sides are lowercased, so matching ignores case; trimming drops surrounding
            // spaces from the term.
            var searchLower = searchText.ToLower().Trim();
            var results = new List<ProductItem>();
            var foundBarcodes = new HashSet<string>();

            // Search in local database first
            try
            {
                // Matches the term anywhere in the barcode, title, brand or category and returns
                // at most 100 rows, newest first.
                var localResults = await _localContext.Products
                    .Where(p => (p.Barcode != null && p.Barcode.ToLower().Contains(searchLower)) ||
                               (p.Title != null && p.Title.ToLower().Contains(searchLower)) ||
                               (p.Brand != null && p.Brand.ToLower().Contains(searchLower)) ||
                               (p.Category != null && p.Category.ToLower().Contains(searchLower)))
                    .OrderByDescending(p => p.CreatedAt)
                    .Take(100)
                    .ToListAsync();

                foreach (var entity in localResults)
                {
                    results.Add(entity.ToProductItem());
                    foundBarcodes.Add(entity.Barcode);
                }
            }
            catch (Exception ex)
            {
                LoggerService.Log($"Error searching local database: {ex.Message}");
            }

            // Add results from Supabase if needed
            if (_useSupabase && _supabaseContext != null && results.Count < 100)
            {
                try
                {
                    // Only runs when the local search returned fewer than 100 rows, and asks for
                    // the remainder. Example: 40 local hits leave room for 60 cloud hits with
                    // barcodes not already found.
                    var supabaseResults = await _supabaseContext.Products
                        .Where(p => !foundBarcodes.Contains(p.Barcode) &&
                                   ((p.Barcode != null && p.Barcode.ToLower().Contains(searchLower)) ||
                                    (p.Title != null && p.Title.ToLower().Contains(searchLower)) ||
                                    (p.Brand != null && p.Brand.ToLower().Contains(searchLower)) ||
                                    (p.Category != null && p.Category.ToLower().Contains(searchLower))))
                        .OrderByDescending(p => p.CreatedAt)
                        .Take(100 - results.Count)
                        .ToListAsync();

                    foreach (var entity in supabaseResults)
                    {
                        var product = entity.ToProductItem();
                        results.Add(product);

                        // Sync to local
                        await SaveToContextAsync(_localContext, product, "local");
                    }
                }
                catch (Exception ex)
                {
                    LoggerService.Log($"Error searching Supabase: {ex.Message}");
                }
            }

            return results;
        }

        /// <summary>
        /// Sincronizar la base de datos local desde Supabase
        /// Limpia los datos locales y descarga todos los productos de Supabase
        /// </summary>
        public async Task<bool> SyncLocalFromCloudAsync()
        {
            // Replaces the whole local table with the cloud contents; fails at once when the cloud
            // was not enabled at startup.
            if (!_useSupabase || _supabaseContext == null)
            {
                LoggerService.Error("No hay conexión a Supabase. No se puede sincronizar.", null);
                return false;
            }

            try
            {
                LoggerService.Log("Iniciando sincronización de base de datos local desde Supabase...");

                // Obtener todos los productos de Supabase
                var cloudProducts = await _supabaseContext.Products
                    .OrderByDescending(p => p.CreatedAt)
                    .ToListAsync();

                LoggerService.Log($"Encontrados {cloudProducts.Count} productos en Supabase.");

                // An empty cloud returns true and leaves the local rows untouched rather than
                // wiping them.
                if (cloudProducts.Count == 0)
                {
                    LoggerService.Log("No hay productos en Supabase para sincronizar.");
                    return true;
                }

                // Limpiar la base de datos local, en la misma transacción que la copia
                using var transaction = await _localContext.Database.BeginTransactionAsync();
                // The delete runs inside the local transaction, so an error before the commit
                // leaves the earlier local rows in place.
                var localProducts = await _localContext.Products.ToListAsync();
                _localContext.Products.RemoveRange(localProducts);
                // The removal is saved before the inserts; the transaction keeps it uncommitted
                // until the copy is saved too.
                await _localContext.SaveChangesAsync();

                LoggerService.Log($"Base de datos local limpiada. Se eliminaron {localProducts.Count} productos locales.");

                // Copiar todos los productos de Supabase a local
                int syncedCount = 0;
                int skippedCount = 0;

                foreach (var cloudProduct in cloudProducts)
                {
                    try
                    {
                        // Goes through ProductItem so the local row is built by the same mapping
                        // as normal saves, then the timestamps are set from the cloud row.
                        var localEntity = ProductEntity.FromProductItem(cloudProduct.ToProductItem());
                        // Mantener los valores originales de fecha y actualización
                        localEntity.CreatedAt = cloudProduct.CreatedAt;
                        // Keeping the cloud timestamps preserves the newest-first ordering that
                        // the read methods rely on.
                        localEntity.UpdatedAt = cloudProduct.UpdatedAt;

                        _localContext.Products.Add(localEntity);
                        syncedCount++;
                    }
                    catch (Exception ex)
                    {
                        LoggerService.Log($"Error al sincronizar producto {cloudProduct.Barcode}: {ex.Message}");
                        skippedCount++;
                    }
                }

                // All copied rows are written in one save; a failure here skips the commit and
                // goes to the catch.
                await _localContext.SaveChangesAsync();
                // Only after this commit do other readers see the local table replaced.
                await transaction.CommitAsync();

                LoggerService.Success($"Sincronización completada: {syncedCount} productos copiados, {skippedCount} omitidos.");
                return true;
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error al sincronizar base de datos local desde Supabase", ex);
                // Clears the pending deletes and inserts from the tracker so a later save on this
                // context does not replay them.
                _localContext.ChangeTracker.Clear();
                return false;
            }
        }

        /// <summary>
        /// Limpiar TODA la base de datos local (eliminar todos los productos)
        /// </summary>
        public async Task<bool> FlushLocalDatabaseAsync()
        {
            try
            {
                LoggerService.Log("Iniciando limpieza de base de datos local...");

                // All rows are loaded and removed through EF, so every row is tracked and deleted
                // in one save.
                var localProducts = await _localContext.Products.ToListAsync();
                var count = localProducts.Count;

                // An empty table counts as success without a save.
                if (count == 0)
                {
                    LoggerService.Log("La base de datos local ya está vacía.");
                    return true;
                }

                // Unlike SyncLocalFromCloudAsync, no transaction is used here; the single save
                // applies all deletes.
                _localContext.Products.RemoveRange(localProducts);
                await _localContext.SaveChangesAsync();

                LoggerService.Success($"Base de datos local limpiada exitosamente. Se eliminaron {count} productos.");
                return true;
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error al limpiar base de datos local", ex);
                return false;
            }
        }

        /// <summary>
        /// Disposes both contexts; the cloud context may be null, hence the null-conditional call.
        /// </summary>
        public void Dispose()
        {
            _localContext?.Dispose();
            _supabaseContext?.Dispose();
        }
    }
}
