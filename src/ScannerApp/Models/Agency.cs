using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TalleTro.ScannerApp.Models
{
    [Table("Agencies")]
    public class Agency
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Code { get; set; } = string.Empty;

        [Required]
        [MaxLength(200)]
        public string Name { get; set; } = string.Empty;

        public bool IsActive { get; set; } = true;

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }

        public virtual ICollection<User> Users { get; set; } = new List<User>();
        public virtual ICollection<SavedList> SavedLists { get; set; } = new List<SavedList>();
        public virtual ICollection<CategoryRestriction> CategoryRestrictions { get; set; } = new List<CategoryRestriction>();
    }
}
