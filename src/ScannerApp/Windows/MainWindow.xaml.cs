/*
 * Scanner screen that builds an in-memory product list from barcode or text lookups and can save
 * it as a named list. A lookup goes through SmartLookupService first. For a barcode with no
 * result, the user picks from the repository's matches. HandleProductAsync then plays a sound,
 * warns about restricted items, or asks the user to complete and save an unknown fallback item.
 * AddItem merges the product into the collection bound to the grid. Logout clears the session and
 * returns to the login window.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Windows
{
    public partial class MainWindow : Window
    {
        private readonly SmartLookupService _lookupService;
        private readonly ProductRepositoryService _repository;
        private readonly SavedListService _savedListService;
        /// <summary>
        /// Bound to ItemsGrid in the constructor. Rows are unique by UniqueKey, and a repeated
        /// product raises the Quantity of its row instead of adding a new one.
        /// </summary>
        private readonly ObservableCollection<ProductItem> _items;

        public MainWindow()
        {
            InitializeComponent();

            _lookupService = new SmartLookupService();
            _repository = new ProductRepositoryService();
            _savedListService = new SavedListService();
            _items = new ObservableCollection<ProductItem>();

            ItemsGrid.ItemsSource = _items;

            var currentUser = SessionService.Instance.CurrentUser;
            if (currentUser != null)
            {
                UserInfoText.Text = $"{currentUser.FullName} ({currentUser.Agency?.Name ?? "N/A"})";
            }

            BarcodeTextBox.Focus();
        }

        /// <summary>
        /// Enter in the barcode box runs the same path as the scan button.
        /// </summary>
        private void BarcodeTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Scan_Click(sender, e);
            }
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // The selection dialog opens only when ResolveAsync returns null. If that dialog is
            // cancelled, the result is null and nothing is added.
            await LookupAsync(async barcode => await _lookupService.ResolveAsync(barcode) ?? await SelectProductAsync(barcode));
        }

        private async void SearchText_Click(object sender, RoutedEventArgs e)
        {
            // A text search has no selection fallback, so a null result simply adds nothing.
            await LookupAsync(_lookupService.ResolveByTextAsync);
        }

        /// <summary>
        /// Shared by barcode and text search. Blank input returns without clearing the box.
        /// Otherwise the box is cleared and refocused whether the lookup found a product, found
        /// nothing or threw.
        /// </summary>
        private async Task LookupAsync(Func<string, Task<ProductItem?>> lookup)
        {
            var text = BarcodeTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(text)) return;

            try
            {
                await HandleProductAsync(await lookup(text));
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error looking up product: " + ex.Message, ex);
                MessageBox.Show("Error al buscar el producto: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            BarcodeTextBox.Clear();
            BarcodeTextBox.Focus();
        }

        // Varios productos con el mismo código: el usuario elige uno
        private async Task<ProductItem?> SelectProductAsync(string barcode)
        {
            // Local matches take priority; the cloud is queried only when the local lookup finds
            // none.
            var products = await _repository.GetAllProductsByBarcodeFromLocalAsync(barcode);
            if (products.Count == 0)
            {
                products = await _repository.GetAllProductsByBarcodeFromCloudAsync(barcode);
            }

            // The dialog opens even if both lookups found nothing. Its selection is used only when
            // ShowDialog returns true.
            var selectionWindow = new ProductSelectionWindow(barcode, products) { Owner = this };
            return selectionWindow.ShowDialog() == true ? selectionWindow.SelectedProduct : null;
        }

        private async Task HandleProductAsync(ProductItem? product)
        {
            if (product == null) return;

            // A fallback counts as unknown only if the repository also has no product with that
            // barcode. A fallback that already exists falls through to the restricted or success
            // branch instead.
            if (product.IsFallback && await _repository.GetProductByBarcodeAsync(product.Barcode) == null)
            {
                // Producto desconocido, sin guardar en ninguna base: completarlo y guardarlo
                SoundService.PlayError();
                product = await EditAndSaveProductAsync(product);
                if (product == null) return;
            }
            else if (product.IsRestricted)
            {
                SoundService.PlayWarning();
                // The warning is modal, so the item is added only after the user closes it. A
                // missing title is shown as an empty string.
                new RestrictedProductWarningWindow(product.Title ?? string.Empty, product.Barcode, product.RestrictionReason) { Owner = this }.ShowDialog();
            }
            else
            {
                SoundService.PlaySuccess();
            }

            AddItem(product);
        }

        private async Task<ProductItem?> EditAndSaveProductAsync(ProductItem? product)
        {
            var editWindow = new ProductEditWindow(product) { Owner = this };
            // A cancelled dialog, or one that produced no product, returns null and nothing is
            // saved or added.
            if (editWindow.ShowDialog() != true || editWindow.Product == null) return null;

            // A failed save is reported, but the edited product is still returned, so it is added
            // to the scanned list anyway.
            if (!await _repository.SaveProductAsync(editWindow.Product))
            {
                MessageBox.Show("No se pudo guardar el producto.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return editWindow.Product;
        }

        // El mismo producto escaneado otra vez aumenta su cantidad
        private void AddItem(ProductItem product)
        {
            // ObservableCollection reports only adds and removes, so after Quantity changes on an
            // existing row the grid is refreshed by hand.
            var existing = _items.FirstOrDefault(i => i.UniqueKey == product.UniqueKey);
            if (existing != null)
            {
                existing.Quantity++;
                ItemsGrid.Items.Refresh();
            }
            else
            {
                _items.Add(product);
            }

            // Count is the number of distinct rows, and the sum is total units. For example, rows
            // with quantities 2 and 1 read "2 producto(s), 3 unidad(es)".
            StatusText.Text = $"{product.Title} - {_items.Count} producto(s), {_items.Sum(i => i.Quantity)} unidad(es)";
        }

        private async void NewProduct_Click(object sender, RoutedEventArgs e)
        {
            // Passing null opens the edit dialog with no scanned product to start from.
            var product = await EditAndSaveProductAsync(null);
            if (product != null)
            {
                AddItem(product);
            }
        }

        private async void SaveList_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0)
            {
                MessageBox.Show("La lista está vacía.", "Guardar lista", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SaveListWindow receives only the item count. The list itself is written after the
            // dialog closes, and only when IsSaved is true.
            var saveWindow = new SaveListWindow(_items.Count) { Owner = this };
            saveWindow.ShowDialog();
            if (!saveWindow.IsSaved) return;

            try
            {
                // SaveListWindow ya preguntó si se sobrescribe una lista con el mismo nombre
                var existing = (await _savedListService.GetAllListsAsync()).FirstOrDefault(l => l.Name == saveWindow.ListName);
                if (existing != null)
                {
                    // Overwriting keeps the existing list's Id and replaces its contents with the
                    // current items.
                    await _savedListService.UpdateListAsync(existing.Id, saveWindow.ListName, _items);
                }
                else
                {
                    await _savedListService.SaveListAsync(saveWindow.ListName, _items);
                }

                StatusText.Text = $"Lista '{saveWindow.ListName}' guardada";
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error saving list: " + ex.Message, ex);
                MessageBox.Show("Error al guardar la lista: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("¿Estás seguro de que deseas cerrar sesión?",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The session is cleared before the login window opens, so no current user carries
                // over to the next sign-in.
                SessionService.Instance.ClearSession();
                var loginWindow = new LoginWindow();
                loginWindow.Show();
                Close();
            }
        }
    }
}
