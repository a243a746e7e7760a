// Stand-in for the RevitLiteShare share server: accounts, sign-in, verification codes and billing (in memory).
// The licence check stays in force: this stand-in grants no licence and no order gets paid through HTTP.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ShareServer
{
    public sealed partial class ShareServerHost
    {
        private const int MaxModelMb = 512;
        private static readonly TimeSpan TokenLife = TimeSpan.FromDays(7);
        private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(5);
        private static readonly (string Key, string Name, int PriceYuan, int MaxModels, int MaxStorageMb, int MaxDevices)[] Sellable =
        {
            ("basic", "基础版", 1980, 20, 5120, 2),
            ("pro", "专业版", 4980, 100, 20480, 5)
        };

        private sealed class User
        {
            public string Username, Password, Phone, Company;
            public readonly Dictionary<string, string> Devices = new Dictionary<string, string>();
        }

        private sealed class Order
        {
            public string Id, Plan, PlanName, Status, Note, Username;
            public int AmountYuan;
            public DateTime CreatedAt;
        }

        private readonly Dictionary<string, User> _users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (User User, DateTime Expires)> _sessions = new Dictionary<string, (User, DateTime)>();
        private readonly Dictionary<string, (string Code, DateTime Expires)> _codes = new Dictionary<string, (string, DateTime)>();
        private readonly List<Order> _orders = new List<Order>();

        private void AddUser(string username, string password, string phone, string company)
        {
            _users[username] = new User { Username = username, Password = password, Phone = phone, Company = company };
        }

        private User FindUser(string name) =>
            name == null ? null : _users.TryGetValue(name, out var u) ? u : _users.Values.FirstOrDefault(x => x.Phone == name);

        private User Authenticate(string token)
        {
            if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var s))
                throw new ApiError(401, "UNAUTHORIZED", "未登录或登录已失效，请重新登录");
            if (s.Expires <= DateTime.UtcNow)
            {
                _sessions.Remove(token);
                throw new ApiError(401, "TOKEN_EXPIRED", "登录已过期，请重新登录");
            }
            return s.User;
        }

        private JsonObject Login(JsonObject j)
        {
            User u = FindUser(Str(j, "username"));
            if (u == null || u.Password != Str(j, "password"))
                throw new ApiError(401, "INVALID_CREDENTIALS", "账号或密码错误");
            string machine = Str(j, "machineCode");
            if (string.IsNullOrWhiteSpace(machine)) throw Bad("MACHINE_CODE_REQUIRED", "缺少设备码");
            if (!u.Devices.ContainsKey(machine))
            {
                if (!Flag(j, "bindDevice"))
                    throw new ApiError(403, "DEVICE_BIND_REQUIRED", "该账号尚未绑定这台设备");
                u.Devices[machine] = Str(j, "machineName") ?? "";
                Console.WriteLine("[device] " + u.Username + " bound " + machine);
            }
            string token = NewId(24);
            DateTime expires = DateTime.UtcNow + TokenLife;
            _sessions[token] = (u, expires);
            JsonObject o = Me(u);
            o["token"] = token;
            o["tokenExpiresAt"] = Iso(expires);
            o["upload"] = new JsonObject { ["chunkSize"] = ChunkSize, ["maxModelMb"] = MaxModelMb };
            return o;
        }

        private JsonObject Me(User u)
        {
            var models = _models.Where(m => m.Username == u.Username).ToList();
            return new JsonObject
            {
                ["accountOnly"] = true,
                ["authorizationMessage"] = "当前账号未开通授权（演示服务器不发放授权）",
                ["license"] = null,
                ["user"] = new JsonObject { ["username"] = u.Username, ["displayName"] = u.Username, ["company"] = u.Company, ["phone"] = u.Phone },
                ["usage"] = new JsonObject { ["models"] = models.Count, ["storageMb"] = Math.Round(models.Sum(m => m.Size) / 1048576.0, 2) },
                ["devices"] = new JsonArray(u.Devices.Select(d => (JsonNode)new JsonObject { ["machineCode"] = d.Key, ["machineName"] = d.Value }).ToArray())
            };
        }

        private JsonObject Plans()
        {
            return new JsonObject
            {
                ["allowRegister"] = true,
                ["verifyChannel"] = VerifyChannel,
                ["trial"] = new JsonObject { ["days"] = 0, ["maxModels"] = 0 },
                ["sellable"] = SellableJson()
            };
        }

        private static JsonArray SellableJson() => new JsonArray(Sellable.Select(p => (JsonNode)new JsonObject
        {
            ["key"] = p.Key, ["name"] = p.Name, ["priceYuan"] = p.PriceYuan,
            ["maxModels"] = p.MaxModels, ["maxStorageMb"] = p.MaxStorageMb, ["maxDevices"] = p.MaxDevices
        }).ToArray());

        private string IssueCode(string key, string kind, int digits)
        {
            string code = RandomNumberGenerator.GetInt32((int)Math.Pow(10, digits)).ToString("D" + digits);
            _codes[key] = (code, DateTime.UtcNow + CodeLife);
            LastCode = code;
            Console.WriteLine("[" + kind + "] " + key + " code " + code);
            return code;
        }

        private void CheckCode(string key, string typed)
        {
            bool ok = _codes.TryGetValue(key, out var c) && c.Expires > DateTime.UtcNow && c.Code == (typed ?? "").Trim();
            if (!ok) throw Bad("VERIFY_CODE_INVALID", "验证码错误或已过期");
            _codes.Remove(key);
        }

        private static string CheckPhone(string phone)
        {
            if (phone == null || phone.Length != 11 || !phone.All(char.IsDigit)) throw Bad("BAD_PHONE", "请填写 11 位手机号");
            return phone;
        }

        private Reply VerifyCode(Req r)
        {
            if (r.Query["format"] == "png")
            {
                string id = NewId();
                IssueCode("captcha:" + id, "captcha", 4);
                return new Reply { ContentType = "image/png", Body = BlankPng, CaptchaId = id };
            }
            string phone = CheckPhone(r.Query["phone"]);
            IssueCode("sms:" + phone, "sms", 6);
            return Ok(new JsonObject { ["id"] = phone, ["expiresIn"] = (int)CodeLife.TotalSeconds });
        }

        private JsonObject Register(JsonObject j)
        {
            string phone = CheckPhone(Str(j, "phone"));
            string password = Str(j, "password") ?? "";
            if (password.Length < 6 || password.Length > 64) throw Bad("BAD_PASSWORD", "密码需为 6–64 位");
            string verifyId = Str(j, "verifyId") ?? "";
            CheckCode(verifyId == phone ? "sms:" + phone : "captcha:" + verifyId, Str(j, "verifyCode"));
            if (FindUser(phone) != null) throw new ApiError(409, "PHONE_REGISTERED", "该手机号已注册");
            AddUser(phone, password, phone, Str(j, "company") ?? "");
            Console.WriteLine("[register] " + phone);
            return new JsonObject { ["ok"] = true, ["username"] = phone };
        }

        private JsonObject SendResetCode(JsonObject j)
        {
            string phone = CheckPhone(Str(j, "phone"));
            if (FindUser(phone) == null) throw new ApiError(404, "USER_NOT_FOUND", "该手机号未注册");
            IssueCode("reset:" + phone, "reset-sms", 6);
            return new JsonObject { ["ok"] = true, ["expiresIn"] = (int)CodeLife.TotalSeconds };
        }

        private JsonObject ResetPassword(JsonObject j)
        {
            string phone = CheckPhone(Str(j, "phone"));
            string password = Str(j, "password") ?? "";
            if (password.Length < 6 || password.Length > 64) throw Bad("BAD_PASSWORD", "密码需为 6–64 位");
            CheckCode("reset:" + phone, Str(j, "verifyCode"));
            User u = FindUser(phone) ?? throw new ApiError(404, "USER_NOT_FOUND", "该手机号未注册");
            u.Password = password;
            foreach (var t in _sessions.Where(s => s.Value.User == u).Select(s => s.Key).ToList()) _sessions.Remove(t);
            return new JsonObject { ["ok"] = true, ["username"] = u.Username };
        }

        private JsonObject OrderJson(Order o) => new JsonObject
        {
            ["id"] = o.Id, ["plan"] = o.Plan, ["planName"] = o.PlanName, ["amountYuan"] = o.AmountYuan,
            ["status"] = o.Status, ["note"] = o.Note, ["createdAt"] = Iso(o.CreatedAt)
        };

        private Order FindOrder(User u, string id) =>
            _orders.FirstOrDefault(o => o.Id == id && o.Username == u.Username) ?? throw NotFound("订单");

        private JsonObject Billing(User u)
        {
            return new JsonObject
            {
                ["license"] = null,
                ["sellable"] = SellableJson(),
                ["orders"] = new JsonArray(_orders.Where(o => o.Username == u.Username).OrderByDescending(o => o.CreatedAt)
                    .Select(o => (JsonNode)OrderJson(o)).ToArray()),
                ["payeeNote"] = "演示服务器：不收款，订单不会开通。"
            };
        }

        private JsonObject CreateOrder(User u, JsonObject j)
        {
            string key = Str(j, "plan");
            var plan = Sellable.FirstOrDefault(p => p.Key == key);
            if (plan.Key == null) throw Bad("UNKNOWN_PLAN", "没有这个套餐");
            var o = new Order
            {
                Id = NewId(), Plan = plan.Key, PlanName = plan.Name, AmountYuan = plan.PriceYuan,
                Status = "pending", Username = u.Username, CreatedAt = DateTime.UtcNow
            };
            _orders.Add(o);
            Console.WriteLine("[order] " + u.Username + " " + o.Id + " " + plan.Key + " pending");
            return new JsonObject { ["order"] = OrderJson(o) };
        }

        private JsonObject OrderPaymentNote(User u, string id, JsonObject j)
        {
            Order o = FindOrder(u, id);
            string note = (Str(j, "note") ?? "").Trim();
            if (note.Length == 0) throw Bad("NOTE_REQUIRED", "请填写付款流水号或备注");
            o.Note = note;
            Console.WriteLine("[order] " + o.Id + " payment note: " + note);
            return new JsonObject { ["message"] = "已记录付款备注，待核对到账后开通", ["order"] = OrderJson(o) };
        }

        private JsonObject DeleteOrder(User u, string id)
        {
            Order o = FindOrder(u, id);
            _orders.Remove(o);
            return new JsonObject { ["ok"] = true };
        }
    }
}
