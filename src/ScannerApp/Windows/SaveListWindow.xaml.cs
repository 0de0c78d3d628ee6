/*
 * Asks for a name for the current scanned list and checks it against stored lists, but saves
 * nothing itself. On confirm it exposes ListName and IsSaved and closes with true. The caller does
 * the saving, including any overwrite the user agreed to.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Windows;

public partial class SaveListWindow : Window
{
    private readonly SavedListService _savedListService;
    private readonly int _itemCount;
    
    public string ListName { get; private set; } = string.Empty;
    public bool IsSaved { get; private set; }

    public SaveListWindow(int itemCount)
    {
        InitializeComponent();
        _savedListService = new SavedListService();
        _itemCount = itemCount;
        
        ItemCountText.Text = $"Esta lista contiene {itemCount} producto(s)";
        // The suggested name carries the current date and time, and SelectAll lets typing replace
        // it at once.
        ListNameTextBox.Text = $"Lista {DateTime.Now:yyyy-MM-dd HH:mm}";
        ListNameTextBox.SelectAll();
        ListNameTextBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        string listName = ListNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(listName))
        {
            MessageBox.Show("Por favor ingresa un nombre para la lista.", 
                "Nombre requerido", MessageBoxButton.OK, MessageBoxImage.Warning);
            ListNameTextBox.Focus();
            return;
        }

        // Check if name already exists
        bool exists = await _savedListService.ListNameExistsAsync(listName);

        if (exists)
        {
            var result = MessageBox.Show(
                $"Ya existe una lista con el nombre '{listName}'.\n\n¿Deseas sobrescribirla?",
                "Lista existente",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                ListNameTextBox.SelectAll();
                ListNameTextBox.Focus();
                return;
            }
        }

        // Set only on this path, so ListName stays empty after Cancel.
        ListName = listName;
        IsSaved = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        IsSaved = false;
        DialogResult = false;
        Close();
    }
}
