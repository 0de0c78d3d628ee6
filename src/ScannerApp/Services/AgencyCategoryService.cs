/*
 * Reads and changes the categories each agency defines, and the category a product carries inside
 * a given agency. Each method opens its own AppDbContext, does one unit of work and disposes it,
 * so no tracked state carries over between calls. Restrictions and product assignments point at a
 * category by agency id plus the category's name text, not by its key. Because of that, a rename
 * must rewrite those rows and a delete must look for them by name. Writing methods return a
 * success flag with a Spanish message for the user, and exceptions raised in the database work are
 * logged and turned into that failure result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services;

public class AgencyCategoryService
{
    /// <summary>
    /// Returns the agency's categories sorted by name. Any exception is logged and yields an empty
    /// list, so an empty result can mean either no categories or a failed query.
    /// </summary>
    public async Task<List<AgencyCategory>> GetCategoriesByAgencyAsync(int agencyId)
    {
        try
        {
            // A new context per call, disposed when the try block exits, so entities returned here
            // are no longer tracked.
            using var context = new AppDbContext();
            return await context.AgencyCategories
                .Where(c => c.AgencyId == agencyId)
                .OrderBy(c => c.Name)
                .ToListAsync();
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error getting agency categories: {ex.Message}", ex);
            return new List<AgencyCategory>();
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only names are rejected before any database access. The name is
    /// stored exactly as given, without trimming, so "Food " and "Food" count as different names.
    /// </summary>
    public async Task<(bool Success, string Message)> CreateCategoryAsync(int agencyId, string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, "El nombre de la categoría es requerido");
        }

        try
        {
            using var context = new AppDbContext();

            // Check if category already exists
            var exists = await context.AgencyCategories
                .AnyAsync(c => c.AgencyId == agencyId && c.Name == name);
            
            if (exists)
            {
                return (false, "Ya existe una categoría con ese nombre");
            }

            // Only CreatedAt is stamped, in UTC. UpdatedAt is left for UpdateCategoryAsync to
            // fill.
            var category = new AgencyCategory
            {
                AgencyId = agencyId,
                Name = name,
                Description = description,
                CreatedAt = System.DateTime.UtcNow
            };

            context.AgencyCategories.Add(category);
            await context.SaveChangesAsync();

            LoggerService.Success($"Category created: {name} for agency {agencyId}");
            return (true, "Categoría creada exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error creating category: {ex.Message}", ex);
            // The failure message includes the raw exception text, so the caller sees the database
            // error as well.
            return (false, $"Error al crear categoría: {ex.Message}");
        }
    }

    /// <summary>
    /// Renames a category and carries the new name into every row that refers to it by name.
    /// </summary>
    public async Task<(bool Success, string Message)> UpdateCategoryAsync(int categoryId, string name, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, "El nombre de la categoría es requerido");
        }

        try
        {
            using var context = new AppDbContext();

            var category = await context.AgencyCategories.FindAsync(categoryId);
            if (category == null)
            {
                return (false, "Categoría no encontrada");
            }

            // Check if another category of the agency already has that name
            var exists = await context.AgencyCategories
                .AnyAsync(c => c.AgencyId == category.AgencyId && c.Name == name && c.Id != categoryId);

            if (exists)
            {
                return (false, "Ya existe una categoría con ese nombre");
            }

            // Restrictions and product assignments name the category: they follow the rename
            foreach (var restriction in await context.CategoryRestrictions
                .Where(r => r.AgencyId == category.AgencyId && r.Category == category.Name).ToListAsync())
            {
                restriction.Category = name;
            }

            foreach (var productCategory in await context.ProductAgencyCategories
                .Where(p => p.AgencyId == category.AgencyId && p.Category == category.Name).ToListAsync())
            {
                productCategory.Category = name;
            }

            // The name must be assigned only after both loops; assigning it earlier would make the
            // queries match the new name and leave the old references behind.
            category.Name = name;
            category.Description = description;
            category.UpdatedAt = System.DateTime.UtcNow;

            // One SaveChanges call writes the category, its restrictions and its product
            // assignments together.
            await context.SaveChangesAsync();

            LoggerService.Success($"Category updated: {name}");
            return (true, "Categoría actualizada exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error updating category: {ex.Message}", ex);
            return (false, $"Error al actualizar categoría: {ex.Message}");
        }
    }

    /// <summary>
    /// Refuses to delete while any restriction or product assignment in the same agency still uses
    /// the category's name.
    /// </summary>
    public async Task<(bool Success, string Message)> DeleteCategoryAsync(int categoryId)
    {
        try
        {
            using var context = new AppDbContext();

            var category = await context.AgencyCategories.FindAsync(categoryId);
            if (category == null)
            {
                return (false, "Categoría no encontrada");
            }

            // Check for dependencies
            var hasRestrictions = await context.CategoryRestrictions
                .AnyAsync(r => r.AgencyId == category.AgencyId && r.Category == category.Name);
            
            if (hasRestrictions)
            {
                return (false, "No se puede eliminar la categoría porque tiene restricciones asociadas");
            }

            var hasProducts = await context.ProductAgencyCategories
                .AnyAsync(p => p.AgencyId == category.AgencyId && p.Category == category.Name);
            
            if (hasProducts)
            {
                return (false, "No se puede eliminar la categoría porque hay productos asociados");
            }

            context.AgencyCategories.Remove(category);
            await context.SaveChangesAsync();

            LoggerService.Success($"Category deleted: {category.Name}");
            return (true, "Categoría eliminada exitosamente");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error deleting category: {ex.Message}", ex);
            return (false, $"Error al eliminar categoría: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the category for a product as one agency sees it. An agency-specific assignment
    /// wins; otherwise the product's own Category is returned.
    /// </summary>
    public async Task<string?> GetProductCategoryForAgencyAsync(int productId, int agencyId)
    {
        try
        {
            using var context = new AppDbContext();
            
            // Check if product has specific category for this agency
            var productCategory = await context.ProductAgencyCategories
                .FirstOrDefaultAsync(p => p.ProductId == productId && p.AgencyId == agencyId);
            
            if (productCategory != null)
            {
                return productCategory.Category;
            }

            // Fallback to product's default category
            var product = await context.Products.FindAsync(productId);
            // The result is null when the product does not exist or has no default category, and
            // also, through the catch, on any error.
            return product?.Category;
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error getting product category: {ex.Message}", ex);
            return null;
        }
    }

    /// <summary>
    /// Assigns a product's category for one agency, updating the existing assignment row or
    /// inserting a new one.
    /// </summary>
    public async Task<(bool Success, string Message)> SetProductCategoryForAgencyAsync(int productId, int agencyId, string category)
    {
        if (string.IsNullOrWhiteSpace(category))
        {
            return (false, "La categoría es requerida");
        }

        try
        {
            using var context = new AppDbContext();

            // Verify product exists
            var product = await context.Products.FindAsync(productId);
            if (product == null)
            {
                return (false, "Producto no encontrado");
            }

            // Verify agency category exists
            var agencyCategory = await context.AgencyCategories
                .AnyAsync(c => c.AgencyId == agencyId && c.Name == category);
            
            if (!agencyCategory)
            {
                return (false, "La categoría no existe en tu agencia");
            }

            var existingRecord = await context.ProductAgencyCategories
                .FirstOrDefaultAsync(p => p.ProductId == productId && p.AgencyId == agencyId);
            
            // An existing row keeps its CreatedAt and gets UpdatedAt. A new row gets only
            // CreatedAt, matching how CreateCategoryAsync stamps categories.
            if (existingRecord != null)
            {
                existingRecord.Category = category;
                existingRecord.UpdatedAt = System.DateTime.UtcNow;
            }
            else
            {
                var productAgencyCategory = new ProductAgencyCategory
                {
                    ProductId = productId,
                    AgencyId = agencyId,
                    Category = category,
                    CreatedAt = System.DateTime.UtcNow
                };
                context.ProductAgencyCategories.Add(productAgencyCategory);
            }

            await context.SaveChangesAsync();

            LoggerService.Success($"Product category set: Product {productId} → {category} for agency {agencyId}");
            return (true, "Categoría del producto actualizada");
        }
        catch (System.Exception ex)
        {
            LoggerService.Error($"Error setting product category: {ex.Message}", ex);
            return (false, $"Error al establecer categoría: {ex.Message}");
        }
    }
}
