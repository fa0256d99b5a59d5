/*
 * Builds two WPF dialogs entirely in code. UpdateProgressWindow is a borderless panel centred on
 * its owner, with a version heading, a status line, a 0–100 bar and a percent label. Callers push
 * progress into it through Report, which hands the update to the window's dispatcher.
 * SocialAuthWindow puts login and account creation in one scrolling form. Each button checks its
 * fields locally, then awaits CyberexSocialService; on success it sets Authenticated and
 * DialogResult and closes, while any exception's message is left in the status line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WoWLauncher
{
    /// <summary>
    /// Shows update progress and has no controls the user can act on, so its state changes only
    /// through Report.
    /// </summary>
    internal sealed class UpdateProgressWindow : Window
    {
        /// <summary>
        /// The bar, status text and percent label are kept as fields so Report can update them
        /// after construction.
        /// </summary>
        private readonly ProgressBar _bar;
        private readonly TextBlock _status;
        private readonly TextBlock _pct;

        /// <summary>
        /// The owner must be set for CenterOwner to place the window. The version is appended after
        /// "V", so "2.1" produces the heading "ACTUALIZANDO LANBEREX A V2.1".
        /// </summary>
        public UpdateProgressWindow(Window owner, string version)
        {
            Owner = owner;
            Width = 500;
            Height = 190;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            // With no window chrome there is no title bar or close button, so the border below is
            // the only visible frame.
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(15, 20, 28));

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 24, 33)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(47, 100, 150)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24)
            };

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "ACTUALIZANDO LANBEREX A V" + version,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 16)
            });

            _status = new TextBlock
            {
                Text = "Preparando...",
                Foreground = new SolidColorBrush(Color.FromRgb(190, 205, 220)),
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(_status);

            // The 0–100 range matches the clamp in Report, so a percent value can be assigned to
            // Value directly.
            _bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 18
            };
            panel.Children.Add(_bar);

            _pct = new TextBlock
            {
                Text = "0%",
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = new SolidColorBrush(Color.FromRgb(102, 184, 255)),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 6, 0, 0)
            };
            panel.Children.Add(_pct);

            border.Child = panel;
            Content = border;
        }

        /// <summary>
        /// Can be called from any thread, because every control write is wrapped in a dispatcher
        /// call.
        /// </summary>
        public void Report(int pct, string text)
        {
            // Invoke is synchronous, so the caller waits until the UI thread has applied the
            // update. WPF controls may only be touched on the thread that owns them.
            Dispatcher.Invoke(new Action(() =>
            {
                // Out-of-range input is pinned, so 130 shows as 100% and -5 as 0%, and the bar and
                // label always agree.
                int value = Math.Clamp(pct, 0, 100);
                _bar.Value = value;
                _pct.Text = value + "%";
                _status.Text = text;
            }));
        }
    }

    /// <summary>
    /// Lets the user either sign in or create a social profile, and reports through Authenticated
    /// and DialogResult which of these succeeded.
    /// </summary>
    internal sealed class SocialAuthWindow : Window
    {
        private readonly TextBox _login;
        private readonly PasswordBox _password;
        private readonly TextBox _display;
        private readonly TextBox _tag;
        private readonly PasswordBox _registerPassword;
        private readonly PasswordBox _registerPasswordConfirm;
        private readonly TextBlock _status;

        /// <summary>
        /// Becomes true only after a service login or registration call returns without throwing.
        /// </summary>
        public bool Authenticated { get; private set; }

        /// <summary>
        /// The controls are created before BuildUi runs, because BuildUi sizes them and adds them
        /// to the layout.
        /// </summary>
        public SocialAuthWindow()
        {
            _login = new TextBox();
            _password = new PasswordBox();
            _display = new TextBox();
            _tag = new TextBox();
            _registerPassword = new PasswordBox();
            _registerPasswordConfirm = new PasswordBox();
            _status = new TextBlock();

            Title = "Cyberex Social";
            Width = 520;
            // Height is the work area minus 70, kept between 520 and 690. For a 1040-high work
            // area, 970 is capped to 690; for 560, the result of 490 is raised to 520.
            Height = Math.Min(690, Math.Max(520, SystemParameters.WorkArea.Height - 70));
            MinWidth = 430;
            MinHeight = 500;
            // Caps growth just below the screen's work area but never below 520, so on small
            // screens the ScrollViewer takes over.
            MaxHeight = Math.Max(520, SystemParameters.WorkArea.Height - 20);
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(25, 29, 37));
            Foreground = Brushes.White;
            Content = BuildUi();
        }

        private UIElement BuildUi()
        {
            var panel = new StackPanel { Margin = new Thickness(26, 22, 26, 26) };
            panel.Children.Add(new TextBlock { Text = "CYBEREX SOCIAL", FontSize = 25, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            panel.Children.Add(new TextBlock { Text = "Inicia sesión o crea tu CyberexTag para usar amigos y chat del launcher.", Foreground = new SolidColorBrush(Color.FromRgb(160, 190, 210)), Margin = new Thickness(0, 5, 0, 18), TextWrapping = TextWrapping.Wrap });

            panel.Children.Add(new TextBlock { Text = "INICIAR SESIÓN", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            panel.Children.Add(Label("Nombre o CyberexTag"));
            _login.Height = 32;
            panel.Children.Add(_login);
            panel.Children.Add(Label("Contraseña social"));
            _password.Height = 32;
            panel.Children.Add(_password);
            var loginButton = MakeButton("INICIAR SESIÓN");
            loginButton.Margin = new Thickness(0, 14, 0, 18);
            // An async void handler; LoginAsync catches its own exceptions and shows them in the
            // status line.
            loginButton.Click += async (_, __) => await LoginAsync();
            panel.Children.Add(loginButton);

            panel.Children.Add(new Separator { Margin = new Thickness(0, 2, 0, 14) });
            panel.Children.Add(new TextBlock { Text = "CREAR NUEVO PERFIL SOCIAL", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            panel.Children.Add(new TextBlock { Text = "Crea tu cuenta directamente desde el launcher.", Foreground = new SolidColorBrush(Color.FromRgb(160, 190, 210)), Margin = new Thickness(0, 4, 0, 8) });
            panel.Children.Add(Label("Nombre visible"));
            _display.Height = 32;
            panel.Children.Add(_display);
            panel.Children.Add(Label("CyberexTag (ejemplo: #Aldren)"));
            _tag.Height = 32;
            panel.Children.Add(_tag);
            panel.Children.Add(Label("Contraseña del nuevo perfil"));
            _registerPassword.Height = 32;
            panel.Children.Add(_registerPassword);
            panel.Children.Add(Label("Repetir contraseña"));
            _registerPasswordConfirm.Height = 32;
            panel.Children.Add(_registerPasswordConfirm);
            var registerButton = MakeButton("CREAR CYBEREXTAG");
            registerButton.Click += async (_, __) => await RegisterAsync();
            registerButton.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(registerButton);
            _status.Margin = new Thickness(0, 14, 0, 8);
            _status.TextWrapping = TextWrapping.Wrap;
            _status.Foreground = new SolidColorBrush(Color.FromRgb(115, 215, 235));
            panel.Children.Add(_status);

            // Wraps the form so it stays usable when the window is shorter than the content. With
            // CanContentScroll on, the StackPanel scrolls one child element at a time. Background
            // is already set by the constructor before BuildUi is called, so the viewer copies the
            // window's brush.
            return new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                CanContentScroll = true,
                Background = Background
            };
        }

        /// <summary>
        /// Produces the small caption placed above each input box.
        /// </summary>
        private static TextBlock Label(string text)
        {
            return new TextBlock { Text = text, Margin = new Thickness(0, 9, 0, 4), Foreground = new SolidColorBrush(Color.FromRgb(215, 222, 230)) };
        }

        /// <summary>
        /// Gives both action buttons the same height, colours and hand cursor.
        /// </summary>
        private static Button MakeButton(string text)
        {
            return new Button
            {
                Content = text,
                Height = 40,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(35, 102, 132)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(70, 170, 210)),
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        /// <summary>
        /// The name is trimmed and must not be blank, but the password is only checked for being
        /// empty and is sent exactly as typed.
        /// </summary>
        private async System.Threading.Tasks.Task LoginAsync()
        {
            if (string.IsNullOrWhiteSpace(_login.Text) || string.IsNullOrEmpty(_password.Password))
            {
                _status.Text = "Completa el nombre/CyberexTag y la contraseña.";
                return;
            }

            try
            {
                // This text stays visible while the call is pending and is replaced by the
                // exception message if the call fails.
                _status.Text = "Conectando...";
                await CyberexSocialService.LoginAsync(_login.Text.Trim(), _password.Password);
                Authenticated = true;
                // Setting DialogResult requires the window to have been opened with ShowDialog;
                // otherwise WPF throws, and the catch below shows that message instead.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private async System.Threading.Tasks.Task RegisterAsync()
        {
            // Blank display names or tags are rejected, but passwords are only checked for being
            // empty, so a password of spaces passes this step.
            if (string.IsNullOrWhiteSpace(_display.Text) || string.IsNullOrWhiteSpace(_tag.Text) || string.IsNullOrEmpty(_registerPassword.Password) || string.IsNullOrEmpty(_registerPasswordConfirm.Password))
            {
                _status.Text = "Completa nombre visible, CyberexTag y las dos contraseñas.";
                return;
            }

            // Ordinal comparison means the two passwords must match character for character,
            // including case.
            if (!string.Equals(_registerPassword.Password, _registerPasswordConfirm.Password, StringComparison.Ordinal))
            {
                _status.Text = "Las contraseñas no coinciden.";
                return;
            }

            // Length counts UTF-16 characters, so "abc" is rejected and "abcd" is accepted.
            if (_registerPassword.Password.Length < 4)
            {
                _status.Text = "La contraseña debe tener al menos 4 caracteres.";
                return;
            }

            string tag = _tag.Text.Trim();
            // Adds a leading '#' only when the trimmed tag has none anywhere. "Aldren" becomes
            // "#Aldren", while "#Aldren" and "Al#dren" pass through unchanged.
            if (!tag.StartsWith("#", StringComparison.Ordinal) && !tag.Contains("#", StringComparison.Ordinal))
            {
                tag = "#" + tag;
            }

            try
            {
                _status.Text = "Creando CyberexTag...";
                // The display name is trimmed, but the password is sent exactly as typed, matching
                // the value checked above.
                await CyberexSocialService.RegisterAsync(_display.Text.Trim(), tag, _registerPassword.Password);
                Authenticated = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }
    }
}
