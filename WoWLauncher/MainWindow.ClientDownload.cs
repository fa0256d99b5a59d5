/*
 * Downloads a game client listed in a remote JSON manifest into a chosen folder, one file at a
 * time, with pause and stop support, and then points the client's realmlist files at a fixed
 * server. StartBfaIdriveDownloadAsync drives the flow. It reads the saved install folder or asks
 * for one, fetches the manifest, and for each file requests a signed URL, streams the body to a
 * ".cyberex.part" file and moves it into place. The pause and stop click handlers steer that loop
 * through the shared _bfaDownloadPaused flag and the _bfaDownloadCts token, and _bfaDownloadBusy
 * blocks a second run. The remaining helpers locate, save and validate the install root, and
 * PrepararRealmlist rewrites the realmlist settings inside that root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace WoWLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Marks manifest entries that are launcher metadata rather than client files; a blank path
    /// also counts, so such entries are both skipped and left out of the byte total.
    /// </summary>
    private static bool IsBfaRuntimeMetadata(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return true;
        // Normalizing first lets "\.cyberex\x", "/.cyberex/x" and ".cyberex/x" all match the same
        // prefix.
        string r = rel.Replace('\\', '/').TrimStart('/');
        return r.StartsWith(".cyberex/", StringComparison.OrdinalIgnoreCase)
               || r.Equals(".cyberex", StringComparison.OrdinalIgnoreCase)
               || r.EndsWith("cyberex-client-v169.json", StringComparison.OrdinalIgnoreCase);
    }

    private async Task WaitIfBfaPausedAsync(CancellationToken token)
    {
        // Polls every 180 ms while paused. Passing the token to Task.Delay lets Stop end a pause
        // at once through OperationCanceledException, instead of waiting for a resume.
        while (_bfaDownloadPaused) { token.ThrowIfCancellationRequested(); await Task.Delay(180, token); }
    }

    /// <summary>
    /// Hiding the panel also clears the pause flag and re-enables both buttons, so the next
    /// download starts unpaused with working controls; the empty catch keeps UI errors out of the
    /// caller's finally block.
    /// </summary>
    private void ShowBfaDownloadControls(bool show)
    {
        try
        {
            bfaDownloadControlsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) bfaDownloadStatus.Text = "Inicializando descarga...";
            else
            {
                _bfaDownloadPaused = false;
                bfaPauseDownload.Content = "Ⅱ";
                bfaPauseDownload.ToolTip = "Pausar descarga";
                bfaPauseDownload.IsHitTestVisible = true;
                bfaStopDownload.IsHitTestVisible = true;
                bfaDownloadStatus.Text = string.Empty;
            }
        }
        catch { }
    }

    /// <summary>
    /// Only flips the flag and labels; the download loop sees it at its next WaitIfBfaPausedAsync,
    /// so a pause takes effect after the current read of up to 1 MiB.
    /// </summary>
    private void BfaPauseDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!_bfaDownloadBusy || _bfaDownloadCts == null) return;
        _bfaDownloadPaused = !_bfaDownloadPaused;
        if (_bfaDownloadPaused)
        {
            bfaPauseDownload.Content = "▶";
            bfaPauseDownload.ToolTip = "Reanudar descarga";
            bfaLaunchAction.Content = "PAUSADO";
            bfaDownloadStatus.Text = "Descarga pausada";
        }
        else
        {
            bfaPauseDownload.Content = "Ⅱ";
            bfaPauseDownload.ToolTip = "Pausar descarga";
            bfaLaunchAction.Content = "DESCARGANDO...";
            bfaDownloadStatus.Text = "Reanudando descarga...";
        }
    }

    /// <summary>
    /// Both buttons are disabled so no pause toggle follows the cancel; the download's finally
    /// block re-enables them once the cancellation has unwound.
    /// </summary>
    private void BfaStopDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!_bfaDownloadBusy || _bfaDownloadCts == null) return;
        bfaStopDownload.IsHitTestVisible = false;
        bfaPauseDownload.IsHitTestVisible = false;
        bfaLaunchAction.Content = "DETENIENDO...";
        bfaDownloadStatus.Text = "Deteniendo descarga...";
        _bfaDownloadCts.Cancel();
    }

    /// <summary>
    /// The busy flag, pause flag and token source set here are shared with the click handlers and
    /// are reset only in the finally block, whichever way the run ends.
    /// </summary>
    private async Task StartBfaIdriveDownloadAsync()
    {
        // A second call while one runs returns at once, before anything is reset.
        if (_bfaDownloadBusy) return;
        _bfaDownloadBusy = true;
        // Any earlier source is disposed before being replaced, so the handlers always cancel the
        // current run.
        _bfaDownloadCts?.Dispose();
        _bfaDownloadCts = new CancellationTokenSource();
        _bfaDownloadPaused = false;
        CancellationToken token = _bfaDownloadCts.Token;
        ShowBfaDownloadControls(true);
        try
        {
            string root = ReadBfaPathV124();
            if (string.IsNullOrWhiteSpace(root))
            {
                var folderDialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Selecciona la carpeta donde descargar Cataclismo 4.3.4",
                    Multiselect = false
                };
                // Cancelling the dialog returns through finally, which hides the controls and
                // clears the busy flag.
                if (folderDialog.ShowDialog(this) != true) return;
                root = folderDialog.FolderName;
            }
            if (string.IsNullOrWhiteSpace(root)) return;

            // The full path is what gets saved, so later reads don't depend on the current
            // directory.
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);
            SaveBfaPathV124(root);
            _bfaInstalled = IsValidBfaRoot(root);
            RefreshBfaLaunchPanel();

            bfaLaunchAction.IsHitTestVisible = false;
            bfaLaunchAction.Opacity = 1;
            bfaLaunchAction.Content = "PREPARANDO...";

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // The millisecond timestamp makes each manifest URL unique, so a cache can't serve an
            // older manifest.
            string manifestUrl = "https://downloads.example/launcher/storage/cata-manifest.json?_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string manifestJson = await http.GetStringAsync(manifestUrl);
            // A leading byte-order mark would make the JSON parser fail.
            manifestJson = manifestJson.TrimStart('\uFEFF');

            var manifest = JsonSerializer.Deserialize<BfaManifest>(manifestJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest == null || manifest.files == null || manifest.files.Count == 0)
                throw new InvalidOperationException("El manifest de Cataclismo está vacío o no es válido.");

            // Negative sizes count as zero; for example sizes 100, -5 and 50 plus a 10-byte
            // ".cyberex/" entry give a total of 150.
            long totalBytes = manifest.files
                .Where(f => !IsBfaRuntimeMetadata(f.path ?? string.Empty))
                .Sum(f => Math.Max(0, f.size));
            long completedBytes = 0;

            foreach (var file in manifest.files)
            {
                // Cancellation and pause are also honoured between files, not only between chunks.
                token.ThrowIfCancellationRequested();
                await WaitIfBfaPausedAsync(token);
                string rel = (file.path ?? string.Empty).Replace('\\', '/').TrimStart('/');

                // El manifest puede traer metadatos runtime (.cyberex); no son assets del juego.
                if (IsBfaRuntimeMetadata(rel)) continue;

                // Any path that could leave root aborts the whole download, e.g. "a/../b", "C:x",
                // "//host/x", or one with a "." or ".." segment.
                if (string.IsNullOrWhiteSpace(rel) ||
                    rel.Contains("../", StringComparison.Ordinal) ||
                    rel.Contains("..\\", StringComparison.Ordinal) ||
                    rel.Contains(':') ||
                    rel.StartsWith("//", StringComparison.Ordinal) ||
                    rel.Split('/').Any(x => x == ".." || x == "."))
                {
                    throw new InvalidOperationException("Ruta inválida en manifest: " + rel);
                }

                string localPath = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                string? dir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);

                // This is what makes a stopped download resumable: a file already present with the
                // manifest size is counted as done and not fetched again, with no check of its
                // contents.
                if (File.Exists(localPath) && new FileInfo(localPath).Length == file.size)
                {
                    completedBytes += Math.Max(0, file.size);
                    UpdateBfaDownloadProgress(completedBytes, totalBytes);
                    continue;
                }

                // The object is tried first at the same path, then under one top folder in remote
                // storage.
                string[] candidatePaths = new[] { rel, "CATACLYSM-CYBEREX/" + rel };

                // The body is written beside the target and moved in only after success, so
                // localPath never holds a half-written file.
                string partPath = localPath + ".cyberex.part";
                long fileWritten = 0;
                bool downloaded = false;
                string lastError = string.Empty;

                foreach (string remotePath in candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // The endpoint answers with JSON carrying ok, url and error; escaping keeps
                    // the whole path, slashes included, as a single query value.
                    string signedRequest = "https://downloads.example/api/launcher/storage/download-url.php?game=cata&path=" + Uri.EscapeDataString(remotePath);

                    token.ThrowIfCancellationRequested();
                    await WaitIfBfaPausedAsync(token);
                    string signedJson = await http.GetStringAsync(signedRequest, token);
                    signedJson = signedJson.TrimStart('\uFEFF');
                    var signed = JsonSerializer.Deserialize<SignedUrlResponse>(signedJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A failed signing records the reason and moves on to the next candidate; only
                    // the last recorded reason reaches the final error.
                    if (signed == null || !signed.ok || string.IsNullOrWhiteSpace(signed.url))
                    {
                        lastError = "No se pudo generar URL firmada para: " + remotePath + (string.IsNullOrWhiteSpace(signed?.error) ? "" : "\n" + signed!.error);
                        continue;
                    }

                    // Reading only the headers first lets the body be streamed to disk instead of
                    // being buffered in memory.
                    using var response = await http.GetAsync(signed.url, HttpCompletionOption.ResponseHeadersRead, token);
                    // A 404 or any other non-success status also just falls through to the next
                    // candidate.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        lastError = "404 en IDrive para objeto: " + remotePath;
                        continue;
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        lastError = $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase}) para objeto: {remotePath}";
                        continue;
                    }

                    // fileWritten counts only this attempt; progress is shown as the finished
                    // files plus this partial amount.
                    fileWritten = 0;
                    await using var input = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates any .part left by a stopped run, so every attempt
                    // restarts the file from zero bytes.
                    await using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1024 * 1024, true);
                    var buffer = new byte[1024 * 1024];
                    int read;
                    // Reads up to 1 MiB per pass until the stream returns 0, updating progress
                    // after each chunk.
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        await WaitIfBfaPausedAsync(token);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        fileWritten += read;
                        UpdateBfaDownloadProgress(completedBytes + fileWritten, totalBytes);
                    }
                    await output.FlushAsync(token);

                    downloaded = true;

                    // Leaving the loop body disposes the response and both streams, so the .part
                    // file is closed before it is measured and moved.
                    break;
                }

                // When every candidate fails, the .part is removed. A missing non-executable
                // aborts with both tried paths, while a missing executable is skipped, leaving
                // FindDownloadedBfaRootV131 to decide later whether any exe arrived.
                if (!downloaded)
                {
                    try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }

                    if (!IsBfaExecutableCandidate(rel))
                    {
                        throw new IOException(
                            "No se encontró este archivo en el bucket IDrive.\n\n" +
                            "Archivo local: " + rel + "\n" +
                            "Probé:\n - " + rel + "\n - CATACLYSM-CYBEREX/" + rel + "\n\n" + lastError);
                    }
                    // Si es un ejecutable, saltamos este archivo y seguimos con los demás.
                    continue;
                }

                // No mover archivos vacíos: un archivo de 0 bytes solo se acepta si es un auxiliar.
                long actual = new FileInfo(partPath).Length;
                // A zero-byte result is accepted only under Logs/ or for names ending in .log or
                // .txt.
                bool allowZeroAux = actual == 0 && (
                    rel.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase) ||
                    rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                    rel.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
                if (actual == 0 && !allowZeroAux)
                {
                    try { File.Delete(partPath); } catch { }
                    throw new IOException("El archivo descargado quedó vacío y no es un auxiliar permitido: " + rel);
                }

                // An existing file here had the wrong size (a matching one was skipped above), so
                // it is replaced.
                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(partPath, localPath);
                // Each file adds at least 1, so even empty files move the count. The divisor is
                // kept above completedBytes; with total 150 and completed 150 it becomes 151,
                // giving 99%.
                completedBytes += Math.Max(1, actual);
                long progressTotal = Math.Max(totalBytes, completedBytes + 1);
                UpdateBfaDownloadProgress(completedBytes, progressTotal);
            }

            // The client may have landed in a subfolder; if so, that subfolder becomes the saved
            // install path.
            string? finalRoot = FindDownloadedBfaRootV131(root);
            if (string.IsNullOrWhiteSpace(finalRoot))
                throw new InvalidOperationException("La descarga terminó, pero el bucket no entregó ningún ejecutable de WoW (incluido WoW Cyberex.exe). El resto del cliente sí se descargó; falta el ejecutable dentro de IDrive.");

            if (!string.Equals(finalRoot, root, StringComparison.OrdinalIgnoreCase))
            {
                SaveBfaPathV124(finalRoot);
                root = finalRoot;
            }

            bfaLaunchAction.Content = "DESCARGANDO 100%";
            _bfaInstalled = true;
            bfaLaunchAction.Opacity = 1;
            bfaLaunchAction.Content = "JUGAR";
            bfaLaunchAction.IsHitTestVisible = true;
            RefreshBfaLaunchPanel();
            MessageBox.Show("Cataclismo 4.3.4 se descargó correctamente.\n\nYa puedes pulsar JUGAR.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            // After a stop, the saved path may still point at an earlier working client, so the
            // installed state is recomputed rather than assumed.
            try
            {
                _bfaDownloadPaused = false;
                bfaLaunchAction.IsHitTestVisible = true;
                bfaLaunchAction.Opacity = 1;
                string rootAfterStop = ReadBfaPathV124();
                _bfaInstalled = !string.IsNullOrWhiteSpace(rootAfterStop) && IsValidBfaRoot(rootAfterStop);
                bfaLaunchAction.Content = _bfaInstalled ? "JUGAR" : "DESCARGAR";
                bfaPauseDownload.IsHitTestVisible = true;
                bfaStopDownload.IsHitTestVisible = true;
            }
            catch { }
            // Finished files stay; the leftover .part is overwritten on the next attempt.
            MessageBox.Show("La descarga de Cataclismo 4.3.4 fue detenida.\n\nLos archivos ya descargados se conservarán. Al volver a descargar, el launcher omitirá los archivos que ya estén completos.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any other failure, including an invalid manifest or an aborting path, ends here with
            // the exception text shown.
            try
            {
                bfaLaunchAction.IsHitTestVisible = true;
                bfaLaunchAction.Opacity = 1;
                string rootOnError = ReadBfaPathV124();
                _bfaInstalled = !string.IsNullOrWhiteSpace(rootOnError) && IsValidBfaRoot(rootOnError);
                bfaLaunchAction.Content = _bfaInstalled ? "JUGAR" : "DESCARGAR";
            }
            catch { }
            MessageBox.Show("No se pudo completar la descarga de Cataclismo.\n\n" + ex.Message, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Always runs. Clearing the busy flag and nulling the token source turns both click
            // handlers into no-ops until the next start.
            _bfaDownloadBusy = false;
            _bfaDownloadPaused = false;
            try
            {
                bfaLaunchAction.IsHitTestVisible = true;
                bfaLaunchAction.Opacity = 1;
                bfaPauseDownload.IsHitTestVisible = true;
                bfaStopDownload.IsHitTestVisible = true;
                ShowBfaDownloadControls(false);
            }
            catch { }
            try { _bfaDownloadCts?.Dispose(); _bfaDownloadCts = null; } catch { }
        }
    }

    /// <summary>
    /// With total 0 or less, for instance a manifest whose sizes are all zero, only a generic label
    /// is shown.
    /// </summary>
    private void UpdateBfaDownloadProgress(long current, long total)
    {
        bfaLaunchAction.Opacity = 1;
        if (total <= 0)
        {
            bfaLaunchAction.Content = "DESCARGANDO...";
            return;
        }

        // Uses long math to avoid overflow, e.g. 3,000,000,000 of 6,000,000,000 gives 50; Clamp
        // keeps the value between 0 and 100 even if current exceeds total.
        int pct = (int)Math.Clamp((current * 100L) / total, 0, 100);
        // While paused the button keeps its paused label, but the status line still tracks
        // progress.
        if (!_bfaDownloadPaused) bfaLaunchAction.Content = $"DESCARGANDO {pct}%";
        try { bfaDownloadStatus.Text = $"Descargando... {pct}%"; } catch { }
    }

    /// <summary>
    /// Checks only the top level of root against BfaExeNames; any I/O exception yields false.
    /// </summary>
    private static bool HasBfaExecutable(string root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
            foreach (string exe in BfaExeNames)
                if (File.Exists(Path.Combine(root, exe))) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Tries several sources in order and returns the first that names an existing directory, as a
    /// full path. First come parameterless methods of this class found by name, then string
    /// settings properties, then a text file under LocalApplicationData. Returns null if none
    /// works.
    /// </summary>
    private string? ReadBfaRootByReflection()
    {
        try
        {
            var t = GetType();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

            string[] methods = { "ReadBfaPathV124", "GetBfaPathV124", "FindDownloadedBfaRootV131", "FindBfaGameRootV80" };
            foreach (var name in methods)
            {
                try
                {
                    var m = t.GetMethod(name, flags);
                    // Only parameterless overloads are called; a method returning something other
                    // than a string gives null and is passed over.
                    if (m == null || m.GetParameters().Length != 0) continue;
                    var result = m.Invoke(this, null) as string;
                    if (!string.IsNullOrWhiteSpace(result) && Directory.Exists(result)) return Path.GetFullPath(result);
                }
                catch { }
            }

            // Settings.Default.BFA* si existe, sin hardcodear la propiedad.
            try
            {
                // The settings class is found by its full name ending in ".Properties.Settings",
                // then read through its static Default instance.
                var settingsType = t.Assembly.GetTypes().FirstOrDefault(x => x.FullName != null && x.FullName.EndsWith(".Properties.Settings", StringComparison.OrdinalIgnoreCase));
                if (settingsType != null)
                {
                    var def = settingsType.GetProperty("Default", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null, null);
                    if (def != null)
                    {
                        foreach (var p in settingsType.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                        {
                            try
                            {
                                if (p.PropertyType != typeof(string) || !p.CanRead) continue;
                                // Matching is case-insensitive on substrings, so "BfaInstallPath"
                                // qualifies and "BfaVersion" does not.
                                string pn = p.Name.ToLowerInvariant();
                                if (!pn.Contains("bfa")) continue;
                                if (!(pn.Contains("path") || pn.Contains("folder") || pn.Contains("install"))) continue;
                                string? val = p.GetValue(def, null) as string;
                                if (!string.IsNullOrWhiteSpace(val) && Directory.Exists(val)) return Path.GetFullPath(val);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // Fallback propio, sin reescribir el launcher.
            string saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex", "bfa_game_path_v144.txt");
            if (File.Exists(saved))
            {
                // Surrounding whitespace and newlines in the file are ignored.
                string val = File.ReadAllText(saved).Trim();
                if (!string.IsNullOrWhiteSpace(val) && Directory.Exists(val)) return Path.GetFullPath(val);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Writes root to every place ReadBfaRootByReflection reads from, not just the first. Each
    /// stage has its own catch, so a failure in one doesn't skip the rest.
    /// </summary>
    private void SaveBfaRootByReflection(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return;
        root = Path.GetFullPath(root);

        try
        {
            var t = GetType();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            string[] methods = { "SaveBfaPathV124", "SetBfaPathV124", "SaveBfaGamePath", "SetBfaGamePath" };
            foreach (var name in methods)
            {
                try
                {
                    var m = t.GetMethod(name, flags);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    // Every method with a single string parameter among these names is called, not
                    // only the first one found.
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string)) m.Invoke(this, new object[] { root });
                }
                catch { }
            }
        }
        catch { }

        try
        {
            var settingsType = GetType().Assembly.GetTypes().FirstOrDefault(x => x.FullName != null && x.FullName.EndsWith(".Properties.Settings", StringComparison.OrdinalIgnoreCase));
            if (settingsType != null)
            {
                var def = settingsType.GetProperty("Default", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null, null);
                if (def != null)
                {
                    foreach (var p in settingsType.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    {
                        try
                        {
                            if (p.PropertyType != typeof(string) || !p.CanWrite) continue;
                            string pn = p.Name.ToLowerInvariant();
                            if (!pn.Contains("bfa")) continue;
                            if (!(pn.Contains("path") || pn.Contains("folder") || pn.Contains("install"))) continue;
                            // Every writable string property whose name passes the same filter as
                            // the reader receives the root.
                            p.SetValue(def, root, null);
                        }
                        catch { }
                    }
                    // Settings changes are persisted only if the class exposes a public instance
                    // Save.
                    try { settingsType.GetMethod("Save", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.Invoke(def, null); } catch { }
                }
            }
        }
        catch { }

        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex");
            Directory.CreateDirectory(folder);
            // The file is overwritten with just the path, which the reader trims before use.
            File.WriteAllText(Path.Combine(folder, "bfa_game_path_v144.txt"), root);
        }
        catch { }
    }

    /// <summary>
    /// Returns true only when a folder was chosen and saved; returns false on cancel, on a blank
    /// name, or after showing an error.
    /// </summary>
    private bool SelectBfaFolder()
    {
        try
        {
            string? current = ReadBfaRootByReflection();
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Selecciona la carpeta de Cataclismo 4.3.4",
                Multiselect = false
            };
            // Opens at the current install if it still exists, otherwise at Documents.
            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dialog.InitialDirectory = current;
            else
            {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (Directory.Exists(docs)) dialog.InitialDirectory = docs;
            }

            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return false;

            string root = Path.GetFullPath(dialog.FolderName);
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);

            // The choice is stored in every known place so all readers agree; the realmlist is set
            // only if the folder already holds a client.
            SaveBfaRootByReflection(root);
            SaveBfaPathV124(root);
            CyberexBfaRuntime.SaveSelectedFolder(root);
            CyberexBfaRuntime.RefreshDetectedExe(root);
            AplicarRealmlistCyberex(root);

            // An empty folder is accepted as well; it then leaves the button offering a download.
            bool installed = HasBfaExecutable(root);
            try
            {
                _bfaInstalled = installed;
                RefreshBfaLaunchPanel();
                if (bfaLaunchAction != null)
                    bfaLaunchAction.Content = installed ? "JUGAR" : "DESCARGAR";
                if (bfaLocate != null)
                    bfaLocate.Content = "Cambiar instalación";
            }
            catch { }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo cambiar la carpeta BFA:\n" + ex.Message, "Cyberex BFA", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Returns null unless the stored root names an existing directory.
    /// </summary>
    private string? GetBfaRoot()
    {
        string? root = ReadBfaRootByReflection();
        return (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root)) ? root : null;
    }

    /// <summary>
    /// Returns true for entries to leave out. These are blank paths, ".cyberex/", the Logs, Errors,
    /// Cache and WTF folders, and any file named "cyberex-client-v*.json" at any depth; for example
    /// "Data/cyberex-client-v2.json" gives true.
    /// </summary>
    private static bool ShouldIgnoreBfaRemoteEntry(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return true;
        string rel = relativePath.Replace('\\', '/').TrimStart('/');
        if (rel.StartsWith(".cyberex/", StringComparison.OrdinalIgnoreCase)) return true;
        // Los logs/cache/errors/WTF locales se recrean en el cliente y no deben conservarse al actualizar.
        if (rel.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase)) return true;
        if (rel.StartsWith("Errors/", StringComparison.OrdinalIgnoreCase)) return true;
        if (rel.StartsWith("Cache/", StringComparison.OrdinalIgnoreCase)) return true;
        if (rel.StartsWith("WTF/", StringComparison.OrdinalIgnoreCase)) return true;

        string file = Path.GetFileName(rel);
        if (file.StartsWith("cyberex-client-v", StringComparison.OrdinalIgnoreCase) && file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// A folder counts as a client when any CyberexExeNames file sits directly in it; subfolders
    /// aren't searched.
    /// </summary>
    private static bool EsClienteCata(string? root)
    {
        return !string.IsNullOrWhiteSpace(root) &&
               Directory.Exists(root) &&
               CyberexExeNames.Any(x => File.Exists(Path.Combine(root, x)));
    }

    private static bool IsValidBfaRoot(string root) => EsClienteCata(root);

    /// <summary>
    /// Compares the manifest entry's file name with the class's exe names as they are written.
    /// </summary>
    private static bool IsBfaExecutableCandidate(string rel) => CyberexExeNames.Contains(Path.GetFileName(rel));

    /// <summary>
    /// The bucket may nest the client in one top folder, so the first subfolder holding an exe
    /// counts when the root itself holds none.
    /// </summary>
    private static string? FindDownloadedBfaRootV131(string root)
    {
        // Searches only one level down and takes the first match in the order GetDirectories
        // returns.
        if (EsClienteCata(root)) return root;
        return Directory.Exists(root) ? Directory.GetDirectories(root).FirstOrDefault(EsClienteCata) : null;
    }

    /// <summary>
    /// A folder without a client is left untouched, so choosing an empty install folder works.
    /// </summary>
    private static void AplicarRealmlistCyberex(string folder)
    {
        if (EsClienteCata(folder)) PrepararRealmlist(folder);
    }

    /// <summary>
    /// The client recreates Cache on start; a folder that can't be deleted doesn't stop the launch.
    /// </summary>
    private static void BorrarCacheAlJugar(string root)
    {
        try
        {
            // Deleted recursively, including anything the client wrote there.
            string cache = Path.Combine(root, "Cache");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
        catch { }
    }

    /// <summary>
    /// The download handles its own errors and doesn't throw, so the realmlist step always follows
    /// and acts only if the saved path holds a client.
    /// </summary>
    private async Task DescargarYCorrigirRealmlistAsync()
    {
        await StartBfaIdriveDownloadAsync();

        string? root = ReadBfaPathV124();
        if (!string.IsNullOrWhiteSpace(root) && EsClienteCata(root))
        {
            try
            {
                PrepararRealmlist(root);
            }
            catch (Exception ex)
            {
                // A realmlist failure here is reported as a warning, since the client files
                // themselves are in place.
                MessageBox.Show(
                    "El cliente se descargó, pero no se pudo configurar el realmlist:\n" + ex.Message,
                    "Cyberex Cataclismo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Throws if root has no client. The targets are WTF/Config.wtf plus realmlist.wtf in each Data
    /// subfolder named like "esES" (two lowercase, then two uppercase letters); "esES2" or
    /// "Interface" don't match.
    /// </summary>
    private static void PrepararRealmlist(string root)
    {
        if (!EsClienteCata(root))
            throw new IOException("La carpeta seleccionada no contiene un ejecutable de WoW.");

        root = Path.GetFullPath(root);

        var targets = new System.Collections.Generic.List<string>
        {
            Path.Combine(root, "WTF", "Config.wtf")
        };

        string data = Path.Combine(root, "Data");
        if (Directory.Exists(data))
        {
            foreach (var dir in Directory.GetDirectories(data))
            {
                if (Regex.IsMatch(Path.GetFileName(dir), "^[a-z]{2}[A-Z]{2}$", RegexOptions.CultureInvariant))
                    targets.Add(Path.Combine(dir, "realmlist.wtf"));
            }
        }

        foreach (string file in targets)
        {
            // Missing folders and files are created, so a fresh client gets both settings files.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            byte[] oldBytes = File.Exists(file) ? File.ReadAllBytes(file) : Array.Empty<byte>();
            // Latin1 maps each byte to one char and back unchanged, so the bytes of other lines
            // survive the round trip.
            string oldText = Encoding.Latin1.GetString(oldBytes);
            // Keeps the file's existing line-ending style; new or LF-only files get "\n".
            string eol = oldText.Contains("\r\n") ? "\r\n" : "\n";

            // Removes every line, in any letter case, that starts with an optional "SET" followed
            // by "realmlist", including a last line with no newline. For example, "SET portal
            // x\r\nset realmList y\r\n" becomes "SET portal x\r\n".
            string withoutOldRealmlist = Regex.Replace(
                oldText,
                @"(?im)^[ \t]*(?:SET[ \t]+)?realmlist[ \t]+[^\r\n]*(?:\r?\n|$)",
                "");

            string line = "SET realmlist \"logon.realm.example:3726\"";
            // Trailing newlines are trimmed, so exactly one separator sits before the single
            // appended line; an empty file ends up holding just that line.
            string body = withoutOldRealmlist.TrimEnd('\r', '\n');
            if (body.Length > 0) body += eol;
            body += line + eol;

            byte[] newBytes = Encoding.Latin1.GetBytes(body);
            // An unchanged file is not rewritten, so repeated runs cost nothing.
            if (!oldBytes.SequenceEqual(newBytes))
            {
                // A backup is made only once, on the first change, so later runs never overwrite
                // the earliest content.
                if (oldBytes.Length > 0 && !File.Exists(file + ".cyberex-backup"))
                    File.Copy(file, file + ".cyberex-backup");
                // Writing to a temporary file and moving it with overwrite replaces the target in
                // one step; the finally block removes the temporary file if the move failed.
                string final = file + ".cyberex-tmp";
                File.WriteAllBytes(final, newBytes);
                try
                {
                    File.Move(final, file, true);
                }
                finally
                {
                    if (File.Exists(final)) File.Delete(final);
                }
            }
        }
    }
}
