using System;
using System.Net;

namespace RevitLiteShare.Api
{
    /// <summary>A failed server call: the server's message, its error code (may be null) and the HTTP status.</summary>
    public sealed class ApiException : Exception
    {
        public ApiException(string message, string code, HttpStatusCode status) : base(message)
        {
            Code = code;
            Status = status;
        }

        public string Code { get; }
        public HttpStatusCode Status { get; }
    }

    public sealed class LoginResult
    {
        public bool AccountOnly { get; set; }
        public string AuthorizationMessage { get; set; }
        public string Token { get; set; }
        public DateTime? TokenExpiresAt { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Company { get; set; }
        public int UsedModels { get; set; }
        public double UsedStorageMb { get; set; }
        public int ChunkSize { get; set; }
        public int MaxModelMb { get; set; }
        public LicenseInfo License { get; set; }
    }

    public sealed class LicenseInfo
    {
        public string Plan { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public DateTime? OfflineUntil { get; set; }
        public int MaxModels { get; set; }
        public int MaxStorageMb { get; set; }
        public int MaxDevices { get; set; }
    }

    public sealed class UploadedModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int NumBlocks { get; set; }
        public int NumElements { get; set; }
        public long FileSize { get; set; }
    }

    public sealed class ShareResult
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string QrUrl { get; set; }
        public string QrPath { get; set; }
        public string Code { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public bool AllowDownload { get; set; }
    }
}
