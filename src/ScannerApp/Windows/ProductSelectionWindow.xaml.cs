/*
 * Lets the user pick one of several products that share a scanned barcode and returns it through
 * SelectedProduct. Double-clicking and the Select button both take the current grid row and close
 * with a true result. Cancel closes with false and leaves SelectedProduct null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Windows
{
    public partial class ProductSelectionWindow : Window
    {
        public ProductItem? SelectedProduct { get; private set; }

        public ProductSelectionWindow(string barcode, List<ProductItem> products)
        {
            InitializeComponent();

            BarcodeTextBlock.Text = $"Código de barras: {barcode}";
            ProductsDataGrid.ItemsSource = products;
        }

        private void ProductsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps Select disabled until a row is chosen.
            SelectButton.IsEnabled = ProductsDataGrid.SelectedItem != null;
        }

        private void ProductsDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click with no row selected does nothing and keeps the window open.
            if (ProductsDataGrid.SelectedItem is ProductItem product)
            {
                SelectedProduct = product;
                DialogResult = true;
                Close();
            }
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            if (ProductsDataGrid.SelectedItem is ProductItem product)
            {
                SelectedProduct = product;
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
