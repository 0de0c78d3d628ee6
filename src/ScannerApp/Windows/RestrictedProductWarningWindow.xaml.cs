/*
 * Warns that a scanned product is restricted, showing its name and an optional reason. It only
 * displays data and closes without setting a dialog result.
 */
using System.Windows;

namespace TalleTro.ScannerApp.Windows
{
    /// <summary>
    /// Ventana de aviso cuando se escanea un producto restringido.
    /// </summary>
    public partial class RestrictedProductWarningWindow : Window
    {
        public RestrictedProductWarningWindow(string productName, string barcode, string? reason)
        {
            InitializeComponent();

            // A blank product name falls back to the barcode.
            ProductNameText.Text = !string.IsNullOrWhiteSpace(productName)
                ? productName
                : barcode;

            if (!string.IsNullOrWhiteSpace(reason))
            {
                ReasonText.Text = reason;
                ReasonText.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsing the text, rather than just emptying it, removes its space from the
                // layout.
                ReasonText.Visibility = Visibility.Collapsed;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
