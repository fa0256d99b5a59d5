/*
 * Keeps the chosen game account in step across the launcher window, an account store partly
 * reached by reflection, a marker file under local application data, and the client's
 * WTF\Config.wtf. It also drives the bottom bar that downloads, locates or starts the client.
 * GetEffectiveBfaSelectedEmail is the read path: it prefers the store's selected email, then the
 * _bfaSessionEmail field, then the marker file. SelectBfaAccountCompat is the matching write path
 * that pushes one email into all three. Account dialogs are wrapped by BeginBfaAccountWatch, a
 * short-lived timer that polls the selection and refreshes the panels, while other handlers drag
 * the window from its custom top strip and hide older elements found by walking the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;
using System.Windows.Input;

namespace WoWLauncher
{
    public partial class MainWindow
    {
        /// <summary>
        /// Writes one email into every place the rest of the file reads the selection from: the
        /// _bfaSessionEmail field, the marker file, and whatever selection setters, properties or
        /// fields CyberexBfaAccountStore exposes. Each step swallows its own exceptions, so a
        /// failure in one place leaves the others updated and the caller never sees an error. Blank
        /// or null input returns at once and changes nothing.
        /// </summary>
        private void SelectBfaAccountCompat(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            // Trimmed once here so the field, the marker and every store call all receive the same
            // text; comparisons elsewhere ignore case but not surrounding spaces.
            email = email.Trim();

            try
            {
                // Set first, before any file or reflection work, so the in-memory selection holds
                // even when everything below fails.
                _bfaSessionEmail = email;


                try
                {
                    // This marker file lets the choice survive a restart. ReadBfaActiveMarker
                    // reads the same path, so both paths must change together.
                    string markerPath = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "LanbeRex",
                        "bfa_active_account_v105.txt");
                    // CreateDirectory does nothing when the folder already exists, so this only
                    // matters on the first write.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(markerPath));
                    System.IO.File.WriteAllText(markerPath, email);
                }
                catch { }
                // Static members, public or not, are searched; instance members are never used
                // because every call and write below passes null as the target.
                Type storeType = typeof(CyberexBfaAccountStore);
                System.Reflection.BindingFlags flags =
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic;

                // Stays null when no stored account matches, and then only string-typed setters,
                // properties and fields receive a value.
                object selectedAccountObject = null;

                try
                {
                    // First account whose email matches ignoring case; with duplicate emails in
                    // the store only the earliest one is used.
                    selectedAccountObject = CyberexBfaAccountStore.GetAccounts()
                        .FirstOrDefault(a =>
                            string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
                }
                catch { }

                // Candidate setter names, tried in this order. Every static method whose name
                // matches one of them ignoring case is invoked, so several setters and every
                // matching overload can run for one selection, and a later one can overwrite an
                // earlier one's effect.
                string[] methodNames = new string[]
                {
                    "SetSelectedEmail",
                    "SelectAccount",
                    "SetSelectedAccount",
                    "SetSelected",
                    "Select",
                    "UseAccount",
                    "SetActiveAccount",
                    "SetCurrentAccount",
                    "SetCurrentEmail",
                    "SetActiveEmail"
                };

                foreach (string methodName in methodNames)
                {
                    System.Reflection.MethodInfo[] methods = storeType.GetMethods(flags);

                    foreach (System.Reflection.MethodInfo method in methods)
                    {
                        if (!string.Equals(
                                method.Name,
                                methodName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        try
                        {
                            System.Reflection.ParameterInfo[] ps = method.GetParameters();

                            object[] args = null;

                            // Three signatures are accepted: (string) gets the email, a single
                            // parameter that accepts the account object gets that object, and
                            // (string, bool) gets the email with true. Any other shape leaves args
                            // null and the method is skipped.
                            if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                            {
                                args = new object[] { email };
                            }
                            else if (
                                ps.Length == 1 &&
                                selectedAccountObject != null &&
                                ps[0].ParameterType.IsInstanceOfType(selectedAccountObject))
                            {
                                args = new object[] { selectedAccountObject };
                            }
                            else if (
                                ps.Length == 2 &&
                                ps[0].ParameterType == typeof(string) &&
                                ps[1].ParameterType == typeof(bool))
                            {
                                args = new object[] { email, true };
                            }

                            if (args != null)
                            {
                                // The target is null because only static methods were collected;
                                // an exception thrown by the setter itself is swallowed by the
                                // catch below.
                                method.Invoke(null, args);
                            }
                        }
                        catch { }
                    }
                }

                // After the methods, writable static properties are set directly as a second route
                // to the same selection.
                System.Reflection.PropertyInfo[] properties = storeType.GetProperties(flags);

                foreach (System.Reflection.PropertyInfo prop in properties)
                {
                    try
                    {
                        // The name test is a substring check on the lowered name, so any name
                        // containing one of the three words qualifies; only the property's type
                        // then decides whether anything is written.
                        string name = prop.Name.ToLowerInvariant();

                        if (!name.Contains("selected") &&
                            !name.Contains("active") &&
                            !name.Contains("current"))
                        {
                            continue;
                        }

                        if (!prop.CanWrite)
                        {
                            continue;
                        }

                        // A string property gets the email, and a property whose type accepts the
                        // account object gets that object; any other type is left alone.
                        if (prop.PropertyType == typeof(string))
                        {
                            prop.SetValue(null, email);
                        }
                        else if (
                            selectedAccountObject != null &&
                            prop.PropertyType.IsInstanceOfType(selectedAccountObject))
                        {
                            prop.SetValue(null, selectedAccountObject);
                        }
                    }
                    catch { }
                }

                // Fields follow the same name and type rules as properties but have no CanWrite
                // check; a field that refuses the write throws and is skipped by the catch.
                System.Reflection.FieldInfo[] fields = storeType.GetFields(flags);

                foreach (System.Reflection.FieldInfo field in fields)
                {
                    try
                    {
                        string name = field.Name.ToLowerInvariant();

                        if (!name.Contains("selected") &&
                            !name.Contains("active") &&
                            !name.Contains("current"))
                        {
                            continue;
                        }

                        if (field.FieldType == typeof(string))
                        {
                            field.SetValue(null, email);
                        }
                        else if (
                            selectedAccountObject != null &&
                            field.FieldType.IsInstanceOfType(selectedAccountObject))
                        {
                            field.SetValue(null, selectedAccountObject);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads back the email SelectBfaAccountCompat saved. Returns null when the file is
        /// missing, blank or unreadable, or when it holds text without an "@", so a stray value
        /// never becomes a selection.
        /// </summary>
        private string ReadBfaActiveMarker()
        {
            try
            {
                string markerPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanbeRex",
                    "bfa_active_account_v105.txt");

                if (!System.IO.File.Exists(markerPath))
                {
                    return null;
                }

                string value = System.IO.File.ReadAllText(markerPath).Trim();

                // The "@" test is the only shape check; any trimmed text containing it, such as
                // "a@b", is accepted.
                return string.IsNullOrWhiteSpace(value) || !value.Contains("@")
                    ? null
                    : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves the current selection in priority order: the store's selected email, then the
        /// _bfaSessionEmail field, then the marker file, else null. Example: the store reports
        /// "b@x" while the field holds "a@x"; the store wins, PersistEffectiveBfaAccount rewrites
        /// the field and the marker to "b@x", and "b@x" is returned.
        /// </summary>
        private string GetEffectiveBfaSelectedEmail()
        {
            try
            {
                string storeEmail = GetStoreActiveEmail();

                if (!string.IsNullOrWhiteSpace(storeEmail))
                {
                    storeEmail = storeEmail.Trim();

                    // Only a real difference triggers the write-back, so repeated calls against an
                    // unchanged store do not rewrite the marker each time; a difference in letter
                    // case alone counts as equal.
                    if (!string.Equals(storeEmail, _bfaSessionEmail, StringComparison.OrdinalIgnoreCase))
                    {
                        PersistEffectiveBfaAccount(storeEmail);
                    }

                    return storeEmail;
                }
            }
            catch
            {
            }

            // Reached when the store has no selection or throws; the session field then wins even
            // if the marker holds another email.
            if (!string.IsNullOrWhiteSpace(_bfaSessionEmail))
            {
                return _bfaSessionEmail.Trim();
            }

            try
            {
                string markerEmail = ReadBfaActiveMarker();

                if (!string.IsNullOrWhiteSpace(markerEmail))
                {
                    // The marker value is cached in the field, so later calls stop at the session
                    // step and skip the file read.
                    _bfaSessionEmail = markerEmail.Trim();
                    return _bfaSessionEmail;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Called inside GetEffectiveBfaSelectedEmail's try block, so an exception from the store
        /// falls through to the session and marker steps.
        /// </summary>
        private static string? GetStoreActiveEmail() => CyberexBfaAccountStore.GetSelectedEmail();

        /// <summary>
        /// The session email and the marker file follow the store's email.
        /// </summary>
        private void PersistEffectiveBfaAccount(string email) => SelectBfaAccountCompat(email);

        /// <summary>
        /// Starts or restarts a polling watch around an account dialog. It snapshots the known
        /// emails and the current selection, then every 350 ms re-reads the selection and refreshes
        /// the account panel and launch bar. After 120 ticks, about 42 seconds (120 × 350 ms), the
        /// timer stops itself. When no selection exists, the first email missing from the snapshot
        /// is treated as newly created and selected.
        /// </summary>
        private void BeginBfaAccountWatch()
        {
            try
            {
                _bfaAccountsBeforeDialog = GetBfaAccountEmails();
                _bfaSelectedBeforeDialog = GetEffectiveBfaSelectedEmail();

                // Seeds the session field from the selection before the dialog, so a later tick
                // with an empty store still resolves to that email instead of falling through to
                // the new-account search.
                if (string.IsNullOrWhiteSpace(_bfaSessionEmail) &&
                    !string.IsNullOrWhiteSpace(_bfaSelectedBeforeDialog))
                {
                    _bfaSessionEmail = _bfaSelectedBeforeDialog.Trim();
                }
            }
            catch
            {
                // On failure the snapshot is an empty case-insensitive set, so any account seen
                // during the watch counts as new.
                _bfaAccountsBeforeDialog =
                    new System.Collections.Generic.HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);

                _bfaSelectedBeforeDialog = null;
            }

            // The old timer is stopped before it is replaced, so two watches never tick at once
            // when dialogs open back to back; the tick counter restarts with it.
            _bfaAccountWatchTimer?.Stop();
            _bfaAccountWatchTicks = 0;

            _bfaAccountWatchTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(350)
            };

            _bfaAccountWatchTimer.Tick += (s, ev) =>
            {
                _bfaAccountWatchTicks++;

                string selected =
                    GetEffectiveBfaSelectedEmail();

                // GetEffectiveBfaSelectedEmail also falls back to the session field and the
                // marker, so once any selection exists this branch runs on every tick and
                // refreshes both panels until the 120-tick limit.
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    selected = selected.Trim();
                    _bfaSessionEmail = selected;

                    SelectBfaAccountCompat(selected);
                    RefreshPanelAccountInfo();
                    RefreshBfaLaunchPanel();

                    if (!string.Equals(
                            selected,
                            _bfaSelectedBeforeDialog,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        _bfaSelectedBeforeDialog = selected;
                    }
                }
                else
                {
                    // Only reached when no source holds a selection; the snapshot taken before the
                    // dialog is what tells a just-created account apart. When several appeared,
                    // the set's enumeration order decides which one is selected.
                    System.Collections.Generic.HashSet<string> current =
                        GetBfaAccountEmails();

                    foreach (string email in current)
                    {
                        if (!_bfaAccountsBeforeDialog.Contains(email))
                        {
                            _bfaSessionEmail = email.Trim();

                            SelectBfaAccountCompat(email);
                            RefreshPanelAccountInfo();

                            break;
                        }
                    }
                }

                // Checked after the tick's work, so the 120th tick still does its work before the
                // timer stops.
                if (_bfaAccountWatchTicks >= 120)
                {
                    _bfaAccountWatchTimer.Stop();
                }
            };

            _bfaAccountWatchTimer.Start();
        }

        private void PanelCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            // The watch starts before the dialog opens, so its snapshot is taken before any
            // account the dialog creates.
            BeginBfaAccountWatch();
            CreateAccount_Click(sender, e);
        }

        private void PanelManageAccounts_Click(object sender, RoutedEventArgs e)
        {
            BeginBfaAccountWatch();
            ManageAccounts_Click(sender, e);
        }

        private void PanelSwitchAccount_Click(object sender, RoutedEventArgs e)
        {
            // Switching accounts opens the same manage dialog as PanelManageAccounts_Click, with
            // its own restart of the watch.
            BeginBfaAccountWatch();
            ManageAccounts_Click(sender, e);
        }

        private void PanelAccountRecords_Click(object sender, RoutedEventArgs e)
        {
            // Account records also open the manage dialog, again after restarting the watch.
            BeginBfaAccountWatch();
            ManageAccounts_Click(sender, e);
        }

        private void PanelOpenWebAccount_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser rather
                // than run it as a program; any failure is swallowed and nothing is shown.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://www.game-portal.example/",
                        UseShellExecute = true
                    });
            }
            catch { }
        }

        /// <summary>
        /// Redraws the account summary from the stored accounts and the effective selection. When
        /// accounts exist but none is selected, the first stored account is selected and pushed
        /// everywhere through SelectBfaAccountCompat, so the launch path later finds an email. With
        /// no accounts, only the create button stays visible.
        /// </summary>
        private void RefreshPanelAccountInfo()
        {
            try
            {
                System.Collections.Generic.List<
                    CyberexBfaAccountStore.Account> accounts =
                        CyberexBfaAccountStore.GetAccounts();

                bool hasAccounts = accounts.Count > 0;

                string selectedEmail =
                    GetEffectiveBfaSelectedEmail();

                if (!string.IsNullOrWhiteSpace(selectedEmail))
                {
                    _bfaSessionEmail = selectedEmail.Trim();
                }


                // Example: two stored accounts and no selection anywhere; accounts[0].Email
                // becomes the selection and is written to the field, the marker and the store.
                if (hasAccounts && string.IsNullOrWhiteSpace(selectedEmail))
                {
                    _bfaSessionEmail = accounts[0].Email;
                    SelectBfaAccountCompat(accounts[0].Email);
                    selectedEmail = _bfaSessionEmail;
                }

                // The ?? fallback only applies if the chosen email is still null after the block
                // above.
                panelSelectedAccountText.Text =
                    hasAccounts
                        ? selectedEmail ?? accounts[0].Email
                        : "Ninguna cuenta seleccionada";

                // Shows the count, so three stored accounts give "3 cuenta(s) guardada(s)"; with
                // none, the text is cleared.
                panelSavedAccountsText.Text =
                    hasAccounts
                        ? $"{accounts.Count} cuenta(s) guardada(s)"
                        : string.Empty;

                panelAccountSummary.Visibility =
                    hasAccounts
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;

                panelManageAccountsButton.Visibility =
                    hasAccounts
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;

                panelCreateAccountButton.Visibility =
                    System.Windows.Visibility.Visible;

                panelAccountRecordsButton.Visibility =
                    System.Windows.Visibility.Collapsed;


                panelCreateAccountButton.HorizontalAlignment =
                    hasAccounts
                        ? System.Windows.HorizontalAlignment.Left
                        : System.Windows.HorizontalAlignment.Left;
            }
            catch
            {
                // Any failure resets the panel to the no-account layout rather than leaving text
                // and buttons half updated.
                panelAccountSummary.Visibility =
                    System.Windows.Visibility.Collapsed;

                panelManageAccountsButton.Visibility =
                    System.Windows.Visibility.Collapsed;

                panelAccountRecordsButton.Visibility =
                    System.Windows.Visibility.Collapsed;

                panelCreateAccountButton.Visibility =
                    System.Windows.Visibility.Visible;

                panelSelectedAccountText.Text =
                    "Ninguna cuenta seleccionada";

                panelSavedAccountsText.Text = string.Empty;
            }
        }
        #region Top bar drag and double click
        /// <summary>
        /// Makes the custom top strip behave like a title bar: a double click toggles maximize, and
        /// a single press drags the window. A press while the window is manually maximized first
        /// restores it under the cursor. Presses below the strip, or on buttons, text boxes or
        /// scroll bars, are left to those controls.
        /// </summary>
        private void LauncherWindow_PreviewMouseLeftButtonDown(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Point pos = e.GetPosition(this);

            // The strip is 66 units tall at a window height of 915 and scales with the window,
            // with a floor of 28. Example: a 457.5-tall window gives a scale of 0.5 and a 33-unit
            // strip; a 300-tall window gives 21.6, which is raised to 28.
            double scaleY =
                this.ActualHeight > 1
                    ? (this.ActualHeight / 915.0)
                    : 1.0;

            double topBarHeight =
                Math.Max(
                    28.0,
                    66.0 * scaleY);

            if (pos.Y > topBarHeight)
            {
                return;
            }

            System.Windows.DependencyObject origin =
                e.OriginalSource as System.Windows.DependencyObject;

            // Walks up from the element that was hit, so a press on any part of a button's
            // template, such as its text or border, still counts as the button.
            while (origin != null)
            {
                if (origin is System.Windows.Controls.Button ||
                    origin is System.Windows.Controls.TextBox ||
                    origin is System.Windows.Controls.Primitives.ScrollBar)
                {
                    return;
                }

                origin =
                    System.Windows.Media.VisualTreeHelper.GetParent(origin);
            }

            // Doble clic: maximizar / restaurar.
            if (e.ClickCount == 2)
            {
                // The window is passed as sender with a fresh event args object, since there is no
                // real button click here.
                BnTopMaximize_Click(
                    this,
                    new System.Windows.RoutedEventArgs());

                // Handled stops this press from routing on to other handlers once the double click
                // has been acted on.
                e.Handled = true;
                return;
            }

            // Un clic: mover ventana.
            if (e.LeftButton ==
                System.Windows.Input.MouseButtonState.Pressed)
            {
                try
                {
                    // Si estaba maximizada y la quieres arrastrar,
                    // primero la restauramos manteniendo el cursor
                    // aproximadamente dentro del mismo punto.
                    if (_bnManualMaximized)
                    {
                        // PointToScreen gives device pixels; Left and Top take WPF units.
                        System.Windows.Point screenPoint =
                            (System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity)
                                .Transform(this.PointToScreen(pos));

                        // Keeps the cursor at the same fraction of the window's width after the
                        // restore. Example: a press at x 960 in a 1920-wide window gives 0.5, and
                        // with a 1400-wide restore size, Left becomes the cursor's screen X minus
                        // 700.
                        double ratio =
                            this.ActualWidth > 1
                                ? (pos.X / this.ActualWidth)
                                : 0.5;

                        System.Windows.Rect b =
                            _bnRestoreBounds;

                        // Restore bounds under 300 × 200, including an empty rectangle, are
                        // replaced by 1400 × 800; only that size is used, because Left and Top are
                        // recomputed below.
                        if (b.Width < 300 || b.Height < 200)
                        {
                            b = new System.Windows.Rect(
                                100,
                                100,
                                1400,
                                800);
                        }

                        this.Width = b.Width;
                        this.Height = b.Height;
                        this.Left =
                            screenPoint.X - (this.Width * ratio);
                        // Places the top edge 22 units above the cursor, but never above the
                        // current monitor's work area.
                        this.Top =
                            Math.Max(
                                GetCurrentMonitorWorkArea().Top,
                                screenPoint.Y - 22);

                        // Cleared once the window has its restored size, so it is no longer
                        // treated as manually maximized.
                        _bnManualMaximized = false;
                    }

                    // DragMove needs the left button held down, which the Pressed check above
                    // ensures; if it throws anyway, the empty catch absorbs it.
                    this.DragMove();
                }
                catch
                {
                }
            }
        }
        #endregion

        #region Bottom launch bar
        /// <summary>
        /// Finds the older play, install and locate buttons anywhere in the window by their visible
        /// label, keeping the first of each kind in depth-first tree order. bfaLaunchAction and
        /// bfaLocate are skipped because their own labels use the same words. The method ends by
        /// recomputing _bfaInstalled from FindBfaGameRootV80, so every call also refreshes the
        /// install state.
        /// </summary>
        private void LocateLegacyBfaActions()
        {
            _legacyPlayButton = null;
            _legacyInstallButton = null;
            _legacyLocateButton = null;

            try
            {
                foreach (Button button in FindVisualChildren<Button>(this))
                {
                    // The label is the content's ToString(), trimmed; content that is not text is
                    // matched on whatever its ToString() returns.
                    string label = ((button.Content)?.ToString() ?? string.Empty).Trim();

                    if (object.ReferenceEquals(button, bfaLaunchAction) || object.ReferenceEquals(button, bfaLocate))
                    {
                        continue;
                    }

                    // Play needs an exact label, while install and locate match a contained word,
                    // so "DESCARGAR JUEGO", for example, counts as install.
                    if (string.Equals(label, "JUGAR", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(label, "PLAY", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_legacyPlayButton == null)
                        {
                            _legacyPlayButton = button;
                        }
                    }
                    else if (label.IndexOf("DESCARGAR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             string.Equals(label, "INSTALAR", StringComparison.OrdinalIgnoreCase))
                    {
                        if (_legacyInstallButton == null)
                        {
                            _legacyInstallButton = button;
                        }
                    }
                    else if (label.IndexOf("UBICAR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             label.IndexOf("CAMBIAR CARPETA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             label.IndexOf("BUSCAR", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (_legacyLocateButton == null)
                        {
                            _legacyLocateButton = button;
                        }
                    }
                }
            }
            catch
            {
            }

            // Runs after the search and outside its try block, so a failure in the tree walk still
            // updates the install flag.
            _bfaInstalled = FindBfaGameRootV80() != null;
        }

        private void RefreshBfaLaunchPanel()
        {
            // The bar's labels follow _bfaInstalled as recomputed here by LocateLegacyBfaActions,
            // so a value a caller assigned just before is replaced by FindBfaGameRootV80's result.
            LocateLegacyBfaActions();

            bfaLaunchAction.Content = _bfaInstalled ? "JUGAR" : "DESCARGAR";
            // The account line shows a fixed client label, not the selected email.
            bfaLaunchAccount.Text = "Cataclismo 4.3.4";
            bfaLocate.Content = _bfaInstalled
                ? "Cambiar instalación"
                : "¿Ya está instalado? Buscar el juego";
        }

        /// <summary>
        /// Writes the selected email into the client's WTF\Config.wtf as its accountName setting,
        /// after CyberexBfaRuntime applies its own configuration to the folder. Returns false after
        /// showing a message when there is no selection, no saved folder, or any I/O error. Returns
        /// true only after the file has been written.
        /// </summary>
        private bool PrepareBfaAccountConfig()
        {
            try
            {
                string selectedEmail = GetEffectiveBfaSelectedEmail() ?? string.Empty;

                selectedEmail = selectedEmail.Trim();

                if (string.IsNullOrWhiteSpace(selectedEmail))
                {
                    MessageBox.Show(
                        "Selecciona primero una cuenta de Cataclismo en PANEL / Administrar cuentas.",
                        "Cyberex Cataclismo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }

                string gameRoot = ReadBfaPathV124();

                if (!string.IsNullOrWhiteSpace(gameRoot))
                {
                    gameRoot = Path.GetFullPath(gameRoot);

                    // A saved path that no longer exists is created, so the steps below never see
                    // a missing folder.
                    if (!Directory.Exists(gameRoot))
                    {
                        Directory.CreateDirectory(gameRoot);
                    }
                }

                if (string.IsNullOrWhiteSpace(gameRoot))
                {
                    MessageBox.Show(
                        "No pude determinar la carpeta del cliente BFA. Usa CAMBIAR INSTALACIÓN y vuelve a probar.",
                        "Cyberex Cataclismo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return false;
                }

                CyberexBfaRuntime.ApplyCyberexConfigForFolder(gameRoot);

                string wtfDir = Path.Combine(gameRoot, "WTF");
                Directory.CreateDirectory(wtfDir);

                string configPath = Path.Combine(wtfDir, "Config.wtf");
                string text = File.Exists(configPath) ? File.ReadAllText(configPath) : string.Empty;
                // Backslashes are doubled before quotes are escaped; the reverse order would also
                // double the backslash placed in front of each quote. Example: a"b\c becomes
                // a\"b\\c.
                string escapedEmail = selectedEmail.Replace("\\", "\\\\").Replace("\"", "\\\"");
                string accountLine = "SET accountName \"" + escapedEmail + "\"";

                // Multiline and case-insensitive, this matches a whole line such as SET
                // accountName "old@x", with optional spaces around it. Only the first such line is
                // replaced (count 1), so other settings and the line order are kept.
                if (Regex.IsMatch(text, "(?im)^\\s*SET\\s+accountName\\s+\"[^\"]*\"\\s*$"))
                {
                    text = new Regex("(?im)^\\s*SET\\s+accountName\\s+\"[^\"]*\"\\s*$").Replace(
                        text,
                        accountLine,
                        1);
                }
                else
                {
                    // When the last line lacks a newline, one is added first, so the new setting
                    // starts on its own line instead of joining the previous one.
                    if (!string.IsNullOrEmpty(text) && !text.EndsWith("\r\n") && !text.EndsWith("\n"))
                    {
                        text += Environment.NewLine;
                    }

                    text = text + accountLine + Environment.NewLine;
                }

                File.WriteAllText(configPath, text);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No pude guardar la cuenta en WTF\\Config.wtf:\n" + ex.Message,
                    "Cyberex Cataclismo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return false;
            }
        }

        /// <summary>
        /// Play or download in one button. If the saved folder fails IsValidBfaRoot, the
        /// download-and-fix routine is started and the method returns. Otherwise the folder is
        /// saved through reflection and CyberexBfaRuntime, and Config.wtf gets the account. The
        /// selection is then pushed to the store, the realmlist and cache are prepared, and the
        /// first executable found is started. Auto-login runs only for an account that has it
        /// enabled and holds both an email and a password.
        /// </summary>
        private void BfaLaunchAction_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string selectedRoot = ReadBfaPathV124();
                bool installed = !string.IsNullOrWhiteSpace(selectedRoot) && IsValidBfaRoot(selectedRoot);

                _bfaInstalled = installed;
                RefreshBfaLaunchPanel();

                if (!installed)
                {
                    DescargarYCorrigirRealmlistAsync();
                    return;
                }

                // Normalized to an absolute path before saving, so every store receives the same
                // form of the folder.
                selectedRoot = Path.GetFullPath(selectedRoot);
                SaveBfaRootByReflection(selectedRoot);
                CyberexBfaRuntime.SaveSelectedFolder(selectedRoot);
                CyberexBfaRuntime.RefreshDetectedExe(selectedRoot);

                // Stops here when no account is selected or Config.wtf cannot be written; the
                // message has already been shown.
                if (!PrepareBfaAccountConfig())
                {
                    return;
                }

                // The selection is read and pushed twice; the second read sees what the store
                // reports after the first push, and the session field ends up with that trimmed
                // value.
                string liveEmail = GetEffectiveBfaSelectedEmail();

                if (!string.IsNullOrWhiteSpace(liveEmail))
                {
                    SelectBfaAccountCompat(liveEmail);
                }

                string? preferredEmail = GetEffectiveBfaSelectedEmail();

                if (!string.IsNullOrWhiteSpace(preferredEmail))
                {
                    _bfaSessionEmail = preferredEmail.Trim();
                    SelectBfaAccountCompat(_bfaSessionEmail);
                }

                // The executable names are tried in this order, and the first one that exists in
                // the folder is used.
                string exe = new[] {
                    "WoW Cyberex.exe",
                    "Wow-64.exe",
                    "Wow.exe",
                    "World of Warcraft.exe"
                }.Select(name => Path.Combine(selectedRoot, name)).FirstOrDefault(File.Exists);

                // With no executable, the folder no longer counts as installed; the bar is redrawn
                // and nothing starts.
                if (string.IsNullOrWhiteSpace(exe))
                {
                    _bfaInstalled = false;
                    RefreshBfaLaunchPanel();
                    return;
                }

                // Taken before the client starts, so the set holds only game processes that were
                // already running; it is handed to the auto-login step.
                var existingWowPids = CyberexBfaAutoLogin.CaptureExistingWowPids();
                // Read after the selection was pushed to the store above.
                var selectedAccount = CyberexBfaAccountStore.GetSelectedAccount();
                PrepararRealmlist(selectedRoot);
                BorrarCacheAlJugar(selectedRoot);

                // The returned Process object is disposed at once, so the launcher keeps no handle
                // to the started client.
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = selectedRoot, UseShellExecute = true })?.Dispose();

                // Auto-login needs the account's AutoLogin flag, a non-blank email and a non-empty
                // password; the call is started and not awaited.
                if (selectedAccount != null && selectedAccount.AutoLogin && !string.IsNullOrWhiteSpace(selectedAccount.Email) && !string.IsNullOrEmpty(selectedAccount.Password))
                {
                    CyberexBfaAutoLogin.RunExplicitAfterLaunchAsync(existingWowPids, selectedAccount.Password, selectedAccount.Email);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Lets the user pick a folder, then re-reads the saved path. The realmlist is rewritten
        /// only when EsClienteCata accepts that folder, so a folder it rejects is left untouched.
        /// </summary>
        private void BfaLocate_Click(object sender, RoutedEventArgs e)
        {
            SelectBfaFolder();

            string selectedPath = ReadBfaPathV124();

            if (!string.IsNullOrWhiteSpace(selectedPath) && EsClienteCata(selectedPath))
            {
                PrepararRealmlist(selectedPath);
            }
        }

        /// <summary>
        /// Returns the game folder or null. When a saved path exists it is the only candidate: it
        /// is returned only if it holds one of the listed executables, and nothing else is
        /// searched. Without a saved path, every TextBlock in the window whose text is an existing
        /// rooted folder is tried, and the first one that holds an executable is saved and
        /// returned.
        /// </summary>
        private string FindBfaGameRootV80()
        {
            try
            {
                string selected = ReadBfaPathV124();

                if (!string.IsNullOrWhiteSpace(selected))
                {
                    // A missing saved folder is created, so the result then depends only on the
                    // executable checks below.
                    if (!Directory.Exists(selected))
                    {
                        Directory.CreateDirectory(selected);
                    }

                    return File.Exists(Path.Combine(selected, "WoW Cyberex.exe")) ||
                           File.Exists(Path.Combine(selected, "Wow.exe")) ||
                           File.Exists(Path.Combine(selected, "Wow-32.exe")) ||
                           File.Exists(Path.Combine(selected, "Wow-64.exe")) ||
                           File.Exists(Path.Combine(selected, "World of Warcraft.exe")) ? selected : null;
                }

                foreach (TextBlock block in FindVisualChildren<TextBlock>(this))
                {
                    // Surrounding spaces and quotes are stripped, so a path displayed inside
                    // quotes still matches.
                    string candidate = (block.Text ?? string.Empty).Trim().Trim('"');

                    if (string.IsNullOrWhiteSpace(candidate) ||
                        !Path.IsPathRooted(candidate) ||
                        !Directory.Exists(candidate))
                    {
                        continue;
                    }

                    if (File.Exists(Path.Combine(candidate, "WoW Cyberex.exe")) ||
                        File.Exists(Path.Combine(candidate, "Wow.exe")) ||
                        File.Exists(Path.Combine(candidate, "Wow-32.exe")) ||
                        File.Exists(Path.Combine(candidate, "Wow-64.exe")) ||
                        File.Exists(Path.Combine(candidate, "World of Warcraft.exe")))
                    {
                        // Saving the folder that was found means later calls take the saved-path
                        // branch instead of rescanning the window.
                        SaveBfaPathV124(candidate);
                        return candidate;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds a new menu on every click and opens it above the gear button. Each item's Tag
        /// carries a fixed key that BfaGearOption_Click switches on, so the keys here and there
        /// must match.
        /// </summary>
        private void BfaGear_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button gearButton))
            {
                return;
            }

            // HorizontalOffset works out to 295 - 500 = -205, which shifts the menu 205 units left
            // of the button's left edge.
            var menu = new ContextMenu
            {
                PlacementTarget = gearButton,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
                HorizontalOffset = 295 - 500,
                VerticalOffset = -4,
                StaysOpen = true
            };

            var options = new[]
            {
                ("Configuración del juego", "config"),
                ("Mostrar en el explorador", "explorer"),
                ("Crear acceso directo en el escritorio", "shortcut"),
                ("Versión de juego", "version"),
                ("Explorar y reparar", "repair"),
                ("Buscar actualizaciones", "updates"),
                ("Modificar instalación", "modify"),
                ("Desinstalar", "uninstall")
            };

            foreach (var option in options)
            {
                var item = new MenuItem
                {
                    Header = option.Item1,
                    Tag = option.Item2,
                    MinWidth = 238,
                    Height = 34
                };

                item.Click += BfaGearOption_Click;
                menu.Items.Add(item);
            }

            gearButton.ContextMenu = menu;
            // The menu is attached to the button and opened in code, which is what makes a left
            // click show it.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Runs one gear menu action chosen by its Tag key. The first switch handles actions that
        /// need no game folder, and the rest require GetBfaRoot to return one. Any exception is
        /// shown in a message instead of escaping the async void handler.
        /// </summary>
        private async void BfaGearOption_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a MenuItem, or one with no string Tag, yields an empty key;
            // that matches no case, so it either shows the no-folder message or does nothing.
            string option = (sender as MenuItem)?.Tag as string ?? string.Empty;

            try
            {
                // These three don't need a game folder: settings, a new download (which asks for
                // a folder itself, and keeps complete files) and choosing another folder.
                switch (option)
                {
                    case "config":
                        MenuSettings_Click(sender, e);
                        return;
                    case "repair":
                    case "updates":
                        await DescargarYCorrigirRealmlistAsync();
                        return;
                    case "modify":
                        SelectBfaFolder();
                        return;
                }

                string? root = GetBfaRoot();

                if (root == null)
                {
                    MessageBox.Show("No hay una carpeta de Cataclismo seleccionada. Usa Modificar instalación.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Takes the first name in BfaExeNames that exists under the folder, or null when
                // none does.
                string? exe = BfaExeNames.Select(name => Path.Combine(root, name)).FirstOrDefault(File.Exists);

                switch (option)
                {
                    case "explorer":
                        // Opening a folder path through the shell shows it in the file manager.
                        Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
                        break;
                    case "shortcut":
                    case "version":
                        if (exe == null)
                        {
                            MessageBox.Show("No se encontró el ejecutable del juego en:\n" + root, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (option == "version")
                        {
                            MessageBox.Show("Versión del cliente: " + FileVersionInfo.GetVersionInfo(exe).FileVersion, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // Crea un .lnk mediante WScript.Shell.
                            Type shellType = Type.GetTypeFromProgID("WScript.Shell")
                                ?? throw new InvalidOperationException("No se puede crear un acceso directo en Windows.");
                            // The shell object is late-bound through dynamic, so CreateShortcut
                            // and the shortcut's members are resolved only at run time. The icon
                            // location "exe,0" takes the first icon stored in the executable.
                            dynamic shell = Activator.CreateInstance(shellType)!;
                            dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Cataclismo 4.3.4.lnk"));
                            shortcut.TargetPath = exe;
                            shortcut.WorkingDirectory = root;
                            shortcut.IconLocation = exe + ",0";
                            shortcut.Save();
                            MessageBox.Show("Se creó el acceso directo en el escritorio.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        break;
                    case "uninstall":
                        if (MessageBox.Show("¿Desinstalar Cataclismo 4.3.4?\n\nSe borrará la carpeta:\n" + root, "Cyberex Cataclismo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;
                        // Deletes the whole folder recursively; the path marker is removed only
                        // after that succeeds, so a failed delete keeps the saved path and shows
                        // the error.
                        Directory.Delete(root, true);
                        File.Delete(BfaPathMarker);
                        RefreshBfaLaunchPanel();
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion


        #region Legacy play card, quick play and news slider
        /// <summary>
        /// Finds the first button labeled JUGAR other than quickPlay and remembers it in
        /// _legacyPlayButton. It then collapses the nearest card-sized Border around that button,
        /// or the button itself when no Border fits. Only one button is handled per call.
        /// </summary>
        private void HideLegacyPlayCard()
        {
            try
            {
                foreach (Button button in FindVisualChildren<Button>(this))
                {
                    string text = (button.Content)?.ToString()?.Trim();

                    if (!string.Equals(text, "JUGAR", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The legacy button is remembered before it is hidden, so QuickPlay_Click
                    // can still raise its click.
                    if (object.ReferenceEquals(button, quickPlay))
                    {
                        continue;
                    }

                    _legacyPlayButton = button;

                    DependencyObject current = VisualTreeHelper.GetParent(button);
                    Border card = null;

                    // Looks at most four visual parents up. A Border counts as the card when it is
                    // at most 460 wide and 320 tall, and an unknown size (NaN) counts as fitting.
                    // Example: a 420 × 280 border two levels up is collapsed, while a 1200-wide
                    // page border is passed over.
                    for (int depth = 0; depth < 4 && current != null; depth++)
                    {
                        if (current is Border border)
                        {
                            // ActualWidth and ActualHeight are 0 before layout, so the declared
                            // size is used then, and that is NaN when unset.
                            double bw = border.ActualWidth > 0 ? border.ActualWidth : border.Width;
                            double bh = border.ActualHeight > 0 ? border.ActualHeight : border.Height;

                            if ((double.IsNaN(bw) || bw <= 460) && (double.IsNaN(bh) || bh <= 320))
                            {
                                card = border;
                                break;
                            }
                        }

                        current = VisualTreeHelper.GetParent(current);
                    }

                    if (card != null)
                    {
                        // Collapsed removes the card from layout, so the surrounding panel
                        // reclaims its space.
                        card.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        button.Visibility = System.Windows.Visibility.Collapsed;
                    }

                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards to the remembered legacy play button after syncing the selected email, so that
        /// button's Click handlers run with the current account. The reference is only set by
        /// HideLegacyPlayCard or LocateLegacyBfaActions; before either has found a button, a
        /// warning is shown instead.
        /// </summary>
        private void QuickPlay_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_legacyPlayButton != null)
                {
                    string quickSelectedEmail =
                        GetEffectiveBfaSelectedEmail();

                    if (!string.IsNullOrWhiteSpace(quickSelectedEmail))
                    {
                        _bfaSessionEmail = quickSelectedEmail.Trim();

                        SelectBfaAccountCompat(
                            _bfaSessionEmail);
                    }
                    // RaiseEvent delivers ClickEvent to the button's Click handlers even though
                    // the button or its card is collapsed.
                    _legacyPlayButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
                else
                {
                    MessageBox.Show("No se encontró el botón original de inicio del cliente BFA.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Hides one large image that sits over the news slider without belonging to it, then
        /// raises the slider above its siblings and clips it. Nothing happens when the slider is
        /// missing or not visible.
        /// </summary>
        private void SuppressDuplicateSlider()
        {
            try
            {
                if (newsSlider == null || !newsSlider.IsVisible)
                {
                    return;
                }

                Rect newsRect;

                try
                {
                    // Positions are measured in window coordinates, so the slider and each image
                    // can be compared directly; if the slider's transform fails, the method ends.
                    Point p = newsSlider.TransformToAncestor(this).Transform(new Point(0, 0));

                    newsRect = new Rect(
                        p.X,
                        p.Y,
                        Math.Max(1, newsSlider.ActualWidth),
                        Math.Max(1, newsSlider.ActualHeight));
                }
                catch
                {
                    return;
                }

                var allImages = System.Linq.Enumerable.ToList(FindVisualChildren<Image>(this));

                foreach (Image img in allImages)
                {
                    if (!img.IsVisible)
                    {
                        continue;
                    }

                    // Images inside the slider are its own content and are never candidates.
                    if (IsDescendantOf(img, newsSlider))
                    {
                        continue;
                    }

                    Rect imgRect;

                    try
                    {
                        Point p = img.TransformToAncestor(this).Transform(new Point(0, 0));

                        imgRect = new Rect(
                            p.X,
                            p.Y,
                            Math.Max(1, img.ActualWidth),
                            Math.Max(1, img.ActualHeight));
                    }
                    catch
                    {
                        continue;
                    }

                    // La imagen duplicada casi siempre es grande y queda casi sobre el slider.
                    if (imgRect.Width < 500 || imgRect.Height < 120)
                    {
                        continue;
                    }

                    double overlapLeft = Math.Max(newsRect.Left, imgRect.Left);
                    double overlapRight = Math.Min(newsRect.Right, imgRect.Right);
                    double overlapTop = Math.Max(newsRect.Top, imgRect.Top);
                    double overlapBottom = Math.Min(newsRect.Bottom, imgRect.Bottom);

                    double overlapW = Math.Max(0, overlapRight - overlapLeft);
                    double overlapH = Math.Max(0, overlapBottom - overlapTop);
                    double overlapArea = overlapW * overlapH;
                    // Max(1, …) keeps the ratio below from dividing by zero.
                    double smallestArea = Math.Max(
                        1,
                        Math.Min(newsRect.Width * newsRect.Height, imgRect.Width * imgRect.Height));

                    // The overlap is measured against the smaller of the two areas and must reach
                    // 55%. Example: a slider 800 × 300 at (0,0) and an image 800 × 300 at (0,60)
                    // overlap by 800 × 240 = 192000; divided by 240000 that gives 0.8, so the
                    // image is hidden.
                    if ((overlapArea / smallestArea) < 0.55)
                    {
                        continue;
                    }

                    FrameworkElement hide = img;

                    DependencyObject node =
                        System.Windows.Media.VisualTreeHelper.GetParent(img);

                    // Climbs up to six parents and keeps the outermost one sized like the slider,
                    // at 70–130% of its width and 45–155% of its height, so a wrapper around the
                    // image is hidden along with it. The climb stops at the slider or at any
                    // element that contains it, so the slider's own containers are never chosen.
                    for (int depth = 0; depth < 6 && node != null; depth++)
                    {
                        if (object.ReferenceEquals(node, newsSlider) ||
                            IsDescendantOf(newsSlider, node))
                        {
                            break;
                        }

                        if (node is FrameworkElement fe)
                        {
                            try
                            {
                                Point p = fe.TransformToAncestor(this).Transform(new Point(0, 0));

                                Rect feRect = new Rect(
                                    p.X,
                                    p.Y,
                                    Math.Max(1, fe.ActualWidth),
                                    Math.Max(1, fe.ActualHeight));

                                if (feRect.Width >= newsRect.Width * 0.70 &&
                                    feRect.Width <= newsRect.Width * 1.30 &&
                                    feRect.Height >= newsRect.Height * 0.45 &&
                                    feRect.Height <= newsRect.Height * 1.55)
                                {
                                    hide = fe;
                                }
                            }
                            catch
                            {
                            }
                        }

                        node =
                            System.Windows.Media.VisualTreeHelper.GetParent(node);
                    }

                    // Only the first matching image is hidden; the loop ends after it.
                    if (!object.ReferenceEquals(hide, newsSlider))
                    {
                        hide.Visibility = System.Windows.Visibility.Collapsed;
                        break;
                    }
                }

                // A z-index of 5000 draws the slider over the other children of its own panel; it
                // has no effect on elements in other panels.
                System.Windows.Controls.Panel.SetZIndex(newsSlider, 5000);

                // ClipToBounds stops slider content that overflows from drawing outside the
                // slider.
                newsSlider.ClipToBounds = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when ancestor is the child itself or any of its visual parents. An element outside
        /// the visual tree makes GetParent throw, and the method then returns false.
        /// </summary>
        private static bool IsDescendantOf(
            DependencyObject child,
            DependencyObject ancestor)
        {
            try
            {
                DependencyObject current = child;

                while (current != null)
                {
                    if (object.ReferenceEquals(current, ancestor))
                    {
                        return true;
                    }

                    current =
                        System.Windows.Media.VisualTreeHelper.GetParent(current);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Lazily yields every descendant of type T, depth first, with each element before its own
        /// children; the root itself is never yielded and a null root yields nothing. Because it is
        /// lazy, the tree is read only as the caller enumerates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;

            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);

                if (child is T item)
                {
                    yield return item;
                }

                foreach (T nested in FindVisualChildren<T>(child))
                {
                    yield return nested;
                }
            }
        }

        #endregion

        #region Small buttons
        /// <summary>
        /// Builds a small bold button with white text on a dark fill; the colors are fixed RGB
        /// values.
        /// </summary>
        private static Button SmallSocialButton(string text)
        {
            return new Button
            {
                Content = text,
                Height = 26,
                Padding = new Thickness(8, 0, 8, 0),
                Foreground = System.Windows.Media.Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(45, 53, 66)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(67, 77, 92)),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold
            };
        }

        private void TopMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Flips the popup's state, so a second click closes it.
            topMenuPopup.IsOpen = !topMenuPopup.IsOpen;
        }
        #endregion
    }
}
