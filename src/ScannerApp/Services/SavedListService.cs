/*
 * Stores named product lists in the local database and turns them back into ProductItem lists.
 * Each method opens and disposes its own LocalDbContext, so the SavedList objects it returns are
 * no longer tracked by any context. Saving a list requires a logged-in user from SessionService,
 * and updating a list replaces all of its items. ConvertToProductItems needs a list whose Items
 * were loaded, which GetListByIdAsync does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Services
{
    public class SavedListService
    {
        public async Task<SavedList> SaveListAsync(string listName, IEnumerable<ProductItem> items)
        {
            using var db = new LocalDbContext();

            var currentUser = SessionService.Instance.CurrentUser;
            // Throws a plain Exception instead of saving a list with no owner, so callers must
            // catch it.
            if (currentUser == null)
            {
                throw new Exception("No hay usuario autenticado");
            }
            
            // A user with no AgencyId is saved under agency 0. CreatedAt uses local time, unlike
            // the UTC defaults on the product entities.
            var savedList = new SavedList
            {
                Name = listName,
                AgencyId = currentUser.AgencyId ?? 0,
                CreatedByUserId = currentUser.Id,
                CreatedAt = DateTime.Now
            };

            // Each item becomes a row that keeps its Quantity. IsRestricted and RestrictionReason
            // are not stored.
            foreach (var item in items)
            {
                savedList.Items.Add(new SavedListItem
                {
                    Barcode = item.Barcode,
                    Title = item.Title,
                    Brand = item.Brand,
                    Category = item.Category,
                    Price = item.Price,
                    Quantity = item.Quantity,
                    ImageUrl = item.ImageUrl,
                    Variant = item.Variant
                });
            }

            // Adding the list also adds its new items, and one SaveChangesAsync call inserts all
            // of them.
            db.SavedLists.Add(savedList);
            await db.SaveChangesAsync();
            
            LoggerService.Log($"Lista guardada: '{listName}' con {savedList.Items.Count} items");
            return savedList;
        }

        public async Task<SavedList> UpdateListAsync(int listId, string listName, IEnumerable<ProductItem> items)
        {
            using var db = new LocalDbContext();

            // Items must be loaded here so that RemoveRange below has the existing rows to delete.
            var savedList = await db.SavedLists.Include(l => l.Items).FirstOrDefaultAsync(l => l.Id == listId);

            if (savedList == null)
            {
                throw new Exception($"Lista con ID {listId} no encontrada");
            }

            savedList.Name = listName;
            savedList.UpdatedAt = DateTime.Now;

            // Old items are marked as deleted and the collection is emptied, then refilled, and
            // the single SaveChangesAsync call applies the deletes and inserts together. For
            // example, a list of 3 items updated with 2 gives 3 deletes and 2 inserts, and the log
            // reports 2.
            db.SavedListItems.RemoveRange(savedList.Items);
            savedList.Items.Clear();

            foreach (var item in items)
            {
                savedList.Items.Add(new SavedListItem
                {
                    Barcode = item.Barcode,
                    Title = item.Title,
                    Brand = item.Brand,
                    Category = item.Category,
                    Price = item.Price,
                    Quantity = item.Quantity,
                    ImageUrl = item.ImageUrl,
                    Variant = item.Variant
                });
            }

            await db.SaveChangesAsync();
            
            LoggerService.Log($"Lista actualizada: '{listName}' con {savedList.Items.Count} items");
            return savedList;
        }

        public async Task<List<SavedList>> GetAllListsAsync()
        {
            using var db = new LocalDbContext();

            // Lists come back newest first. Items is not included, so use GetListByIdAsync to get
            // a list's contents. No filter by agency or user is applied.
            var lists = await db.SavedLists.OrderByDescending(l => l.CreatedAt).ToListAsync();
            
            LoggerService.Log($"Obtenidas {lists.Count} listas guardadas");
            return lists;
        }

        public async Task<SavedList?> GetListByIdAsync(int listId)
        {
            using var db = new LocalDbContext();

            var list = await db.SavedLists.Include(l => l.Items).FirstOrDefaultAsync(l => l.Id == listId);
            
            // An unknown id returns null without logging anything.
            if (list != null)
            {
                LoggerService.Log($"Lista cargada: '{list.Name}' con {list.Items.Count} items");
            }
            
            return list;
        }

        public async Task<bool> DeleteListAsync(int listId)
        {
            using var db = new LocalDbContext();

            // Unlike UpdateListAsync, an unknown id returns false instead of throwing. The items
            // are loaded so the context tracks them along with the list being removed.
            var list = await db.SavedLists.Include(l => l.Items).FirstOrDefaultAsync(l => l.Id == listId);

            if (list == null)
            {
                return false;
            }

            db.SavedLists.Remove(list);
            await db.SaveChangesAsync();
            
            LoggerService.Log($"Lista eliminada: '{list.Name}'");
            return true;
        }

        /// <summary>
        /// Builds new ProductItem objects without calling the database. A null Title becomes an
        /// empty string, and the restriction flags stay at their defaults.
        /// </summary>
        public List<ProductItem> ConvertToProductItems(SavedList savedList)
        {
            var products = new List<ProductItem>();

            foreach (var item in savedList.Items)
            {
                products.Add(new ProductItem
                {
                    Barcode = item.Barcode,
                    Title = item.Title ?? string.Empty,
                    Brand = item.Brand,
                    Category = item.Category,
                    Price = item.Price,
                    Quantity = item.Quantity,
                    ImageUrl = item.ImageUrl,
                    Variant = item.Variant
                });
            }

            return products;
        }

        /// <summary>
        /// The query compares names exactly across all lists. Pass excludeListId when renaming so
        /// that the list's own current name doesn't count as a clash.
        /// </summary>
        public async Task<bool> ListNameExistsAsync(string listName, int? excludeListId = null)
        {
            using var db = new LocalDbContext();

            var query = db.SavedLists.Where(l => l.Name == listName);
            
            if (excludeListId.HasValue)
            {
                query = query.Where(l => l.Id != excludeListId.Value);
            }
            
            return await query.AnyAsync();
        }
    }
}
