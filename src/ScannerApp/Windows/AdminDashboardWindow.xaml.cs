/*
 * Drives an administrator dashboard that lists all agencies and all users, with a form to create
 * an agency and buttons to edit one, view its users or log out. Two observable collections are
 * bound to the grids once in the constructor, and each load clears and refills them in place, so
 * the grids update without rebinding. Agencies come through the agency service, while users are
 * queried straight from a new database context with their agency included. Statistics are counted
 * from the collections, so they are recomputed after every reload. Load and create failures are
 * logged and shown in a message box instead of being rethrown.
 */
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
    public partial class AdminDashboardWindow : Window
    {
        private readonly AgencyService _agencyService;
        private readonly AuthenticationService _authService;
        /// <summary>
        /// Bound as grid ItemsSource in the constructor, so these collections are changed in place
        /// and never replaced.
        /// </summary>
        private readonly ObservableCollection<Agency> _agencies;
        private readonly ObservableCollection<User> _allUsers;

        public AdminDashboardWindow()
        {
            InitializeComponent();

            _agencyService = new AgencyService();
            _authService = new AuthenticationService();
            _agencies = new ObservableCollection<Agency>();
            _allUsers = new ObservableCollection<User>();

            AgenciesGrid.ItemsSource = _agencies;
            AllUsersGrid.ItemsSource = _allUsers;

            // Mostrar info del admin
            var currentUser = SessionService.Instance.CurrentUser;
            // With no session user, the header keeps its default text.
            if (currentUser != null)
            {
                UserInfoText.Text = $"{currentUser.FullName} ({currentUser.Role})";
            }

            // LoadData is async void, so the constructor returns before any data arrives; errors
            // in the loads are caught inside each load method.
            LoadData();
        }

        private async void LoadData()
        {
            // The loads run one after the other and the statistics come last, because
            // UpdateStatistics counts whatever the collections hold at that moment.
            await LoadAgencies();
            await LoadAllUsers();
            UpdateStatistics();
        }

        private async Task LoadAgencies()
        {
            try
            {
                var agencies = await _agencyService.GetAllAgenciesAsync();
                _agencies.Clear();
                foreach (var agency in agencies)
                {
                    _agencies.Add(agency);
                }

                // The count comes from the returned list; on an exception the status text is left
                // unchanged.
                StatusText.Text = $"{agencies.Count} agencias cargadas";
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error loading agencies: " + ex.Message, ex);
                MessageBox.Show("Error al cargar agencias: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadAllUsers()
        {
            try
            {
                // A new context is created per call and disposed when the method ends; Include
                // loads each user's Agency eagerly so it can still be read after disposal.
                using var context = new AppDbContext();
                var users = await context.Users
                    .Include(u => u.Agency)
                    .ToListAsync();

                _allUsers.Clear();
                foreach (var user in users)
                {
                    _allUsers.Add(user);
                }
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error loading users: " + ex.Message, ex);
                MessageBox.Show("Error al cargar usuarios: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateStatistics()
        {
            TotalAgenciesText.Text = _agencies.Count.ToString();
            TotalUsersText.Text = _allUsers.Count.ToString();
            // Counts only agencies with IsActive true, e.g. 5 agencies of which 2 are inactive
            // shows 3.
            ActiveAgenciesText.Text = _agencies.Count(a => a.IsActive).ToString();
        }

        private async void CreateAgency_Click(object sender, RoutedEventArgs e)
        {
            // Both inputs are trimmed before validation and before being sent, so a value of only
            // spaces is rejected and surrounding spaces never reach the service.
            var code = AgencyCodeTextBox.Text.Trim();
            var name = AgencyNameTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("Por favor ingresa un código para la agencia.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                AgencyCodeTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Por favor ingresa un nombre para la agencia.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
                AgencyNameTextBox.Focus();
                return;
            }

            try
            {
                // The service reports its outcome through Success and Message; on failure the
                // message is shown as an error and the fields are kept so the user can correct
                // them.
                var result = await _agencyService.CreateAgencyAsync(code, name);
                if (result.Success)
                {
                    MessageBox.Show(result.Message, "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    AgencyCodeTextBox.Clear();
                    AgencyNameTextBox.Clear();
                    // The list and the statistics are refreshed only after a successful create.
                    await LoadAgencies();
                    UpdateStatistics();
                }
                else
                {
                    MessageBox.Show(result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error creating agency: " + ex.Message, ex);
                MessageBox.Show("Error al crear agencia: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void EditAgency_Click(object sender, RoutedEventArgs e)
        {
            // The buttons carry their data in Tag: Edit expects the Agency object itself, while
            // View expects the agency Id as an int; a mismatched Tag makes the handler do nothing.
            if (sender is not System.Windows.Controls.Button button) return;
            if (button.Tag is not Agency agency) return;

            var editWindow = new AgencyEditWindow(agency);
            // The list is reloaded only when the dialog returns true; cancelling or closing it
            // leaves the grid as it is.
            if (editWindow.ShowDialog() == true)
            {
                await LoadAgencies();
                UpdateStatistics();
            }
        }

        private void ViewAgencyUsers_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button button) return;
            if (button.Tag is not int agencyId) return;

            // The Id is looked up in the loaded collection, so an agency missing from it opens no
            // window.
            var agency = _agencies.FirstOrDefault(a => a.Id == agencyId);
            if (agency == null) return;

            // Abrir ventana de detalles de agencia con sus usuarios
            var agencyDetailsWindow = new AgencyUsersWindow(agency);
            agencyDetailsWindow.ShowDialog();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("¿Estás seguro de que deseas cerrar sesión?", 
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                // The session is cleared first, so the new login window starts with no current
                // user.
                SessionService.Instance.ClearSession();
                var loginWindow = new LoginWindow();
                loginWindow.Show();
                Close();
            }
        }
    }
}
