using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WoWLauncher
{
    public partial class MainWindow : Window
    {
        private static readonly HttpClient SliderHttpV90 = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        private static readonly string BfaPathMarkerV124 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex", "cata-path.txt");
        private static readonly string[] LauncherSections = { "inicio", "bugtracker", "tienda", "panel" };
        /// <summary>
        /// Order sets lookup precedence when more than one of these executables is present.
        /// </summary>
        private static readonly string[] BfaExeNamesV144 = { "WoW Cyberex.exe", "Wow-64.exe", "Wow.exe", "World of Warcraft.exe" };
        private static readonly string[] CyberexExeNamesV22 = { "Wow.exe", "wow.exe", "Wow-32.exe", "Wow-64.exe", "WoW Cyberex.exe", "World of Warcraft.exe" };

        /// <summary>
        /// Keys matched case-insensitively, so "Timestamp" and "TIMESTAMP" also count as volatile.
        /// </summary>
        private static readonly HashSet<string> _volatileJsonKeysV140 = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "timestamp","time","server_time","serverTime","generated_at","generatedAt",
            "updated_at","updatedAt","request_id","requestId","nonce","now","fecha_consulta"
        };

        internal static Button CreateActionButton(string caption, Action click)
        {
            var b = new Button
            {
                Content = caption,
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 9, 0),
                MinWidth = 105
            };
            // Discards sender and event args; the callback receives no information about which
            // button raised it.
            b.Click += (_, __) => click();
            return b;
        }

        private const string SliderUrlV90 = "https://game-portal.example/api/launcher/slider.json";
        private string _sliderSignatureV90 = "";
        private int _sliderIndexV90;
        private DispatcherTimer? _sliderTimerV90;

        private string ReadBfaPathV124()
        {
            try
            {
                return File.Exists(BfaPathMarkerV124) ? File.ReadAllText(BfaPathMarkerV124).Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        private void SaveBfaPathV124(string root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BfaPathMarkerV124)!);
            File.WriteAllText(BfaPathMarkerV124, root);
        }

        /// <summary>
        /// The panels are prepared once the window has loaded, when the visual tree that the
        /// legacy lookups walk exists. The live content then refreshes at once and every 30 seconds.
        /// </summary>
        private void StartLiveContentRefreshV140()
        {
            Loaded += async (_, __) =>
            {
                SetLauncherSection("inicio");
                RefreshBfaLaunchPanelV58();
                RefreshPanelAccountInfo();
                HideLegacyPlayCardV56();
                SuppressDuplicateSliderV143();
                StartOnlinePlayersTickerV141();

                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                timer.Tick += async (_, __) => await RefreshLiveContentV140Async();
                timer.Start();
                await RefreshLiveContentV140Async();
            };
        }

        private async Task RefreshLiveContentV140Async()
        {
            await RefreshLauncherAnnouncementAsync();
            await RefreshSliderV90Async();
            await RefreshSocialAsync();
        }

        /// <summary>
        /// Slides are replaced only when the JSON changed apart from its volatile keys, so a
        /// refresh of the same content keeps the current slide.
        /// </summary>
        private async Task RefreshSliderV90Async()
        {
            try
            {
                string json = (await _liveHttpV140.GetStringAsync(SliderUrlV90)).TrimStart('\uFEFF');
                string signature = WithoutVolatileKeysV140(JsonNode.Parse(json))?.ToJsonString() ?? "";
                if (signature == _sliderSignatureV90) return;

                var response = JsonSerializer.Deserialize<SliderResponseV90>(json);
                if (response == null || !response.Ok) return;

                _sliderSignatureV90 = signature;
                _sliderItemsV90.Clear();
                _sliderItemsV90.AddRange((response.Slides ?? new List<SliderItemV90>()).Where(x => !string.IsNullOrWhiteSpace(x.ImageUrl)));
                _sliderIndexV90 = 0;
                await ShowSliderItemV90Async();

                if (_launcherSectionIndex == 0 && _sliderItemsV90.Count > 1)
                    StartSliderTimerV90();
                else
                    StopSliderTimerV90();
            }
            catch
            {
            }
        }

        private static JsonNode? WithoutVolatileKeysV140(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                foreach (string key in obj.Select(p => p.Key).ToList())
                {
                    if (_volatileJsonKeysV140.Contains(key)) obj.Remove(key);
                    else WithoutVolatileKeysV140(obj[key]);
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode? item in array) WithoutVolatileKeysV140(item);
            }
            return node;
        }

        private async Task ShowSliderItemV90Async()
        {
            if (_sliderItemsV90.Count == 0)
            {
                newsSliderImageV90.Source = null;
                return;
            }

            try
            {
                byte[] bytes = await SliderHttpV90.GetByteArrayAsync(_sliderItemsV90[_sliderIndexV90].ImageUrl);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                newsSliderImageV90.Source = image;
            }
            catch
            {
            }
        }

        private async void MoveSliderV90(int step)
        {
            if (_sliderItemsV90.Count == 0) return;
            _sliderIndexV90 = (_sliderIndexV90 + step + _sliderItemsV90.Count) % _sliderItemsV90.Count;
            await ShowSliderItemV90Async();
        }

        private void NewsSliderPrevV90_Click(object sender, RoutedEventArgs e) => MoveSliderV90(-1);

        private void NewsSliderNextV90_Click(object sender, RoutedEventArgs e) => MoveSliderV90(1);

        /// <summary>
        /// Called only on the home section with more than one slide, so the arrows show with it.
        /// </summary>
        private void StartSliderTimerV90()
        {
            if (_sliderTimerV90 == null)
            {
                _sliderTimerV90 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
                _sliderTimerV90.Tick += (_, __) => MoveSliderV90(1);
            }
            _sliderTimerV90.Start();
            newsSliderPrevV90.Visibility = Visibility.Visible;
            newsSliderNextV90.Visibility = Visibility.Visible;
        }

        private void StopSliderTimerV90()
        {
            _sliderTimerV90?.Stop();
            newsSliderPrevV90.Visibility = Visibility.Collapsed;
            newsSliderNextV90.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Polls after the account dialog closes and stops itself on the first detected change. The
        /// checks run in priority order: external active marker, newly added account, changed store
        /// selection, changed account count.
        /// </summary>
        private void BfaAccountWatchTimerV103_Tick(object sender, EventArgs e)
        {
            _bfaAccountWatchTicksV103++;

            try
            {
                var active = ReadBfaActiveMarkerV106();

                // Compared case-insensitively, so a marker that differs only in letter case does
                // not count as a switch.
                if (!string.IsNullOrWhiteSpace(active) &&
                    !string.Equals(active, _bfaSessionEmailV106, StringComparison.OrdinalIgnoreCase))
                {
                    _bfaSessionEmailV106 = active.Trim();
                    SelectBfaAccountCompatV103(_bfaSessionEmailV106);
                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimerV103?.Stop();
                    return;
                }

                var current = CyberexBfaAccountStoreV113.GetAccounts();

                var currentSet = new HashSet<string>(
                    current.Select(c => c.Email).Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);

                // With no snapshot taken before the dialog, every stored account with an email
                // counts as new.
                var before = _bfaAccountsBeforeDialogV103 ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Takes the last unseen email in store order, so when several accounts were added,
                // the final one becomes the session account.
                var newAccount = current.LastOrDefault(
                    m => !string.IsNullOrWhiteSpace(m.Email) && !before.Contains(m.Email));

                if (newAccount != null && !string.IsNullOrWhiteSpace(newAccount.Email))
                {
                    _bfaSessionEmailV106 = newAccount.Email.Trim();
                    SelectBfaAccountCompatV103(_bfaSessionEmailV106);
                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimerV103?.Stop();
                    return;
                }

                var changedActive = GetStoreActiveEmailV143();

                // Fires even when the store's active email became blank; then nothing is
                // persisted, but the panel is still refreshed.
                if (!string.Equals(changedActive, _bfaSelectedBeforeDialogV103, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(changedActive))
                        PersistEffectiveBfaAccountV143(changedActive);

                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimerV103?.Stop();
                    return;
                }

                // Catches removals and other count changes that select no new account; the panel
                // refreshes without changing the session email.
                if (currentSet.Count != before.Count)
                {
                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimerV103?.Stop();
                    return;
                }
            }
            catch
            {
            }

            // Gives up after 172 ticks, still refreshing the panel once so it reflects whatever
            // the dialog left behind.
            if (_bfaAccountWatchTicksV103 >= 172)
            {
                RefreshPanelAccountInfo();
                _bfaAccountWatchTimerV103?.Stop();
            }
        }

        private sealed class CyberexAddonV20
        {
            public string Name { get; set; } = "";
            public string Folder { get; set; } = "";
            public string Version { get; set; } = "";
            public string Interface { get; set; } = "";
        }

        /// <summary>
        /// Lowercase property names match the JSON field names directly, so no name attributes are
        /// needed here.
        /// </summary>
        private sealed class BfaManifestV124
        {
            public string version { get; set; }
            public List<BfaManifestFileV124> files { get; set; } = new List<BfaManifestFileV124>();
        }

        private sealed class BfaManifestFileV124
        {
            public string path { get; set; } = string.Empty;
            public long size { get; set; }
        }

        private sealed class SignedUrlResponseV124
        {
            public bool ok { get; set; }
            public string url { get; set; }
            public string error { get; set; }
        }

        private sealed class SliderItemV90
        {
            /// <summary>
            /// Explicit names keep the camel-case JSON fields bound to these Pascal-case properties
            /// regardless of serializer naming options.
            /// </summary>
            [JsonPropertyName("id")]
            public int Id { get; set; }

            [JsonPropertyName("imageUrl")]
            public string ImageUrl { get; set; } = "";
        }

        private sealed class SliderResponseV90
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("slides")]
            public List<SliderItemV90> Slides { get; set; }
        }
    }
}
