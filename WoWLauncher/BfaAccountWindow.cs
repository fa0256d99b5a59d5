/*
 * Builds an account dialog entirely in code on top of CyberexBfaAccountStore's static methods.
 * Each button calls the store first and then rebuilds the list with LoadAccounts, so the list
 * never holds state of its own. createMode changes only the title, the form heading, the save
 * button text and which control gets focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WoWLauncher
{
    /// <summary>
    /// Modal dialog for the saved Cataclismo accounts: list, select, remove, and add or update.
    /// The store does the saving; this window only shows it again after each change.
    /// </summary>
    internal sealed class BfaAccountWindow : Window
    {
        private readonly ListBox _accounts = new ListBox { Height = 150 };
        private readonly TextBox _email = new TextBox { Height = 30 };
        private readonly PasswordBox _password = new PasswordBox { Height = 30 };
        /// <summary>
        /// Starts checked, and its value becomes the auto-login flag passed to
        /// AddOrUpdateAndSelect.
        /// </summary>
        private readonly CheckBox _autoLogin = new CheckBox { Content = "Iniciar sesión automáticamente al jugar", IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 10, 0, 12) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(115, 215, 235)) };

        public BfaAccountWindow(bool createMode)
        {
            Title = createMode ? "Crear cuenta Cataclismo" : "Administrar cuentas Cataclismo";
            Width = 480;
            Height = 560;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(25, 29, 37));
            Foreground = Brushes.White;

            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
            panel.Children.Add(Header("CUENTAS GUARDADAS"));
            panel.Children.Add(_accounts);
            var listActions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 18) };
            // Both store methods take the email, so OnChosen can receive either one as an
            // Action<string>.
            listActions.Children.Add(MainWindow.CreateActionButton("Seleccionar", () => OnChosen(CyberexBfaAccountStore.SelectAccount, "Cuenta seleccionada.")));
            listActions.Children.Add(MainWindow.CreateActionButton("Eliminar", () => OnChosen(CyberexBfaAccountStore.RemoveAccount, "Cuenta eliminada.")));
            panel.Children.Add(listActions);

            panel.Children.Add(Header(createMode ? "CREAR CUENTA" : "AÑADIR O ACTUALIZAR CUENTA"));
            panel.Children.Add(new TextBlock { Text = "Correo de la cuenta", Margin = new Thickness(0, 6, 0, 4) });
            panel.Children.Add(_email);
            panel.Children.Add(new TextBlock { Text = "Contraseña", Margin = new Thickness(0, 9, 0, 4) });
            panel.Children.Add(_password);
            panel.Children.Add(_autoLogin);
            panel.Children.Add(MainWindow.CreateActionButton(createMode ? "Crear cuenta" : "Guardar cuenta", Save));
            panel.Children.Add(_status);
            Content = panel;

            // Filling the list here means the store's current account is already highlighted when
            // the dialog opens.
            LoadAccounts();
            // In create mode the dialog opens on the add form.
            Loaded += (_, __) => (createMode ? (Control)_email : _accounts).Focus();
        }

        private static TextBlock Header(string text)
        {
            return new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
        }

        private void LoadAccounts()
        {
            // The list is rebuilt from scratch on each call, so clearing first keeps entries from
            // doubling after every change.
            _accounts.Items.Clear();
            foreach (var account in CyberexBfaAccountStore.GetAccounts())
            {
                var item = new ListBoxItem { Content = account.Email + (account.Selected ? "  (seleccionada)" : string.Empty), Tag = account.Email };
                _accounts.Items.Add(item);
                // Preselecting the stored account lets Seleccionar or Eliminar act on it without a
                // click.
                if (account.Selected) _accounts.SelectedItem = item;
            }
        }

        private void OnChosen(System.Action<string> action, string done)
        {
            // The pattern fails both when nothing is selected and when the Tag is not a string; in
            // either case the store is not called.
            if (_accounts.SelectedItem is not ListBoxItem { Tag: string email })
            {
                _status.Text = "Elige una cuenta de la lista.";
                return;
            }
            action(email);
            _status.Text = done;
            // Reloading shows the moved "(seleccionada)" marker after a select, or the missing
            // entry after a remove.
            LoadAccounts();
        }

        private void Save()
        {
            // The email must have non-space text, but the password is only checked for emptiness,
            // so a password of spaces is accepted.
            if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrEmpty(_password.Password))
            {
                _status.Text = "Escribe el correo y la contraseña de la cuenta.";
                return;
            }
            // The email is trimmed before storing; IsChecked == true turns an unset checkbox value
            // into false.
            CyberexBfaAccountStore.AddOrUpdateAndSelect(_email.Text.Trim(), _password.Password, _autoLogin.IsChecked == true);
            _status.Text = "Cuenta guardada y seleccionada.";
            // Clearing the boxes keeps the saved password from staying in the form.
            _email.Clear();
            _password.Clear();
            LoadAccounts();
        }
    }
}
