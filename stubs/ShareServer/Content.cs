// Stand-in for the RevitLiteShare share server: chunked model uploads, shares with QR codes, and issues (in memory).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using QRCoder;

namespace ShareServer
{
    public sealed partial class ShareServerHost
    {
        private const int BimsHeaderSize = 256;
        private const int BimsBlockEntrySize = 85;
        /// <summary>A blank 120×40 white PNG: the captcha image placeholder.</summary>
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAHgAAAAoCAAAAAAQgWH5AAAAK0lEQVR42u3NMQ0AAAwDoPo33ZpYsgcMkD6JWCwWi8VisVgsFovFYrFYfGcs0K5PRsg8wgAAAABJRU5ErkJggg==");

        private sealed class Upload
        {
            public string Id, Username, Name, Sha256;
            public long Size;
            public int ChunkSize, TotalChunks;
            public readonly Dictionary<int, byte[]> Chunks = new Dictionary<int, byte[]>();
        }

        private sealed class Model
        {
            public string Id, Username, Name, Sha256;
            public long Size;
            public int NumBlocks, NumElements;
            public byte[] Data;
            public DateTime CreatedAt;
        }

        private sealed class Share
        {
            public string Id, Code, Username, Title, Password, DownloadPassword;
            public List<string> ModelIds;
            public bool AllowDownload, Revoked;
            public DateTime CreatedAt;
            public DateTime? ExpiresAt;
        }

        private sealed class Issue
        {
            public string Id, Username, ProjectKey, ProjectName, Type, Description, Suggestion;
            public JsonNode Viewpoint;
            public List<string> ElementGuids;
            public readonly List<byte[]> Images = new List<byte[]>();
            public DateTime CreatedAt;
        }

        private readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>();
        private readonly List<Model> _models = new List<Model>();
        private readonly List<Share> _shares = new List<Share>();
        private readonly List<Issue> _issues = new List<Issue>();

        private static JsonObject ModelJson(Model m) => new JsonObject
        {
            ["id"] = m.Id, ["name"] = m.Name, ["numBlocks"] = m.NumBlocks, ["numElements"] = m.NumElements,
            ["fileSize"] = m.Size, ["sha256"] = m.Sha256, ["createdAt"] = Iso(m.CreatedAt)
        };

        private Upload FindUpload(User u, string id) =>
            _uploads.TryGetValue(id, out var up) && up.Username == u.Username ? up : throw NotFound("上传任务");

        private JsonObject InitUpload(User u, JsonObject j)
        {
            string name = Str(j, "name");
            long size = Num(j, "size") ?? 0;
            string sha = (Str(j, "sha256") ?? "").ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(name)) throw Bad("NAME_REQUIRED", "缺少模型名称");
            if (size <= 0) throw Bad("BAD_SIZE", "文件大小无效");
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit)) throw Bad("BAD_SHA256", "SHA-256 无效");
            if (size > MaxModelMb * 1048576L) throw new ApiError(413, "MODEL_TOO_LARGE", "模型超过 " + MaxModelMb + " MB");
            Model known = _models.FirstOrDefault(m => m.Username == u.Username && m.Sha256 == sha);
            if (known != null) return new JsonObject { ["instant"] = true, ["model"] = ModelJson(known) };
            var up = new Upload
            {
                Id = NewId(), Username = u.Username, Name = name, Sha256 = sha, Size = size,
                ChunkSize = ChunkSize, TotalChunks = (int)((size + ChunkSize - 1) / ChunkSize)
            };
            _uploads[up.Id] = up;
            return new JsonObject { ["instant"] = false, ["uploadId"] = up.Id, ["chunkSize"] = up.ChunkSize, ["totalChunks"] = up.TotalChunks };
        }

        private static List<int> Missing(Upload up) => Enumerable.Range(0, up.TotalChunks).Where(i => !up.Chunks.ContainsKey(i)).ToList();

        private JsonObject UploadStatus(User u, string id)
        {
            Upload up = FindUpload(u, id);
            return new JsonObject
            {
                ["uploadId"] = up.Id, ["totalChunks"] = up.TotalChunks, ["chunkSize"] = up.ChunkSize,
                ["receivedChunks"] = new JsonArray(up.Chunks.Keys.OrderBy(i => i).Select(i => (JsonNode)i).ToArray()),
                ["missingChunks"] = new JsonArray(Missing(up).Select(i => (JsonNode)i).ToArray())
            };
        }

        private JsonObject PutChunk(User u, string id, string indexText, byte[] body)
        {
            Upload up = FindUpload(u, id);
            if (!int.TryParse(indexText, out int index) || index < 0 || index >= up.TotalChunks) throw Bad("BAD_CHUNK_INDEX", "分片序号无效");
            long expected = Math.Min(up.ChunkSize, up.Size - (long)index * up.ChunkSize);
            if (body.Length != expected) throw Bad("CHUNK_SIZE_MISMATCH", "分片 " + index + " 应为 " + expected + " 字节，收到 " + body.Length);
            up.Chunks[index] = body;
            return new JsonObject { ["ok"] = true, ["index"] = index, ["received"] = up.Chunks.Count };
        }

        private JsonObject CompleteUpload(User u, string id)
        {
            Upload up = FindUpload(u, id);
            var missing = Missing(up);
            if (missing.Count > 0) throw Bad("CHUNKS_MISSING", "还缺 " + missing.Count + " 个分片");
            _uploads.Remove(up.Id);
            byte[] data = Enumerable.Range(0, up.TotalChunks).SelectMany(i => up.Chunks[i]).ToArray();
            if (data.LongLength != up.Size) throw Bad("SIZE_MISMATCH", "文件大小不符");
            if (Hex(SHA256.HashData(data)) != up.Sha256) throw Bad("HASH_MISMATCH", "文件校验 (SHA-256) 不符");
            ReadBims(data, out int blocks, out int elements);
            var m = new Model
            {
                Id = NewId(), Username = u.Username, Name = up.Name, Sha256 = up.Sha256, Size = data.LongLength,
                NumBlocks = blocks, NumElements = elements, Data = data, CreatedAt = DateTime.UtcNow
            };
            _models.Add(m);
            Console.WriteLine("[upload] " + u.Username + " " + m.Name + " " + m.Size + " bytes, " + blocks + " blocks, " + elements + " elements");
            return new JsonObject { ["model"] = ModelJson(m) };
        }

        /// <summary>Header: "bims\0", version u32, block count u32, then node index offset/length u64 at 13/21, block table offset/length at 29/37.</summary>
        private static void ReadBims(byte[] d, out int blocks, out int elements)
        {
            if (d.Length < BimsHeaderSize || d[0] != 'b' || d[1] != 'i' || d[2] != 'm' || d[3] != 's' || d[4] != 0)
                throw Bad("INVALID_BIMS", "不是 .bims 模型文件");
            if (BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(5)) != 1) throw Bad("INVALID_BIMS", ".bims 版本不受支持");
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(9));
            ulong nodeOff = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(13));
            ulong nodeLen = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(21));
            ulong tableOff = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(29));
            ulong tableLen = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(37));
            if (tableLen != count * (ulong)BimsBlockEntrySize || tableOff + tableLen > (ulong)d.Length || nodeOff + nodeLen > (ulong)d.Length)
                throw Bad("INVALID_BIMS", ".bims 头部与文件不符");
            JsonNode index;
            try
            {
                using var z = new ZLibStream(new MemoryStream(d, (int)nodeOff, (int)nodeLen), CompressionMode.Decompress);
                index = JsonNode.Parse(z);
            }
            catch (Exception e) when (e is InvalidDataException || e is System.Text.Json.JsonException)
            {
                throw Bad("INVALID_BIMS", ".bims 索引无法读取");
            }
            blocks = (int)count;
            elements = (int)(index?["all_nodes"]?["project"]?["element_count"]?.GetValue<long>() ?? 0);
        }

        private Share FindShare(User u, string id) =>
            _shares.FirstOrDefault(s => s.Id == id && s.Username == u.Username) ?? throw NotFound("分享");

        private static string QrPath(Share s) => "/api/shares/" + s.Code + "/qr.png";

        private static JsonObject ShareJson(Share s, string baseUrl) => new JsonObject
        {
            ["id"] = s.Id, ["code"] = s.Code, ["title"] = s.Title,
            ["url"] = baseUrl + "/s/" + s.Code, ["qrPath"] = QrPath(s), ["qrUrl"] = baseUrl + QrPath(s),
            ["modelIds"] = new JsonArray(s.ModelIds.Select(x => (JsonNode)x).ToArray()),
            ["expiresAt"] = s.ExpiresAt.HasValue ? Iso(s.ExpiresAt.Value) : null,
            ["allowDownload"] = s.AllowDownload,
            ["hasPassword"] = s.Password != null, ["hasDownloadPassword"] = s.DownloadPassword != null,
            ["status"] = s.Revoked ? "revoked" : s.ExpiresAt <= DateTime.UtcNow ? "expired" : "active",
            ["createdAt"] = Iso(s.CreatedAt)
        };

        private JsonObject CreateShare(User u, JsonObject j, string baseUrl)
        {
            var ids = (j["modelIds"] as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue(out string s) ? s : null).ToList();
            if (ids == null || ids.Count == 0) throw Bad("MODELS_REQUIRED", "至少选择一个模型");
            foreach (string id in ids)
                if (!_models.Any(m => m.Id == id && m.Username == u.Username)) throw new ApiError(404, "MODEL_NOT_FOUND", "模型不存在：" + id);
            long days = Num(j, "expiresInDays") ?? 0;
            if (days < 0) throw Bad("BAD_EXPIRY", "有效期无效");
            const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
            var share = new Share
            {
                Id = NewId(), Username = u.Username, Title = Str(j, "title"), ModelIds = ids,
                Code = new string(Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray()),
                AllowDownload = Flag(j, "allowDownload"),
                Password = string.IsNullOrEmpty(Str(j, "password")) ? null : Str(j, "password"),
                DownloadPassword = string.IsNullOrEmpty(Str(j, "downloadPassword")) ? null : Str(j, "downloadPassword"),
                CreatedAt = DateTime.UtcNow
            };
            share.ExpiresAt = days > 0 ? share.CreatedAt.AddDays(days) : null;
            _shares.Add(share);
            Console.WriteLine("[share] " + u.Username + " " + share.Code + " " + ids.Count + " model(s)");
            return new JsonObject { ["share"] = ShareJson(share, baseUrl) };
        }

        private JsonObject ListShares(User u, string baseUrl) => new JsonObject
        {
            ["shares"] = new JsonArray(_shares.Where(s => s.Username == u.Username).OrderByDescending(s => s.CreatedAt)
                .Select(s => (JsonNode)ShareJson(s, baseUrl)).ToArray())
        };

        private JsonObject RevokeShare(User u, string id, string baseUrl)
        {
            Share s = FindShare(u, id);
            s.Revoked = true;
            return new JsonObject { ["ok"] = true, ["share"] = ShareJson(s, baseUrl) };
        }

        private JsonObject DeleteShare(User u, string id)
        {
            _shares.Remove(FindShare(u, id));
            return new JsonObject { ["ok"] = true };
        }

        /// <summary>Public (the add-in fetches it without a token): the QR of the share's URL on the host it was asked from.</summary>
        private Reply SharePng(string code, string baseUrl)
        {
            Share s = _shares.FirstOrDefault(x => x.Code == code) ?? throw NotFound("分享");
            using var gen = new QRCodeGenerator();
            using QRCodeData data = gen.CreateQrCode(baseUrl + "/s/" + s.Code, QRCodeGenerator.ECCLevel.M);
            return new Reply { ContentType = "image/png", Body = new PngByteQRCode(data).GetGraphic(8) };
        }

        /// <summary>Public: the page a share's url opens, a plain summary of the share (no viewer, no download).</summary>
        private Reply SharePage(string code)
        {
            Share s = _shares.FirstOrDefault(x => x.Code == code) ?? throw NotFound("分享");
            if (s.Revoked) throw new ApiError(410, "SHARE_REVOKED", "分享已撤销");
            if (s.ExpiresAt <= DateTime.UtcNow) throw new ApiError(410, "SHARE_EXPIRED", "分享已过期");
            static string H(string text) => System.Net.WebUtility.HtmlEncode(text);
            var page = new System.Text.StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + H(s.Title ?? s.Code)
                + "</title></head><body><h1>" + H(s.Title ?? s.Code) + "</h1><table><tr><th>模型</th><th>块</th><th>构件</th><th>大小 (字节)</th></tr>");
            foreach (Model m in s.ModelIds.Select(id => _models.FirstOrDefault(x => x.Id == id)).Where(m => m != null))
                page.Append("<tr><td>" + H(m.Name) + "</td><td>" + m.NumBlocks + "</td><td>" + m.NumElements + "</td><td>" + m.Size + "</td></tr>");
            page.Append("</table><p>有效期：" + (s.ExpiresAt.HasValue ? Iso(s.ExpiresAt.Value) : "永久有效") + "</p><p>"
                + (s.AllowDownload ? "允许下载" : "不允许下载") + "</p></body></html>");
            return new Reply { ContentType = "text/html; charset=utf-8", Body = System.Text.Encoding.UTF8.GetBytes(page.ToString()) };
        }

        private Issue FindIssue(User u, string id) =>
            _issues.FirstOrDefault(i => i.Id == id && i.Username == u.Username) ?? throw NotFound("问题");

        private static JsonObject IssueJson(Issue i) => new JsonObject
        {
            ["id"] = i.Id, ["projectKey"] = i.ProjectKey, ["projectName"] = i.ProjectName, ["type"] = i.Type,
            ["description"] = i.Description, ["suggestion"] = i.Suggestion, ["viewpoint"] = i.Viewpoint?.DeepClone(),
            ["elementGuids"] = new JsonArray(i.ElementGuids.Select(g => (JsonNode)g).ToArray()),
            ["images"] = new JsonArray(i.Images.Select((b, n) => (JsonNode)new JsonObject { ["index"] = n, ["size"] = b.Length, ["sha256"] = Hex(SHA256.HashData(b)) }).ToArray()),
            ["createdBy"] = i.Username, ["createdAt"] = Iso(i.CreatedAt)
        };

        private JsonObject CreateIssue(User u, JsonObject j)
        {
            string key = Str(j, "projectKey");
            if (string.IsNullOrWhiteSpace(key)) throw Bad("PROJECT_KEY_REQUIRED", "缺少项目标识");
            if (string.IsNullOrWhiteSpace(Str(j, "description"))) throw Bad("DESCRIPTION_REQUIRED", "请填写问题描述");
            var issue = new Issue
            {
                Id = NewId(), Username = u.Username, ProjectKey = key, ProjectName = Str(j, "projectName"),
                Type = Str(j, "type"), Description = Str(j, "description"), Suggestion = Str(j, "suggestion"),
                Viewpoint = j["viewpoint"]?.DeepClone(),
                ElementGuids = (j["elementGuids"] as JsonArray)?.Select(n => n?.ToString()).Where(g => !string.IsNullOrEmpty(g)).ToList() ?? new List<string>(),
                CreatedAt = DateTime.UtcNow
            };
            _issues.Add(issue);
            Console.WriteLine("[issue] " + u.Username + " " + key + " " + issue.Id);
            return new JsonObject { ["issue"] = IssueJson(issue) };
        }

        private JsonObject ListIssues(User u, string projectKey) => new JsonObject
        {
            ["issues"] = new JsonArray(_issues.Where(i => i.Username == u.Username && i.ProjectKey == (projectKey ?? ""))
                .OrderByDescending(i => i.CreatedAt).Select(i => (JsonNode)IssueJson(i)).ToArray())
        };

        private JsonObject AddIssueImage(User u, string id, byte[] png)
        {
            Issue issue = FindIssue(u, id);
            if (png.Length < 8 || png[0] != 0x89 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G') throw Bad("NOT_PNG", "截图必须是 PNG");
            issue.Images.Add(png);
            return new JsonObject { ["ok"] = true, ["index"] = issue.Images.Count - 1, ["size"] = png.Length };
        }

        private JsonObject DeleteIssue(User u, string id)
        {
            _issues.Remove(FindIssue(u, id));
            return new JsonObject { ["ok"] = true };
        }
    }
}
