/*
 * Wraps the server's HTTP API for login, registration, password reset, billing orders, shares and
 * issues, and uploads model files in chunks that can resume. One HttpClient and one bearer-token
 * string are shared by every call: LoginAsync or SetToken stores the token, and most later
 * requests attach it unless a call opts out. JSON bodies are built with JsonWriter, and replies
 * are read field by field with MiniJson. PostJsonAsync, GetJsonAsync and SendAsync each link the
 * caller's token to a per-request timeout and turn a non-success status into an ApiException built
 * from the body. They report an expired timeout as a TIMEOUT ApiException, while a caller
 * cancellation propagates unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RevitLiteShare.Util;

namespace RevitLiteShare.Api
{
    /// <summary>
    /// RevitLiteShare 服务器 API 客户端。
    /// 模型通过 /api/plugin/uploads 分片上传。
    /// </summary>
    public sealed class ShareApiClient : IDisposable
    {
        /// <summary>
        /// Default per-request limit that LinkTimeout applies when a helper passes no timeout; only
        /// the upload completion call overrides it.
        /// </summary>
        private static readonly TimeSpan SmallTimeout = TimeSpan.FromSeconds(25);
        /// <summary>
        /// Used only for the /complete POST sent after all chunks are uploaded.
        /// </summary>
        private static readonly TimeSpan CompleteTimeout = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Single client reused by every request. Its 10-minute Timeout is the only time limit on
        /// chunk PUTs, the captcha GET and issue image uploads, because those call SendAsync on it
        /// directly without LinkTimeout.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Bearer token; when it is null or empty, requests go out with no Authorization header.
        /// LoginAsync and SetToken overwrite it.
        /// </summary>
        private string _token;

        public string BaseUrl { get; }

        public ShareApiClient(string baseUrl)
        {
            // Trailing slashes are trimmed because every path appended later starts with '/', so a
            // base ending in "/" plus "/api/plans" does not produce a double slash. A null base
            // becomes an empty string, and request URLs are then just the path.
            BaseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("RevitLiteShare/0.1");
        }

        /// <summary>
        /// Replaces the stored token without contacting the server; passing null or empty makes
        /// later requests anonymous.
        /// </summary>
        public void SetToken(string token)
        {
            _token = token;
        }

        /// <summary>
        /// Posts the credentials and device details without an Authorization header and maps the
        /// reply into LoginResult. Missing numeric fields fall back to defaults: 2097152 bytes (2
        /// MiB) for the chunk size, 512 for the model size limit in MB, and 0 for the usage and
        /// license counts.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string username, string password, string machineCode, string machineName,
            string revitVersion, bool bindCurrentDevice = false, CancellationToken ct = default(CancellationToken), bool accountOnly = false)
        {
            JsonWriter writer = new JsonWriter();
            writer.BeginObject()
                .Prop("username", username)
                .Prop("password", password)
                .Prop("machineCode", machineCode)
                .Prop("machineName", machineName)
                .Prop("revitVersion", revitVersion)
                .Prop("bindDevice", bindCurrentDevice)
                .Prop("accountOnly", accountOnly)
                .EndObject();

            string json = await PostJsonAsync("/api/plugin/login", writer.ToString(), ct, false);
            LoginResult result = new LoginResult
            {
                AccountOnly = MiniJson.GetBool(json, "accountOnly") == true,
                AuthorizationMessage = MiniJson.GetString(json, "authorizationMessage"),
                Token = MiniJson.GetString(json, "token"),
                TokenExpiresAt = MiniJson.GetDate(json, "tokenExpiresAt"),
                Username = MiniJson.GetString(json, "user", "username"),
                DisplayName = MiniJson.GetString(json, "user", "displayName"),
                Company = MiniJson.GetString(json, "user", "company"),
                UsedModels = MiniJson.GetInt(json, "usage", "models") ?? 0,
                UsedStorageMb = MiniJson.GetDouble(json, "usage", "storageMb") ?? 0,
                ChunkSize = MiniJson.GetInt(json, "upload", "chunkSize") ?? 2097152,
                MaxModelMb = MiniJson.GetInt(json, "upload", "maxModelMb") ?? 512,
                License = new LicenseInfo
                {
                    Plan = MiniJson.GetString(json, "license", "plan"),
                    ExpiresAt = MiniJson.GetDate(json, "license", "expiresAt"),
                    OfflineUntil = MiniJson.GetDate(json, "license", "offlineUntil"),
                    MaxModels = MiniJson.GetInt(json, "license", "maxModels") ?? 0,
                    MaxStorageMb = MiniJson.GetInt(json, "license", "maxStorageMb") ?? 0,
                    MaxDevices = MiniJson.GetInt(json, "license", "maxDevices") ?? 0
                }
            };

            // Stored unconditionally, so a reply without a token clears any earlier one and later
            // calls go out unauthenticated.
            _token = result.Token;
            return result;
        }

        /// <summary>
        /// Uploads in three phases. An init POST describes the name, size and SHA-256; a status GET
        /// lists the chunk indices still missing; then one PUT is sent per missing chunk, followed
        /// by a complete POST. If the init reply says instant is true, progress jumps straight to
        /// 100% and the model in that reply is returned without sending any bytes. onProgress
        /// receives (bytesSent, totalBytes).
        /// </summary>
        public async Task<UploadedModel> UploadModelAsync(string filePath, string modelName, string sourceApp,
            Action<long, long> onProgress = null, CancellationToken ct = default(CancellationToken),
            string projectKey = null, string projectName = null, string batchId = null)
        {
            FileInfo info = new FileInfo(filePath);
            if (!info.Exists)
            {
                throw new FileNotFoundException("模型文件不存在", filePath);
            }

            // The whole file is read once to hash it before any request is sent, and then read
            // again chunk by chunk below.
            string sha256 = ComputeSha256(filePath);
            JsonWriter initWriter = new JsonWriter()
                .BeginObject()
                .Prop("name", modelName)
                .Prop("size", info.Length)
                .Prop("sha256", sha256)
                .Prop("source", "revit")
                .Prop("sourceApp", sourceApp);
            // Optional fields are left out entirely when null or empty rather than sent as empty
            // strings.
            if (!string.IsNullOrEmpty(projectKey)) initWriter.Prop("projectKey", projectKey);
            if (!string.IsNullOrEmpty(projectName)) initWriter.Prop("projectName", projectName);
            if (!string.IsNullOrEmpty(batchId)) initWriter.Prop("batchId", batchId);
            initWriter.EndObject();

            string initJson = await PostJsonAsync("/api/plugin/uploads", initWriter.ToString(), ct);
            if (MiniJson.GetBool(initJson, "instant") == true)
            {
                onProgress?.Invoke(info.Length, info.Length);
                return ReadModel(initJson, "model");
            }

            string uploadId = MiniJson.GetString(initJson, "uploadId");
            // The chunk size from the init reply is used here, with 2097152 if it is absent.
            // totalChunks defaults to 0; then, if the status lists nothing missing, no chunk is
            // sent and only the complete call runs.
            int chunkSize = MiniJson.GetInt(initJson, "chunkSize") ?? 2097152;
            int totalChunks = MiniJson.GetInt(initJson, "totalChunks") ?? 0;

            // The status reply tells which chunk indices the server still lacks, so chunks it
            // already holds are not sent again.
            string statusJson = await GetJsonAsync("/api/plugin/uploads/" + uploadId, ct);
            List<int> missing = MiniJson.GetIntArray(statusJson, "missingChunks");
            // An absent or empty missingChunks list is treated as every chunk missing, indices 0
            // through totalChunks-1.
            if (missing == null || missing.Count == 0)
            {
                missing = new List<int>();
                for (int i = 0; i < totalChunks; i++) missing.Add(i);
            }

            // Bytes already on the server are counted as whole chunks. For example, 10 chunks of
            // 2097152 with 3 missing gives 7 × 2097152 = 14680064 starting bytes. Progress is
            // clamped to the file length below because the last chunk may be shorter.
            long sentBytes = (long)(totalChunks - missing.Count) * chunkSize;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // One buffer sized to a full chunk is reused for every chunk; each time only the
                // first done bytes are sent.
                byte[] buffer = new byte[chunkSize];
                foreach (int index in missing)
                {
                    ct.ThrowIfCancellationRequested();
                    // The multiplication is done in long so that offsets past 2 GB do not overflow
                    // int.
                    long offset = (long)index * chunkSize;
                    fs.Seek(offset, SeekOrigin.Begin);
                    int read;
                    // The final chunk is shorter. For a 5000000-byte file with 2097152-byte
                    // chunks, index 2 starts at 4194304 and reads 805696 bytes.
                    int length = (int)Math.Min(chunkSize, info.Length - offset);
                    int done = 0;
                    // FileStream.Read may return fewer bytes than asked for, so reading loops
                    // until the chunk is full or the end of the file returns 0.
                    while (done < length)
                    {
                        read = fs.Read(buffer, done, length - done);
                        if (read <= 0) break;
                        done += read;
                    }
                    // Chunks go out one at a time in list order. A chunk that still fails after
                    // its retries aborts the whole upload before the complete call.
                    await PutChunkWithRetryAsync(uploadId, index, buffer, done, ct);
                    sentBytes += done;
                    // Clamped because the whole-chunk estimate above can exceed the real file
                    // length.
                    onProgress?.Invoke(Math.Min(sentBytes, info.Length), info.Length);
                }
            }

            // Completion gets the 10-minute CompleteTimeout; its reply carries the finished model
            // under "model".
            string completeJson = await PostJsonAsync("/api/plugin/uploads/" + uploadId + "/complete", "{}", ct, true, CompleteTimeout);
            return ReadModel(completeJson, "model");
        }

        /// <summary>
        /// Sends one chunk with up to three attempts, waiting 500 ms and 1000 ms between them and
        /// 1500 ms after the third before giving up. Cancellation and HTTP 400 escape at once
        /// without a retry. Every other failure is retried, including other error statuses and
        /// network errors.
        /// </summary>
        private async Task PutChunkWithRetryAsync(string uploadId, int index, byte[] buffer, int length, CancellationToken ct)
        {
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Put, $"{BaseUrl}/api/plugin/uploads/{uploadId}/chunks/{index}"))
                    {
                        // The content covers only the first length bytes of the shared buffer, so
                        // leftover bytes from a longer, earlier chunk are not sent.
                        ByteArrayContent content = new ByteArrayContent(buffer, 0, length);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        req.Content = content;
                        if (!string.IsNullOrEmpty(_token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                        using (HttpResponseMessage res = await _http.SendAsync(req, ct))
                        {
                            string body = await res.Content.ReadAsStringAsync();
                            if (!res.IsSuccessStatusCode) throw ToApiException(body, res.StatusCode);
                            return;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates at once, whether it comes from ct or from the
                    // HttpClient's own timeout, which also surfaces as a cancellation exception.
                    throw;
                }
                catch (ApiException ex) when (ex.Status == HttpStatusCode.BadRequest)
                {
                    // A 400 reply is rethrown immediately and is not retried.
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // The back-off grows linearly with the attempt number; the wait itself
                    // observes ct, so cancelling during it throws.
                    await Task.Delay(500 * attempt, ct);
                }
            }
            // After three failed attempts, the error from the last attempt is thrown.
            throw last ?? new Exception("分片上传失败");
        }

        /// <summary>
        /// The modelIds array keeps the given order, and the two passwords are sent only when
        /// non-empty. Values missing from the reply's share object come back null. AllowDownload is
        /// true only when the server explicitly returns true.
        /// </summary>
        public async Task<ShareResult> CreateShareAsync(IList<string> modelIds, string title, int expiresInDays, bool allowDownload, string password = null, string downloadPassword = null, CancellationToken ct = default(CancellationToken))
        {
            JsonWriter writer = new JsonWriter();
            writer.BeginObject()
                .Name("modelIds").BeginArray();
            foreach (string id in modelIds) writer.Value(id);
            writer.EndArray()
                .Prop("title", title)
                .Prop("expiresInDays", expiresInDays)
                .Prop("allowDownload", allowDownload);
            if (!string.IsNullOrEmpty(password)) writer.Prop("password", password);
            if (!string.IsNullOrEmpty(downloadPassword)) writer.Prop("downloadPassword", downloadPassword);
            writer.EndObject();

            string json = await PostJsonAsync("/api/plugin/shares", writer.ToString(), ct);
            return new ShareResult
            {
                Id = MiniJson.GetString(json, "share", "id"),
                Url = MiniJson.GetString(json, "share", "url"),
                QrUrl = MiniJson.GetString(json, "share", "qrUrl"),
                QrPath = MiniJson.GetString(json, "share", "qrPath"),
                Code = MiniJson.GetString(json, "share", "code"),
                ExpiresAt = MiniJson.GetDate(json, "share", "expiresAt"),
                AllowDownload = MiniJson.GetBool(json, "share", "allowDownload") == true
            };
        }

        /// <summary>
        /// The Raw methods return the response body unparsed for the caller to read.
        /// </summary>
        public Task<string> ListSharesRawAsync(CancellationToken ct = default(CancellationToken))
        {
            return GetJsonAsync("/api/plugin/shares", ct);
        }

        public Task<string> GetMeRawAsync(CancellationToken ct = default(CancellationToken))
        {
            return GetJsonAsync("/api/plugin/me", ct);
        }

        public Task<string> GetPlansRawAsync(CancellationToken ct = default(CancellationToken))
        {
            // The plan list is requested without the token.
            return GetJsonAsync("/api/plans", ct, false);
        }

        /// <summary>请求短信验证码。</summary>
        public Task<string> RequestSmsCodeAsync(string phone, CancellationToken ct = default(CancellationToken))
        {
            // The phone number is URL-escaped into the query string; null is sent as an empty
            // value.
            return GetJsonAsync("/api/verify-code?phone=" + Uri.EscapeDataString(phone ?? ""), ct, false);
        }

        /// <summary>请求图形验证码：返回图片字节 + 服务端验证码 id（放在响应头）。</summary>
        public async Task<(byte[] Image, string CaptchaId)> RequestCaptchaAsync(CancellationToken ct = default(CancellationToken))
        {
            // Sent without a token and without the short linked timeout, so only ct and the
            // client-wide timeout apply.
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/verify-code?format=png"))
            using (HttpResponseMessage res = await _http.SendAsync(req, ct))
            {
                if (!res.IsSuccessStatusCode)
                {
                    string err = await res.Content.ReadAsStringAsync();
                    throw ToApiException(err, res.StatusCode);
                }
                System.Collections.Generic.IEnumerable<string> captchaIds;
                // Takes the first value of the X-Captcha-Id response header, or null when the
                // header is absent.
                string id = res.Headers.TryGetValues("X-Captcha-Id", out captchaIds)
                    ? System.Linq.Enumerable.FirstOrDefault(captchaIds) : null;
                byte[] bytes = await res.Content.ReadAsByteArrayAsync();
                return (bytes, id);
            }
        }

        public Task<string> RegisterAsync(string phone, string password, string company, string verifyId, string verifyCode,
            CancellationToken ct = default(CancellationToken))
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject()
                .Prop("phone", phone)
                .Prop("password", password)
                .Prop("company", company)
                .Prop("verifyId", verifyId)
                .Prop("verifyCode", verifyCode)
                .EndObject();
            // Anonymous POST that returns the raw reply body; a non-success status surfaces as
            // ApiException.
            return PostJsonAsync("/api/register", w.ToString(), ct, false);
        }

        /// <summary>找回密码可用渠道（不需要 token）。</summary>
        public Task<string> GetPasswordResetOptionsAsync(CancellationToken ct = default(CancellationToken))
        {
            return GetJsonAsync("/api/password-reset/options", ct, false);
        }

        /// <summary>给该手机号发送重置验证码。</summary>
        public Task<string> RequestPasswordResetCodeAsync(string phone, CancellationToken ct = default(CancellationToken))
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject().Prop("phone", phone).EndObject();
            // Like the options and reset calls beside it, this request goes out without the token.
            return PostJsonAsync("/api/password-reset/code", w.ToString(), ct, false);
        }

        /// <summary>凭短信验证码设置新密码。</summary>
        public Task<string> ResetPasswordAsync(string phone, string verifyCode, string password,
            CancellationToken ct = default(CancellationToken))
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject().Prop("phone", phone).Prop("verifyCode", verifyCode).Prop("password", password).EndObject();
            return PostJsonAsync("/api/password-reset", w.ToString(), ct, false);
        }

        public Task<string> GetBillingRawAsync(CancellationToken ct = default(CancellationToken))
        {
            return GetJsonAsync("/api/plugin/billing", ct);
        }

        public Task<string> CreateOrderAsync(string plan, CancellationToken ct = default(CancellationToken))
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject().Prop("plan", plan).EndObject();
            // Authenticated POST that returns the raw order reply.
            return PostJsonAsync("/api/plugin/billing/orders", w.ToString(), ct);
        }

        public Task<string> MarkOrderPaidAsync(string orderId, string note, CancellationToken ct = default(CancellationToken))
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject().Prop("note", note).EndObject();
            // orderId is inserted into the path as is, with no escaping.
            return PostJsonAsync("/api/plugin/billing/orders/" + orderId + "/paid", w.ToString(), ct);
        }

        public Task DeleteOrderAsync(string orderId, CancellationToken ct = default(CancellationToken))
        {
            // DELETE goes through SendAsync, which sends no body; the returned body is not exposed
            // through the Task return type.
            return SendAsync(HttpMethod.Delete, "/api/plugin/billing/orders/" + orderId, ct);
        }

        public Task RevokeShareAsync(string shareId, CancellationToken ct = default(CancellationToken))
        {
            // Revoking POSTs an empty JSON object, whereas DeleteShareAsync below sends DELETE to
            // the share path itself.
            return PostJsonAsync("/api/plugin/shares/" + shareId + "/revoke", "{}", ct);
        }

        public Task DeleteShareAsync(string shareId, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync(HttpMethod.Delete, "/api/plugin/shares/" + shareId, ct);
        }

        public Task<string> ListIssuesRawAsync(string projectKey, CancellationToken ct = default(CancellationToken))
        {
            // projectKey is escaped into the query string; null becomes an empty value.
            return GetJsonAsync("/api/plugin/issues?projectKey=" + Uri.EscapeDataString(projectKey ?? ""), ct);
        }

        /// <summary>提交问题：视点 JSON 随问题一起提交，截图单独上传。</summary>
        public async Task<string> CreateIssueAsync(string projectKey, string projectName, string type,
            string description, string suggestion, double[] eye, double[] target, double[] forward, double[] up,
            double viewWidth, double viewHeight, bool isPerspective,
            double[] boxMin, double[] boxMax,
            IList<string> elementGuids, CancellationToken ct = default(CancellationToken))
        {
            // The viewpoint object is written only when both eye and target are given. Inside it,
            // forward and up are each optional; the view size appears only when both sides are
            // positive, and the box only when both corners are given. For example, viewWidth 0
            // drops viewWidth, viewHeight and isPerspective together.
            JsonWriter writer = new JsonWriter().BeginObject()
                .Prop("projectKey", projectKey).Prop("projectName", projectName)
                .Prop("type", type).Prop("description", description);
            if (!string.IsNullOrEmpty(suggestion)) writer.Prop("suggestion", suggestion);
            if (eye != null && target != null)
            {
                writer.Name("viewpoint").BeginObject();
                writer.Array("eye", eye).Array("target", target);
                if (forward != null) writer.Array("forward", forward);
                if (up != null) writer.Array("up", up);
                if (viewWidth > 0 && viewHeight > 0)
                    writer.Prop("viewWidth", viewWidth).Prop("viewHeight", viewHeight).Prop("isPerspective", isPerspective);
                if (boxMin != null && boxMax != null)
                    writer.Name("box").BeginObject().Array("min", boxMin).Array("max", boxMax).EndObject();
                writer.EndObject();
            }
            // elementGuids is left out when null or empty rather than written as an empty array.
            if (elementGuids != null && elementGuids.Count > 0)
            {
                writer.Name("elementGuids").BeginArray();
                foreach (string g in elementGuids) writer.Value(g);
                writer.EndArray();
            }
            writer.EndObject();
            string json = await PostJsonAsync("/api/plugin/issues", writer.ToString(), ct);
            // Returns the new issue's id, or null if the reply has no issue.id;
            // UploadIssueImageAsync takes this id to attach a screenshot.
            return MiniJson.GetString(json, "issue", "id");
        }

        /// <summary>
        /// Posts the raw PNG bytes as the request body. Like the chunk PUTs, it has no linked
        /// timeout and reports failures through ToApiException.
        /// </summary>
        public async Task UploadIssueImageAsync(string issueId, byte[] png, CancellationToken ct = default(CancellationToken))
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/plugin/issues/" + issueId + "/images"))
            {
                req.Content = new ByteArrayContent(png);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                if (!string.IsNullOrEmpty(_token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using (HttpResponseMessage res = await _http.SendAsync(req, ct))
                {
                    string body = await res.Content.ReadAsStringAsync();
                    if (!res.IsSuccessStatusCode) throw ToApiException(body, res.StatusCode);
                }
            }
        }

        public Task DeleteIssueAsync(string issueId, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync(HttpMethod.Delete, "/api/plugin/issues/" + issueId, ct);
        }

        /// <summary>
        /// Shared POST path. The JSON is sent as UTF-8 application/json, with null becoming {}. The
        /// token is attached only when withAuth is true and a token is set, and the reply body is
        /// returned on success. A null timeout means SmallTimeout.
        /// </summary>
        private async Task<string> PostJsonAsync(string path, string json, CancellationToken ct, bool withAuth = true, TimeSpan? timeout = null)
        {
            using (CancellationTokenSource cts = LinkTimeout(ct, timeout))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path))
            {
                req.Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json");
                if (withAuth && !string.IsNullOrEmpty(_token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                try
                {
                    using (HttpResponseMessage res = await _http.SendAsync(req, cts.Token))
                    {
                        string body = await res.Content.ReadAsStringAsync();
                        if (!res.IsSuccessStatusCode) throw ToApiException(body, res.StatusCode);
                        return body;
                    }
                }
                catch (Exception ex) when (IsTimeout(ex, ct))
                {
                    // Reached when a cancellation exception occurs while the caller's ct is not
                    // cancelled; this covers both the linked timeout and the HttpClient's own
                    // timeout. A caller cancellation fails IsTimeout and propagates unchanged.
                    throw TimeoutError();
                }
            }
        }

        /// <summary>
        /// Like PostJsonAsync, but with any HTTP method and no body; it always attaches the token
        /// when one is set and uses the 25-second limit.
        /// </summary>
        private async Task<string> SendAsync(HttpMethod method, string path, CancellationToken ct)
        {
            using (CancellationTokenSource cts = LinkTimeout(ct, null))
            using (HttpRequestMessage req = new HttpRequestMessage(method, BaseUrl + path))
            {
                if (!string.IsNullOrEmpty(_token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                try
                {
                    using (HttpResponseMessage res = await _http.SendAsync(req, cts.Token))
                    {
                        string body = await res.Content.ReadAsStringAsync();
                        if (!res.IsSuccessStatusCode) throw ToApiException(body, res.StatusCode);
                        return body;
                    }
                }
                catch (Exception ex) when (IsTimeout(ex, ct))
                {
                    throw TimeoutError();
                }
            }
        }

        /// <summary>
        /// GET counterpart of PostJsonAsync; withAuth false sends the request anonymously even when
        /// a token is stored.
        /// </summary>
        private async Task<string> GetJsonAsync(string path, CancellationToken ct, bool withAuth = true)
        {
            using (CancellationTokenSource cts = LinkTimeout(ct, null))
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path))
            {
                if (withAuth && !string.IsNullOrEmpty(_token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                try
                {
                    using (HttpResponseMessage res = await _http.SendAsync(req, cts.Token))
                    {
                        string body = await res.Content.ReadAsStringAsync();
                        if (!res.IsSuccessStatusCode) throw ToApiException(body, res.StatusCode);
                        return body;
                    }
                }
                catch (Exception ex) when (IsTimeout(ex, ct))
                {
                    throw TimeoutError();
                }
            }
        }

        /// <summary>把外部取消（ct）和一个超时合并成一个令牌。外部取消要原样冒出去（调用方靠它判断用户取消了），超时不行。</summary>
        private static CancellationTokenSource LinkTimeout(CancellationToken ct, TimeSpan? timeout)
        {
            // Cancelling ct also cancels the linked token. Each helper disposes the returned
            // source through using.
            CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A null timeout means 25 seconds; the timer starts as soon as the source is created.
            cts.CancelAfter(timeout ?? SmallTimeout);
            return cts;
        }

        /// <summary>是不是我们主动设的超时触发的（而不是外部取消）。</summary>
        private static bool IsTimeout(Exception ex, CancellationToken outer)
        {
            // If the caller's token is cancelled, the exception counts as a user cancellation even
            // if the timer also expired. Otherwise any cancellation exception counts as a timeout,
            // while ApiException and network errors do not match and pass through.
            if (outer.IsCancellationRequested) return false;
            return ex is OperationCanceledException || ex is TaskCanceledException;
        }

        /// <summary>
        /// Builds a TIMEOUT ApiException with HTTP 408, whose message includes the current BaseUrl
        /// so the user can check the address.
        /// </summary>
        private ApiException TimeoutError()
        {
            return new ApiException(
                "连接服务器超时。\n\n当前地址：" + BaseUrl + "\n\n请检查网络，或点「服务器设置」确认地址填对了。",
                "TIMEOUT", HttpStatusCode.RequestTimeout);
        }

        /// <summary>
        /// Reads the error and code fields from the body. When error is absent or blank, the
        /// message falls back to the numeric status, so 503 gives "请求失败（HTTP 503）". code may be
        /// null.
        /// </summary>
        private static ApiException ToApiException(string body, HttpStatusCode status)
        {
            string msg = MiniJson.GetString(body, "error");
            string code = MiniJson.GetString(body, "code");
            if (string.IsNullOrWhiteSpace(msg)) msg = "请求失败（HTTP " + (int)status + "）";
            return new ApiException(msg, code, status);
        }

        /// <summary>
        /// Reads the model fields under the given key path; for example, path {"model"} reads
        /// model.id, model.name and so on. Missing numbers become 0.
        /// </summary>
        private static UploadedModel ReadModel(string json, params string[] path)
        {
            return new UploadedModel
            {
                Id = MiniJson.GetString(json, Append(path, "id")),
                Name = MiniJson.GetString(json, Append(path, "name")),
                NumBlocks = MiniJson.GetInt(json, Append(path, "numBlocks")) ?? 0,
                NumElements = MiniJson.GetInt(json, Append(path, "numElements")) ?? 0,
                FileSize = MiniJson.GetLong(json, Append(path, "fileSize")) ?? 0L
            };
        }

        /// <summary>
        /// Returns a new array with last appended, leaving path untouched so ReadModel can reuse it
        /// for every field.
        /// </summary>
        private static string[] Append(string[] path, string last)
        {
            string[] result = new string[path.Length + 1];
            Array.Copy(path, result, path.Length);
            result[path.Length] = last;
            return result;
        }

        /// <summary>
        /// Streams the file through SHA-256 with a 64 KB buffer and returns 64 lowercase hex
        /// characters.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public void Dispose()
        {
            // Disposes the shared HttpClient; any request made after this fails.
            if (_http != null) _http.Dispose();
        }
    }
}
