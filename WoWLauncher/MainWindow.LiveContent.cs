/*
 * Keeps the launcher's home content live and tracks account changes. After the window loads, it
 * prepares the panels, then refreshes an announcement, a slider feed and social content in that
 * order, at once and every 30 seconds. The slider JSON is compared with the last accepted copy
 * after volatile keys are stripped. Only a changed feed replaces the slides and loads the first
 * image, and a 7-second timer rotates slides on the home section. A tick handler compares the
 * account store with the _bfaAccountsBeforeDialog snapshot and stops watching once it sees a
 * change.
 */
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
        /// <summary>
        /// Used only for slide image downloads. A request that stalls past 12 seconds throws and is
        /// swallowed in ShowSliderItemAsync, so the previous image stays on screen.
        /// </summary>
        private static readonly HttpClient SliderHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        private static readonly string BfaPathMarker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex", "cata-path.txt");
        private static readonly string[] LauncherSections = { "inicio", "bugtracker", "tienda", "panel" };
        private static readonly string[] BfaExeNames = { "WoW Cyberex.exe", "Wow-64.exe", "Wow.exe", "World of Warcraft.exe" };
        private static readonly string[] CyberexExeNames = { "Wow.exe", "wow.exe", "Wow-32.exe", "Wow-64.exe", "WoW Cyberex.exe", "World of Warcraft.exe" };

        /// <summary>
        /// Removed at any depth before comparing slider JSON, matched case-insensitively. Values
        /// that change on every request would otherwise make each poll look like new content.
        /// </summary>
        private static readonly HashSet<string> _volatileJsonKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "timestamp","time","server_time","serverTime","generated_at","generatedAt",
            "updated_at","updatedAt","request_id","requestId","nonce","now","fecha_consulta"
        };

        /// <summary>
        /// The click handler drops sender and event args and just runs the supplied action.
        /// </summary>
        internal static Button CreateActionButton(string caption, Action click)
        {
            var b = new Button
            {
                Content = caption,
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 9, 0),
                MinWidth = 105
            };
            b.Click += (_, __) => click();
            return b;
        }

        private const string SliderUrl = "https://game-portal.example/api/launcher/slider.json";
        /// <summary>
        /// Starts empty, so the first feed that parses to a non-null node gives a different
        /// signature and is applied.
        /// </summary>
        private string _sliderSignature = "";
        /// <summary>
        /// Reset to 0 whenever slides are replaced and kept in range by MoveSlider's modulo.
        /// </summary>
        private int _sliderIndex;
        private DispatcherTimer? _sliderTimer;

        private string ReadBfaPathV124()
        {
            try
            {
                // Gives "" both when the file is absent and when reading throws, so an empty
                // result can't tell those cases apart.
                return File.Exists(BfaPathMarker) ? File.ReadAllText(BfaPathMarker).Trim() : "";
            }
            catch
            {
                return "";
            }
        }

        private void SaveBfaPathV124(string root)
        {
            // The folder is created first because WriteAllText does not create directories. Errors
            // here are not caught and reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(BfaPathMarker)!);
            File.WriteAllText(BfaPathMarker, root);
        }

        /// <summary>
        /// The panels are prepared once the window has loaded, when the visual tree that the
        /// legacy lookups walk exists. The live content then refreshes at once and every 30 seconds.
        /// </summary>
        private void StartLiveContentRefresh()
        {
            Loaded += async (_, __) =>
            {
                SetLauncherSection("inicio");
                RefreshBfaLaunchPanel();
                RefreshPanelAccountInfo();
                HideLegacyPlayCard();
                SuppressDuplicateSlider();
                StartOnlinePlayersTicker();

                // The timer starts before the first refresh is awaited, and ticks are not held
                // back while an earlier refresh is still running.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                timer.Tick += async (_, __) => await RefreshLiveContentAsync();
                timer.Start();
                await RefreshLiveContentAsync();
            };
        }

        private async Task RefreshLiveContentAsync()
        {
            // Run one after another, so a slow announcement request delays the slider and social
            // updates.
            await RefreshLauncherAnnouncementAsync();
            await RefreshSliderAsync();
            await RefreshSocialAsync();
        }

        /// <summary>
        /// Slides are replaced only when the JSON changed apart from its volatile keys, so a
        /// refresh of the same content keeps the current slide.
        /// </summary>
        private async Task RefreshSliderAsync()
        {
            try
            {
                // The BOM is stripped so both the node parse and the deserializer see JSON
                // starting at its first real character.
                string json = (await _liveHttp.GetStringAsync(SliderUrl)).TrimStart('\uFEFF');
                // WithoutVolatileKeys changes only the parsed node, not the json string. For
                // example, two responses that differ only in "serverTime" give equal signatures
                // and return early here.
                string signature = WithoutVolatileKeys(JsonNode.Parse(json))?.ToJsonString() ?? "";
                if (signature == _sliderSignature) return;

                var response = JsonSerializer.Deserialize<SliderResponse>(json);
                // The signature is stored only after Ok is true, so a not-ok payload is parsed
                // again on every poll. Any network or parse exception leaves slides, timer and
                // signature untouched.
                if (response == null || !response.Ok) return;

                _sliderSignature = signature;
                _sliderItems.Clear();
                // Slides without an image URL are dropped. A null list gives zero slides, and
                // ShowSliderItemAsync then clears the image.
                _sliderItems.AddRange((response.Slides ?? new List<SliderItem>()).Where(x => !string.IsNullOrWhiteSpace(x.ImageUrl)));
                _sliderIndex = 0;
                await ShowSliderItemAsync();

                // For example, three slides on section index 0 start autoplay. One slide, or any
                // other section, stops it and hides the arrows.
                if (_launcherSectionIndex == 0 && _sliderItems.Count > 1)
                    StartSliderTimer();
                else
                    StopSliderTimer();
            }
            catch
            {
            }
        }

        private static JsonNode? WithoutVolatileKeys(JsonNode? node)
        {
            if (node is JsonObject obj)
            {
                // Keys are copied to a list first because removing from a JsonObject while
                // enumerating it would break the enumeration.
                foreach (string key in obj.Select(p => p.Key).ToList())
                {
                    // Removed keys are not descended into. Kept values are cleaned recursively,
                    // including objects nested in arrays, and the same node is returned mutated in
                    // place.
                    if (_volatileJsonKeys.Contains(key)) obj.Remove(key);
                    else WithoutVolatileKeys(obj[key]);
                }
            }
            else if (node is JsonArray array)
            {
                foreach (JsonNode? item in array) WithoutVolatileKeys(item);
            }
            return node;
        }

        private async Task ShowSliderItemAsync()
        {
            if (_sliderItems.Count == 0)
            {
                newsSliderImage.Source = null;
                return;
            }

            try
            {
                // The index is used without a check; it stays valid because it is set to 0 on
                // replace and wrapped in MoveSlider. Download or decode failures keep the previous
                // image.
                byte[] bytes = await SliderHttp.GetByteArrayAsync(_sliderItems[_sliderIndex].ImageUrl);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image no longer depends
                // on the MemoryStream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                newsSliderImage.Source = image;
            }
            catch
            {
            }
        }

        /// <summary>
        /// async void so click and timer handlers can call it without awaiting. ShowSliderItemAsync
        /// handles its own errors.
        /// </summary>
        private async void MoveSlider(int step)
        {
            if (_sliderItems.Count == 0) return;
            // Adding Count before the modulo keeps backward steps non-negative. With 4 slides, (0
            // - 1 + 4) % 4 = 3, and forward from 3 gives (3 + 1 + 4) % 4 = 0.
            _sliderIndex = (_sliderIndex + step + _sliderItems.Count) % _sliderItems.Count;
            await ShowSliderItemAsync();
        }

        private void NewsSliderPrev_Click(object sender, RoutedEventArgs e) => MoveSlider(-1);

        private void NewsSliderNext_Click(object sender, RoutedEventArgs e) => MoveSlider(1);

        /// <summary>
        /// Called only on the home section with more than one slide, so the arrows show with it.
        /// </summary>
        private void StartSliderTimer()
        {
            // Created once and reused, so repeated starts never attach a second Tick handler.
            if (_sliderTimer == null)
            {
                _sliderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
                _sliderTimer.Tick += (_, __) => MoveSlider(1);
            }
            _sliderTimer.Start();
            newsSliderPrev.Visibility = Visibility.Visible;
            newsSliderNext.Visibility = Visibility.Visible;
        }

        private void StopSliderTimer()
        {
            // Null-conditional because this can run before any timer exists. The arrows hide with
            // it, so manual navigation is off whenever autoplay is off.
            _sliderTimer?.Stop();
            newsSliderPrev.Visibility = Visibility.Collapsed;
            newsSliderNext.Visibility = Visibility.Collapsed;
        }

        private void BfaAccountWatchTimer_Tick(object sender, EventArgs e)
        {
            // Counted before the try, so failing ticks also move toward the 172-tick limit.
            _bfaAccountWatchTicks++;

            try
            {
                var active = ReadBfaActiveMarker();

                // First rule: an active marker naming a different account than the session wins.
                // It is compared case-insensitively and stored trimmed.
                if (!string.IsNullOrWhiteSpace(active) &&
                    !string.Equals(active, _bfaSessionEmail, StringComparison.OrdinalIgnoreCase))
                {
                    _bfaSessionEmail = active.Trim();
                    SelectBfaAccountCompat(_bfaSessionEmail);
                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimer?.Stop();
                    return;
                }

                var current = CyberexBfaAccountStore.GetAccounts();

                var currentSet = new HashSet<string>(
                    current.Select(c => c.Email).Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);

                // With no snapshot, every account with an email counts as new.
                var before = _bfaAccountsBeforeDialog ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Picks the last-listed account missing from the snapshot. For example, snapshot
                // {a, b} and store [a, b, c] gives c.
                var newAccount = current.LastOrDefault(
                    m => !string.IsNullOrWhiteSpace(m.Email) && !before.Contains(m.Email));

                if (newAccount != null && !string.IsNullOrWhiteSpace(newAccount.Email))
                {
                    _bfaSessionEmail = newAccount.Email.Trim();
                    SelectBfaAccountCompat(_bfaSessionEmail);
                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimer?.Stop();
                    return;
                }

                var changedActive = GetStoreActiveEmail();

                // Third rule: the store's active email differs from _bfaSelectedBeforeDialog. It
                // is persisted only when non-blank, but the panel refreshes and watching stops
                // either way.
                if (!string.Equals(changedActive, _bfaSelectedBeforeDialog, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(changedActive))
                        PersistEffectiveBfaAccount(changedActive);

                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimer?.Stop();
                    return;
                }

                // Fourth rule: a count mismatch catches removals, such as 3 before and 2 now,
                // where no new address appears.
                if (currentSet.Count != before.Count)
                {
                    RefreshPanelAccountInfo();
                    _bfaAccountWatchTimer?.Stop();
                    return;
                }
            }
            catch
            {
            }

            // Exceptions fall through to here. After 172 ticks with no detected change, the panel
            // refreshes once and watching stops.
            if (_bfaAccountWatchTicks >= 172)
            {
                RefreshPanelAccountInfo();
                _bfaAccountWatchTimer?.Stop();
            }
        }

        private sealed class CyberexAddon
        {
            public string Name { get; set; } = "";
            public string Folder { get; set; } = "";
            public string Version { get; set; } = "";
            public string Interface { get; set; } = "";
        }

        private sealed class BfaManifest
        {
            public string version { get; set; }
            public List<BfaManifestFile> files { get; set; } = new List<BfaManifestFile>();
        }

        private sealed class BfaManifestFile
        {
            public string path { get; set; } = string.Empty;
            public long size { get; set; }
        }

        private sealed class SignedUrlResponse
        {
            public bool ok { get; set; }
            public string url { get; set; }
            public string error { get; set; }
        }

        private sealed class SliderItem
        {
            /// <summary>
            /// Explicit names map the feed's camelCase keys, because System.Text.Json matches
            /// property names case-sensitively by default.
            /// </summary>
            [JsonPropertyName("id")]
            public int Id { get; set; }

            [JsonPropertyName("imageUrl")]
            public string ImageUrl { get; set; } = "";
        }

        private sealed class SliderResponse
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("slides")]
            public List<SliderItem> Slides { get; set; }
        }
    }
}
