using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace WoWLauncher
{
    /// <summary>
    /// Friend entry as received from the server; JSON names are fixed by the attributes. Missing
    /// strings stay empty rather than null.
    /// </summary>
    internal sealed class SocialFriend
    {
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("battleTag")] public string BattleTag { get; set; } = "";
        /// <summary>
        /// An absent avatarId defaults to 1, not 0.
        /// </summary>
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
    /// Pending friend request; Id identifies the request itself, separate from the BattleTag.
    /// </summary>
    internal sealed class SocialRequest
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("battleTag")] public string BattleTag { get; set; } = "";
    }

    /// <summary>
    /// Profile of the signed-in player plus requests and friends. Both lists start empty, so a
    /// response without them still yields empty lists.
    /// </summary>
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
    /// Carries an optional Code alongside the message; it defaults to empty when none is given.
    /// </summary>
    internal sealed class SocialApiException : Exception
    {
        public string Code { get; }
        public SocialApiException(string message, string code = "") : base(message)
        {
            Code = code;
        }
    }
}
