/*
 * Sign-in window that sends the trimmed username and the raw password to LoginAsync and shows the
 * returned message on failure. On success it stores the user in SessionService, opens the admin
 * dashboard for a super admin or the scanner window for anyone else, and then closes itself.
 */
using System;
using System.Windows;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Windows
{
    public partial class LoginWindow : Window
    {
        private readonly AuthenticationService _authService;

        public LoginWindow()
        {
            InitializeComponent();
            _authService = new AuthenticationService();
            UsernameTextBox.Focus();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled for the duration of the call so repeated clicks cannot start
            // overlapping logins. The finally block re-enables it on every path, including the
            // early return.
            LoginButton.IsEnabled = false;
            MessageText.Text = string.Empty;

            try
            {
                // Only the username is trimmed; spaces in the password count as part of it.
                var result = await _authService.LoginAsync(UsernameTextBox.Text.Trim(), PasswordBox.Password);
                if (!result.Success || result.User == null)
                {
                    MessageText.Text = result.Message;
                    return;
                }

                SessionService.Instance.SetCurrentUser(result.User);

                // El super administrador va al panel de administración; los demás, al escáner
                Window next = SessionService.Instance.IsSuperAdmin ? new AdminDashboardWindow() : new MainWindow();
                next.Show();
                Close();
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error signing in: " + ex.Message, ex);
                MessageText.Text = "Error al iniciar sesión: " + ex.Message;
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }
    }
}
