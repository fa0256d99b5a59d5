/*
 * Runs the social side panel of the main window: it switches between the signed-out and connected
 * views, loads the social state from CyberexSocialService, and draws request cards and friend
 * rows. RefreshSocialAsync is the central path: it checks for a token and fetches the state. It
 * then sets the display name and passes the state through fingerprint checks, so the panels are
 * rebuilt only when the data really differs. Afterwards it stores the friend list and starts the
 * message-polling timer. Buttons and menu items call the service and then call RefreshSocialAsync
 * again. Clearing _socialFriendsFingerprint or _socialRequestsFingerprint forces the next refresh
 * to redraw even when the server data is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WoWLauncher
{
    public partial class MainWindow
    {
        // A saved session is restored to the connected view instead of the login form.
        private void ShowSocialConnectedFromSavedSession()
        {
            socialLoggedOutPanel.Visibility = Visibility.Collapsed;
            socialLoggedInPanel.Visibility = Visibility.Visible;

            // A blank name or the signed-out placeholder becomes "Cyberex". Any other name, such
            // as one RefreshSocialAsync has just copied from the state, is kept.
            if (string.IsNullOrWhiteSpace(topSocialDisplayName.Text) ||
                string.Equals(topSocialDisplayName.Text, "Cyberex Social", StringComparison.OrdinalIgnoreCase))
            {
                topSocialDisplayName.Text = "Cyberex";
            }

            topSocialStatus.Text = "Conectado";

            // The Battle.net-style header controls are null-checked before use, unlike the top-bar
            // controls. When present, they mirror the top-bar name and status.
            if (bnTopDisplayName != null)
                bnTopDisplayName.Text = topSocialDisplayName.Text;
            if (bnTopStatus != null)
                bnTopStatus.Text = "Conectado";

            // The avatar comes from the service's local avatar id, not from the fetched social
            // state.
            SetSocialAvatar(CyberexSocialService.GetLocalAvatarId());
        }

        /// <summary>
        /// Performs the same steps as the saved-session variant. RefreshSocialAsync calls it both
        /// after a successful fetch and after any non-session error, so the connected view survives
        /// a failed request.
        /// </summary>
        private void ShowSocialConnected()
        {
            socialLoggedOutPanel.Visibility = Visibility.Collapsed;
            socialLoggedInPanel.Visibility = Visibility.Visible;

            if (string.IsNullOrWhiteSpace(topSocialDisplayName.Text) ||
                string.Equals(topSocialDisplayName.Text, "Cyberex Social", StringComparison.OrdinalIgnoreCase))
            {
                topSocialDisplayName.Text = "Cyberex";
            }

            topSocialStatus.Text = "Conectado";

            if (bnTopDisplayName != null)
                bnTopDisplayName.Text = topSocialDisplayName.Text;
            if (bnTopStatus != null)
                bnTopStatus.Text = "Conectado";

            SetSocialAvatar(CyberexSocialService.GetLocalAvatarId());
        }

        private void ShowSocialLoggedOut()
        {
            socialLoggedOutPanel.Visibility = Visibility.Visible;
            socialLoggedInPanel.Visibility = Visibility.Collapsed;
            // The rows are cleared here, so the fingerprints below must be reset too. Otherwise an
            // identical friend list on the next sign-in would match the old fingerprint, and
            // RenderFriendsIfChanged would leave these panels empty.
            socialFavoritesPanel.Children.Clear();
            socialFriendsPanel.Children.Clear();
            socialRequestsPanel.Children.Clear();
            _socialFriendsFingerprint = string.Empty;
            _socialRequestsFingerprint = string.Empty;

            // The header counters are reset to match the emptied panels.
            socialFavoritesHeader.Text = "▾ ★ Favoritos - 0/10";
            socialFriendsHeader.Text = "▾ Amigos - 0/50";

            topSocialDisplayName.Text = "Cyberex Social";
            topSocialStatus.Text = "Desconectado";

            if (bnTopDisplayName != null)
                bnTopDisplayName.Text = "Cyberex Social";
            if (bnTopStatus != null)
                bnTopStatus.Text = "Desconectado";

            SetSocialAvatar(CyberexSocialService.GetLocalAvatarId());
        }

        /// <summary>
        /// A session the server no longer accepts signs out; any other failure, such as no
        /// connection, keeps the connected view.
        /// </summary>
        private async Task RefreshSocialAsync()
        {
            // Without a token, no request is made and the panel simply shows the signed-out view.
            if (!CyberexSocialService.HasToken)
            {
                ShowSocialLoggedOut();
                return;
            }

            try
            {
                var state = await CyberexSocialService.GetStateAsync();
                // The name is set before ShowSocialConnected runs, because that method only
                // replaces a blank or placeholder name.
                topSocialDisplayName.Text = state.DisplayName;
                ShowSocialConnected();
                RenderRequestsIfChanged(state);
                RenderFriendsIfChanged(state);
                // A null friend list is stored as an empty list, so later readers of this field
                // need no null check.
                _socialInboxFriends = state.Friends ?? new List<SocialFriend>();
                // This runs on every successful refresh. StartSocialInboxWatcher returns early
                // once a timer exists, so only one timer is ever created.
                StartSocialInboxWatcher();
            }
            catch (SocialApiException ex) when (ex.Code == "invalid_session")
            {
                CyberexSocialService.Logout();
                ShowSocialLoggedOut();
            }
            catch
            {
                ShowSocialConnected();
            }
        }

        /// <summary>
        /// When no token is held, a modal sign-in window owned by this window opens first.
        /// Cancelling or failing authentication returns without a refresh.
        /// </summary>
        private async void SocialAvatar_Click(object sender, RoutedEventArgs e)
        {
            if (!CyberexSocialService.HasToken)
            {
                var auth = new SocialAuthWindow { Owner = this };
                if (auth.ShowDialog() != true || !auth.Authenticated)
                    return;
            }

            await RefreshSocialAsync();
        }

        private void SocialLogout_Click(object sender, RoutedEventArgs e)
        {
            CyberexSocialService.Logout();
            // Replacing the inbox list with an empty one keeps the previous account's friends from
            // lingering after logout.
            _socialInboxFriends = new List<SocialFriend>();
            ShowSocialLoggedOut();
        }

        private void SetSocialAvatar(int avatarId)
        {
            // One BitmapImage is built and assigned to both avatar images, so both headers always
            // show the same picture.
            var avatarUri = CyberexSocialService.AvatarUri(avatarId);

            var source = new BitmapImage(avatarUri);
            topSocialAvatarImage.Source = source;

            if (bnTopAvatarImage != null)
                bnTopAvatarImage.Source = source;

            // High-quality scaling smooths the avatar when it is drawn smaller than its source.
            RenderOptions.SetBitmapScalingMode(topSocialAvatarImage, BitmapScalingMode.HighQuality);

            if (bnTopAvatarImage != null)
                RenderOptions.SetBitmapScalingMode(bnTopAvatarImage, BitmapScalingMode.HighQuality);
        }
        /// <summary>
        /// Rebuilds every request card from scratch. It is reached only through
        /// RenderRequestsIfChanged or when that method decides the list differs.
        /// </summary>
        private void RenderRequests(SocialState state)
        {
            socialRequestsPanel.Children.Clear();
            var hasRequests = state.Requests != null && state.Requests.Count > 0;
            socialRequestsHeader.Visibility = hasRequests ? Visibility.Visible : Visibility.Collapsed;
            // A null or empty request list leaves the panel cleared and the header collapsed.
            if (!hasRequests) return;

            foreach (var request in state.Requests)
            {
                var card = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(29, 34, 43)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(47, 53, 64)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 0, 0, 5)
                };

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = request.DisplayName,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12
                });
                stack.Children.Add(new TextBlock
                {
                    Text = request.BattleTag,
                    Foreground = new SolidColorBrush(Color.FromRgb(142, 153, 169)),
                    FontSize = 10
                });

                var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                var accept = SmallSocialButton("ACEPTAR");
                // Each handler captures its own request, so the Id passed is the one shown on this
                // card. After the call, a full refresh redraws the cards only if the request
                // fingerprint has changed.
                accept.Click += async (_, __) =>
                {
                    try
                    {
                        await CyberexSocialService.AcceptFriendAsync(request.Id);
                        await RefreshSocialAsync();
                    }
                    catch (Exception ex)
                    {
                        // A failure is shown in the shared socialMessage text rather than a
                        // dialog.
                        socialMessage.Text = ex.Message;
                        socialMessage.Visibility = Visibility.Visible;
                    }
                };
                var reject = SmallSocialButton("RECHAZAR");
                reject.Margin = new Thickness(6, 0, 0, 0);
                reject.Click += async (_, __) =>
                {
                    try
                    {
                        await CyberexSocialService.RejectFriendAsync(request.Id);
                        await RefreshSocialAsync();
                    }
                    catch (Exception ex)
                    {
                        socialMessage.Text = ex.Message;
                        socialMessage.Visibility = Visibility.Visible;
                    }
                };
                actions.Children.Add(accept);
                actions.Children.Add(reject);
                stack.Children.Add(actions);
                card.Child = stack;
                socialRequestsPanel.Children.Add(card);
            }
        }

        /*
        estilo similar a Battle.net legacy:
        favoritos arriba, amigos abajo, conectados primero.
        */
        private void RenderFriends(SocialState state)
        {
            socialFavoritesPanel.Children.Clear();
            socialFriendsPanel.Children.Clear();

            // A null list is treated as empty. Friends are sorted online first, then those
            // LooksLikeWowFriend accepts, then by display name. This order decides who becomes a
            // favorite below.
            var friends = (state.Friends ?? new List<SocialFriend>())
                .OrderByDescending(f => f.Online)
                .ThenByDescending(LooksLikeWowFriend)
                .ThenBy(f => f.DisplayName)
                .ToList();

            // With no friends, both headers read zero and a placeholder line replaces the rows.
            if (friends.Count == 0)
            {
                socialFavoritesHeader.Text = "▾ ★ Favoritos - 0/10";
                socialFriendsHeader.Text = "▾ Amigos - 0/50";

                socialFriendsPanel.Children.Add(new TextBlock
                {
                    Text = "No tienes amigos agregados.",
                    Foreground = new SolidColorBrush(Color.FromRgb(132, 139, 151)),
                    Margin = new Thickness(8, 10, 8, 10),
                    FontSize = 11
                });

                return;
            }

            // Favorites are not chosen by the user; they are the first four sorted friends who are
            // online or official support. Because online friends sort first, an offline support
            // account is included only when fewer than four online friends come before it. For
            // example, with five online friends and an offline support account, the four favorites
            // are all online and the support account falls into the friends list.
            var favorites = friends
                .Where(f => f.Online || f.IsOfficialSupport)
                .Take(4)
                .ToList();

            // The key set compares case-insensitively. Any friend whose key matches a favorite is
            // left out of the main list, so the same person is never shown twice.
            var favoriteKeys = new HashSet<string>(
                favorites.Select(FriendKey),
                StringComparer.OrdinalIgnoreCase
            );

            // The main list is capped at 50 rows. For example, sixty friends with four favorites
            // leave 56, of which 50 are shown, and the header reads 50/50.
            var friendsOnly = friends
                .Where(f => !favoriteKeys.Contains(FriendKey(f)))
                .Take(50)
                .ToList();

            socialFavoritesHeader.Text = $"▾ ★ Favoritos - {favorites.Count}/10";
            socialFriendsHeader.Text = $"▾ Amigos - {friendsOnly.Count}/50";

            if (favorites.Count == 0)
            {
                socialFavoritesPanel.Children.Add(new TextBlock
                {
                    Text = "Aún no hay favoritos visibles.",
                    Foreground = new SolidColorBrush(Color.FromRgb(120, 126, 136)),
                    Margin = new Thickness(8, 2, 8, 8),
                    FontSize = 10
                });
            }
            else
            {
                // Favorite rows get favorite: true, which adds the star to the name in
                // CreateFriendRow.
                foreach (var friend in favorites)
                    socialFavoritesPanel.Children.Add(CreateFriendRow(friend, favorite: true));
            }

            foreach (var friend in friendsOnly)
                socialFriendsPanel.Children.Add(CreateFriendRow(friend, favorite: false));
        }
        /// <summary>
        /// Ids from 2 to 190 are used as they are. Anything else, including 1, zero and negative
        /// values, falls back to a hash of the BattleTag. If the tag is blank, the display name is
        /// hashed instead, and if that is null too, "Cyberex" is hashed, so the same friend always
        /// gets the same avatar.
        /// </summary>
        private static int ResolveFriendAvatarId(SocialFriend friend)
        {
            if (friend.AvatarId > 1 && friend.AvatarId <= 190)
                return friend.AvatarId;

            var seed = string.IsNullOrWhiteSpace(friend.BattleTag)
                ? (friend.DisplayName ?? "Cyberex")
                : friend.BattleTag;

            // This is a 32-bit FNV-1a hash using the standard offset basis and prime. Characters
            // are upper-cased first, so differences in letter case do not change the result. The
            // uint multiplication wraps on overflow in the default unchecked context.
            uint hash = 2166136261;
            foreach (var ch in seed)
            {
                hash ^= char.ToUpperInvariant(ch);
                hash *= 16777619;
            }

            // hash % 190 lies between 0 and 189, so the result lies between 1 and 190. For
            // example, a remainder of 0 gives avatar 1, which the direct-id check above would not
            // accept.
            return 1 + (int)(hash % 190);
        }

        private UIElement CreateFriendRow(SocialFriend friend, bool favorite)
        {
            var resolvedAvatarId = ResolveFriendAvatarId(friend);

            // The 54-pixel-high row is laid out in three columns: a 38-pixel avatar column, a
            // star-sized text column and a 27-pixel icon column.
            var rowBorder = new Border
            {
                Height = 54,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(7, 3, 6, 3),
                Cursor = Cursors.Hand
            };

            // The hover color is set by these handlers and removed on leave, because the row has
            // no style trigger.
            rowBorder.MouseEnter += (_, __) =>
            {
                rowBorder.Background = new SolidColorBrush(Color.FromRgb(31, 36, 46));
            };

            rowBorder.MouseLeave += (_, __) =>
            {
                rowBorder.Background = Brushes.Transparent;
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27) });

            var avatarContainer = new Grid
            {
                Width = 34,
                Height = 34,
                VerticalAlignment = VerticalAlignment.Center
            };

            var avatar = new Image
            {
                Source = new BitmapImage(CyberexSocialService.AvatarUri(resolvedAvatarId)),
                Width = 34,
                Height = 34,
                Stretch = Stretch.UniformToFill
            };
            // The clip has its center at (17, 17) and a radius of 17, which fits the 34-pixel
            // image exactly and turns it into a circle.
            avatar.Clip = new EllipseGeometry(new Point(17, 17), 17, 17);

            RenderOptions.SetBitmapScalingMode(avatar, BitmapScalingMode.HighQuality);
            avatarContainer.Children.Add(avatar);

            // A 9-pixel square with a 4.5 corner radius is a circle. Placed bottom-right in the
            // avatar grid, it overlaps the avatar's edge, and its dark border separates it from
            // the picture.
            var dot = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(4.5),
                Background = StatusDot(friend),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderBrush = new SolidColorBrush(Color.FromRgb(23, 27, 35)),
                BorderThickness = new Thickness(2)
            };

            avatarContainer.Children.Add(dot);
            Grid.SetColumn(avatarContainer, 0);
            grid.Children.Add(avatarContainer);

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 3, 0)
            };

            var displayName = friend.DisplayName;
            // Support accounts also get the star when they land in the friends list rather than
            // among the favorites.
            if (favorite || friend.IsOfficialSupport)
                displayName += " ★";

            var nameText = new TextBlock
            {
                Text = displayName,
                Foreground = friend.Online
                    ? new SolidColorBrush(Color.FromRgb(102, 173, 255))
                    : new SolidColorBrush(Color.FromRgb(168, 172, 180)),
                FontSize = 11.2,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var statusText = new TextBlock
            {
                Text = BuildStatusText(friend),
                Foreground = friend.Online
                    ? new SolidColorBrush(Color.FromRgb(187, 193, 203))
                    : new SolidColorBrush(Color.FromRgb(118, 124, 133)),
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            textStack.Children.Add(nameText);
            textStack.Children.Add(statusText);

            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            // The icon is added only if the friend passes LooksLikeWowFriend and TryCreateBfaIcon
            // returns an element.
            if (LooksLikeWowFriend(friend))
            {
                var bfaIcon = TryCreateBfaIcon();
                if (bfaIcon != null)
                {
                    Grid.SetColumn(bfaIcon, 2);
                    grid.Children.Add(bfaIcon);
                }
            }

            rowBorder.Child = grid;
            // Each row gets its own tooltip and context menu, built from this friend's data when
            // the row is created.
            rowBorder.ToolTip = BuildFriendToolTip(friend);
            rowBorder.ContextMenu = BuildFriendContextMenu(friend);

            // Releasing the left button opens a chat with this friend. The event is marked handled
            // so it goes no further up the tree.
            rowBorder.MouseLeftButtonUp += (_, args) =>
            {
                if (args.ChangedButton != MouseButton.Left)
                    return;

                OpenSocialChat(friend);
                args.Handled = true;
            };

            return rowBorder;
        }
        /// <summary>
        /// The fingerprint joins each request's Id, BattleTag and DisplayName in server order. Two
        /// requests would give a string like "1:X#1:X|2:Y#2:Y". An empty list gives an empty
        /// string, which matches the value set by ShowSocialLoggedOut.
        /// </summary>
        private void RenderRequestsIfChanged(SocialState state)
        {
            var fingerprint = string.Join(
                "|",
                (state.Requests ?? new List<SocialRequest>())
                    .Select(r => $"{r.Id}:{r.BattleTag}:{r.DisplayName}")
            );

            // Ordinal comparison means any change in text or order of the listed fields triggers a
            // redraw.
            if (string.Equals(fingerprint, _socialRequestsFingerprint, StringComparison.Ordinal))
                return;

            _socialRequestsFingerprint = fingerprint;
            RenderRequests(state);
        }

        /// <summary>
        /// Friends are ordered by FriendKey, ignoring case, before joining, so a server that merely
        /// reorders the list causes no redraw. Only the fields listed here are compared; a change
        /// to any other field leaves the old rows in place.
        /// </summary>
        private void RenderFriendsIfChanged(SocialState state)
        {
            var fingerprint = string.Join(
                "|",
                (state.Friends ?? new List<SocialFriend>())
                    .OrderBy(FriendKey, StringComparer.OrdinalIgnoreCase)
                    .Select(f => string.Join(
                        "~",
                        FriendKey(f),
                        f.DisplayName,
                        f.Online,
                        f.IsOfficialSupport,
                        f.ActivityTitle,
                        f.ActivityDetail,
                        f.GameKey,
                        f.Expansion,
                        f.CharacterName,
                        f.CharacterLevel,
                        f.AvatarId
                    ))
            );

            if (string.Equals(fingerprint, _socialFriendsFingerprint, StringComparison.Ordinal))
                return;

            _socialFriendsFingerprint = fingerprint;
            RenderFriends(state);
        }

        /// <summary>
        /// The tooltip opens to the left of the row. StaysOpen keeps it visible while the mouse
        /// stays over it.
        /// </summary>
        private object BuildFriendToolTip(SocialFriend friend)
        {
            var panel = new StackPanel { Margin = new Thickness(8) };

            panel.Children.Add(new TextBlock
            {
                Text = friend.DisplayName + (friend.IsOfficialSupport ? " · Soporte de servidor" : string.Empty),
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13
            });

            panel.Children.Add(new TextBlock
            {
                Text = friend.BattleTag,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 158, 174)),
                Margin = new Thickness(0, 2, 0, 0),
                FontSize = 11
            });

            panel.Children.Add(new TextBlock
            {
                Text = BuildStatusText(friend),
                Foreground = friend.Online
                    ? new SolidColorBrush(Color.FromRgb(100, 210, 72))
                    : new SolidColorBrush(Color.FromRgb(140, 145, 155)),
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 11
            });

            panel.Children.Add(new TextBlock
            {
                Text = "Clic para iniciar chat · Clic derecho para más opciones",
                Foreground = new SolidColorBrush(Color.FromRgb(94, 171, 245)),
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 10
            });

            return new ToolTip
            {
                Content = panel,
                Background = new SolidColorBrush(Color.FromRgb(25, 29, 38)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(62, 69, 83)),
                Foreground = Brushes.White,
                Padding = new Thickness(2),
                Placement = System.Windows.Controls.Primitives.PlacementMode.Left,
                StaysOpen = true
            };
        }

        /// <summary>
        /// Every friend gets chat and profile entries. The separator and remove entry are added
        /// only for non-support friends, so support accounts cannot be removed from this menu.
        /// </summary>
        private ContextMenu BuildFriendContextMenu(SocialFriend friend)
        {
            var menu = new ContextMenu
            {
                Background = new SolidColorBrush(Color.FromRgb(28, 32, 41)),
                Foreground = Brushes.White,
                MinWidth = 210
            };

            var startChat = new MenuItem { Header = "Iniciar chat" };
            startChat.Click += (_, __) => OpenSocialChat(friend);
            menu.Items.Add(startChat);

            var profile = new MenuItem { Header = "Ver perfil" };
            profile.Click += (_, __) =>
            {
                MessageBox.Show(
                    $"{friend.DisplayName}\n{friend.BattleTag}\n{BuildStatusText(friend)}",
                    "Perfil Cyberex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            };
            menu.Items.Add(profile);

            if (!friend.IsOfficialSupport)
            {
                menu.Items.Add(new Separator());

                var remove = new MenuItem { Header = "Eliminar amigo" };
                remove.Click += async (_, __) =>
                {
                    // Removal proceeds only after the user answers Yes in the confirmation dialog.
                    var answer = MessageBox.Show(
                        $"¿Eliminar a {friend.DisplayName} de tus amigos?",
                        "Cyberex Social",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question
                    );

                    if (answer != MessageBoxResult.Yes)
                        return;

                    try
                    {
                        // The friend is removed through CyberexSocialBridge by BattleTag, not
                        // through CyberexSocialService by Id.
                        await CyberexSocialBridge.RemoveFriendAsync(friend.BattleTag);
                        // Clearing the fingerprint forces RefreshSocialAsync to rebuild the rows,
                        // even if the returned friend list would otherwise fingerprint the same.
                        _socialFriendsFingerprint = string.Empty;
                        await RefreshSocialAsync();
                    }
                    catch (Exception ex)
                    {
                        // A failure is shown in a warning dialog, and the rows stay as they were.
                        MessageBox.Show(ex.Message, "Cyberex Social", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                };
                menu.Items.Add(remove);
            }

            return menu;
        }
        private void StartSocialInboxWatcher()
        {
            // A timer that already exists is left as it is, so repeated refreshes never stack
            // timers.
            if (_socialInboxTimer != null)
                return;

            _socialInboxTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };

            // DispatcherTimer ticks on the UI thread, so the message check starts there every four
            // seconds while the timer runs.
            _socialInboxTimer.Tick += async (_, __) =>
            {
                await CheckIncomingSocialMessagesAsync();
            };

            _socialInboxTimer.Start();
        }
    }
}
