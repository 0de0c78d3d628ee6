/*
 * Lets the user create a product by hand or edit one, returning it through Product. The
 * constructor loads categories, copies an existing product into the inputs and locks a barcode
 * that is already set. Save_Click validates the inputs and builds a new ProductItem, so callers
 * should read Product only after a true dialog result. The reason field is shown, and kept, only
 * while the restricted box is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalleTro.ScannerApp.Services;
using TalleTro.ScannerApp.Models;

namespace TalleTro.ScannerApp.Windows
{
    public partial class ProductEditWindow : Window
    {
        /// <summary>
        /// Stays null until Save_Click passes validation, and then holds a new object, not the
        /// instance passed to the constructor.
        /// </summary>
        public ProductItem? Product { get; private set; }

        public ProductEditWindow(ProductItem? existingProduct = null)
        {
            InitializeComponent();
            // LoadCategories is async void and is not awaited, so the constructor goes on filling
            // the fields while the agency categories may still be loading.
            LoadCategories();

            if (existingProduct != null)
            {
                // Modo edición: llenar campos con datos existentes
                BarcodeTextBox.Text = existingProduct.Barcode ?? "";
                TitleTextBox.Text = existingProduct.Title ?? "";
                BrandTextBox.Text = existingProduct.Brand ?? "";
                CategoryComboBox.Text = existingProduct.Category ?? "";
                IsRestrictedCheckBox.IsChecked = existingProduct.IsRestricted;
                RestrictionReasonTextBox.Text = existingProduct.RestrictionReason ?? "";
                this.Title = "Editar Producto";
            }
            else
            {
                this.Title = "Crear Nuevo Producto";
            }

            // El código de barras no se puede cambiar si el producto ya lo tiene
            if (existingProduct != null && !string.IsNullOrWhiteSpace(existingProduct.Barcode))
            {
                // A product with no barcode, or one of only spaces, keeps the box editable so that
                // a barcode can be entered, since Save_Click requires one.
                BarcodeTextBox.IsReadOnly = true;
                BarcodeTextBox.Background = System.Windows.Media.Brushes.LightGray;
            }
       }

        /// <summary>
        /// Merges predefined categories from Data/product-categories.json in the application folder
        /// with the current agency's own categories, then sorts them. A missing file or no agency
        /// in the session skips that source. Any exception is logged and leaves the combo list
        /// unassigned.
        /// </summary>
        private async void LoadCategories()
        {
            try
            {
                var allCategories = new List<string>();

                // 1. Cargar categorías predefinidas
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "product-categories.json");
                if (File.Exists(jsonPath))
                {
                    string jsonContent = File.ReadAllText(jsonPath);
                    var categoryData = JsonSerializer.Deserialize<CategoryData>(jsonContent);
                    if (categoryData?.Categories != null)
                    {
                        allCategories.AddRange(categoryData.Categories);
                    }
                }

                // 2. Cargar categorías personalizadas de la agencia
                var agencyId = SessionService.Instance.CurrentAgencyId;
                if (agencyId.HasValue)
                {
                    var agencyCategoryService = new AgencyCategoryService();
                    var agencyCategories = await agencyCategoryService.GetCategoriesByAgencyAsync(agencyId.Value);
                    foreach (var cat in agencyCategories)
                    {
                        // Evitar duplicados
                        if (!allCategories.Contains(cat.Name, StringComparer.OrdinalIgnoreCase))
                        {
                            // The duplicate check ignores case, so an agency category "bebidas" is
                            // dropped when "Bebidas" is already present. Repeats inside the JSON
                            // file itself are kept.
                            allCategories.Add(cat.Name);
                        }
                    }
                }

                // 3. Ordenar y asignar
                allCategories.Sort();
                CategoryComboBox.ItemsSource = allCategories;
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error loading categories", ex);
            }
        }

        /// <summary>
        /// Trims every input and requires a barcode and then a title, focusing the first one that
        /// is empty. The barcode is upper-cased invariantly, so " abc-12 " becomes "ABC-12", and a
        /// blank brand or category becomes null. ImageUrl and Price are always null, IsFallback is
        /// true and Quantity is 1, so an edited product's other values are not carried over.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string barcode = BarcodeTextBox.Text.Trim();
            string title = TitleTextBox.Text.Trim();
            string brand = BrandTextBox.Text.Trim();
            string category = CategoryComboBox.Text.Trim();

            // Validaciones
            if (string.IsNullOrWhiteSpace(barcode))
            {
                MessageBox.Show("El código de barras es obligatorio.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                BarcodeTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                MessageBox.Show("El título/descripción es obligatorio.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                TitleTextBox.Focus();
                return;
            }

            // Crear el objeto del producto
            Product = new ProductItem
            {
                Barcode = barcode.ToUpperInvariant(),
                Title = title,
                Brand = string.IsNullOrWhiteSpace(brand) ? null : brand,
                Category = string.IsNullOrWhiteSpace(category) ? null : category,
                ImageUrl = null, // Sin imagen
                Price = null,
                IsFallback = true,
                Quantity = 1,
                IsRestricted = IsRestrictedCheckBox.IsChecked ?? false,
                RestrictionReason = (IsRestrictedCheckBox.IsChecked ?? false) ? RestrictionReasonTextBox.Text.Trim() : null
            };

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Cuando el checkbox 'Restringido' cambia, mostrar/ocultar el campo de razón.
        /// </summary>
        private void IsRestrictedCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox counts as unchecked, just as in Save_Click, so a hidden
            // reason is never stored.
            bool isRestricted = IsRestrictedCheckBox.IsChecked ?? false;
            RestrictionReasonLabel.Visibility = isRestricted ? Visibility.Visible : Visibility.Collapsed;
            RestrictionReasonTextBox.Visibility = isRestricted ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
