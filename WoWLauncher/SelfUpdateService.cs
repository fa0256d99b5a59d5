/*
 * Checks a remote JSON manifest for a newer launcher version and, when one is found, downloads the
 * package ZIP, checks its SHA-256 against the manifest, and hands installation to a generated
 * PowerShell script before ending the current process. CheckAsync drives the whole flow. The
 * static _checking and _updating fields stop checks from overlapping each other or an update in
 * progress. _timer is paused while an update runs and restarted if it fails. The script waits for
 * this process ID to vanish, copies the extracted files over the install folder, confirms the
 * executable's hash and starts the new executable, while the folder helpers derive every working
 * path from one per-user base folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WoWLauncher
{
    /// <summary>
    /// All state is static, so it is shared by every caller in the process.
    /// </summary>
    internal static class SelfUpdateService
    {
        /// <summary>
        /// Base manifest address; CheckAsync appends a millisecond timestamp query parameter on
        /// every request, so each request uses a distinct URL.
        /// </summary>
        private const string ManifestUrl =
            "https://wow-cyberex.example/launcher/launcher-update.json";

        /// <summary>
        /// Optional periodic timer; the null-conditional Stop and Start calls in CheckAsync do
        /// nothing while it is unset.
        /// </summary>
        private static DispatcherTimer? _timer;
        /// <summary>
        /// Held as an int so Interlocked.Exchange can claim it atomically: 0 means idle, 1 means a
        /// check is running.
        /// </summary>
        private static int _checking;
        /// <summary>
        /// Set once a newer version is accepted; only the catch block in CheckAsync clears it
        /// again, because success ends the process.
        /// </summary>
        private static bool _updating;

        /// <summary>
        /// Shape of the manifest JSON; version must parse as System.Version and sha256 is a hex
        /// digest compared without regard to case.
        /// </summary>
        private sealed class UpdateManifest
        {
            public string? version { get; set; }
            public bool mandatory { get; set; }
            public string? packageUrl { get; set; }
            public string? sha256 { get; set; }
        }

        // No aplica el update desde el proceso viejo del launcher.
        public static bool TryRunUpdaterMode(string[] args)
        {
            return false;
        }

        public static void StartMonitoring(Window owner)
        {
            // No comprobar al iniciar.
        }

        /// <summary>
        /// Runs one check-and-update cycle. On success it ends the process with
        /// Environment.Exit(0); on any exception it restores the flags and timer, closes the
        /// progress window and shows a message box naming both log files. It shows WPF windows with
        /// owner as parent, so it needs the owner's thread.
        /// </summary>
        private static async Task CheckAsync(Window owner)
        {
            // Both early returns happen before the try block, so the finally that clears _checking
            // does not run and cannot release a flag that a running check owns. Exchange returns
            // the previous value, so only a caller that saw 0 continues.
            if (_updating || Interlocked.Exchange(ref _checking, 1) != 0)
                return;

            // Declared outside the try so the catch block can close it.
            UpdateProgressWindow? progress = null;

            // Log paths are computed before the try so the catch block can still name them in the
            // error message.
            string logDir = GetLogDirectory();
            string updateLog = Path.Combine(logDir, "launcher-update-v153.log");
            string psLog = Path.Combine(logDir, "powershell-apply-v153.log");

            try
            {
                EnsureUpdaterFolders();
                // Unlike Log, this write throws on failure, which sends the flow to the catch
                // block.
                File.AppendAllText(updateLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] === CHECK V153 ===\r\n");

                // Disposed when control leaves the try block; the timeout applies to each request
                // made through it.
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromMinutes(30)
                };

                var noCacheManifestUrl = $"{ManifestUrl}?_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";

                string manifestJson =
                    await http.GetStringAsync(noCacheManifestUrl);

                // Removes a leading byte order mark so the text starts with the JSON itself.
                manifestJson = manifestJson.TrimStart('\uFEFF');

                var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                    manifestJson,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // A JSON body of literally null yields a null manifest; that case and any blank
                // field end the check with only a log line.
                if (manifest == null
                    || string.IsNullOrWhiteSpace(manifest.version)
                    || string.IsNullOrWhiteSpace(manifest.packageUrl)
                    || string.IsNullOrWhiteSpace(manifest.sha256))
                {
                    Log(updateLog, "Manifest incompleto.");
                    return;
                }

                // Version.TryParse needs two to four numeric parts, e.g. "1.5.3"; a value like
                // "v1.5" fails and ends the check.
                if (!Version.TryParse(manifest.version, out Version? remote))
                {
                    Log(updateLog, "Version remota invalida.");
                    return;
                }

                Version local =
                    Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

                Log(updateLog, $"Local={local} Remota={remote}");

                if (remote <= local)
                    return;

                // From here on, failures must pass through the catch block so that it resets
                // _updating and restarts the timer.
                _updating = true;
                _timer?.Stop();

                progress =
                    new UpdateProgressWindow(owner, manifest.version);

                progress.Show();

                string dir = GetUpdaterDirectory();
                Directory.CreateDirectory(dir);

                // The file name carries the manifest version, so a retry of the same version
                // overwrites the earlier ZIP.
                string zip = Path.Combine(dir, $"LanbeRex-{manifest.version}.zip");
                string ps1 = Path.Combine(dir, "AplicarActualizacionV153.ps1");

                progress.Report(1, "Descargando actualización...");

                long total = 0;
                long current = 0;

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // in chunks rather than buffered whole; the package URL gets the same timestamp
                // parameter.
                using (HttpResponseMessage response = await http.GetAsync(
                    $"{manifest.packageUrl}?_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
                    HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // A missing Content-Length leaves total at 0, which switches progress to a
                    // fixed 20%.
                    total = response.Content.Headers.ContentLength ?? 0;

                    // El stream debe cerrarse antes de validar/abrir el ZIP. Si no, Windows conserva
                    // un lock temporal sobre updates\LanbeRex-X.Y.Z.zip y la aplicación falla.
                    await using Stream input = await response.Content.ReadAsStreamAsync();
                    // FileMode.Create truncates any existing file; FileShare.None keeps other
                    // handles out during the write.
                    await using FileStream output = new(zip, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true);

                    byte[] buffer = new byte[1024 * 1024];
                    int n;

                    while ((n = await input.ReadAsync(buffer)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, n));
                        current += n;

                        // Capped at 98 so 99 and 100 stay reserved for verification and applying.
                        // Example: 52,428,800 of 104,857,600 bytes gives 50; if more bytes arrive
                        // than Content-Length announced, the clamp holds it at 98.
                        int pct = total > 0
                            ? (int)Math.Clamp(current * 100 / total, 0, 98)
                            : 20;

                        progress.Report(pct, $"Descargando actualización... {pct}%");
                    }

                    // Writes out buffered bytes before both streams are disposed at the end of
                    // this block; disposal must finish before the ZIP is reopened for hashing.
                    await output.FlushAsync();
                }

                Log(updateLog, $"DESCARGA CERRADA Y ZIP LIBERADO: {zip}");
                progress.Report(99, "Verificando actualización...");

                string sha;

                // Reopens the finished file read-only for hashing; the hex digest is lowercased to
                // match the normalized manifest value.
                await using (FileStream stream =
                    new(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] hash =
                        await SHA256.HashDataAsync(stream);

                    sha =
                        Convert.ToHexString(hash).ToLowerInvariant();
                }

                // Comprueba que el ZIP ya no esté bloqueado antes de lanzar PowerShell.
                using (FileStream exclusiveOpenTest = new(zip, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Reaching this line means the FileShare.None open succeeded; had another
                    // handle stayed open, the constructor would have thrown into the catch block.
                    Log(updateLog, "LOCK PROBE OK: ZIP libre.");
                }

                // sha256 is non-null here because blank values were rejected earlier; Trim drops
                // stray spaces or newlines from the manifest.
                string expected =
                    manifest.sha256.Trim().ToLowerInvariant();

                Log(updateLog, $"ZIP={zip}");
                Log(updateLog, $"SHA local={sha}");
                Log(updateLog, $"SHA remoto={expected}");

                // On mismatch the downloaded ZIP stays on disk, and the next attempt overwrites
                // it.
                if (!string.Equals(sha, expected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "SHA256 de la actualización no coincide.");
                }

                // BaseDirectory normally ends with a separator; it is trimmed so the script
                // receives a plain directory path.
                string installDir =
                    AppContext.BaseDirectory.TrimEnd(
                        Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);

                // The combined path is used only when Environment.ProcessPath is null.
                string launcherExe =
                    Environment.ProcessPath
                    ?? Path.Combine(installDir, "LanbeRex.exe");

                // The script is regenerated on every attempt and written as UTF-8 without a byte
                // order mark; the next line resets the PowerShell log, so each attempt starts a
                // fresh apply log.
                File.WriteAllText(ps1, BuildPowerShellUpdater(), new UTF8Encoding(false));
                File.WriteAllText(psLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SCRIPT CREADO\r\n");

                if (!File.Exists(ps1))
                {
                    throw new IOException(
                        "No se pudo crear AplicarActualizacionV153.ps1.");
                }

                // Prefers the full Windows PowerShell path; if that file is missing, the bare name
                // is left for the system to resolve.
                string powershell =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "System32",
                        "WindowsPowerShell",
                        "v1.0",
                        "powershell.exe");

                if (!File.Exists(powershell))
                    powershell = "powershell.exe";

                progress.Report(
                    100,
                    "100% - Aplicando actualización...");

                Log(updateLog, $"PowerShell={powershell}");
                Log(updateLog, $"PS1={ps1}");
                Log(updateLog, $"InstallDir={installDir}");
                Log(updateLog, $"LauncherExe={launcherExe}");

                // UseShellExecute must be true for the runas verb set below to take effect.
                var psi = new ProcessStartInfo
                {
                    FileName = powershell,
                    UseShellExecute = true,
                    WorkingDirectory = dir,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Bypass lets the generated script run whatever the machine's execution policy is.
                // Each named argument pairs with a Mandatory parameter in the script's param
                // block.
                psi.ArgumentList.Add("-NoProfile");
                psi.ArgumentList.Add("-ExecutionPolicy");
                psi.ArgumentList.Add("Bypass");
                psi.ArgumentList.Add("-WindowStyle");
                psi.ArgumentList.Add("Hidden");
                psi.ArgumentList.Add("-File");
                psi.ArgumentList.Add(ps1);
                // The current process ID lets the script wait for this launcher to exit before
                // overwriting its files.
                psi.ArgumentList.Add("-LauncherPid");
                psi.ArgumentList.Add(Environment.ProcessId.ToString());
                psi.ArgumentList.Add("-ZipPath");
                psi.ArgumentList.Add(zip);
                psi.ArgumentList.Add("-InstallDir");
                psi.ArgumentList.Add(installDir);
                psi.ArgumentList.Add("-LauncherExe");
                psi.ArgumentList.Add(launcherExe);
                psi.ArgumentList.Add("-LogPath");
                psi.ArgumentList.Add(psLog);
                psi.ArgumentList.Add("-TargetVersion");
                psi.ArgumentList.Add(manifest.version);

                // If a test write to the install folder fails, the script is started elevated,
                // which brings up a UAC prompt; declining it makes Process.Start throw into the
                // catch block.
                if (!CanWriteToDirectory(installDir))
                    psi.Verb = "runas";

                var process = Process.Start(psi);

                // With shell execution, Process.Start can return null when no new process is
                // created.
                if (process == null)
                    throw new InvalidOperationException(
                        "Windows no pudo iniciar PowerShell.");

                Log(
                    updateLog,
                    $"PowerShell iniciado PID={process.Id}");

                // The two-second wait catches a script that fails at once, such as on a bad
                // parameter, before the launcher commits to exiting.
                await Task.Delay(2000);

                if (process.HasExited)
                {
                    throw new InvalidOperationException(
                        $"PowerShell terminó antes de cerrar el launcher. Código: {process.ExitCode}. " +
                        $"Revisa: {psLog}");
                }

                Log(
                    updateLog,
                    "PowerShell activo. Cerrando launcher ahora.");

                // Ends the process so its files are released; the script, polling this process ID,
                // then moves on to copying.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Clearing _updating and restarting the timer let a later check try again;
                // _checking is cleared by finally.
                _updating = false;
                _timer?.Start();

                try
                {
                    // Wrapped so a failure while closing cannot replace the original error shown
                    // below.
                    progress?.Close();
                }
                catch
                {
                }

                Log(
                    updateLog,
                    $"ERROR: {ex}");

                MessageBox.Show(
                    owner,
                    "No se pudo completar la actualización.\n\n" +
                    ex.Message +
                    "\n\nLogs:\n" +
                    updateLog +
                    "\n" +
                    psLog,
                    "LanbeRex V153",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every path that got past the initial claim, releasing the flag for the
                // next check.
                Interlocked.Exchange(ref _checking, 0);
            }
        }

        // =====================================================
        // APPLY
        // =====================================================

        private static string BuildPowerShellUpdater()
        {
            // The raw string literal keeps the script's quotes and backslashes as they are. The
            // script waits up to 30 seconds for the launcher PID, polling every 300 ms, then
            // force-stops it. It extracts into a fresh GUID-named stage folder and requires the
            // executable at the archive root. Each file gets up to 40 copy attempts 500 ms apart,
            // about 20 seconds. Files absent from the ZIP stay in the install folder. After a hash
            // match it writes two marker files, starts the new executable and deletes the ZIP and
            // stage. Errors are logged and shown, with exit code 1.
            return """
param(
    [Parameter(Mandatory=$true)][int]$LauncherPid,
    [Parameter(Mandatory=$true)][string]$ZipPath,
    [Parameter(Mandatory=$true)][string]$InstallDir,
    [Parameter(Mandatory=$true)][string]$LauncherExe,
    [Parameter(Mandatory=$true)][string]$LogPath,
    [Parameter(Mandatory=$true)][string]$TargetVersion
)

$ErrorActionPreference = 'Stop'

function Log([string]$Text) {
    try {
        $parent = Split-Path -Parent $LogPath
        if ($parent -and -not (Test-Path -LiteralPath $parent)) {
            New-Item -ItemType Directory -Force -Path $parent | Out-Null
        }
        Add-Content -LiteralPath $LogPath -Value ("[{0}] {1}" -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $Text) -Encoding UTF8
    } catch {}
}

try {
    Log "=== INICIO POWERSHELL APPLY V153 ==="
    Log "PID=$LauncherPid"
    Log "ZIP=$ZipPath"
    Log "DIR=$InstallDir"
    Log "EXE=$LauncherExe"
    Log "VERSION=$TargetVersion"

    # Esperar a que el launcher desaparezca.
    $deadline = (Get-Date).AddSeconds(30)
    while ((Get-Date) -lt $deadline) {
        $p = Get-Process -Id $LauncherPid -ErrorAction SilentlyContinue
        if (-not $p) { break }
        Start-Sleep -Milliseconds 300
    }

    $p = Get-Process -Id $LauncherPid -ErrorAction SilentlyContinue
    if ($p) {
        Log "Launcher aún vivo; forzando cierre."
        Stop-Process -Id $LauncherPid -Force -ErrorAction SilentlyContinue
        Start-Sleep -Seconds 2
    }

    if (-not (Test-Path -LiteralPath $ZipPath)) {
        throw "No existe el ZIP: $ZipPath"
    }

    if (-not (Test-Path -LiteralPath $InstallDir)) {
        New-Item -ItemType Directory -Force -Path $InstallDir | Out-Null
    }

    $stage = Join-Path $env:LOCALAPPDATA ("LanbeRex\Updater\Stage_" + [guid]::NewGuid().ToString("N"))
    New-Item -ItemType Directory -Force -Path $stage | Out-Null

    Log "Extrayendo ZIP a: $stage"
    Expand-Archive -LiteralPath $ZipPath -DestinationPath $stage -Force

    $newExe = Join-Path $stage "LanbeRex.exe"
    if (-not (Test-Path -LiteralPath $newExe)) {
        throw "El ZIP no contiene LanbeRex.exe"
    }

    $files = Get-ChildItem -LiteralPath $stage -Recurse -File

    foreach ($f in $files) {
        $rel = $f.FullName.Substring($stage.Length).TrimStart('\')
        $dst = Join-Path $InstallDir $rel
        $dstDir = Split-Path -Parent $dst

        if ($dstDir -and -not (Test-Path -LiteralPath $dstDir)) {
            New-Item -ItemType Directory -Force -Path $dstDir | Out-Null
        }

        $copied = $false

        for ($i=1; $i -le 40; $i++) {
            try {
                Copy-Item -LiteralPath $f.FullName -Destination $dst -Force
                $copied = $true
                break
            }
            catch {
                Start-Sleep -Milliseconds 500
            }
        }

        if (-not $copied) {
            throw "No se pudo reemplazar: $rel"
        }

        Log "COPIADO: $rel"
    }

    $installedExe = Join-Path $InstallDir "LanbeRex.exe"

    if (-not (Test-Path -LiteralPath $installedExe)) {
        throw "No existe LanbeRex.exe después de copiar."
    }

    $srcHash = (Get-FileHash -LiteralPath $newExe -Algorithm SHA256).Hash
    $dstHash = (Get-FileHash -LiteralPath $installedExe -Algorithm SHA256).Hash

    Log "SHA origen=$srcHash"
    Log "SHA destino=$dstHash"

    if ($srcHash -ne $dstHash) {
        throw "El ejecutable instalado no coincide con el nuevo."
    }

    Set-Content `
        -LiteralPath (Join-Path $InstallDir "version.applied.txt") `
        -Value $TargetVersion `
        -Encoding ASCII

    Set-Content `
        -LiteralPath (Join-Path $InstallDir "update-success-v153.txt") `
        -Value (Get-Date -Format "yyyy-MM-dd HH:mm:ss") `
        -Encoding ASCII

    Log "ACTUALIZACION V153 APLICADA CORRECTAMENTE."

    Start-Process -FilePath $installedExe -WorkingDirectory $InstallDir

    Log "Launcher nuevo iniciado."

    try { Remove-Item -LiteralPath $ZipPath -Force -ErrorAction SilentlyContinue } catch {}
    try { Remove-Item -LiteralPath $stage -Recurse -Force -ErrorAction SilentlyContinue } catch {}

    exit 0
}
catch {
    Log ("ERROR FATAL: " + $_.Exception.ToString())

    try {
        Add-Type -AssemblyName PresentationFramework
        [System.Windows.MessageBox]::Show(
            "La descarga llegó al 100%, pero PowerShell no pudo aplicar la actualización.`n`n$($_.Exception.Message)`n`nLog:`n$LogPath",
            "Cyberex Updater V153",
            'OK',
            'Error'
        ) | Out-Null
    } catch {}

    exit 1
}
""";
        }

        // =====================================================
        // FOLDERS
        // =====================================================

        private static string GetBaseDataDirectory()
        {
            // Per-user base folder under local app data; the updater, log and script stage folders
            // all sit beneath it.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanbeRex");
        }

        private static string GetUpdaterDirectory()
        {
            return Path.Combine(GetBaseDataDirectory(), "Updater");
        }

        private static string GetLogDirectory()
        {
            return Path.Combine(GetBaseDataDirectory(), "Logs");
        }

        /// <summary>
        /// CreateDirectory does nothing for folders that already exist, so repeated calls are
        /// harmless.
        /// </summary>
        private static void EnsureUpdaterFolders()
        {
            Directory.CreateDirectory(GetBaseDataDirectory());
            Directory.CreateDirectory(GetUpdaterDirectory());
            Directory.CreateDirectory(GetLogDirectory());
        }

        /// <summary>
        /// Tests writability by creating and deleting a uniquely named file. Any exception,
        /// including a missing folder or a failed delete, yields false, and removing a leftover
        /// test file is only attempted, with its errors ignored.
        /// </summary>
        private static bool CanWriteToDirectory(string directory)
        {
            string tempFile =
                Path.Combine(
                    directory,
                    ".cyberex_write_test_" + Guid.NewGuid().ToString("N"));

            try
            {
                File.WriteAllText(tempFile, "ok");
                File.Delete(tempFile);
                return true;
            }
            catch
            {
                try
                {
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Registers the running executable under the current user's Run key with a --startup
        /// argument, quoting the path so spaces survive. One fixed value name means repeated calls
        /// overwrite rather than add entries; all errors are ignored.
        /// </summary>
        private static void EnsureStartWithWindows()
        {
            try
            {
                string exe =
                    Environment.ProcessPath
                    ?? Path.Combine(AppContext.BaseDirectory, "LanbeRex.exe");

                using var key =
                    Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Run");

                key?.SetValue(
                    "LanbeRex",
                    $"\"{exe}\" --startup",
                    RegistryValueKind.String);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the folder, then appends one timestamped line. Every exception is swallowed, so
        /// a logging failure cannot abort an update or replace the error being reported in
        /// CheckAsync's catch block.
        /// </summary>
        private static void Log(string path, string text)
        {
            try
            {
                string? dir = Path.GetDirectoryName(path);

                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                File.AppendAllText(
                    path,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\r\n");
            }
            catch
            {
            }
        }
    }
}
