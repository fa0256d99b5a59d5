/*
 * Defines the shapes read from Cyberex Social JSON replies, and a static service that signs in,
 * fetches the social state and answers friend requests. Sign-in posts with withToken set to false
 * and saves the returned token to a session file. GetStateAsync then rewrites that file with the
 * avatar id from each fetched state. Every session read goes back to the file, so Logout, which
 * deletes it, takes effect on the next read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WoWLauncher
{
    /// <summary>
    /// A friend entry from the state reply; properties absent from the JSON keep these defaults,
    /// such as AvatarId 1 and empty strings.
    /// </summary>
    internal sealed class SocialFriend
    {
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("battleTag")] public string BattleTag { get; set; } = "";
        [JsonPropertyName("avatarId")] public int AvatarId { get; set; } = 1;
        [JsonPropertyName("online")] public bool Online { get; set; }
        [JsonPropertyName("activityTitle")] public string ActivityTitle { get; set; } = "";
        [JsonPropertyName("activityDetail")] public string ActivityDetail { get; set; } = "";
        [JsonPropertyName("gameKey")] public string GameKey { get; set; } = "";
        [JsonPropertyName("expansion")] public string Expansion { get; set; } = "";
        [JsonPropertyName("characterName")] public string CharacterName { get; set; } = "";
        [JsonPropertyName("characterLevel")] public int CharacterLevel { get; set; }
        [JsonPropertyName("isOfficialSupport")] public bool IsOfficialSupport { get; set; }
    }

    /// <summary>
    /// A pending friend request as listed in SocialState.Requests.
    /// </summary>
    internal sealed class SocialRequest
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("battleTag")] public string BattleTag { get; set; } = "";
    }

    internal sealed class SocialState
    {
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("battleTag")] public string BattleTag { get; set; } = "";
        [JsonPropertyName("avatarId")] public int AvatarId { get; set; } = 1;
        [JsonPropertyName("activityTitle")] public string ActivityTitle { get; set; } = "";
        [JsonPropertyName("activityDetail")] public string ActivityDetail { get; set; } = "";
        [JsonPropertyName("characterName")] public string CharacterName { get; set; } = "";
        [JsonPropertyName("characterLevel")] public int CharacterLevel { get; set; }
        [JsonPropertyName("requests")] public List<SocialRequest> Requests { get; set; } = new List<SocialRequest>();
        [JsonPropertyName("friends")] public List<SocialFriend> Friends { get; set; } = new List<SocialFriend>();
    }

    /// <summary>
    /// Code defaults to empty when the caller gives none, as the sign-in check does.
    /// </summary>
    internal sealed class SocialApiException : Exception
    {
        public string Code { get; }
        public SocialApiException(string message, string code = "") : base(message)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Sesión de Cyberex Social. The token and the player's avatar id are kept in a file in the
    /// launcher's data folder, so a restart restores the session. Calls go through the chat
    /// bridge's request code, so a refused call throws SocialApiException.
    /// </summary>
    internal static class CyberexSocialService
    {
        /// <summary>
        /// Computed on each access, it resolves to social_session.json in a LanbeRex folder under
        /// the local application data folder.
        /// </summary>
        private static string SessionFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanbeRex", "social_session.json");

        /// <summary>
        /// The shape of the session file; AvatarId defaults to 1 when absent.
        /// </summary>
        private sealed class SocialSession
        {
            [JsonPropertyName("token")] public string Token { get; set; } = "";
            [JsonPropertyName("avatarId")] public int AvatarId { get; set; } = 1;
        }

        /// <summary>
        /// Reads the file on each access, and is true only for a non-blank token.
        /// </summary>
        public static bool HasToken => !string.IsNullOrWhiteSpace(GetToken());

        /// <summary>
        /// The ?? covers a token stored as JSON null.
        /// </summary>
        public static string GetToken() => ReadSession().Token ?? "";

        public static int GetLocalAvatarId() => ReadSession().AvatarId;

        /// <summary>
        /// Avatar images sit beside the social API, e.g. id 7 gives ".../social/avatars/7.png".
        /// </summary>
        public static Uri AvatarUri(int avatarId) => new Uri(new Uri(CyberexSocialBridge.ApiUrl), $"avatars/{avatarId}.png");

        public static Task LoginAsync(string login, string password) => SignInAsync("login", new { login, password });

        public static Task RegisterAsync(string displayName, string battleTag, string password) => SignInAsync("register", new { displayName, battleTag, password });

        /// <summary>
        /// Shared by login and register: it posts without a token, requires a non-blank "token" in
        /// the reply, then saves a new session.
        /// </summary>
        private static async Task SignInAsync(string action, object payload)
        {
            using var doc = await CyberexSocialBridge.PostAsync(action, payload, withToken: false);
            // A missing property gives an empty token, which the next line rejects.
            string token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(token)) throw new SocialApiException("Cyberex Social no devolvió una sesión.");
            // The new session carries the default avatar id 1 until GetStateAsync stores the real
            // one.
            SaveSession(new SocialSession { Token = token });
        }

        /// <summary>
        /// The player's avatar id is kept locally, so the saved-session view shows it before the
        /// next refresh.
        /// </summary>
        public static async Task<SocialState> GetStateAsync()
        {
            using var doc = await CyberexSocialBridge.PostAsync("state");
            // A reply without "state", or one that deserialises to null, gives a default state, so
            // AvatarId 1 is stored.
            var state = doc.RootElement.TryGetProperty("state", out var s) ? s.Deserialize<SocialState>() ?? new SocialState() : new SocialState();
            // Keeps the current token and replaces only the avatar id.
            SaveSession(new SocialSession { Token = GetToken(), AvatarId = state.AvatarId });
            return state;
        }

        public static async Task AcceptFriendAsync(int requestId)
        {
            // Nothing is read from the reply; it is disposed at once.
            using var _ = await CyberexSocialBridge.PostAsync("accept_friend", new { requestId });
        }

        public static async Task RejectFriendAsync(int requestId)
        {
            using var _ = await CyberexSocialBridge.PostAsync("reject_friend", new { requestId });
        }

        public static void Logout()
        {
            // Errors are ignored, and File.Delete does nothing when the file is absent.
            try { File.Delete(SessionFile); } catch { }
        }

        private static SocialSession ReadSession()
        {
            // A missing, unreadable or invalid file gives an empty session with avatar id 1.
            try { return JsonSerializer.Deserialize<SocialSession>(File.ReadAllText(SessionFile)) ?? new SocialSession(); }
            catch { return new SocialSession(); }
        }

        private static void SaveSession(SocialSession session)
        {
            // Creates the LanbeRex folder first, because WriteAllText fails when the folder is
            // absent; the whole file is then overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
            File.WriteAllText(SessionFile, JsonSerializer.Serialize(session));
        }
    }
}
