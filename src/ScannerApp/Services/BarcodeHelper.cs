using System.Collections.Generic;
using System.Linq;

namespace TalleTro.ScannerApp.Services
{
    public static class BarcodeHelper
    {
        /// <summary>
        /// Trim whitespace and a leading scanner symbology prefix (AIM: "]" and two characters, e.g. "]E0")
        /// </summary>
        public static string CleanScannerPrefix(string barcode)
        {
            var cleaned = barcode.Trim();
            if (cleaned.StartsWith("]") && cleaned.Length >= 3)
            {
                cleaned = cleaned.Substring(3).Trim();
            }
            return cleaned;
        }

        /// <summary>
        /// The cleaned barcode and its 12 <-> 13 digit twin (UPC-A / EAN-13 with a leading zero)
        /// </summary>
        public static List<string> GetSearchVariants(string barcode)
        {
            var cleaned = CleanScannerPrefix(barcode);
            var variants = new List<string> { cleaned };

            if (cleaned.All(char.IsDigit))
            {
                if (cleaned.Length == 12)
                {
                    variants.Add("0" + cleaned);
                }
                else if (cleaned.Length == 13 && cleaned.StartsWith("0"))
                {
                    variants.Add(cleaned.Substring(1));
                }
            }

            return variants;
        }
    }
}
