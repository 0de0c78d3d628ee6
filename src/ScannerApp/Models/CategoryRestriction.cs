/*
 * Defines an EF Core entity, mapped to the CategoryRestrictions table, that pairs a category name
 * with a MaxQuantity value for one agency through AgencyId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalleTro.ScannerApp.Models
{
    [Table("CategoryRestrictions")]
    public class CategoryRestriction
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(200)]
        public string Category { get; set; } = string.Empty;

        [Required]
        public int MaxQuantity { get; set; }

        /// <summary>
        /// [Required] on a non-nullable int adds no real check, so an AgencyId that was never set
        /// is stored as 0.
        /// </summary>
        [Required]
        public int AgencyId { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }

        [ForeignKey("AgencyId")]
        public virtual Agency Agency { get; set; } = null!;
    }
}
