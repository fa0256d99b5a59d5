/*
 * Code-behind for the launcher's main window. It connects the top menu, a system-tray icon, the
 * account and game-folder labels, and game launching. The constructor builds the window and then
 * refreshes both labels. Menu handlers close the popup, open a modal dialog or web page, and
 * re-read state afterwards. Closing the window only hides it to the tray; the process ends only
 * through ExitLauncher, which sets _realExit before shutting down. Launching reads the selected
 * credential, starts the client, and hides to the tray when the start succeeds.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Win32;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Json;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace WoWLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Live-content requests share this client, and its 8-second timeout makes a stalled request
    /// fail instead of waiting indefinitely.
    /// </summary>
    private readonly HttpClient _liveHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    private readonly List<SliderItem> _sliderItems = new();
    private readonly Dictionary<string, int> _socialOfflineHits = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<LauncherAnnouncement> _maintenanceItems = new();
    private string _maintenanceSignature = "";

    private string _socialFriendsFingerprint = string.Empty;
    private string _socialRequestsFingerprint = string.Empty;
    private readonly Dictionary<string, Window> _socialChatWindows = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _socialInboxLastIncomingId = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _socialInboxSeeded = new(StringComparer.OrdinalIgnoreCase);
    private List<SocialFriend> _socialInboxFriends = new();

    /// <summary>
    /// Set only by ExitLauncher. Window_Closing reads it to choose between letting the close
    /// proceed and cancelling it to hide to the tray.
    /// </summary>
    private bool _realExit;
    /// <summary>
    /// Stays null if tray setup threw before assignment, and is reset to null after ExitLauncher
    /// disposes it, so every use checks for null first.
    /// </summary>
    private Forms.NotifyIcon? _trayIcon;
    private bool _bfaDownloadPaused;
    private bool _bfaDownloadBusy;
    private CancellationTokenSource? _bfaDownloadCts;
    private bool _bfaInstalled;
    private bool _socialInboxChecking;
    private System.Windows.Threading.DispatcherTimer? _socialInboxTimer;
    private System.Windows.Threading.DispatcherTimer? _onlinePlayersTimer;
    private int _onlinePlayersValue;
    private bool _bnManualMaximized;
    private Rect _bnRestoreBounds;
    private int _launcherSectionIndex;
    private bool _announcementActive;
    private System.Windows.Threading.DispatcherTimer? _maintenanceMarqueeTimer;
    private int _maintenanceIndex;
    private int _maintenanceHoldTicks;
    private double _maintenanceMarqueeX;
    private string? _bfaSessionEmail;
    private HashSet<string>? _bfaAccountsBeforeDialog;
    private string? _bfaSelectedBeforeDialog;
    private System.Windows.Threading.DispatcherTimer? _bfaAccountWatchTimer;
    private int _bfaAccountWatchTicks;
    private Button? _legacyPlayButton;
    private Button? _legacyInstallButton;
    private Button? _legacyLocateButton;

    public MainWindow()
    {
        // Must run first, because every later step touches controls that are declared in XAML and
        // created here.
        InitializeComponent();
        // The social panel is switched to its connected view only when the social service already
        // holds a token, so the user skips a fresh sign-in.
        if (CyberexSocialService.HasToken)
            ShowSocialConnected();
        if (CyberexSocialService.HasToken)
            ShowSocialConnected();
        if (CyberexSocialService.HasToken)
            ShowSocialConnectedFromSavedSession();
        StartLiveContentRefresh();
        PipeKeyFix.Install();
        InitializeTray();
        // Runs last, after the tray exists, so the account and folder labels show the saved
        // selection as soon as the window appears.
        RefreshAll();
    }

    private void CloseTopMenu()
    {
        // Each menu handler calls this first, so the popup is closed before a modal dialog or
        // browser opens over it.
        topMenuPopup.IsOpen = false;
    }

    private void MenuSettings_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();

        var window = new LauncherSettingsWindow
        {
            Owner = this
        };

        // ShowDialog blocks until the settings window closes; RefreshAll then re-reads both
        // account and game state, since either may have changed.
        window.ShowDialog();
        RefreshAll();
    }

    private void MenuUpdates_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();

        try
        {
            // The updater is expected in an "Updater" subfolder beside the launcher binaries. If
            // it is missing, or starting it throws, the portal page opens instead.
            var updaterPath = Path.Combine(AppContext.BaseDirectory, "Updater", "Updater.exe");

            if (File.Exists(updaterPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = updaterPath,
                    WorkingDirectory = Path.GetDirectoryName(updaterPath),
                    UseShellExecute = true
                });
            }
            else
            {
                OpenWeb("https://launcher-portal.example/");
            }
        }
        catch
        {
            OpenWeb("https://launcher-portal.example/");
        }
    }

    private void MenuAccount_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();

        var window = new BfaAccountWindow(false)
        {
            Owner = this
        };

        window.ShowDialog();
        // Only the account label is re-read after this dialog; the game-state display is left as
        // it was.
        RefreshAccountState();
    }

    private void MenuSupport_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        OpenWeb("https://launcher-portal.example/");
    }

    private void MenuForums_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        OpenWeb("https://launcher-portal.example/");
    }

    private void MenuMobile_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        OpenWeb("https://launcher-portal.example/");
    }

    private void MenuFeedback_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        OpenWeb("https://launcher-portal.example/");
    }

    private void MenuBug_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        OpenWeb("https://launcher-portal.example/");
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();

        MessageBox.Show(
            this,
            "LanbeRex\nBattle for Azeroth 8.3.7\n\nPortal: logon.launcher-portal.example:1120\nWeb: launcher-portal.example",
            "Cyberex",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    private void MenuLogout_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        // Clears only the current selection and keeps the stored accounts. The refresh below then
        // shows the "none selected" label.
        CyberexBfaAccountStore.ClearSelection();
        RefreshAccountState();

        MessageBox.Show(
            this,
            "Sesión cerrada en el launcher.\nLas cuentas guardadas se conservaron.",
            "Cyberex BFA",
            MessageBoxButton.OK,
            MessageBoxImage.Information
        );
    }

    private void MenuExit_Click(object sender, RoutedEventArgs e)
    {
        CloseTopMenu();
        ExitLauncher();
    }

    /// <summary>
    /// UseShellExecute lets the OS open the URL with the default browser. Any exception is
    /// swallowed, so a missing URL handler never breaks a menu click.
    /// </summary>
    private static void OpenWeb(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private void InitializeTray()
    {
        try
        {
            // The icon comes from the running executable's associated icon. If reading it fails or
            // the path is empty, the stock application icon is used.
            Drawing.Icon? trayIcon = null;

            try
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (!string.IsNullOrWhiteSpace(exePath))
                    trayIcon = Drawing.Icon.ExtractAssociatedIcon(exePath);
            }
            catch
            {
            }

            _trayIcon = new Forms.NotifyIcon
            {
                Text = "Cyberex Cataclismo Launcher",
                Visible = true,
                Icon = trayIcon ?? Drawing.SystemIcons.Application
            };

            var menu = new Forms.ContextMenuStrip();

            var open = new Forms.ToolStripMenuItem("Abrir LanbeRex");
            // Tray handlers go through the Dispatcher, so window methods run on the WPF dispatcher
            // thread.
            open.Click += (_, __) => Dispatcher.Invoke(RestoreFromTray);

            var play = new Forms.ToolStripMenuItem("Jugar Cataclismo 4.3.4");
            play.Click += async (_, __) => await Dispatcher.InvokeAsync(async () => await LaunchGameAsync());

            var exit = new Forms.ToolStripMenuItem("Salir de LanbeRex");
            exit.Click += (_, __) => Dispatcher.Invoke(ExitLauncher);

            menu.Items.Add(open);
            menu.Items.Add(play);
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add(exit);

            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, __) => Dispatcher.Invoke(RestoreFromTray);
        }
        catch (Exception ex)
        {
            // A tray failure is only logged; the launcher keeps working without a tray icon, and
            // the later code checks _trayIcon for null.
            CyberexBfaRuntime.Log("InitializeTray ERROR: " + ex);
        }
    }

    private void HideToTray()
    {
        // Hide keeps the window object and its state alive, so RestoreFromTray can show it again
        // without rebuilding anything.
        Hide();

        if (_trayIcon != null)
            _trayIcon.Visible = true;
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Toggling Topmost on and then off lifts the window above other windows without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void ExitLauncher()
    {
        // Must be set before Shutdown, because shutdown raises Window_Closing, which would
        // otherwise cancel the close and hide to the tray again.
        _realExit = true;

        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            // The tray icon is hidden and disposed explicitly, so it does not linger in the
            // notification area after the process exits.
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        Application.Current.Shutdown();
    }

    private void RefreshAll()
    {
        RefreshAccountState();
        RefreshGameState();
    }

    private void RefreshAccountState()
    {
        var selected = GetEffectiveBfaSelectedEmail();
        // An empty or whitespace-only email counts as no selection.
        selectedAccountText.Text = !string.IsNullOrWhiteSpace(selected)
            ? $"Cuenta Cataclismo: {selected}"
            : "Cuenta Cataclismo: ninguna seleccionada";
    }

    /// <summary>
    /// Chooses one of three display states. Installed: play is enabled, download is hidden, the
    /// button reads "change folder" at width 250, and the indicator is green. Folder chosen but not
    /// installed: the message tells an empty folder apart from an incomplete client, and download
    /// is shown. No folder: the button reads "locate game" at width 220. Every non-installed path
    /// disables play and shows the red indicator.
    /// </summary>
    private void RefreshGameState()
    {
        var state = CyberexBfaRuntime.GetGameState();

        gamePathText.Text = string.IsNullOrWhiteSpace(state.Folder)
            ? "Ruta pendiente"
            : state.Folder;

        if (state.IsInstalled)
        {
            serverStatus.Content = "Cliente Cataclismo instalado";
            progressInfo.Content = "Cliente completo. Pulsa JUGAR.";
            playBtn.IsEnabled = true;

            locateBtn.Content = "CAMBIAR CARPETA DE INSTALACIÓN";
            locateBtn.Width = 250;
            downloadBtn.Visibility = Visibility.Collapsed;

            SetIndicator(true);
            return;
        }

        playBtn.IsEnabled = false;
        SetIndicator(false);

        if (state.HasSelectedFolder)
        {
            serverStatus.Content = state.IsEmptyFolder
                ? "Carpeta vacía: juego no instalado"
                : "Cliente Cataclismo incompleto";

            progressInfo.Content = "El cliente no está completo. Puedes descargarlo.";

            locateBtn.Content = "CAMBIAR CARPETA DE INSTALACIÓN";
            locateBtn.Width = 250;
            downloadBtn.Visibility = Visibility.Visible;
            return;
        }

        serverStatus.Content = "Cliente Cataclismo no encontrado";
        progressInfo.Content = "Ubica tu cliente o selecciona dónde instalarlo.";

        locateBtn.Content = "UBICAR JUEGO";
        locateBtn.Width = 220;
        downloadBtn.Visibility = Visibility.Visible;
    }

    private void LocateGame_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecciona la carpeta de instalación de Cataclismo",
            Multiselect = false
        };

        var initial = CyberexBfaRuntime.GetPreferredInitialDirectory();

        // The suggested starting folder is used only if it still exists; otherwise the dialog's
        // default location applies.
        if (Directory.Exists(initial))
            dialog.InitialDirectory = initial;

        // Nothing is saved unless the dialog returns true, so cancelling leaves the stored folder
        // unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            var folder = dialog.FolderName;

            // Saving, exe detection and the realmlist update all run before RefreshGameState, so
            // the refreshed labels describe the newly chosen folder.
            CyberexBfaRuntime.SaveSelectedFolder(folder);
            CyberexBfaRuntime.RefreshDetectedExe(folder);
            AplicarRealmlistCyberex(folder);

            RefreshGameState();
        }
    }

    private void DownloadGame_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the download page in the default browser and ignores any launch failure.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        // Same dialog as ManageAccounts_Click, but constructed with true instead of false; only
        // the account label is refreshed after it closes.
        var window = new BfaAccountWindow(true)
        {
            Owner = this
        };

        window.ShowDialog();
        RefreshAccountState();
    }

    private void ManageAccounts_Click(object sender, RoutedEventArgs e)
    {
        var window = new BfaAccountWindow(false)
        {
            Owner = this
        };

        window.ShowDialog();
        RefreshAccountState();
    }

    private async void playBtn_Click(object sender, RoutedEventArgs e)
    {
        await LaunchGameAsync();
    }

    /// <summary>
    /// With no selected credential, a message points the user to account management and returns
    /// before the play button is touched. Otherwise play is disabled while the client start is
    /// awaited, so a second click cannot start another launch. On success the window hides to the
    /// tray; on failure a warning appears and the window stays open.
    /// </summary>
    private async Task LaunchGameAsync()
    {
        var credential = CyberexBfaAccountStore.GetSelectedCredential();

        if (credential == null)
        {
            MessageBox.Show(
                this,
                "Selecciona una cuenta Cataclismo antes de jugar.\n\nPulsa ADMINISTRAR CUENTAS.",
                "Cyberex Cataclismo",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );

            return;
        }

        playBtn.IsEnabled = false;
        progressInfo.Content = credential.AutoLogin
            ? "Abriendo Cataclismo y preparando autologin..."
            : "Abriendo Cataclismo...";

        var ok = await CyberexBfaRuntime.StartBfaAsync(credential);

        // This refresh is what re-enables play: it sets IsEnabled from the install state, so an
        // installed client gets a clickable button again after either outcome.
        RefreshGameState();

        if (ok)
        {
            HideToTray();
            return;
        }

        MessageBox.Show(
            this,
            "No se pudo iniciar el cliente BFA.",
            "Cyberex Cataclismo",
            MessageBoxButton.OK,
            MessageBoxImage.Warning
        );
    }

    private void SetIndicator(bool found)
    {
        try
        {
            var iconPath = found
                ? "/LanbeRex;component/images/Indicator-Green.PNG"
                : "/LanbeRex;component/images/Indicator-Red.PNG";

            // Relative pack URIs resolve against the LanbeRex assembly; a missing image is ignored
            // and the previous icon stays.
            serverStatusIcon.Source = new BitmapImage(new Uri(iconPath, UriKind.Relative));
        }
        catch
        {
        }
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be pressed and throws otherwise, so other buttons
        // are filtered out here.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The custom close button never ends the process; exiting is done through the menu or the
        // tray.
        HideToTray();
    }

    private void LauncherWindow_Activated(object sender, EventArgs e)
    {
        try
        {
            // A window activated while minimized is first put back into the normal state.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            // The native restore and foreground calls are queued at ApplicationIdle priority, so
            // they run only after pending layout and input work has been processed.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    // The handle is zero until the native window exists, so the Win32 calls are
                    // skipped in that case.
                    if (hwnd != IntPtr.Zero)
                    {
                        ShowWindow(hwnd, CyberexBfaRuntime.SW_RESTORE);
                        SetForegroundWindow(hwnd);
                    }
                    ShowInTaskbar = true;
                    Activate();
                    Focus();
                }
                catch
                {
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch
        {
        }
    }

    private void LauncherWindow_StateChanged(object sender, EventArgs e)
    {
        try
        {
            // The taskbar entry is kept for every state; the foreground push below applies only
            // when the window returns to Normal.
            ShowInTaskbar = true;
            if (WindowState != WindowState.Normal)
                return;

            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    if (hwnd != IntPtr.Zero)
                    {
                        ShowWindow(hwnd, CyberexBfaRuntime.SW_RESTORE);
                        SetForegroundWindow(hwnd);
                    }
                    Activate();
                    Focus();
                }
                catch
                {
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch
        {
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_realExit)
            return;

        // Cancelling turns a system close, such as Alt+F4 or the taskbar close, into hiding to the
        // tray. Only ExitLauncher lets the close go through.
        e.Cancel = true;
        HideToTray();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.ToString(),
            UseShellExecute = true
        });

        // Marking the event handled stops WPF from also trying to navigate to the URI inside the
        // window.
        e.Handled = true;
    }
}
