/*
 * Checks AppSettings' defaults and session rules by pointing its static FilePath at a fresh folder
 * for each test, so Load and the saving done by ClearSession never touch real settings. A session
 * counts as usable only with a token and a future token expiry. The offline window is open only
 * while OfflineUntil lies ahead. ClearSession keeps the server and user but drops the session
 * fields, and an unreadable file falls back to defaults.
 */
using System;
using System.IO;
using RevitLiteShare.Export;
using RevitLiteShare.Settings;
using Xunit;

namespace RevitLiteShare.Tests
{
    /// <summary>AppSettings' session rules: the licence and expiry checks stay strict.</summary>
    public sealed class SettingsTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "rls-settings-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// FilePath is static, and xUnit builds a new instance for each test, so every test gets
        /// its own path.
        /// </summary>
        public SettingsTests() { AppSettings.FilePath = Path.Combine(_dir, "settings.json"); }

        [Fact]
        public void SessionRulesAndClearSession()
        {
            var s = AppSettings.Load();
            Assert.Equal("http://localhost:5080", s.ServerUrl);
            Assert.Equal(LightweightLevel.Medium, s.Level);
            Assert.Equal(30, s.ExpiresInDays);
            Assert.False(s.HasUsableSession);
            Assert.False(s.WithinOfflineWindow);

            s.Token = "t";
            // A token without an expiry is not enough, and neither is an expiry already passed.
            Assert.False(s.HasUsableSession);
            s.TokenExpiresAt = DateTime.UtcNow.AddMinutes(-1);
            Assert.False(s.HasUsableSession);
            s.TokenExpiresAt = DateTime.UtcNow.AddHours(1);
            Assert.True(s.HasUsableSession);
            s.OfflineUntil = DateTime.UtcNow.AddMinutes(-1);
            Assert.False(s.WithinOfflineWindow);
            s.OfflineUntil = DateTime.UtcNow.AddDays(1);
            Assert.True(s.WithinOfflineWindow);

            s.ServerUrl = "http://127.0.0.1:6000";
            s.Username = "u";
            s.AccountOnly = true;
            s.LicensePlan = "pro";
            // Load runs again after this call, so ClearSession must save the file. The server URL
            // and username survive, while the token, the expiries, the plan and AccountOnly are
            // reset.
            s.ClearSession();
            var back = AppSettings.Load();
            Assert.Equal("http://127.0.0.1:6000", back.ServerUrl);
            Assert.Equal("u", back.Username);
            Assert.Null(back.Token);
            Assert.Null(back.TokenExpiresAt);
            Assert.Null(back.OfflineUntil);
            Assert.Null(back.LicensePlan);
            Assert.False(back.AccountOnly);
            Assert.False(back.HasUsableSession);
        }

        [Fact]
        public void AnUnreadableFileGivesTheDefaults()
        {
            Directory.CreateDirectory(_dir);
            // Malformed JSON must not throw. Load returns the defaults, including IncludeLinks set
            // to true.
            File.WriteAllText(AppSettings.FilePath, "{not json");
            var s = AppSettings.Load();
            Assert.Equal("http://localhost:5080", s.ServerUrl);
            Assert.True(s.IncludeLinks);
        }

        public void Dispose()
        {
            // The folder exists only if something was saved, so the check avoids a throw on
            // delete.
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }
    }
}
