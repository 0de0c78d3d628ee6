using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalleTro.ScannerApp.Models
{
    [Table("SavedListItems")]
    public class SavedListItem
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public int SavedListId { get; set; }

        [ForeignKey("SavedListId")]
        public virtual SavedList SavedList { get; set; } = null!;

        [Required]
        [MaxLength(100)]
        public string Barcode { get; set; } = string.Empty;

        [MaxLength(500)]
        public string? Title { get; set; }

        [MaxLength(200)]
        public string? Brand { get; set; }

        [MaxLength(200)]
        public string? Category { get; set; }

        public decimal? Price { get; set; }

        public int Quantity { get; set; } = 1;

        [MaxLength(1000)]
        public string? ImageUrl { get; set; }

        [MaxLength(200)]
        public string? Variant { get; set; }
    }
}
