/*
 * Finds an appsettings.json file and reads ConnectionStrings:DefaultConnection from it, returning
 * an empty string when the file is missing, cannot be parsed or holds a placeholder.
 * GetAppSettingsPath picks the file and GetDatabaseConnectionString reads it. GetCurrentConfig and
 * HasConfiguration both re-read the file on every call, so nothing is cached and edits to the file
 * show up on the next call. Saving is refused, so the file can only be changed by hand.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TalleTro.ScannerApp.Services;

public class DatabaseConfigService
{
    private const string AppSettingsFileName = "appsettings.json";
    
    /// <summary>
    /// Returns the first existing file among the three candidates, in the order checked. If none
    /// exists it still returns a path, so callers must test File.Exists themselves, as
    /// GetDatabaseConnectionString does.
    /// </summary>
    private string GetAppSettingsPath()
    {
        // Try multiple locations
        // 1. Same directory as executable
        var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // exeDir can be null or empty, and then this candidate is skipped rather than combined
        // into a relative path.
        if (!string.IsNullOrEmpty(exeDir))
        {
            var exePath = Path.Combine(exeDir, AppSettingsFileName);
            if (File.Exists(exePath))
            {
                return exePath;
            }
        }
        
        // 2. Application base directory
        var currentDir = AppDomain.CurrentDomain.BaseDirectory;
        if (!string.IsNullOrEmpty(currentDir))
        {
            var currentPath = Path.Combine(currentDir, AppSettingsFileName);
            if (File.Exists(currentPath))
            {
                return currentPath;
            }
        }
        
        // 3. Application data folder
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalleTro",
            "ScannerApp",
            AppSettingsFileName);
        
        if (File.Exists(appDataPath))
        {
            return appDataPath;
        }
        
        // Return the most likely location (base directory)
        return Path.Combine(currentDir ?? exeDir ?? Environment.CurrentDirectory, AppSettingsFileName);
    }
    
    public string GetDatabaseConnectionString()
    {
        var appSettingsPath = GetAppSettingsPath();
        
        // A missing file gives the same empty result as a placeholder or a missing key, so callers
        // cannot tell these cases apart.
        if (!File.Exists(appSettingsPath))
        {
            return string.Empty;
        }
        
        try
        {
            var json = File.ReadAllText(appSettingsPath);
            // JsonDocument is disposable and rents pooled memory, so the using statement returns
            // that memory when the method exits.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            
            if (root.TryGetProperty("ConnectionStrings", out var connectionStrings))
            {
                if (connectionStrings.TryGetProperty("DefaultConnection", out var dbString))
                {
                    // GetString throws InvalidOperationException when the value is not a JSON
                    // string (for example a number). That exception lands in the catch below, so
                    // the caller gets an empty string.
                    var connString = dbString.GetString() ?? string.Empty;
                    // Check if it's a valid connection string (not placeholder)
                    if (!string.IsNullOrWhiteSpace(connString) && 
                        !connString.Contains("YOUR_") && 
                        !connString.Contains("TU_") &&
                        !connString.Contains("[YOUR_PASSWORD]"))
                    {
                        return connString;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Read and parse errors are logged with the path and whether the file still exists,
            // then swallowed.
            LoggerService.Error("Error reading appsettings.json", ex);
            LoggerService.Log($"Attempted to read from: {appSettingsPath}");
            LoggerService.Log($"File exists: {File.Exists(appSettingsPath)}");
        }
        
        return string.Empty;
    }
    
    /// <summary>
    /// The attribute makes the compiler warn at each call site; the method itself always throws.
    /// </summary>
    [Obsolete("La cadena de conexión solo se puede editar manualmente en appsettings.json")]
    public void SaveDatabaseConfig(string connectionString)
    {
        throw new InvalidOperationException("La cadena de conexión solo se puede editar manualmente en el archivo appsettings.json. Edita el archivo directamente y reinicia la aplicación.");
    }
    
    public string GetCurrentConfig()
    {
        return GetDatabaseConnectionString();
    }
    
    /// <summary>
    /// True only when the string is non-empty and has one of the listed markers. Contains and
    /// StartsWith compare case-sensitively here, so "Data Source=x.db" gives false and so does
    /// "host=db".
    /// </summary>
    public bool HasConfiguration()
    {
        var connString = GetDatabaseConnectionString();
        return !string.IsNullOrWhiteSpace(connString) &&
               (connString.Contains("supabase.co") || 
                connString.Contains("pooler.supabase.com") || 
                connString.Contains("Host=") || 
                connString.Contains("Server=") ||
                connString.StartsWith("postgresql://"));
    }
    
    /// <summary>
    /// Builds a "Data Source=" string under LocalApplicationData. As a side effect it creates the
    /// TalleTro\ScannerApp folder, including any missing parent folders.
    /// </summary>
    private string GetLocalDatabasePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dbPath = Path.Combine(appData, "TalleTro", "ScannerApp", "products_local.db");
        
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        return $"Data Source={dbPath}";
    }
}
