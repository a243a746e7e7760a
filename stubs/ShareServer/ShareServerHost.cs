// Stand-in for the RevitLiteShare share server (the product's server can't be had): HTTP host, routing, errors.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ShareServer
{
    public sealed partial class ShareServerHost : IDisposable
    {
        public const string DemoUsername = "demo";
        public const string DemoPassword = "demo123";
        public const string DemoPhone = "13800138000";

        private static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _gate = new object();

        public string Url { get; }
        /// <summary>Chunk size handed to clients at login and upload init.</summary>
        public int ChunkSize { get; set; } = 2097152;
        /// <summary>"captcha" or "sms": how /api/plans tells the add-in to verify registrations.</summary>
        public string VerifyChannel { get; set; } = "captcha";
        /// <summary>The last verification code sent (SMS, password reset or captcha); also printed to the console.</summary>
        public string LastCode { get; private set; }

        private ShareServerHost(int port)
        {
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add("http://localhost:" + port + "/");
            _listener.Start();
            AddUser(DemoUsername, DemoPassword, DemoPhone, "演示公司");
            _ = Task.Run(AcceptLoop);
        }

        /// <summary>Starts listening on loopback; port 0 picks a free port.</summary>
        public static ShareServerHost Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new ShareServerHost(port);
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private sealed class ApiError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public ApiError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        private sealed class Req
        {
            public string Method;
            public string[] Path;
            public System.Collections.Specialized.NameValueCollection Query;
            public byte[] Body;
            public string Token;
            public string BaseUrl;
            public JsonObject Json => _json ??= Body.Length == 0 ? new JsonObject() : ParseBody(Body);
            private JsonObject _json;
        }

        private sealed class Reply
        {
            public int Status = 200;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body;
            public string CaptchaId;
        }

        private static JsonObject ParseBody(byte[] body)
        {
            try { return JsonNode.Parse(body) as JsonObject ?? throw new ApiError(400, "BAD_JSON", "请求体必须是 JSON 对象"); }
            catch (JsonException) { throw new ApiError(400, "BAD_JSON", "请求体不是合法的 JSON"); }
        }

        private async Task Serve(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var ms = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(ms);
                string auth = ctx.Request.Headers["Authorization"];
                var req = new Req
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray(),
                    Query = ctx.Request.QueryString,
                    Body = ms.ToArray(),
                    Token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null,
                    BaseUrl = ctx.Request.Url.GetLeftPart(UriPartial.Authority)
                };
                lock (_gate) reply = Route(req);
            }
            catch (ApiError e) { reply = Error(e.Status, e.Code, e.Message); }
            catch (Exception e) { reply = Error(500, "SERVER_ERROR", e.Message); }
            try
            {
                ctx.Response.StatusCode = reply.Status;
                ctx.Response.ContentType = reply.ContentType;
                if (reply.CaptchaId != null) ctx.Response.Headers["X-Captcha-Id"] = reply.CaptchaId;
                ctx.Response.ContentLength64 = reply.Body.Length;
                await ctx.Response.OutputStream.WriteAsync(reply.Body);
                ctx.Response.Close();
            }
            catch (Exception) { ctx.Response.Abort(); }
        }

        private Reply Route(Req r)
        {
            string[] a;
            if (Is(r, "POST", "api/plugin/login", out a)) return Ok(Login(r.Json));
            if (Is(r, "GET", "api/plans", out a)) return Ok(Plans());
            if (Is(r, "GET", "api/verify-code", out a)) return VerifyCode(r);
            if (Is(r, "POST", "api/register", out a)) return Ok(Register(r.Json));
            if (Is(r, "GET", "api/password-reset/options", out a)) return Ok(new JsonObject { ["available"] = true, ["supportPhone"] = "13800000000" });
            if (Is(r, "POST", "api/password-reset/code", out a)) return Ok(SendResetCode(r.Json));
            if (Is(r, "POST", "api/password-reset", out a)) return Ok(ResetPassword(r.Json));
            if (Is(r, "GET", "api/shares/*/qr.png", out a)) return SharePng(a[0], r.BaseUrl);
            if (Is(r, "GET", "s/*", out a)) return SharePage(a[0]);

            if (r.Path.Length < 2 || r.Path[0] != "api" || r.Path[1] != "plugin") throw NotFound("接口");
            User u = Authenticate(r.Token);
            if (Is(r, "GET", "api/plugin/me", out a)) return Ok(Me(u));
            if (Is(r, "GET", "api/plugin/billing", out a)) return Ok(Billing(u));
            if (Is(r, "POST", "api/plugin/billing/orders", out a)) return Ok(CreateOrder(u, r.Json));
            if (Is(r, "POST", "api/plugin/billing/orders/*/paid", out a)) return Ok(OrderPaymentNote(u, a[0], r.Json));
            if (Is(r, "DELETE", "api/plugin/billing/orders/*", out a)) return Ok(DeleteOrder(u, a[0]));
            if (Is(r, "POST", "api/plugin/uploads", out a)) return Ok(InitUpload(u, r.Json));
            if (Is(r, "GET", "api/plugin/uploads/*", out a)) return Ok(UploadStatus(u, a[0]));
            if (Is(r, "PUT", "api/plugin/uploads/*/chunks/*", out a)) return Ok(PutChunk(u, a[0], a[1], r.Body));
            if (Is(r, "POST", "api/plugin/uploads/*/complete", out a)) return Ok(CompleteUpload(u, a[0]));
            if (Is(r, "POST", "api/plugin/shares", out a)) return Ok(CreateShare(u, r.Json, r.BaseUrl));
            if (Is(r, "GET", "api/plugin/shares", out a)) return Ok(ListShares(u, r.BaseUrl));
            if (Is(r, "POST", "api/plugin/shares/*/revoke", out a)) return Ok(RevokeShare(u, a[0], r.BaseUrl));
            if (Is(r, "DELETE", "api/plugin/shares/*", out a)) return Ok(DeleteShare(u, a[0]));
            if (Is(r, "POST", "api/plugin/issues", out a)) return Ok(CreateIssue(u, r.Json));
            if (Is(r, "GET", "api/plugin/issues", out a)) return Ok(ListIssues(u, r.Query["projectKey"]));
            if (Is(r, "POST", "api/plugin/issues/*/images", out a)) return Ok(AddIssueImage(u, a[0], r.Body));
            if (Is(r, "DELETE", "api/plugin/issues/*", out a)) return Ok(DeleteIssue(u, a[0]));
            throw NotFound("接口");
        }

        private static bool Is(Req r, string method, string pattern, out string[] args)
        {
            var parts = pattern.Split('/');
            var found = new List<string>();
            args = null;
            if (r.Method != method || r.Path.Length != parts.Length) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == "*") found.Add(r.Path[i]);
                else if (parts[i] != r.Path[i]) return false;
            }
            args = found.ToArray();
            return true;
        }

        private static Reply Ok(JsonObject o)
        {
            Prune(o);
            return new Reply { Body = Encoding.UTF8.GetBytes(o.ToJsonString(JsonOut)) };
        }

        /// <summary>Absent rather than null: a missing value (no licence, no expiry, no note) leaves its key out.</summary>
        private static void Prune(JsonNode n)
        {
            if (n is JsonObject o)
            {
                foreach (string k in o.Where(p => p.Value == null).Select(p => p.Key).ToList()) o.Remove(k);
                foreach (var p in o) Prune(p.Value);
            }
            else if (n is JsonArray a) foreach (JsonNode x in a) Prune(x);
        }

        private static Reply Error(int status, string code, string message) =>
            new Reply { Status = status, Body = Encoding.UTF8.GetBytes(new JsonObject { ["error"] = message, ["code"] = code }.ToJsonString(JsonOut)) };

        private static ApiError Bad(string code, string message) => new ApiError(400, code, message);
        private static ApiError NotFound(string what) => new ApiError(404, "NOT_FOUND", what + "不存在");

        private static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        private static bool Flag(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out bool b) && b;

        private static long? Num(JsonObject o, string key)
        {
            if (o[key] is not JsonValue v) return null;
            if (v.TryGetValue(out long n)) return n;
            if (v.TryGetValue(out double d)) return (long)d;
            return null;
        }

        private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        private static string NewId(int bytes = 8) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        private static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
    }
}
