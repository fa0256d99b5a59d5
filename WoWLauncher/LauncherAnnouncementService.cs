using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace WoWLauncher
{
    /// <summary>
    /// Comunicado del portal que se muestra en la banda de mantenimiento.
    /// </summary>
    internal sealed class LauncherAnnouncement
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("level")] public string Level { get; set; } = "";
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("active")] public bool Active { get; set; }
    }

    internal static class LauncherAnnouncementService
    {
        private const string ApiUrl = "https://game-portal.example/api/launcher/announcements.json";
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Network and format errors are not caught here; the caller decides what the banner shows.
        /// </summary>
        public static async Task<List<LauncherAnnouncement>> GetActiveAllAsync()
        {
            string json = await Http.GetStringAsync(ApiUrl);
            var items = JsonSerializer.Deserialize<List<LauncherAnnouncement>>(json.TrimStart('\uFEFF')) ?? new List<LauncherAnnouncement>();
            return items.Where(a => a != null && a.Active).ToList();
        }
    }
}
