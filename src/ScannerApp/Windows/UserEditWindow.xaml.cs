/*
 * Creates a user for a given agency or edits an existing one through AuthenticationService,
 * closing with a true dialog result only when the service reports success. Whether a user was
 * passed in decides the mode once, in the constructor. InitializeRoles must run before
 * LoadUserData so that the user's role can be selected among the combo items. Failures keep the
 * window open and show the service message or the exception text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Windows;

public partial class UserEditWindow : Window
{
    private readonly Agency _agency;
    private readonly User? _user; // null si es creación nueva
    private readonly AuthenticationService _authService;
    /// <summary>
    /// Fixed at construction from whether a user was given. Each branch below reads it together
    /// with a null check on _user.
    /// </summary>
    private readonly bool _isEditMode;

    public UserEditWindow(Agency agency, User? user = null)
    {
        InitializeComponent();
        _agency = agency;
        _user = user;
        _authService = new AuthenticationService();
        _isEditMode = user != null;

        InitializeRoles();
        LoadUserData();
    }

    private void InitializeRoles()
    {
        // Agregar roles que pueden crearse desde el panel de agencia
        RoleComboBox.Items.Add(UserRole.AgencyAdmin);
        RoleComboBox.Items.Add(UserRole.User);
        // Only these two roles are offered. Index 1 is User, the second item added, which is also
        // the fallback in Save_Click when nothing is selected.
        RoleComboBox.SelectedIndex = 1; // Por defecto User
    }

    private void LoadUserData()
    {
        if (_isEditMode && _user != null)
        {
            // Modo edición
            TitleText.Text = "Editar Usuario";
            UsernameTextBox.Text = _user.Username;
            UsernameTextBox.IsReadOnly = true; // No se puede cambiar el username
            UsernameTextBox.Background = System.Windows.Media.Brushes.LightGray;
            
            FullNameTextBox.Text = _user.FullName;
            EmailTextBox.Text = _user.Email;
            RoleComboBox.SelectedItem = _user.Role;
            IsActiveCheckBox.IsChecked = _user.IsActive;
            
            // En modo edición, la contraseña es opcional
            PasswordHintText.Visibility = Visibility.Visible;
        }
        else
        {
            // Modo creación
            TitleText.Text = "Crear Usuario";
            // New users start active, but the checkbox value is sent only by the update call;
            // CreateUserAsync takes no active flag.
            IsActiveCheckBox.IsChecked = true;
        }
    }

    /// <summary>
    /// Validates the username, the full name and, when creating, the password, focusing the first
    /// bad field. The username check runs on edits too, though the box is read-only there.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validaciones
        string username = UsernameTextBox.Text.Trim();
        string fullName = FullNameTextBox.Text.Trim();
        string email = EmailTextBox.Text.Trim();
        // The password is not trimmed and is only tested for being blank, so a password of only
        // spaces fails creation and is sent as null on update.
        string password = PasswordBox.Password;
        UserRole selectedRole = (UserRole)(RoleComboBox.SelectedItem ?? UserRole.User);
        bool isActive = IsActiveCheckBox.IsChecked ?? false;

        if (string.IsNullOrWhiteSpace(username))
        {
            MessageBox.Show("Por favor ingresa un nombre de usuario.", "Validación", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            UsernameTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(fullName))
        {
            MessageBox.Show("Por favor ingresa el nombre completo.", "Validación", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            FullNameTextBox.Focus();
            return;
        }

        // Contraseña requerida solo en modo creación
        if (!_isEditMode && string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Por favor ingresa una contraseña.", "Validación", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Focus();
            return;
        }

        try
        {
            // Updates go by _user.Id. The username is not sent, and a blank email becomes null.
            if (_isEditMode && _user != null)
            {
                // Actualizar usuario existente
                var result = await _authService.UpdateUserAsync(
                    _user.Id, 
                    fullName, 
                    string.IsNullOrWhiteSpace(email) ? null : email, 
                    selectedRole,
                    isActive,
                    string.IsNullOrWhiteSpace(password) ? null : password);

                // On failure the dialog stays open with the service message so the input can be
                // corrected and saved again.
                if (result.Success)
                {
                    MessageBox.Show(result.Message, "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show(result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Crear nuevo usuario
                var currentUser = SessionService.Instance.CurrentUser;
                // Creation needs the signed-in user, whose Id is passed as the last argument of
                // CreateUserAsync. With no session user, the save stops here.
                if (currentUser == null)
                {
                    MessageBox.Show("Error: No se pudo determinar el usuario actual.", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The new user is tied to the agency given to the constructor, which is used only
                // for its Id.
                var result = await _authService.CreateUserAsync(
                    username,
                    password,
                    fullName,
                    string.IsNullOrWhiteSpace(email) ? null : email,
                    _agency.Id,
                    selectedRole,
                    currentUser.Id);

                if (result.Success)
                {
                    MessageBox.Show(result.Message, "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageBox.Show(result.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from either call are logged and shown, and the window stays open.
            LoggerService.Error($"Error saving user: {ex.Message}", ex);
            MessageBox.Show($"Error al guardar usuario: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
