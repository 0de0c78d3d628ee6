/*
 * Fills an about dialog with a version string and the folder the app runs from, and opens clicked
 * hyperlinks in the default browser. The version is resolved in a fixed order: the ClickOnce
 * deployment version found through reflection, then the executing assembly's version, then the
 * file version of its executable, then a fixed fallback string. Each lookup catches its own
 * exceptions, so the window still opens when a source is missing or fails.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace TalleTro.ScannerApp.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = ObtenerVersion();
            InstallPathText.Text = ObtenerRutaInstalacion();
        }

        private static string ObtenerVersion()
        {
            // Prioridad 1: versión del manifiesto de ClickOnce (instalación publicada)
            string clickOnceVersion = TryGetClickOnceVersion();
            // An empty or whitespace ClickOnce result falls through to the assembly checks, the
            // same as null.
            if (!string.IsNullOrWhiteSpace(clickOnceVersion))
            {
                return clickOnceVersion;
            }

            // Prioridad 2: versión del assembly principal
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                if (version != null && version != new Version(0, 0, 0, 0))
                {
                    return version.ToString();
                }

                // Prioridad 3: versión del archivo principal .exe
                var fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                if (!string.IsNullOrWhiteSpace(fvi.FileVersion))
                {
                    return fvi.FileVersion;
                }

                // The same fixed fallback is returned when no source has a version and when any
                // lookup throws.
                return "1.0.0.8";
            }
            catch
            {
                return "1.0.0.8";
            }
        }

        private static string? TryGetClickOnceVersion()
        {
            try
            {
                // The type is resolved by name with throwOnError false, so where that assembly
                // can't be loaded this returns null instead of throwing, and no compile-time
                // reference is needed.
                Type? deploymentType = Type.GetType("System.Deployment.Application.ApplicationDeployment, System.Deployment", throwOnError: false);
                if (deploymentType == null)
                {
                    return null;
                }

                var isNetworkDeployed = deploymentType.GetProperty("IsNetworkDeployed", BindingFlags.Public | BindingFlags.Static);
                // The "is not true" pattern treats a missing property, a null value and false
                // alike, so only a network-deployed app goes on to read a version.
                if (isNetworkDeployed?.GetValue(null) is not true)
                {
                    return null;
                }

                var currentDeploymentProperty = deploymentType.GetProperty("CurrentDeployment", BindingFlags.Public | BindingFlags.Static);
                var currentDeployment = currentDeploymentProperty?.GetValue(null);
                var currentVersionProperty = currentDeployment?.GetType().GetProperty("CurrentVersion");
                // Each step uses the null-conditional operator, so a missing property or a null
                // deployment yields null rather than an exception.
                return currentVersionProperty?.GetValue(currentDeployment)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static string ObtenerRutaInstalacion()
        {
            try
            {
                string? exePath = AppDomain.CurrentDomain.BaseDirectory;
                // A placeholder text is shown when the base directory is empty.
                return string.IsNullOrWhiteSpace(exePath) ? "No disponible" : exePath;
            }
            catch
            {
                return "No disponible";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the URL to the shell so the registered default browser
                // opens it; Handled is set only when the launch succeeds.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir el navegador: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
