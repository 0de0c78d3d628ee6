/*
 * Maps rows in the Products table and converts between them and ProductItem. FromProductItem
 * builds a new row from a scanned item, and ToProductItem turns a stored row back into an item
 * with a quantity of one. Id, CreatedAt and UpdatedAt exist only on the entity, while Quantity and
 * UniqueKey exist only on ProductItem.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalleTro.ScannerApp.Models
{
    [Table("Products")]
    public class ProductEntity
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// None of the attributes here make Barcode unique, so several rows can share the same
        /// barcode.
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Barcode { get; set; } = string.Empty;

        [MaxLength(500)]
        public string? Title { get; set; }

        [MaxLength(200)]
        public string? Brand { get; set; }

        [MaxLength(200)]
        public string? Category { get; set; }

        [MaxLength(1000)]
        public string? ImageUrl { get; set; }

        public decimal? Price { get; set; }

        public bool IsFallback { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? UpdatedAt { get; set; }
        
        // Para soportar múltiples variantes del mismo código de barras
        [MaxLength(200)]
        public string? Variant { get; set; }  // Ej: "250ml", "500ml", "Tamaño M", "Color Rojo", etc.

        // Category Restriction Fields
        public bool IsRestricted { get; set; } = false;
        
        [MaxLength(500)]
        public string? RestrictionReason { get; set; }

        // Convert from ProductItem to ProductEntity
        public static ProductEntity FromProductItem(ProductItem item)
        {
            // Id stays 0 and CreatedAt takes the initializer's current UTC time, so the result is
            // always a new row. UpdatedAt is also stamped with the current time, and the item's
            // Quantity is dropped.
            return new ProductEntity
            {
                Barcode = item.Barcode,
                Title = item.Title,
                Brand = item.Brand,
                Category = item.Category,
                ImageUrl = item.ImageUrl,
                Price = item.Price,
                IsFallback = item.IsFallback,
                Variant = item.Variant,
                IsRestricted = item.IsRestricted,
                RestrictionReason = item.RestrictionReason,
                UpdatedAt = DateTime.UtcNow
            };
        }

        // Convert from ProductEntity to ProductItem
        public ProductItem ToProductItem()
        {
            // Quantity resets to 1 because the entity stores no count. Id and both timestamps are
            // not carried over.
            return new ProductItem
            {
                Barcode = Barcode,
                Title = Title,
                Brand = Brand,
                Category = Category,
                ImageUrl = ImageUrl,
                Price = Price,
                IsFallback = IsFallback,
                Variant = Variant,
                IsRestricted = IsRestricted,
                RestrictionReason = RestrictionReason,
                Quantity = 1
            };
        }
    }
}
