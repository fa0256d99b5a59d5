/*
 * Finds, configures and launches a game client, and sends chat requests to a social web API. The
 * runtime class keeps the chosen install folder and the detected executable in two text files
 * under the user's local app data. It detects the executable again when the saved one no longer
 * fits the folder, and it rewrites the client's Config.wtf with fixed settings. It then starts the
 * process and can hand credentials to an auto-login helper. The social bridge sends every shown
 * chat call as one JSON POST holding an action, a session token and a payload, and turns a missing
 * or false "ok" field into an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WoWLauncher
{
    /// <summary>
    /// GetGameState ties the pieces together: it reads the saved folder, checks or detects the
    /// executable, and tests whether the folder looks installed. StartBfaAsync relies on that
    /// result.
    /// </summary>
    internal static class CyberexBfaRuntime
    {
        /// <summary>
        /// Fallback folder, used only when no saved folder exists. GetPreferredInitialDirectory
        /// just suggests it, while GetGameState also saves it as the selection.
        /// </summary>
        public const string DefaultClientRoot = @"D:\Juegos\Cyberex-Cataclysm";
        public const string Portal = "logon.game-portal.example:3726";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// 9 is the Win32 ShowWindow command that restores a minimized window.
        /// </summary>
        internal const int SW_RESTORE = 9;

        /// <summary>
        /// These paths are computed again on each access; both saved-path files live in this
        /// per-user folder.
        /// </summary>
        private static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanbeRex");
        private static string SavedFolderFile => Path.Combine(DataDir, "CATA_GAME_FOLDER.txt");
        private static string SavedExeFile => Path.Combine(DataDir, "CATA_GAME_EXE.txt");
        /// <summary>
        /// The boot log sits next to the launcher binary rather than in the per-user folder.
        /// </summary>
        private static string LogPath => Path.Combine(AppContext.BaseDirectory, "launcher_boot.log");

        public static void Log(string text)
        {
            // Write failures are swallowed, so logging cannot throw into a caller.
            try { File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}"); }
            catch { }
        }

        /// <summary>
        /// This has no try/catch, unlike the read helpers, so IO errors reach the caller. The file
        /// holds just the path and overwrites the previous one.
        /// </summary>
        public static void SaveSelectedFolder(string folder)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(SavedFolderFile, folder, Encoding.UTF8);
        }

        private static string? ReadSelectedFolder()
        {
            try
            {
                if (!File.Exists(SavedFolderFile)) return null;
                string folder = File.ReadAllText(SavedFolderFile).Trim();
                // Null covers a missing file, a read error, and a path whose folder has since
                // gone, so callers treat a stale entry as no selection. Trim drops a trailing
                // newline left by hand edits.
                return Directory.Exists(folder) ? folder : null;
            }
            catch { return null; }
        }

        private static void SaveExe(string exe)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(SavedExeFile, exe, Encoding.UTF8);
        }

        private static string? ReadExe()
        {
            try
            {
                if (!File.Exists(SavedExeFile)) return null;
                string exe = File.ReadAllText(SavedExeFile).Trim();
                // This is the same rule as the folder read, but it checks that the file exists.
                return File.Exists(exe) ? exe : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Order: the saved folder, then the default root if it exists, then the special folder
        /// path for My Computer.
        /// </summary>
        public static string GetPreferredInitialDirectory()
        {
            string? saved = ReadSelectedFolder();
            if (!string.IsNullOrWhiteSpace(saved)) return saved;
            if (Directory.Exists(DefaultClientRoot)) return DefaultClientRoot;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
        }

        /// <summary>
        /// On success the path is saved and Config.wtf is rewritten beside it. On failure the saved
        /// exe file is deleted, so ReadExe cannot later return an executable from an earlier
        /// folder; delete errors are ignored.
        /// </summary>
        public static string? RefreshDetectedExe(string folder)
        {
            string? exe = FindWowExecutable(folder);
            if (!string.IsNullOrWhiteSpace(exe))
            {
                SaveExe(exe);
                PrepareConfigForExe(exe);
            }
            else
            {
                try { if (File.Exists(SavedExeFile)) File.Delete(SavedExeFile); } catch { }
            }
            return exe;
        }

        /// <summary>
        /// Each fixed name is tried in the folder and then in its _retail_ subfolder before the
        /// next name. "Wow.exe" in _retail_ therefore beats "Wow-64.exe" at the root. If none
        /// match, a recursive scan returns the first .exe whose file name contains "wow" in any
        /// case, in the order the file system enumerates them. Any exception during the scan is
        /// logged and the result is null.
        /// </summary>
        public static string? FindWowExecutable(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;

            string[] names =
            {
                "Wow.exe", "Wow-64.exe", "WowB.exe", "Wow-64_Patched.exe", "Wow_Patched.exe", "World of Warcraft.exe"
            };

            foreach (var name in names)
            {
                string direct = Path.Combine(folder, name);
                if (File.Exists(direct)) return direct;
                string nested = Path.Combine(folder, "_retail_", name);
                if (File.Exists(nested)) return nested;
            }

            try
            {
                foreach (var file in Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(file);
                    if (name.Contains("wow", StringComparison.OrdinalIgnoreCase)) return file;
                }
            }
            catch (Exception ex) { Log("FindWowExecutable: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// All four must hold: the exe path is non-blank and exists, a Data folder exists at the
        /// root or under _retail_, and a marker folder exists (WTF or Interface at the root, or WTF
        /// under _retail_). For example, an existing exe plus Data and Interface at the root
        /// passes, while a freshly created empty folder fails.
        /// </summary>
        private static bool LooksInstalled(string folder, string exe)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            bool hasData = Directory.Exists(Path.Combine(folder, "Data")) || Directory.Exists(Path.Combine(folder, "_retail_", "Data"));
            bool hasMarker = Directory.Exists(Path.Combine(folder, "WTF")) || Directory.Exists(Path.Combine(folder, "Interface")) || Directory.Exists(Path.Combine(folder, "_retail_", "WTF"));
            return !string.IsNullOrWhiteSpace(exe) && File.Exists(exe) && hasData && hasMarker;
        }

        /// <summary>
        /// This can write files as a side effect: the saved folder when the default root is
        /// adopted, and the saved exe plus Config.wtf when detection runs again. A result with
        /// HasSelectedFolder false leaves every other field at its default.
        /// </summary>
        public static BfaGameState GetGameState()
        {
            string? folder = ReadSelectedFolder();
            if (string.IsNullOrWhiteSpace(folder) && Directory.Exists(DefaultClientRoot))
            {
                folder = DefaultClientRoot;
                SaveSelectedFolder(folder);
            }
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new BfaGameState { HasSelectedFolder = false };

            string? exe = ReadExe();
            // The saved exe is reused only if it still exists and lies inside the selected folder;
            // the trailing separator keeps a sibling such as "WoW2" from matching "WoW". Otherwise
            // detection runs again, which also rewrites the config and the saved exe file.
            if (string.IsNullOrWhiteSpace(exe) || !exe.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(exe))
                exe = RefreshDetectedExe(folder);

            bool empty = false;
            // If the folder cannot be listed, empty stays false.
            try { empty = !Directory.EnumerateFileSystemEntries(folder).Any(); } catch { }
            // A null exe becomes "", which LooksInstalled treats as not installed.
            return new BfaGameState { Folder = folder, Exe = exe, HasSelectedFolder = true, IsEmptyFolder = empty, IsInstalled = LooksInstalled(folder, exe ?? "") };
        }

        /// <summary>
        /// Leading whitespace is ignored and case does not matter when matching "SET &lt;key&gt; "
        /// for the forced keys, and each match is removed. The fixed values are then appended at
        /// the end, so repeated runs replace those lines instead of piling up duplicates. For
        /// example, "  set gxWindow "0"" is dropped and "SET gxWindow "1"" is added. Because of the
        /// trailing space, a line such as "SET gxWindowX ..." is kept. Every error is logged, not
        /// thrown.
        /// </summary>
        public static void ApplyCyberexConfigForFolder(string folder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) return;
                // A relative folder resolves against the process's current directory before the
                // folders are created.
                folder = Path.GetFullPath(folder);
                Directory.CreateDirectory(folder);
                string wtf = Path.Combine(folder, "WTF");
                Directory.CreateDirectory(wtf);
                string path = Path.Combine(wtf, "Config.wtf");
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                string[] forcedKeys = { "portal", "realmlist", "graphicsOutlineMode", "gxWindow", "gxMaximize", "playIntroMovie" };
                lines = lines.Where(line => {
                    string trimmed = line.TrimStart();
                    foreach (var key in forcedKeys)
                        if (trimmed.StartsWith("SET " + key + " ", StringComparison.OrdinalIgnoreCase)) return false;
                    return true;
                }).ToList();

                lines.Add("SET realmlist \"logon.game-portal.example\"");
                lines.Add("SET graphicsOutlineMode \"0\"");
                lines.Add("SET gxWindow \"1\"");
                lines.Add("SET gxMaximize \"0\"");
                lines.Add("SET playIntroMovie \"4\"");
                // Encoding.ASCII writes any non-ASCII character in the kept lines as '?'.
                File.WriteAllLines(path, lines, Encoding.ASCII);
                Log("Config Cyberex aplicada: " + path);
            }
            catch (Exception ex) { Log("ApplyCyberexConfigForFolder: " + ex); }
        }

        /// <summary>
        /// The WTF folder goes in the executable's own directory, so a _retail_ executable gets
        /// _retail_\WTF.
        /// </summary>
        public static void PrepareConfigForExe(string exe)
        {
            try
            {
                string? dir = Path.GetDirectoryName(exe);
                if (string.IsNullOrWhiteSpace(dir)) return;
                ApplyCyberexConfigForFolder(dir);
            }
            catch (Exception ex) { Log("PrepareConfigForExe: " + ex); }
        }

        /// <summary>
        /// Returns false when the state is not installed, no exe is known, Process.Start returns
        /// null, or any exception occurs; the exception is logged. Config.wtf is rewritten again
        /// right before launch.
        /// </summary>
        public static async Task<bool> StartBfaAsync(BfaCredential? credential)
        {
            try
            {
                var state = GetGameState();
                if (!state.IsInstalled || string.IsNullOrWhiteSpace(state.Exe)) return false;

                PrepareConfigForExe(state.Exe);
                // These PIDs are captured before Process.Start, so the list holds only processes
                // that were already running before this launch.
                var existingPids = CyberexBfaAutoLogin.CaptureExistingWowPids();

                var psi = new ProcessStartInfo
                {
                    FileName = state.Exe,
                    WorkingDirectory = Path.GetDirectoryName(state.Exe) ?? "",
                    UseShellExecute = true
                };

                // With UseShellExecute the executable is started through the shell. Disposing the
                // Process object only frees the handle; the game keeps running.
                using var process = Process.Start(psi);
                if (process is null) return false;

                // Auto-login needs the flag to be true, a non-blank email and a non-empty
                // password; a password of spaces still qualifies. The helper's task is not
                // awaited, so true is returned right after launch.
                if (credential?.AutoLogin == true && !string.IsNullOrWhiteSpace(credential.Email) && !string.IsNullOrEmpty(credential.Password))
                {
                    CyberexBfaAutoLogin.RunExplicitAfterLaunchAsync(existingPids, credential.Password!, credential.Email!);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("StartBfaAsync V165 ERROR: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Characters that SendKeys treats as special are wrapped in braces so they are typed
        /// literally; all others pass unchanged. For example, "a+b(1)" becomes "a{+}b{(}1{)}" and
        /// "{" becomes "{{}".
        /// </summary>
        internal static string EscapeSendKeys(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value)
            {
                if (c is '+' or '^' or '%' or '~' or '(' or ')' or '{' or '}' or '[' or ']')
                {
                    sb.Append('{').Append(c).Append('}');
                }
                else if (c is '\'' or '*' or '&' or '|' or '\\')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A single message parsed from a poll response; any field missing from the JSON keeps its
    /// empty-string or 0 default.
    /// </summary>
    internal sealed class CyberexChatMessage
    {
        public int Id { get; set; }
        public string FromTag { get; set; } = string.Empty;
        public string ToTag { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public long CreatedAt { get; set; }
        public string AttachmentUrl { get; set; } = string.Empty;
        public string AttachmentName { get; set; } = string.Empty;
        public string AttachmentType { get; set; } = string.Empty;
    }

    /// <summary>
    /// MyTag comes from the response's state.battleTag, and Messages keeps the order of the server
    /// array.
    /// </summary>
    internal sealed class CyberexChatPoll
    {
        public string MyTag { get; set; } = string.Empty;
        public List<CyberexChatMessage> Messages { get; set; } = new();
    }

    internal static class CyberexSocialBridge
    {
        internal const string ApiUrl = "https://game-portal.example/api/launcher/social/api.php";
        /// <summary>
        /// One client is shared by all requests, and the 20-second timeout applies to each one
        /// separately.
        /// </summary>
        private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The chat log goes in a Logs subfolder of the same per-user folder, and that folder is
        /// created again on each write if needed.
        /// </summary>
        private static string ChatLog => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanbeRex", "Logs", "social-chat-v159.log");

        private static void LogChat(string text)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(ChatLog);
                if (!string.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    ChatLog,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\r\n",
                    System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private static string ReadToken()
        {
            // Trim means a token made only of whitespace counts as no session.
            string token = CyberexSocialService.GetToken().Trim();
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("No hay una sesión activa de Cyberex Social. Inicia sesión nuevamente.");
            return token;
        }

        /// <summary>
        /// Sign-in and registration pass withToken false and send an empty token.
        /// </summary>
        internal static async Task<System.Text.Json.JsonDocument> PostAsync(string action, object? payload = null, bool withToken = true)
        {
            // If a call that needs the token has no active session, this throws before any request
            // is sent.
            string token = withToken ? ReadToken() : string.Empty;
            // The body is {"action":…,"token":…,"payload":{…}}, and a null payload becomes an
            // empty object. PollChatAsync("A#1") therefore sends action "poll" with payload
            // {"friendTag":"A#1"}.
            var body = System.Text.Json.JsonSerializer.Serialize(new { action, token, payload = payload ?? new { } });
            // Only the token's length is logged, not the token itself.
            LogChat($"POST action={action} tokenLength={token.Length}");
            using var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var response = await Http.PostAsync(ApiUrl, content);
            // The body is read whatever the HTTP status is. The status is only logged, and success
            // depends on the "ok" field alone, so an error status with {"ok":false,...} still
            // yields the server's message.
            var raw = await response.Content.ReadAsStringAsync();
            LogChat($"HTTP action={action} status={(int)response.StatusCode}");
            System.Text.Json.JsonDocument doc;
            try
            {
                doc = System.Text.Json.JsonDocument.Parse(raw);
            }
            catch
            {
                // A body that is not JSON, such as an HTML error page, becomes this generic error,
                // and the parser's details are discarded.
                throw new InvalidOperationException("Cyberex Social devolvió una respuesta inválida.");
            }

            bool ok = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            if (!ok)
            {
                // The message falls back to the generic text when it is absent or null. Using
                // ToString lets the code be either a number or a string.
                string message = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() ?? "Error de Cyberex Social." : "Error de Cyberex Social.";
                string code = doc.RootElement.TryGetProperty("code", out var c) ? c.ToString() : string.Empty;
                LogChat("API_ERROR action=" + action + " message=" + message);
                // On failure the document is disposed here because the caller never receives it.
                // On success the caller owns it, and each shown caller disposes it with using.
                doc.Dispose();
                throw new SocialApiException(message, code);
            }
            return doc;
        }

        public static async Task<CyberexChatPoll> PollChatAsync(string friendTag)
        {
            using var doc = await PostAsync("poll", new { friendTag });
            var result = new CyberexChatPoll();
            // A response without "state" yields an empty poll result instead of an error.
            if (!doc.RootElement.TryGetProperty("state", out var state)) return result;
            if (state.TryGetProperty("battleTag", out var myTag)) result.MyTag = myTag.GetString() ?? string.Empty;
            if (state.TryGetProperty("messages", out var messages) && messages.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var message in messages.EnumerateArray())
                {
                    result.Messages.Add(new CyberexChatMessage
                    {
                        Id = message.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                        FromTag = message.TryGetProperty("fromTag", out var fromTag) ? fromTag.GetString() ?? string.Empty : string.Empty,
                        ToTag = message.TryGetProperty("toTag", out var toTag) ? toTag.GetString() ?? string.Empty : string.Empty,
                        Text = message.TryGetProperty("text", out var text) ? text.GetString() ?? string.Empty : string.Empty,
                        AttachmentUrl = message.TryGetProperty("attachmentUrl", out var url) ? url.GetString() ?? string.Empty : string.Empty,
                        AttachmentName = message.TryGetProperty("attachmentName", out var name) ? name.GetString() ?? string.Empty : string.Empty,
                        AttachmentType = message.TryGetProperty("attachmentType", out var type) ? type.GetString() ?? string.Empty : string.Empty,
                        CreatedAt = message.TryGetProperty("createdAt", out var createdAt) ? createdAt.GetInt64() : 0
                    });
                }
            }
            return result;
        }

        public static async Task SendMessageAsync(string targetTag, string message, string attachmentUrl = "", string attachmentName = "", string attachmentType = "")
        {
            // Nothing is read from the response; it is disposed at once, and failures come up as
            // exceptions from PostAsync.
            using var _ = await PostAsync("send_message", new { targetTag, message, attachmentUrl, attachmentName, attachmentType });
        }

        public static async Task<string> UploadImageAsync(string filePath)
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(filePath);
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, checked after the whole file is read
            // into memory. Base64 adds about a third, so a 5 MB image sends about 6.7 MB of text.
            if (bytes.Length > 5 * 1024 * 1024) throw new InvalidOperationException("La imagen supera el máximo de 5 MB.");
            var data = Convert.ToBase64String(bytes);
            using var doc = await PostAsync("upload_image", new { filename = System.IO.Path.GetFileName(filePath), data });
            // Returns the server's attachment URL, or an empty string when the response has none.
            return doc.RootElement.TryGetProperty("attachmentUrl", out var url) ? url.GetString() ?? string.Empty : string.Empty;
        }

        public static async Task RemoveFriendAsync(string targetTag)
        {
            // Like SendMessageAsync, only success or an exception matters here.
            using var _ = await PostAsync("remove_friend", new { targetTag });
        }
    }
}
