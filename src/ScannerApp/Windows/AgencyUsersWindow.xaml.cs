using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using TalleTro.ScannerApp.Data;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Windows
{
    public partial class AgencyUsersWindow : Window
    {
        private readonly Agency _agency;
        private readonly ObservableCollection<User> _users;

        public AgencyUsersWindow(Agency agency)
        {
            InitializeComponent();
            _agency = agency;
            _users = new ObservableCollection<User>();

            UsersGrid.ItemsSource = _users;
            TitleText.Text = $"Usuarios de {agency.Name} ({agency.Code})";

            // A constructor cannot await, so the load is started and discarded. LoadUsers catches
            // its own errors, so the discarded task never holds an exception.
            _ = LoadUsers();
        }

        private async Task LoadUsers()
        {
            try
            {
                // A fresh context on each load picks up changes saved by UserEditWindow instead of
                // cached entities.
                using var context = new AppDbContext();
                var users = await context.Users
                    .Where(u => u.AgencyId == _agency.Id)
                    .OrderBy(u => u.Username)
                    .ToListAsync();

                // The grid is bound once to this collection, so it is refilled in place rather
                // than replaced.
                _users.Clear();
                foreach (var user in users)
                {
                    _users.Add(user);
                }
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error loading agency users: " + ex.Message, ex);
                MessageBox.Show("Error al cargar usuarios: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void NewUser_Click(object sender, RoutedEventArgs e)
        {
            var editWindow = new UserEditWindow(_agency) { Owner = this };
            // The list is reloaded only when the dialog confirms; cancelling leaves the grid as it
            // was.
            if (editWindow.ShowDialog() == true)
            {
                await LoadUsers();
            }
        }

        private async void EditUser_Click(object sender, RoutedEventArgs e)
        {
            if (UsersGrid.SelectedItem is not User user)
            {
                MessageBox.Show("Selecciona un usuario para editar.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The selected user comes from a context that has already been disposed.
            var editWindow = new UserEditWindow(_agency, user) { Owner = this };
            if (editWindow.ShowDialog() == true)
            {
                await LoadUsers();
            }
        }
    }
}
