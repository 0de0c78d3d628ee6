/*
 * Declares two enums with fixed integer values, one for barcode kinds and one for user roles.
 */
namespace TalleTro.ScannerApp.Models
{
    public enum BarcodeType
    {
        Unknown = 0,
        UPC = 1,
        EAN = 2,
        ISBN = 3,
        QR = 4
    }

    public enum UserRole
    {
        SuperAdmin = 0,
        AgencyAdmin = 1,
        User = 2
    }
}
