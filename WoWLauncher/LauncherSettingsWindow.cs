/*
 * Builds a settings dialog in code that shows the stored game folder and the selected account and
 * offers one button to change each. Both labels come from Refresh, which reads CyberexBfaRuntime
 * and CyberexBfaAccountStore again instead of keeping copies. Refresh runs at construction, after
 * the account dialog closes, and after a folder is chosen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace WoWLauncher
{
    /// <summary>
    /// Modal settings dialog: the game folder and the selected account, each with a button that
    /// changes it. The caller refreshes its own view after the dialog closes.
    /// </summary>
    internal sealed class LauncherSettingsWindow : Window
    {
        private readonly TextBlock _folder = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBlock _account = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };

        public LauncherSettingsWindow()
        {
            Title = "Configuración de LanbeRex";
            Width = 520;
            Height = 320;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(25, 29, 37));
            Foreground = Brushes.White;

            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            panel.Children.Add(new TextBlock { Text = "CARPETA DEL JUEGO", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(_folder);
            panel.Children.Add(Row(MainWindow.CreateActionButton("Cambiar carpeta", ChangeFolder)));
            panel.Children.Add(new TextBlock { Text = "CUENTA SELECCIONADA", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 22, 0, 6) });
            panel.Children.Add(_account);
            panel.Children.Add(Row(MainWindow.CreateActionButton("Administrar cuentas", () =>
            {
                // ShowDialog blocks until the account dialog closes, so the Refresh after it sees
                // every change made there.
                new BfaAccountWindow(false) { Owner = this }.ShowDialog();
                Refresh();
            })));
            Content = panel;
            Refresh();
        }

        private static StackPanel Row(Button button)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(button);
            return row;
        }

        private void Refresh()
        {
            string folder = CyberexBfaRuntime.GetGameState().Folder;
            // A null, empty or whitespace folder is shown as the placeholder text.
            _folder.Text = string.IsNullOrWhiteSpace(folder) ? "Ninguna carpeta seleccionada" : folder;
            // GetSelectedEmail returns null once no account is selected, which falls back to the
            // placeholder.
            _account.Text = CyberexBfaAccountStore.GetSelectedEmail() ?? "Ninguna cuenta seleccionada";
        }

        private void ChangeFolder()
        {
            var dialog = new OpenFolderDialog { Title = "Selecciona la carpeta de instalación de Cataclismo", Multiselect = false };
            // ShowDialog returns a nullable bool; cancel or close gives something other than true
            // and leaves the saved folder unchanged.
            if (dialog.ShowDialog(this) != true) return;
            // The folder is saved before the executable is detected; detection also rewrites the
            // folder's WTF/Config.wtf, as GameFolderTests checks.
            CyberexBfaRuntime.SaveSelectedFolder(dialog.FolderName);
            CyberexBfaRuntime.RefreshDetectedExe(dialog.FolderName);
            Refresh();
        }
    }
}
