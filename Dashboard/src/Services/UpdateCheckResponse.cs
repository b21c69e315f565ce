/*
 * Holds the JSON answer of an update check (update flag, latest version, download link, changelog,
 * forced-update flag), mapped to its properties by Newtonsoft.Json names.
 */
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Dashboard.Services
{
    public class UpdateCheckResponse
    {
        [JsonProperty("hasUpdate")]     public bool   HasUpdate     { get; set; }
        [JsonProperty("latestVersion")] public string LatestVersion { get; set; }
        [JsonProperty("downloadUrl")]   public string DownloadUrl   { get; set; }
        [JsonProperty("changelog")]     public string Changelog     { get; set; }
        [JsonProperty("forceUpdate")]   public bool   ForceUpdate   { get; set; }
    }
}
