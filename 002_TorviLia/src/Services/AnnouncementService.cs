/*
 * Fetches hub announcements through one shared instance and an HttpClient with an eight-second
 * timeout.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
namespace TorviLia.Services;public record Announcement(int id, string title, string body, string level);
public sealed class AnnouncementService{public static AnnouncementService Current {get;}=new();
 readonly HttpClient _http=new(){Timeout=TimeSpan.FromSeconds(8)};
 /// <summary>
 /// A blank HubUrl uses a built-in base address; any error or null body yields an empty list.
 /// </summary>
 public async Task<List<Announcement>> FetchAsync(){try{var c=App.Config;var url=(string.IsNullOrWhiteSpace(c.HubUrl)?"https://gsm.lanrolor.example":c.HubUrl).TrimEnd('/')+"/api/announcements";return await _http.GetFromJsonAsync<List<Announcement>>(url) ?? new();}catch{return new();}}}
