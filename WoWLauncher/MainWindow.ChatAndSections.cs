/*
 * Runs the launcher window's social chat inbox, a wandering online-player number, the custom
 * title-bar buttons, section navigation and a scrolling announcement banner. The inbox poll
 * compares each friend's newest incoming message id against a stored mark in
 * _socialInboxLastIncomingId, and opens or raises a chat window through OpenSocialChat and
 * BringChatToFront when a newer message arrives. OpenSocialChat and its Closed handler keep
 * _socialChatWindows and that mark in step. SetLauncherSection switches page visibility and starts
 * or stops the news slider, and the marquee tick checks the section index itself, so the banner
 * idles whenever section index 0 is not selected. RefreshLauncherAnnouncementAsync swaps in a new
 * announcement list only when its signature changes, and the tick moves through that list with
 * NextMaintenanceItem.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes       = System.Windows.Media.Brushes;
using KeyEventArgs  = System.Windows.Input.KeyEventArgs;
using MessageBox    = System.Windows.MessageBox;
using Panel         = System.Windows.Controls.Panel;

namespace WoWLauncher
{
    public partial class MainWindow : Window
    {
        private async Task CheckIncomingSocialMessagesAsync()
        {
            // The flag stops a second poll from starting while one is still awaiting network
            // results. The finally block clears it, so a failed pass cannot block later ones.
            // Without a social token the check returns before doing anything.
            if (_socialInboxChecking || !CyberexSocialService.HasToken) return;
            _socialInboxChecking = true;
            try
            {
                // Takes online friends that have a tag, keeping the first of any duplicates by
                // key, case-insensitively. It drops friends whose chat window is already visible
                // and caps the pass at eight parallel requests. Example: ten eligible friends, two
                // with open chats, gives the first eight of the remaining eight.
                var onlineFriends = _socialInboxFriends
                    .Where(f => f.Online && !string.IsNullOrWhiteSpace(f.BattleTag))
                    .GroupBy(FriendKey, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .Where(f => !_socialChatWindows.TryGetValue(FriendKey(f), out var open) || !open.IsVisible)
                    .Take(8)
                    .ToList();

                if (onlineFriends.Count == 0) return;

                // Each poll catches its own exception and returns a tuple with a null Poll. One
                // failing friend then does not fault WhenAll and throw away the other results, and
                // the loop below skips the null entries.
                var tasks = onlineFriends.Select(async friend =>
                {
                    try
                    {
                        return (Friend: friend, Poll: await CyberexSocialBridge.PollChatAsync(friend.BattleTag), Error: (Exception?)null);
                    }
                    catch (Exception ex)
                    {
                        return (Friend: friend, Poll: (CyberexChatPoll?)null, Error: ex);
                    }
                }).ToArray();

                var results = await Task.WhenAll(tasks);
                foreach (var result in results)
                {
                    if (result.Poll == null) continue;
                    var friend = result.Friend;
                    var key = FriendKey(friend);
                    // The user's own tag filters out messages they sent. Only messages from the
                    // friend count toward the mark. With a null MyTag every message with a
                    // non-blank sender counts.
                    var myTag = result.Poll.MyTag?.Trim() ?? "";
                    var incoming = result.Poll.Messages
                        .Where(m => !string.IsNullOrWhiteSpace(m.FromTag) && !string.Equals(m.FromTag, myTag, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(m => m.Id)
                        .ToList();
                    var newestId = incoming.Count == 0 ? 0 : incoming.Max(m => m.Id);

                    // The first successful poll for a key only records the newest id. Messages
                    // that already exist when the launcher starts therefore never pop a chat open;
                    // only ids above this seed do.
                    if (!_socialInboxSeeded.Contains(key))
                    {
                        _socialInboxSeeded.Add(key);
                        _socialInboxLastIncomingId[key] = newestId;
                        continue;
                    }

                    // Example: previous mark 40 and incoming ids 38, 41 and 43 move the mark to
                    // 43, and fresh is message 43. The window opens once no matter how many new
                    // messages came. Math.Max stops the mark from moving back if a poll returns an
                    // older slice.
                    int previous = _socialInboxLastIncomingId.TryGetValue(key, out var last) ? last : 0;
                    _socialInboxLastIncomingId[key] = Math.Max(previous, newestId);
                    var fresh = incoming.Where(m => m.Id > previous).OrderByDescending(m => m.Id).FirstOrDefault();
                    if (fresh == null) continue;

                    // Friends with a visible chat were filtered out before the await. This branch
                    // covers a window that was opened while the polls were in flight.
                    if (_socialChatWindows.TryGetValue(key, out var chat) && chat.IsVisible)
                        BringChatToFront(chat);
                    else
                    {
                        // OpenSocialChat registers the window in _socialChatWindows, which
                        // is why the second lookup finds it and can raise it.
                        OpenSocialChat(friend);
                        if (_socialChatWindows.TryGetValue(key, out var opened))
                            BringChatToFront(opened);
                    }
                }
            }
            catch
            {
                // Polling silencioso: el launcher no debe romperse si el móvil/PC no tiene conexión.
            }
            finally
            {
                _socialInboxChecking = false;
            }
        }

        /// <summary>
        /// Setting Topmost and then calling Activate lifts the chat above other windows. The
        /// deferred step clears Topmost once pending work is done, so the chat does not stay pinned
        /// over other applications. Exceptions, such as calling Show on a window that has already
        /// closed, are swallowed.
        /// </summary>
        private void BringChatToFront(Window chat)
        {
            try
            {
                if (!chat.IsVisible) chat.Show();
                if (chat.WindowState == WindowState.Minimized) chat.WindowState = WindowState.Normal;
                chat.Topmost = true;
                chat.Activate();
                chat.Focus();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { chat.Topmost = false; chat.Activate(); } catch { }
                }), DispatcherPriority.ApplicationIdle);
            }
            catch { }
        }

        private void OpenSocialChat(SocialFriend friend)
        {
            // Windows are keyed the same way as the inbox marks, so a poll and a click for the
            // same friend land on one window.
            var key = FriendKey(friend);
            // A visible window for this key is only restored and activated, never duplicated.
            if (_socialChatWindows.TryGetValue(key, out var old) && old.IsVisible)
            {
                if (old.WindowState == WindowState.Minimized) old.WindowState = WindowState.Normal;
                old.Activate();
                return;
            }

            int avatarId = ResolveFriendAvatarId(friend);
            // Owner makes the chat belong to the main window in WPF. It is registered in the map
            // before Show, so callers can find it right away.
            var chat = new CyberexChatWindow(friend.DisplayName, friend.BattleTag, avatarId, friend.IsOfficialSupport, friend.Online)
            {
                Owner = this
            };
            _socialChatWindows[key] = chat;
            // The entry is removed on close, so a later poll or click builds a new window instead
            // of reusing a closed one. The inbox skips open chats, so on close its mark moves up to
            // the last message the chat showed, and replies read there do not reopen it.
            chat.Closed += (_, _) =>
            {
                _socialChatWindows.Remove(key);
                // Only a key the inbox already tracks is updated. A friend who has never been
                // polled keeps no mark, so their first poll still seeds instead of firing.
                if (_socialInboxLastIncomingId.TryGetValue(key, out var last))
                    _socialInboxLastIncomingId[key] = Math.Max(last, chat.LastMessageId);
            };
            chat.Show();
            chat.Activate();
        }

        private void StartOnlinePlayersTicker()
        {
            // A second call does nothing once the timer exists.
            if (_onlinePlayersTimer != null) return;
            _onlinePlayersValue = FindCurrentOnlinePlayersValue();
            // The start value is taken from the number already on screen when one is found.
            // Otherwise it is a random value from 120 to 279, because the upper bound of Next is
            // exclusive.
            if (_onlinePlayersValue < 50 || _onlinePlayersValue > 350)
                _onlinePlayersValue = Random.Shared.Next(120, 280);

            _onlinePlayersTimer = new DispatcherTimer();
            _onlinePlayersTimer.Tick += (_, _) =>
            {
                // The delta ranges from -14 to 14, and a zero is replaced with ±3, so every tick
                // changes the number. Example: 348 + 10 clamps to 350.
                var delta = Random.Shared.Next(-14, 15);
                if (delta == 0) delta = Random.Shared.Next(0, 2) == 0 ? -3 : 3;
                // Clamped to the same 50..350 window that the TextBlock search accepts. A value
                // outside it would stop UpdateOnlinePlayersVisual from finding its own
                // TextBlock on the next tick.
                _onlinePlayersValue = Math.Clamp(_onlinePlayersValue + delta, 50, 350);
                UpdateOnlinePlayersVisual(_onlinePlayersValue);
                // Each tick picks the next interval at random, from 18 to 40 seconds. The first
                // interval, set below, is 15 to 30 seconds.
                _onlinePlayersTimer.Interval = TimeSpan.FromSeconds(Random.Shared.Next(18, 41));
            };
            _onlinePlayersTimer.Interval = TimeSpan.FromSeconds(Random.Shared.Next(15, 31));
            _onlinePlayersTimer.Start();
            // Writes the start value at once instead of waiting for the first tick. If no matching
            // TextBlock exists, this and every tick change nothing.
            UpdateOnlinePlayersVisual(_onlinePlayersValue);
        }

        /// <summary>
        /// Goes through the TextBlocks that FindVisualChildren yields for this window. It returns
        /// the first one whose trimmed text parses as an integer from 50 to 350 and that has the
        /// label near it. It returns 0 when none match, which the caller's range check then
        /// replaces.
        /// </summary>
        private int FindCurrentOnlinePlayersValue()
        {
            try
            {
                foreach (var tb in FindVisualChildren<System.Windows.Controls.TextBlock>(this))
                {
                    var raw = (tb.Text ?? "").Trim();
                    if (int.TryParse(raw, out var n) && n >= 50 && n <= 350 && HasSiblingLabel(tb, "Jugadores online"))
                        return n;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// The TextBlock is found by its current value through the same rule, which is why the
        /// ticker clamps. Only the first match is rewritten.
        /// </summary>
        private void UpdateOnlinePlayersVisual(int value)
        {
            try
            {
                foreach (var tb in FindVisualChildren<System.Windows.Controls.TextBlock>(this))
                {
                    var raw = (tb.Text ?? "").Trim();
                    if (int.TryParse(raw, out var n) && n >= 50 && n <= 350 && HasSiblingLabel(tb, "Jugadores online"))
                    {
                        tb.Text = value.ToString();
                        return;
                    }
                }
            }
            catch { }
        }

        private static bool HasSiblingLabel(DependencyObject element, string label)
        {
            try
            {
                var parent = System.Windows.Media.VisualTreeHelper.GetParent(element);
                // Climbs at most four ancestors and tests the TextBlocks under each one for the
                // exact label, trimmed and case-insensitive. Higher ancestors cover a wider part
                // of the tree, so the label does not have to be a direct sibling.
                for (int depth = 0; depth < 4 && parent != null; depth++, parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
                {
                    foreach (var tb in FindVisualChildren<System.Windows.Controls.TextBlock>(parent))
                    {
                        if (string.Equals((tb.Text ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the BattleTag when present, otherwise the display name, otherwise an empty
        /// string. Untagged friends with the same display name share one key.
        /// </summary>
        private static string FriendKey(SocialFriend friend)
            => string.IsNullOrWhiteSpace(friend.BattleTag) ? (friend.DisplayName ?? string.Empty) : friend.BattleTag;

        /// <summary>
        /// Green means online. Amber means offline with an activity mentioning a mobile device.
        /// Grey covers everything else. A new brush is built on every call.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush StatusDot(SocialFriend friend)
        {
            if (friend.Online) return new(System.Windows.Media.Color.FromRgb(90, 210, 38));
            if (!string.IsNullOrWhiteSpace(friend.ActivityDetail) && friend.ActivityDetail.Contains("móvil", StringComparison.OrdinalIgnoreCase))
                return new(System.Windows.Media.Color.FromRgb(255, 194, 0));
            return new(System.Windows.Media.Color.FromRgb(82, 88, 100));
        }

        /// <summary>
        /// A match on the game key ("bfa" or "wow", case-insensitive) is enough. Failing that,
        /// keywords in the activity title or detail can still qualify the friend.
        /// </summary>
        private static bool LooksLikeWowFriend(SocialFriend friend)
        {
            return string.Equals(friend.GameKey, "bfa", StringComparison.OrdinalIgnoreCase)
                || string.Equals(friend.GameKey, "wow", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(friend.ActivityTitle) && friend.ActivityTitle.Contains("World of Warcraft", StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(friend.ActivityDetail) && (friend.ActivityDetail.Contains("Warcraft", StringComparison.OrdinalIgnoreCase) || friend.ActivityDetail.Contains("Azeroth", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Support accounts get a fixed label first. Offline friends show the detail only when it
        /// already says disconnected, so stale online text is not shown. Online friends fall
        /// through detail, then character, then title, then a generic label. Example: no detail and
        /// character "Kael" at level 60 gives "Kael · nivel 60".
        /// </summary>
        private static string BuildStatusText(SocialFriend friend)
        {
            if (friend.IsOfficialSupport)
                return friend.Online ? "Soporte de servidor · Conectado" : "Soporte de servidor";

            if (!friend.Online)
            {
                if (!string.IsNullOrWhiteSpace(friend.ActivityDetail) && friend.ActivityDetail.Contains("desconectado", StringComparison.OrdinalIgnoreCase)) return friend.ActivityDetail;
                return "Desconectado";
            }
            if (!string.IsNullOrWhiteSpace(friend.ActivityDetail)) return friend.ActivityDetail;
            if (!string.IsNullOrWhiteSpace(friend.CharacterName)) return friend.CharacterLevel > 0 ? $"{friend.CharacterName} · nivel {friend.CharacterLevel}" : friend.CharacterName;
            if (!string.IsNullOrWhiteSpace(friend.ActivityTitle)) return friend.ActivityTitle;
            return "Conectado";
        }

        private static System.Windows.Controls.Image? TryCreateBfaIcon()
        {
            try
            {
                // The image path is resolved beside the application base directory. Any exception
                // makes the method return null, so callers can show no icon.
                var path = Path.Combine(AppContext.BaseDirectory, "images", "SocialBfaGame.png");
                var img = new System.Windows.Controls.Image
                {
                   Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path, UriKind.Absolute)),
                    Width = 20,
                    Height = 20,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(2, 0, 0, 0)
                };
                // High-quality scaling keeps the 20×20 image readable when a larger source bitmap
                // is shrunk.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                return img;
            }
            catch { return null; }
        }

        // ── Top welcome bar ──────────────────────────────────────────
        private async void BnTopAvatar_Click(object sender, RoutedEventArgs e)
        {
            // Delegates to the social avatar handler. The await of a completed task does no
            // asynchronous work.
            SocialAvatar_Click(sender, e);
            await Task.CompletedTask;
        }

        private void BnTopMinimize_Click(object sender, RoutedEventArgs e)
        {
            // The close button turns ShowInTaskbar off, so it is turned back on here. Without that
            // the minimized window would have no taskbar entry to restore it from.
            ShowInTaskbar = true;
            WindowState = WindowState.Minimized;
        }

        private void BnTopMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Maximizing is done by hand rather than through WindowState.Maximized. The current
            // bounds are saved and the window is fitted to the current monitor's work area. Max
            // size limits are lifted so they cannot cap the new size.
            if (!_bnManualMaximized)
            {
                _bnRestoreBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
                var wa = GetCurrentMonitorWorkArea();
                WindowState = WindowState.Normal;
                Left = wa.Left; Top = wa.Top; Width = wa.Width; Height = wa.Height;
                MaxWidth = double.PositiveInfinity; MaxHeight = double.PositiveInfinity;
                _bnManualMaximized = true;
            }
            else
            {
                WindowState = WindowState.Normal;
                MaxWidth = double.PositiveInfinity; MaxHeight = double.PositiveInfinity;
                // Bounds are restored only if the saved size exceeds 100×100. Otherwise the window
                // keeps its current size.
                if (_bnRestoreBounds.Width > 100 && _bnRestoreBounds.Height > 100)
                {
                    Left = _bnRestoreBounds.Left; Top = _bnRestoreBounds.Top;
                    Width = _bnRestoreBounds.Width; Height = _bnRestoreBounds.Height;
                }
                _bnManualMaximized = false;
            }
        }

        private void BnTopClose_Click(object sender, RoutedEventArgs e)
        {
            // Close only hides the window and removes its taskbar entry, so its timers and fields
            // stay alive. Ending the process goes through the menu's exit item.
            ShowInTaskbar = false;
            Hide();
        }

        private void BnTopExternal_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute hands the address to the system's default handler. Failures are
            // ignored.
            try { Process.Start(new ProcessStartInfo { FileName = "https://www.game-portal.example/", UseShellExecute = true }); } catch { }
        }

        private void BnMainMenu_Click(object sender, RoutedEventArgs e)
        {
            if (bnMainMenuPopup != null)
                bnMainMenuPopup.IsOpen = !bnMainMenuPopup.IsOpen;
        }

        private void BnMainMenuLogout_Click(object sender, RoutedEventArgs e)
        {
            if (bnMainMenuPopup != null) bnMainMenuPopup.IsOpen = false;
            SocialLogout_Click(sender, e);
        }

        private void BnMainMenuExit_Click(object sender, RoutedEventArgs e)
        {
            if (bnMainMenuPopup != null) bnMainMenuPopup.IsOpen = false;
            // Unlike the close button, this ends the whole application.
            System.Windows.Application.Current.Shutdown();
        }


        // ──────────────────────────────────────────────────────────────
        // LAUNCHER SECTION NAV / MAINTENANCE MARQUEE
        // ──────────────────────────────────────────────────────────────
        private void NavInicio_Click(object sender, RoutedEventArgs e) => SetLauncherSection("inicio");
        /// <summary>
        /// Each button passes a fixed section name. SetLauncherSection finds that name in
        /// LauncherSections to update the back and forward position.
        /// </summary>
        private void NavBugtracker_Click(object sender, RoutedEventArgs e) => SetLauncherSection("bugtracker");
        private void NavTienda_Click(object sender, RoutedEventArgs e) => SetLauncherSection("tienda");
        private void NavPanel_Click(object sender, RoutedEventArgs e) => SetLauncherSection("panel");

        /// <summary>
        /// Back and forward move one step through the LauncherSections order and stop at either
        /// end.
        /// </summary>
        private void NavBack_Click(object sender, RoutedEventArgs e)
        {
            if (_launcherSectionIndex > 0)
                SetLauncherSection(LauncherSections[_launcherSectionIndex - 1]);
        }

        private void NavForward_Click(object sender, RoutedEventArgs e)
        {
            if (_launcherSectionIndex < LauncherSections.Length - 1)
                SetLauncherSection(LauncherSections[_launcherSectionIndex + 1]);
        }

        private void SetLauncherSection(string section)
        {
            var isInicio = string.Equals(section, "inicio", StringComparison.OrdinalIgnoreCase);
            var isBug = string.Equals(section, "bugtracker", StringComparison.OrdinalIgnoreCase);
            var isTienda = string.Equals(section, "tienda", StringComparison.OrdinalIgnoreCase);
            var isPanel = string.Equals(section, "panel", StringComparison.OrdinalIgnoreCase);

            // An unrecognised name leaves the index unchanged, but all four page flags are still
            // false for it.
            var idx = Array.FindIndex(LauncherSections, s => string.Equals(s, section, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) _launcherSectionIndex = idx;

            // The home section collapses the overlay host so the content beneath shows. Every
            // other section shows the overlay with its own page.
            sectionOverlayHost.Visibility = isInicio ? Visibility.Collapsed : Visibility.Visible;
            pageBugtracker.Visibility = isBug ? Visibility.Visible : Visibility.Collapsed;
            pageTienda.Visibility = isTienda ? Visibility.Visible : Visibility.Collapsed;
            pagePanel.Visibility = isPanel ? Visibility.Visible : Visibility.Collapsed;

            // The quick-launch control is always collapsed here. The bottom launch control appears
            // only on the home section.
            bfaQuickLaunch.Visibility = Visibility.Collapsed;
            bfaBottomLaunch.Visibility = isInicio ? Visibility.Visible : Visibility.Collapsed;

            SetNavVisual(navInicioText, navInicioUnderline, isInicio);
            SetNavVisual(navBugtrackerText, navBugtrackerUnderline, isBug);
            SetNavVisual(navTiendaText, navTiendaUnderline, isTienda);
            SetNavVisual(navPanelText, navPanelUnderline, isPanel);

            navBack.IsEnabled = _launcherSectionIndex > 0;
            navForward.IsEnabled = _launcherSectionIndex < LauncherSections.Length - 1;

            // The banner needs both the home section and an active announcement. The marquee tick
            // also checks this visibility.
            maintenanceBanner.Visibility = isInicio && _announcementActive ? Visibility.Visible : Visibility.Collapsed;
            if (isInicio)
            {
                newsSlider.Visibility = Visibility.Visible;

                // The slider auto-advances only with more than one item. Off the home section the
                // arrows are hidden and the timer stops.
                if (_sliderItems.Count > 1)
                    StartSliderTimer();
                else
                    StopSliderTimer();
            }
            else
            {
                newsSlider.Visibility = Visibility.Collapsed;
                newsSliderPrev.Visibility = Visibility.Collapsed;
                newsSliderNext.Visibility = Visibility.Collapsed;
                StopSliderTimer();
            }
            // Account info is reloaded on every entry into the panel section.
            if (isPanel)
                RefreshPanelAccountInfo();

        }

        private static void SetNavVisual(System.Windows.Controls.TextBlock text, System.Windows.Controls.Border underline, bool selected)
        {
            // The selected item is white and semibold with its underline shown. Others are grey,
            // normal weight, with no underline.
            text.Foreground = selected ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(183, 190, 201));
            text.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            underline.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task RefreshLauncherAnnouncementAsync()
        {
            try
            {
                var items = await LauncherAnnouncementService.GetActiveAllAsync();
                var safeItems = new List<LauncherAnnouncement>();
                // A null list and any null or blank-message entries are dropped before anything
                // else uses the items.
                foreach (var item in items ?? new List<LauncherAnnouncement>())
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.Message)) continue;
                    safeItems.Add(item);
                }

                // The signature joins id, level and message, for example "1:info:A||2:critical:B".
                // An unchanged signature keeps the current item and scroll position, so a periodic
                // refresh does not restart the marquee.
                var signature = string.Join("||", safeItems.Select(x => $"{x.Id}:{x.Level}:{x.Message}"));
                var changed = !string.Equals(_maintenanceSignature, signature, StringComparison.Ordinal);

                _announcementActive = safeItems.Count > 0;
                if (!_announcementActive)
                {
                    // Clearing the signature makes the next non-empty set count as changed. The
                    // timer is stopped along with hiding the banner.
                    _maintenanceItems.Clear();
                    _maintenanceSignature = "";
                    maintenanceBanner.Visibility = Visibility.Collapsed;
                    if (_maintenanceMarqueeTimer != null)
                        _maintenanceMarqueeTimer.Stop();
                    return;
                }

                if (changed)
                {
                    _maintenanceItems.Clear();
                    _maintenanceItems.AddRange(safeItems);
                    _maintenanceSignature = signature;

                    // The current index is kept if it is still in range. Otherwise it resets, for
                    // example index 2 with a new two-item list becomes 0.
                    if (_maintenanceIndex >= _maintenanceItems.Count)
                        _maintenanceIndex = 0;

                    ApplyMaintenanceItem(_maintenanceItems[_maintenanceIndex], resetPosition: true);
                }

                maintenanceBanner.Visibility = (_launcherSectionIndex == 0)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Called on every refresh. It starts the timer only when announcements are active
                // and section index 0 is selected.
                StartMaintenanceMarquee();
            }
            catch
            {
                // A failed fetch hides the banner but keeps the old items. The tick returns early
                // while the banner is hidden.
                maintenanceBanner.Visibility = Visibility.Collapsed;
            }
        }

        private void ApplyMaintenanceItem(LauncherAnnouncement announcement, bool resetPosition)
        {
            maintenanceText.Text = announcement.Message ?? "";

            // The level is trimmed and lowercased. "critical" and "info" get their own color and
            // icon, and anything else, null included, is shown as a warning.
            var lvl = (announcement.Level ?? "warning").Trim().ToLowerInvariant();
            if (lvl == "critical")
            {
                maintenanceAccent.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(202, 55, 55));
                maintenanceIcon.Text = "!";
            }
            else if (lvl == "info")
            {
                maintenanceAccent.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 139, 220));
                maintenanceIcon.Text = "i";
            }
            else
            {
                maintenanceAccent.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 181, 0));
                maintenanceIcon.Text = "⚠";
            }

            if (resetPosition)
            {
                _maintenanceHoldTicks = 0;
                // The start position is set at Loaded priority so the viewport width is measured
                // by then. A width of 1 or less falls back to 800. The text starts 8 px past the
                // right edge.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var w = maintenanceViewport.ActualWidth;
                    if (w <= 1) w = 800;
                    _maintenanceMarqueeX = w + 8;
                    maintenanceTextTranslate.X = _maintenanceMarqueeX;
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void StartMaintenanceMarquee()
        {
            if (_maintenanceMarqueeTimer == null)
            {
                // The timer is created once, with a 28 ms tick.
                _maintenanceMarqueeTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(28)
                };
            }

            // Removing the handler before adding it means repeated calls leave exactly one
            // subscription. Stop followed by a conditional Start restarts it cleanly.
            _maintenanceMarqueeTimer.Tick -= MaintenanceMarquee_Tick;
            _maintenanceMarqueeTimer.Tick += MaintenanceMarquee_Tick;
            _maintenanceMarqueeTimer.Stop();
            if (_announcementActive && _launcherSectionIndex == 0)
                _maintenanceMarqueeTimer.Start();
        }

        private void MaintenanceMarquee_Tick(object? sender, EventArgs e)
        {
            // Nothing moves while announcements are off, another section is showing, the banner is
            // hidden or widths are still unmeasured.
            if (!_announcementActive || _launcherSectionIndex != 0 || maintenanceBanner.Visibility != System.Windows.Visibility.Visible)
                return;

            var viewportW = maintenanceViewport.ActualWidth;
            var textW = maintenanceText.ActualWidth;
            if (viewportW <= 1 || textW <= 1)
                return;

            // Si un comunicado corto cabe, lo mantenemos visible un rato y luego pasa al siguiente.
            if (textW <= viewportW - 8)
            {
                // Short text is pinned at the left edge. 180 ticks at 28 ms is about five seconds
                // before the next item.
                maintenanceTextTranslate.X = 0;
                _maintenanceHoldTicks++;
                if (_maintenanceHoldTicks >= 180)
                    NextMaintenanceItem();
                return;
            }

            // The hold counter stays at zero while the text is still on screen.
            if (_maintenanceMarqueeX >= -(textW + 24))
                _maintenanceHoldTicks = 0;

            // At 1.55 px per 28 ms tick this is about 55 px per second. Example: text 1000 px wide
            // in a 600 px viewport starts at 608 and must pass -1024. That is 1632 px, or about
            // 1053 ticks, roughly 29 seconds.
            _maintenanceMarqueeX -= 1.55;
            maintenanceTextTranslate.X = _maintenanceMarqueeX;

            // Once the text is fully past the left edge, 55 more ticks (about 1.5 seconds) of
            // empty banner pass before the next item.
            if (_maintenanceMarqueeX < -(textW + 24))
            {
                _maintenanceHoldTicks++;
                if (_maintenanceHoldTicks >= 55)
                    NextMaintenanceItem();
            }
        }

        private void NextMaintenanceItem()
        {
            if (_maintenanceItems.Count == 0)
                return;

            // The index wraps around the list, so a single item restarts from the right edge.
            _maintenanceIndex = (_maintenanceIndex + 1) % _maintenanceItems.Count;
            ApplyMaintenanceItem(_maintenanceItems[_maintenanceIndex], resetPosition: true);
        }

        private HashSet<string> GetBfaAccountEmails()
        {
            try
            {
                // Collects the stored accounts' emails into a case-insensitive set and skips
                // blanks. Any exception while reading the store yields an empty set.
                return new HashSet<string>(
                    CyberexBfaAccountStore.GetAccounts()
                        .Select(a => a.Email)
                        .Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
        }
    }
}
