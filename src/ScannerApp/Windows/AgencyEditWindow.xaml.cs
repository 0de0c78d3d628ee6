/*
 * Dialog for editing one agency's name and active flag, or deleting the agency, with its code
 * shown read-only. Save and delete both call AgencyService and pass its (Success, Message) result
 * to ShowResult. On success, ShowResult sets DialogResult to true and closes the dialog, so
 * ShowDialog returns true to the caller. On failure, it shows the message and leaves the dialog
 * open.
 */
using System;
using System.Windows;
using TalleTro.ScannerApp.Models;
using TalleTro.ScannerApp.Services;

namespace TalleTro.ScannerApp.Windows
{
    public partial class AgencyEditWindow : Window
    {
        /// <summary>
        /// The window sends only this agency's Id to the service and never writes to its fields.
        /// </summary>
        private readonly Agency _agency;
        private readonly AgencyService _agencyService;

        public AgencyEditWindow(Agency agency)
        {
            InitializeComponent();
            _agency = agency;
            _agencyService = new AgencyService();

            CodeText.Text = agency.Code;
            NameTextBox.Text = agency.Name;
            IsActiveCheckBox.IsChecked = agency.IsActive;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The name is trimmed first. A checkbox with no state counts as inactive.
                ShowResult(await _agencyService.UpdateAgencyAsync(_agency.Id, NameTextBox.Text.Trim(), IsActiveCheckBox.IsChecked ?? false));
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error updating agency: " + ex.Message, ex);
                MessageBox.Show("Error al actualizar agencia: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // The delete request is sent only after an explicit Yes; closing the prompt or
            // choosing No leaves the agency untouched.
            var confirm = MessageBox.Show($"¿Estás seguro de que deseas eliminar la agencia '{_agency.Name}'?",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                ShowResult(await _agencyService.DeleteAgencyAsync(_agency.Id));
            }
            catch (Exception ex)
            {
                LoggerService.Error("Error deleting agency: " + ex.Message, ex);
                MessageBox.Show("Error al eliminar agencia: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared by save and delete. A failed result keeps the window open, so the user can
        /// correct the input and retry.
        /// </summary>
        private void ShowResult((bool Success, string Message) result)
        {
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

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
