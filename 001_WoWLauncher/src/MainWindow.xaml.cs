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
    private static bool IsBfaRuntimeMetadataV154(string rel)
    {
        if (string.IsNullOrWhiteSpace(rel)) return true;
        string r = rel.Replace('\\', '/').TrimStart('/');
        return r.StartsWith(".cyberex/", StringComparison.OrdinalIgnoreCase)
               || r.Equals(".cyberex", StringComparison.OrdinalIgnoreCase)
               || r.EndsWith("cyberex-client-v169.json", StringComparison.OrdinalIgnoreCase);
    }

    private async Task WaitIfBfaPausedV154Async(CancellationToken token)
    {
        while (_bfaDownloadPausedV154) { token.ThrowIfCancellationRequested(); await Task.Delay(180, token); }
    }

    private void ShowBfaDownloadControlsV154(bool show)
    {
        try
        {
            bfaDownloadControlsPanelV155.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) bfaDownloadStatusV155.Text = "Inicializando descarga...";
            else
            {
                _bfaDownloadPausedV154 = false;
                bfaPauseDownloadV154.Content = "Ⅱ";
                bfaPauseDownloadV154.ToolTip = "Pausar descarga";
                bfaPauseDownloadV154.IsHitTestVisible = true;
                bfaStopDownloadV154.IsHitTestVisible = true;
                bfaDownloadStatusV155.Text = string.Empty;
            }
        }
        catch { }
    }

    private void BfaPauseDownloadV154_Click(object sender, RoutedEventArgs e)
    {
        if (!_bfaDownloadBusyV127 || _bfaDownloadCtsV154 == null) return;
        _bfaDownloadPausedV154 = !_bfaDownloadPausedV154;
        if (_bfaDownloadPausedV154)
        {
            bfaPauseDownloadV154.Content = "▶";
            bfaPauseDownloadV154.ToolTip = "Reanudar descarga";
            bfaLaunchActionV58.Content = "PAUSADO";
            bfaDownloadStatusV155.Text = "Descarga pausada";
        }
        else
        {
            bfaPauseDownloadV154.Content = "Ⅱ";
            bfaPauseDownloadV154.ToolTip = "Pausar descarga";
            bfaLaunchActionV58.Content = "DESCARGANDO...";
            bfaDownloadStatusV155.Text = "Reanudando descarga...";
        }
    }

    private void BfaStopDownloadV154_Click(object sender, RoutedEventArgs e)
    {
        if (!_bfaDownloadBusyV127 || _bfaDownloadCtsV154 == null) return;
        bfaStopDownloadV154.IsHitTestVisible = false;
        bfaPauseDownloadV154.IsHitTestVisible = false;
        bfaLaunchActionV58.Content = "DETENIENDO...";
        bfaDownloadStatusV155.Text = "Deteniendo descarga...";
        _bfaDownloadCtsV154.Cancel();
    }

    private async Task StartBfaIdriveDownloadV124Async()
    {
        if (_bfaDownloadBusyV127) return;
        _bfaDownloadBusyV127 = true;
        _bfaDownloadCtsV154?.Dispose();
        _bfaDownloadCtsV154 = new CancellationTokenSource();
        _bfaDownloadPausedV154 = false;
        CancellationToken token = _bfaDownloadCtsV154.Token;
        ShowBfaDownloadControlsV154(true);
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
                if (folderDialog.ShowDialog(this) != true) return;
                root = folderDialog.FolderName;
            }
            if (string.IsNullOrWhiteSpace(root)) return;

            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);
            SaveBfaPathV124(root);
            _bfaInstalledV58 = IsValidBfaRootV124(root);
            RefreshBfaLaunchPanelV58();

            bfaLaunchActionV58.IsHitTestVisible = false;
            bfaLaunchActionV58.Opacity = 1;
            bfaLaunchActionV58.Content = "PREPARANDO...";

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            string manifestUrl = "https://downloads.example/launcher/storage/cata-manifest.json?_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string manifestJson = await http.GetStringAsync(manifestUrl);
            manifestJson = manifestJson.TrimStart('\uFEFF');

            var manifest = JsonSerializer.Deserialize<BfaManifestV124>(manifestJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest == null || manifest.files == null || manifest.files.Count == 0)
                throw new InvalidOperationException("El manifest de Cataclismo está vacío o no es válido.");

            long totalBytes = manifest.files
                .Where(f => !IsBfaRuntimeMetadataV154(f.path ?? string.Empty))
                .Sum(f => Math.Max(0, f.size));
            long completedBytes = 0;

            foreach (var file in manifest.files)
            {
                token.ThrowIfCancellationRequested();
                await WaitIfBfaPausedV154Async(token);
                string rel = (file.path ?? string.Empty).Replace('\\', '/').TrimStart('/');

                // El manifest puede traer metadatos runtime (.cyberex); no son assets del juego.
                if (IsBfaRuntimeMetadataV154(rel)) continue;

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

                if (File.Exists(localPath) && new FileInfo(localPath).Length == file.size)
                {
                    completedBytes += Math.Max(0, file.size);
                    UpdateBfaDownloadProgressV124(completedBytes, totalBytes);
                    continue;
                }

                string[] candidatePaths = new[] { rel, "CATACLYSM-CYBEREX/" + rel };

                string partPath = localPath + ".cyberex.part";
                long fileWritten = 0;
                bool downloaded = false;
                string lastError = string.Empty;

                foreach (string remotePath in candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string signedRequest = "https://downloads.example/api/launcher/storage/download-url.php?game=cata&path=" + Uri.EscapeDataString(remotePath);

                    token.ThrowIfCancellationRequested();
                    await WaitIfBfaPausedV154Async(token);
                    string signedJson = await http.GetStringAsync(signedRequest, token);
                    signedJson = signedJson.TrimStart('\uFEFF');
                    var signed = JsonSerializer.Deserialize<SignedUrlResponseV124>(signedJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (signed == null || !signed.ok || string.IsNullOrWhiteSpace(signed.url))
                    {
                        lastError = "No se pudo generar URL firmada para: " + remotePath + (string.IsNullOrWhiteSpace(signed?.error) ? "" : "\n" + signed!.error);
                        continue;
                    }

                    using var response = await http.GetAsync(signed.url, HttpCompletionOption.ResponseHeadersRead, token);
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

                    fileWritten = 0;
                    await using var input = await response.Content.ReadAsStreamAsync();
                    await using var output = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1024 * 1024, true);
                    var buffer = new byte[1024 * 1024];
                    int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        await WaitIfBfaPausedV154Async(token);
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        fileWritten += read;
                        UpdateBfaDownloadProgressV124(completedBytes + fileWritten, totalBytes);
                    }
                    await output.FlushAsync(token);

                    downloaded = true;

                    break;
                }

                if (!downloaded)
                {
                    try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }

                    if (!IsBfaExecutableCandidateV132(rel))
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
                bool allowZeroAux = actual == 0 && (
                    rel.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase) ||
                    rel.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
                    rel.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
                if (actual == 0 && !allowZeroAux)
                {
                    try { File.Delete(partPath); } catch { }
                    throw new IOException("El archivo descargado quedó vacío y no es un auxiliar permitido: " + rel);
                }

                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(partPath, localPath);
                completedBytes += Math.Max(1, actual);
                long progressTotal = Math.Max(totalBytes, completedBytes + 1);
                UpdateBfaDownloadProgressV124(completedBytes, progressTotal);
            }

            string? finalRoot = FindDownloadedBfaRootV131(root);
            if (string.IsNullOrWhiteSpace(finalRoot))
                throw new InvalidOperationException("La descarga terminó, pero el bucket no entregó ningún ejecutable de WoW (incluido WoW Cyberex.exe). El resto del cliente sí se descargó; falta el ejecutable dentro de IDrive.");

            if (!string.Equals(finalRoot, root, StringComparison.OrdinalIgnoreCase))
            {
                SaveBfaPathV124(finalRoot);
                root = finalRoot;
            }

            bfaLaunchActionV58.Content = "DESCARGANDO 100%";
            _bfaInstalledV58 = true;
            bfaLaunchActionV58.Opacity = 1;
            bfaLaunchActionV58.Content = "JUGAR";
            bfaLaunchActionV58.IsHitTestVisible = true;
            RefreshBfaLaunchPanelV58();
            MessageBox.Show("Cataclismo 4.3.4 se descargó correctamente.\n\nYa puedes pulsar JUGAR.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            try
            {
                _bfaDownloadPausedV154 = false;
                bfaLaunchActionV58.IsHitTestVisible = true;
                bfaLaunchActionV58.Opacity = 1;
                string rootAfterStop = ReadBfaPathV124();
                _bfaInstalledV58 = !string.IsNullOrWhiteSpace(rootAfterStop) && IsValidBfaRootV124(rootAfterStop);
                bfaLaunchActionV58.Content = _bfaInstalledV58 ? "JUGAR" : "DESCARGAR";
                bfaPauseDownloadV154.IsHitTestVisible = true;
                bfaStopDownloadV154.IsHitTestVisible = true;
            }
            catch { }
            MessageBox.Show("La descarga de Cataclismo 4.3.4 fue detenida.\n\nLos archivos ya descargados se conservarán. Al volver a descargar, el launcher omitirá los archivos que ya estén completos.", "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            try
            {
                bfaLaunchActionV58.IsHitTestVisible = true;
                bfaLaunchActionV58.Opacity = 1;
                string rootOnError = ReadBfaPathV124();
                _bfaInstalledV58 = !string.IsNullOrWhiteSpace(rootOnError) && IsValidBfaRootV124(rootOnError);
                bfaLaunchActionV58.Content = _bfaInstalledV58 ? "JUGAR" : "DESCARGAR";
            }
            catch { }
            MessageBox.Show("No se pudo completar la descarga de Cataclismo.\n\n" + ex.Message, "Cyberex Cataclismo", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _bfaDownloadBusyV127 = false;
            _bfaDownloadPausedV154 = false;
            try
            {
                bfaLaunchActionV58.IsHitTestVisible = true;
                bfaLaunchActionV58.Opacity = 1;
                bfaPauseDownloadV154.IsHitTestVisible = true;
                bfaStopDownloadV154.IsHitTestVisible = true;
                ShowBfaDownloadControlsV154(false);
            }
            catch { }
            try { _bfaDownloadCtsV154?.Dispose(); _bfaDownloadCtsV154 = null; } catch { }
        }
    }

    private void UpdateBfaDownloadProgressV124(long current, long total)
    {
        bfaLaunchActionV58.Opacity = 1;
        if (total <= 0)
        {
            bfaLaunchActionV58.Content = "DESCARGANDO...";
            return;
        }

        int pct = (int)Math.Clamp((current * 100L) / total, 0, 100);
        if (!_bfaDownloadPausedV154) bfaLaunchActionV58.Content = $"DESCARGANDO {pct}%";
        try { bfaDownloadStatusV155.Text = $"Descargando... {pct}%"; } catch { }
    }

    private static bool HasBfaExecutableV144(string root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
            foreach (string exe in BfaExeNamesV144)
                if (File.Exists(Path.Combine(root, exe))) return true;
        }
        catch { }
        return false;
    }

    private string? ReadBfaRootByReflectionV144()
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
                    if (m == null || m.GetParameters().Length != 0) continue;
                    var result = m.Invoke(this, null) as string;
                    if (!string.IsNullOrWhiteSpace(result) && Directory.Exists(result)) return Path.GetFullPath(result);
                }
                catch { }
            }

            // Settings.Default.BFA* si existe, sin hardcodear la propiedad.
            try
            {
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
                string val = File.ReadAllText(saved).Trim();
                if (!string.IsNullOrWhiteSpace(val) && Directory.Exists(val)) return Path.GetFullPath(val);
            }
        }
        catch { }
        return null;
    }

    private void SaveBfaRootByReflectionV144(string root)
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
                            p.SetValue(def, root, null);
                        }
                        catch { }
                    }
                    try { settingsType.GetMethod("Save", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.Invoke(def, null); } catch { }
                }
            }
        }
        catch { }

        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "bfa_game_path_v144.txt"), root);
        }
        catch { }
    }

    private bool SelectBfaFolderV144()
    {
        try
        {
            string? current = ReadBfaRootByReflectionV144();
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Selecciona la carpeta de Cataclismo 4.3.4",
                Multiselect = false
            };
            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dialog.InitialDirectory = current;
            else
            {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (Directory.Exists(docs)) dialog.InitialDirectory = docs;
            }

            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return false;

            string root = Path.GetFullPath(dialog.FolderName);
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);

            SaveBfaRootByReflectionV144(root);
            SaveBfaPathV124(root);
            CyberexBfaRuntime.SaveSelectedFolder(root);
            CyberexBfaRuntime.RefreshDetectedExe(root);
            AplicarRealmlistCyberexV10(root);

            bool installed = HasBfaExecutableV144(root);
            try
            {
                _bfaInstalledV58 = installed;
                RefreshBfaLaunchPanelV58();
                if (bfaLaunchActionV58 != null)
                    bfaLaunchActionV58.Content = installed ? "JUGAR" : "DESCARGAR";
                if (bfaLocateV58 != null)
                    bfaLocateV58.Content = "Cambiar instalación";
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

    private string? GetBfaRootV144()
    {
        string? root = ReadBfaRootByReflectionV144();
        return (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root)) ? root : null;
    }

    private static bool ShouldIgnoreBfaRemoteEntryV144(string relativePath)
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

    private static bool EsClienteCataV22(string? root)
    {
        return !string.IsNullOrWhiteSpace(root) &&
               Directory.Exists(root) &&
               CyberexExeNamesV22.Any(x => File.Exists(Path.Combine(root, x)));
    }

    private static bool IsValidBfaRootV124(string root) => EsClienteCataV22(root);

    /// <summary>
    /// Compares the manifest entry's file name with the class's exe names as they are written.
    /// </summary>
    private static bool IsBfaExecutableCandidateV132(string rel) => CyberexExeNamesV22.Contains(Path.GetFileName(rel));

    /// <summary>
    /// The bucket may nest the client in one top folder, so the first subfolder holding an exe
    /// counts when the root itself holds none.
    /// </summary>
    private static string? FindDownloadedBfaRootV131(string root)
    {
        if (EsClienteCataV22(root)) return root;
        return Directory.Exists(root) ? Directory.GetDirectories(root).FirstOrDefault(EsClienteCataV22) : null;
    }

    /// <summary>
    /// A folder without a client is left untouched, so choosing an empty install folder works.
    /// </summary>
    private static void AplicarRealmlistCyberexV10(string folder)
    {
        if (EsClienteCataV22(folder)) PrepararRealmlistV22(folder);
    }

    /// <summary>
    /// The client recreates Cache on start; a folder that can't be deleted doesn't stop the launch.
    /// </summary>
    private static void BorrarCacheAlJugarV22(string root)
    {
        try
        {
            string cache = Path.Combine(root, "Cache");
            if (Directory.Exists(cache)) Directory.Delete(cache, true);
        }
        catch { }
    }

    private async Task DescargarYCorrigirRealmlistV22Async()
    {
        await StartBfaIdriveDownloadV124Async();

        string? root = ReadBfaPathV124();
        if (!string.IsNullOrWhiteSpace(root) && EsClienteCataV22(root))
        {
            try
            {
                PrepararRealmlistV22(root);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "El cliente se descargó, pero no se pudo configurar el realmlist:\n" + ex.Message,
                    "Cyberex Cataclismo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    private static void PrepararRealmlistV22(string root)
    {
        if (!EsClienteCataV22(root))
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
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            byte[] oldBytes = File.Exists(file) ? File.ReadAllBytes(file) : Array.Empty<byte>();
            string oldText = Encoding.Latin1.GetString(oldBytes);
            string eol = oldText.Contains("\r\n") ? "\r\n" : "\n";

            string withoutOldRealmlist = Regex.Replace(
                oldText,
                @"(?im)^[ \t]*(?:SET[ \t]+)?realmlist[ \t]+[^\r\n]*(?:\r?\n|$)",
                "");

            string line = "SET realmlist \"logon.realm.example:3726\"";
            string body = withoutOldRealmlist.TrimEnd('\r', '\n');
            if (body.Length > 0) body += eol;
            body += line + eol;

            byte[] newBytes = Encoding.Latin1.GetBytes(body);
            if (!oldBytes.SequenceEqual(newBytes))
            {
                if (oldBytes.Length > 0 && !File.Exists(file + ".cyberex-backup"))
                    File.Copy(file, file + ".cyberex-backup");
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
