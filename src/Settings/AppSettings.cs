using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitLiteShare.Export;
using RevitLiteShare.Util;

namespace RevitLiteShare.Settings
{
    /// <summary>
    /// The user's settings and session, kept as JSON in %APPDATA%\RevitLiteShare\settings.json.
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public sealed class AppSettings
    {
        public const string DefaultServerUrl = "http://localhost:5080";

        private static readonly JsonSerializerOptions _json = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>Where Load and Save go; tests may point it at a temporary file.</summary>
        internal static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevitLiteShare", "settings.json");

        public string ServerUrl { get; set; } = DefaultServerUrl;
        public string Username { get; set; }
        public string Token { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public DateTime? OfflineUntil { get; set; }
        public string LicensePlan { get; set; }
        public bool AccountOnly { get; set; }
        public LightweightLevel Level { get; set; } = LightweightLevel.Medium;
        public ModelExportScope ExportScope { get; set; } = ModelExportScope.WholeModel;
        public bool IncludeLinks { get; set; } = true;
        public int ExpiresInDays { get; set; } = 30;
        public bool AllowDownload { get; set; }

        /// <summary>A token whose expiry is known and still ahead.</summary>
        [JsonIgnore]
        public bool HasUsableSession =>
            !string.IsNullOrEmpty(Token) && TokenExpiresAt.HasValue && TokenExpiresAt.Value.ToUniversalTime() > DateTime.UtcNow;

        /// <summary>An offline limit that has not passed; no limit means not within.</summary>
        [JsonIgnore]
        public bool WithinOfflineWindow => OfflineUntil.HasValue && OfflineUntil.Value.ToUniversalTime() > DateTime.UtcNow;

        public static AppSettings Load()
        {
            AppSettings s = null;
            try
            {
                if (File.Exists(FilePath)) s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), _json);
            }
            catch (Exception ex) { Diag.Log(ex, "读取设置"); }
            return s ?? new AppSettings();
        }

        /// <summary>Failures are logged, not thrown: callers save from UI handlers.</summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, _json));
            }
            catch (Exception ex) { Diag.Log(ex, "保存设置"); }
        }

        /// <summary>Forgets the session and licence state; server and username stay.</summary>
        public void ClearSession()
        {
            Token = null;
            TokenExpiresAt = null;
            OfflineUntil = null;
            LicensePlan = null;
            AccountOnly = false;
            Save();
        }
    }
}
