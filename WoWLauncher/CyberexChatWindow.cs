/*
 * Shows a chat with one friend in a WPF window built entirely in code: a header with the friend's
 * avatar and online status, a scrolling message list and a row for composing messages. Sending
 * text or an uploaded image goes through CyberexSocialBridge and is followed by a forced refresh,
 * while a two-second DispatcherTimer polls the conversation between sends. Each refresh redraws
 * the whole list from the poll result, and the highest message id seen decides whether an unforced
 * poll needs to redraw. The timer starts when the window loads and stops when it closes, and a
 * _refreshing flag keeps polls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WoWLauncher
{
    internal sealed class CyberexChatWindow : Window
    {
        /// <summary>
        /// Tag of the friend, passed to both SendMessageAsync and PollChatAsync to pick the
        /// conversation.
        /// </summary>
        private readonly string _friendName;
        private readonly string _friendTag;
        private readonly bool _officialSupport;
        private readonly StackPanel _messagesPanel = new StackPanel();
        private readonly ScrollViewer _scroll = new ScrollViewer();
        private readonly TextBox _input = new TextBox();
        private readonly TextBlock _status = new TextBlock();
        /// <summary>
        /// Created in the constructor, and it runs only between the Loaded and Closed events.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Highest message id from the last rendered poll; it is 0 before the first poll and when
        /// the conversation is empty.
        /// </summary>
        private int _lastMessageId;
        /// <summary>
        /// Set while a poll is being awaited, because timer ticks and sends can start a new refresh
        /// before the previous one finishes.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Own tag as reported by the latest poll; it stays empty until a poll completes, and while
        /// it is empty no message is drawn as mine.
        /// </summary>
        private string _myTag = string.Empty;

        /// <summary>
        /// Exposes the highest id drawn so far, for example 0 before the first successful poll.
        /// </summary>
        internal int LastMessageId => _lastMessageId;

        public CyberexChatWindow(string friendName, string friendTag, int avatarId, bool officialSupport, bool online)
        {
            _friendName = friendName;
            _friendTag = friendTag;
            _officialSupport = officialSupport;
            Title = "Cyberex Chat - " + friendName;
            Width = 820;
            Height = 590;
            MinWidth = 620;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(20, 24, 32));
            Foreground = Brushes.White;

            Grid root = new Grid();
            // The rows are a fixed 74-pixel header, the message list taking the remaining height,
            // and the composer sized to its content.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(74) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Border header = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(27, 31, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(49, 55, 67)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(18, 10, 18, 10)
            };
            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Image avatar = new Image
            {
                Width = 44,
                Height = 44,
                Source = new BitmapImage(CyberexSocialService.AvatarUri(avatarId)),
                Stretch = Stretch.UniformToFill
            };
            // The clip is centred at (22,22) with radius 22, which matches the 44x44 image and
            // makes the avatar round.
            avatar.Clip = new System.Windows.Media.EllipseGeometry(new Point(22, 22), 22, 22);
            headerGrid.Children.Add(avatar);
            StackPanel identity = new StackPanel { Margin = new Thickness(8, 2, 0, 0) };
            identity.Children.Add(new TextBlock { Text = friendName + (officialSupport ? " · Soporte de servidor" : string.Empty), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
            _status.Text = online ? "Conectado" : "Desconectado";
            _status.FontSize = 11;
            _status.Foreground = online ? new SolidColorBrush(Color.FromRgb(102, 210, 74)) : new SolidColorBrush(Color.FromRgb(140, 146, 157));
            identity.Children.Add(_status);
            Grid.SetColumn(identity, 1);
            headerGrid.Children.Add(identity);
            header.Child = headerGrid;
            root.Children.Add(header);

            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.Background = new SolidColorBrush(Color.FromRgb(20, 24, 32));
            _scroll.Content = _messagesPanel;
            _messagesPanel.Margin = new Thickness(18, 16, 18, 16);
            Grid.SetRow(_scroll, 1);
            root.Children.Add(_scroll);

            Border composer = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(27, 31, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(55, 62, 76)),
                BorderThickness = new Thickness(1, 1, 0, 0),
                Padding = new Thickness(14, 10, 14, 12)
            };
            Grid composerGrid = new Grid();
            composerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            composerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            composerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Button attach = MakeButton("Adjuntar imagen", 118);
            attach.Click += async (_, __) => await AttachImageAsync();
            composerGrid.Children.Add(attach);
            // The box grows with wrapped lines from 40 to 92 pixels, then scrolls inside.
            _input.MinHeight = 40;
            _input.MaxHeight = 92;
            // This is needed so Shift+Enter inserts a line break; plain Enter is intercepted in
            // Input_PreviewKeyDown.
            _input.AcceptsReturn = true;
            _input.TextWrapping = TextWrapping.Wrap;
            _input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _input.Margin = new Thickness(10, 0, 10, 0);
            _input.Padding = new Thickness(9, 8, 9, 8);
            _input.Background = new SolidColorBrush(Color.FromRgb(41, 47, 59));
            _input.Foreground = Brushes.White;
            _input.BorderBrush = new SolidColorBrush(Color.FromRgb(90, 104, 126));
            _input.PreviewKeyDown += Input_PreviewKeyDown;
            Grid.SetColumn(_input, 1);
            composerGrid.Children.Add(_input);
            Button send = MakeButton("ENVIAR", 88);
            send.Click += async (_, __) => await SendTextAsync();
            Grid.SetColumn(send, 2);
            composerGrid.Children.Add(send);
            composer.Child = composerGrid;
            Grid.SetRow(composer, 2);
            root.Children.Add(composer);

            Content = root;
            // Each tick does an unforced refresh, which redraws only when a new highest id
            // appears.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += async (_, __) => await RefreshMessagesAsync(false);
            // The timer starts before the first load, so polling continues even if that load
            // fails; the load is forced so it draws regardless of the id comparison.
            Loaded += async (_, __) =>
            {
                _timer.Start();
                await RefreshMessagesAsync(true);
                _input.Focus();
            };
            // Stopping the timer ends polling once the window is gone, since a running
            // DispatcherTimer would keep ticking.
            Closed += (_, __) => _timer.Stop();
        }

        /// <summary>
        /// Shared style for the composer buttons; only the label and width vary, and the height is
        /// fixed at 38.
        /// </summary>
        private static Button MakeButton(string text, double width)
        {
            Button b = new Button();
            b.Content = text;
            b.Width = width;
            b.Height = 38;
            b.Background = new SolidColorBrush(Color.FromRgb(20, 123, 202));
            b.Foreground = Brushes.White;
            b.BorderBrush = new SolidColorBrush(Color.FromRgb(58, 156, 226));
            b.BorderThickness = new Thickness(1);
            b.FontWeight = FontWeights.SemiBold;
            b.Cursor = Cursors.Hand;
            return b;
        }

        private async void Input_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys and Shift+Enter fall through to the TextBox, so Shift+Enter adds a
            // newline.
            if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                return;
            }
            // Marking the key as handled stops Enter from inserting a line break before the text
            // is sent.
            e.Handled = true;
            await SendTextAsync();
        }

        private async Task SendTextAsync()
        {
            // The text is trimmed first, so input made only of spaces or newlines sends nothing.
            string text = _input.Text.Trim();
            if (text.Length == 0)
            {
                return;
            }
            // The box is cleared before the await, so a second Enter pressed during the send finds
            // it empty and returns.
            _input.Clear();
            try
            {
                await CyberexSocialBridge.SendMessageAsync(_friendTag, text, "", "", "");
                // The refresh is forced so the sent message appears at once instead of waiting for
                // the next tick.
                await RefreshMessagesAsync(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cyberex Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Puts the trimmed text back so the user can send it again.
                _input.Text = text;
            }
        }

        private async Task AttachImageAsync()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Adjuntar imagen a Cyberex Social";
            dlg.Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.webp;*.gif";
            dlg.Multiselect = false;
            // ShowDialog returns null or false on cancel; only true continues.
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // The upload happens first and must yield a URL; the message then carries that
                // URL, the file's name and the kind "image", with empty text.
                string attachmentUrl = await CyberexSocialBridge.UploadImageAsync(dlg.FileName);
                if (string.IsNullOrWhiteSpace(attachmentUrl))
                {
                    // An empty URL is raised as an exception so the same warning box below reports
                    // it.
                    throw new InvalidOperationException("El servidor no devolvió la URL de la imagen.");
                }
                await CyberexSocialBridge.SendMessageAsync(_friendTag, string.Empty, attachmentUrl, Path.GetFileName(dlg.FileName), "image");
                await RefreshMessagesAsync(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cyberex Chat", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task RefreshMessagesAsync(bool force)
        {
            // A refresh that is already awaiting a poll makes this call return at once, so calls
            // are dropped rather than queued, including forced ones.
            if (_refreshing)
            {
                return;
            }
            _refreshing = true;
            try
            {
                // The own tag is taken from every poll before the id check, so it is current when
                // the next render decides which messages are mine.
                CyberexChatPoll poll = await CyberexSocialBridge.PollChatAsync(_friendTag);
                _myTag = poll.MyTag;
                // For example, ids 12, 15 and 14 give 15, and an empty list gives 0.
                int maxId = poll.Messages.Count == 0 ? 0 : poll.Messages.Max(m => m.Id);
                // An unforced poll skips redrawing when the highest id is unchanged, for example
                // 15 again after 15.
                if (!force && maxId == _lastMessageId)
                {
                    return;
                }
                _lastMessageId = maxId;
                RenderMessages(poll.Messages);
            }
            catch
            {
            }
            finally
            {
                // Resetting the flag in finally means a failed or skipped poll does not block
                // later refreshes; errors are ignored and the next tick tries again.
                _refreshing = false;
            }
        }

        private void RenderMessages(List<CyberexChatMessage> messages)
        {
            // This is a full redraw: every poll that passes the id check rebuilds all rows from
            // scratch.
            _messagesPanel.Children.Clear();
            foreach (CyberexChatMessage message in messages)
            {
                // A message counts as mine only when a tag is known and FromTag matches it,
                // ignoring case; mine are right-aligned in blue, others left-aligned in grey.
                bool mine = !string.IsNullOrWhiteSpace(_myTag) && string.Equals(message.FromTag, _myTag, StringComparison.OrdinalIgnoreCase);
                StackPanel row = new StackPanel
                {
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    MaxWidth = 540,
                    Margin = new Thickness(0, 0, 0, 9)
                };
                Border bubble = new Border
                {
                    Background = mine ? new SolidColorBrush(Color.FromRgb(24, 104, 169)) : new SolidColorBrush(Color.FromRgb(42, 48, 59)),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10, 7, 10, 7)
                };
                StackPanel content = new StackPanel();
                // A message may hold text, an image or both, and blank text adds no TextBlock.
                if (!string.IsNullOrWhiteSpace(message.Text))
                {
                    content.Children.Add(new TextBlock
                    {
                        Text = message.Text,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brushes.White,
                        FontSize = 12.5
                    });
                }
                if (!string.IsNullOrWhiteSpace(message.AttachmentUrl))
                {
                    try
                    {
                        // new Uri with UriKind.Absolute throws on a relative or malformed URL; the
                        // empty catch below then drops only the image and keeps the rest of the
                        // bubble.
                        Image attached = new Image
                        {
                            Source = new BitmapImage(new Uri(message.AttachmentUrl, UriKind.Absolute)),
                            MaxWidth = 360,
                            MaxHeight = 240,
                            Stretch = Stretch.Uniform,
                            Margin = new Thickness(0, string.IsNullOrWhiteSpace(message.Text) ? 0 : 7, 0, 0),
                            Cursor = Cursors.Hand
                        };
                        attached.MouseLeftButtonUp += (_, __) =>
                        {
                            try
                            {
                                // A click opens the URL only when it parses as absolute http or
                                // https; any other value does nothing.
                                if (!Uri.TryCreate(message.AttachmentUrl, UriKind.Absolute, out Uri target)
                                    || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
                                {
                                    return;
                                }
                                // UseShellExecute hands the URL to the system's default handler,
                                // and launch errors are ignored.
                                Process.Start(new ProcessStartInfo { FileName = message.AttachmentUrl, UseShellExecute = true });
                            }
                            catch
                            {
                            }
                        };
                        content.Children.Add(attached);
                    }
                    catch
                    {
                    }
                }
                bubble.Child = content;
                row.Children.Add(bubble);
                // CreatedAt is in Unix seconds and is shown in local time; a value of 0 or less
                // shows the current time instead.
                DateTimeOffset stamp = message.CreatedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(message.CreatedAt).ToLocalTime() : DateTimeOffset.Now;
                row.Children.Add(new TextBlock
                {
                    Text = stamp.ToString("HH:mm"),
                    Foreground = new SolidColorBrush(Color.FromRgb(112, 121, 136)),
                    FontSize = 9.5,
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Margin = new Thickness(2, 2, 2, 0)
                });
                _messagesPanel.Children.Add(row);
            }
            // This is queued at Background priority so it runs after layout has measured the new
            // rows; scrolling immediately would use the old extent.
            Dispatcher.BeginInvoke(new Action(() => _scroll.ScrollToEnd()), DispatcherPriority.Background);
        }
    }
}
