/*
 * Lists, reads, creates, updates and deletes agencies, each call on its own short-lived
 * AppDbContext. Agency codes are validated for length and characters, then stored upper-case, so
 * the uniqueness check ignores letter case. Deletion is refused while users or saved lists still
 * belong to the agency. Errors are logged and returned as a failure tuple, an empty list or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services;

public class AgencyService
{
    /// <summary>
    /// Returns all agencies sorted by name, or an empty list after logging any error.
    /// </summary>
    public async Task<List<Agency>> GetAllAgenciesAsync()
    {
        try
        {
            using var context = new AppDbContext();
            return await context.Agencies.OrderBy(a => a.Name).ToListAsync();
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error getting agencies: {ex.Message}", ex);
            return new List<Agency>();
        }
    }

    /// <summary>
    /// Looks up by primary key. Null means either that no agency has that id or that the query
    /// failed.
    /// </summary>
    public async Task<Agency?> GetAgencyByIdAsync(int id)
    {
        try
        {
            using var context = new AppDbContext();
            return await context.Agencies.FindAsync(id);
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error getting agency: {ex.Message}", ex);
            return null;
        }
    }

    /// <summary>
    /// The checks run in this order, all before the database is touched. Example: "ab" fails the
    /// 3–50 length rule, "ab_c" fails the pattern because of the underscore, and "abc-1" passes and
    /// is stored as "ABC-1".
    /// </summary>
    public async Task<(bool Success, string Message)> CreateAgencyAsync(string code, string name)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return (false, "El código es requerido");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, "El nombre es requerido");
        }

        // Validate code format (3-50 chars, alphanumeric and hyphens)
        if (code.Length < 3 || code.Length > 50)
        {
            return (false, "El código debe tener entre 3 y 50 caracteres");
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(code, @"^[A-Za-z0-9\-]+$"))
        {
            return (false, "El código solo puede contener letras, números y guiones");
        }

        try
        {
            using var context = new AppDbContext();

            // Check if code already exists
            var exists = await context.Agencies.AnyAsync(a => a.Code == code.ToUpperInvariant());
            if (exists)
            {
                return (false, "El código de agencia ya existe");
            }

            var agency = new Agency
            {
                Code = code.ToUpperInvariant(),
                Name = name,
                IsActive = true,
                CreatedAt = System.DateTime.UtcNow
            };

            context.Agencies.Add(agency);
            await context.SaveChangesAsync();

            // The log shows the code as the caller typed it, which may differ in case from the
            // stored code.
            LoggerService.Success($"Agency created: {code} - {name}");
            return (true, "Agencia creada exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error creating agency: {ex.Message}", ex);
            return (false, $"Error al crear agencia: {ex.Message}");
        }
    }

    /// <summary>
    /// Only the name and the active flag can change here; the code stays as it was created.
    /// </summary>
    public async Task<(bool Success, string Message)> UpdateAgencyAsync(int id, string name, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, "El nombre es requerido");
        }

        try
        {
            using var context = new AppDbContext();

            var agency = await context.Agencies.FindAsync(id);
            if (agency == null)
            {
                return (false, "Agencia no encontrada");
            }

            agency.Name = name;
            agency.IsActive = isActive;
            agency.UpdatedAt = System.DateTime.UtcNow;

            await context.SaveChangesAsync();

            LoggerService.Success($"Agency updated: {agency.Code} - {name}");
            return (true, "Agencia actualizada exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error updating agency: {ex.Message}", ex);
            return (false, $"Error al actualizar agencia: {ex.Message}");
        }
    }

    public async Task<(bool Success, string Message)> DeleteAgencyAsync(int id)
    {
        try
        {
            using var context = new AppDbContext();

            // The Include calls load the related collections, so the Any() checks below run on
            // rows already loaded into memory.
            var agency = await context.Agencies
                .Include(a => a.Users)
                .Include(a => a.SavedLists)
                .Include(a => a.CategoryRestrictions)
                .FirstOrDefaultAsync(a => a.Id == id);

            if (agency == null)
            {
                return (false, "Agencia no encontrada");
            }

            // Check for dependencies
            if (agency.Users.Any())
            {
                return (false, "No se puede eliminar la agencia porque tiene usuarios asociados");
            }

            if (agency.SavedLists.Any())
            {
                return (false, "No se puede eliminar la agencia porque tiene listas guardadas");
            }

            context.Agencies.Remove(agency);
            await context.SaveChangesAsync();

            LoggerService.Success($"Agency deleted: {agency.Code}");
            return (true, "Agencia eliminada exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error deleting agency: {ex.Message}", ex);
            return (false, $"Error al eliminar agencia: {ex.Message}");
        }
    }
}
