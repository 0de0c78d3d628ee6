namespace TalleTro.ScannerApp.Models
{
    public class ProductItem
    {
        public string Barcode { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? Brand { get; set; }
        public string? Category { get; set; }
        public string? ImageUrl { get; set; }
        public decimal? Price { get; set; }
        public bool IsFallback { get; set; }
        /// <summary>
        /// Starts at 1 so a freshly scanned or converted item counts as one unit.
        /// </summary>
        public int Quantity { get; set; } = 1;
        
        // Para soportar múltiples variantes del mismo código de barras
        public string? Variant { get; set; }  // Ej: "250ml", "500ml", "Lata", etc.
        /// <summary>
        /// Identifies an item by barcode and variant, for example "7501|500ml". A null, empty or
        /// whitespace Variant yields the bare barcode "7501".
        /// </summary>
        public string? UniqueKey => string.IsNullOrWhiteSpace(Variant) 
            ? Barcode  // Productos sin variante
            : $"{Barcode}|{Variant}";  // Clave: "barcode|variante"
        
        // Category Restriction Fields
        public bool IsRestricted { get; set; }
        public string? RestrictionReason { get; set; }
    }
}
