// Stand-in for the MivaBex realm's web server (a game's server, not rebuilt): a small HTTP server on
// 127.0.0.1 with the endpoints the launcher calls. Accounts come from a data file and live in memory,
// so an action changes what the next panel shows; the session is a cookie; every form carries a csrf
// token that was issued to that session; refusals are {"error": "..."} with a 4xx status. The patch
// list is published once at start from the files of a real folder and signed with the stand-in's own
// RSA key (SHA-256); objects are served by hash from that folder as it is now.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

namespace MivaBex.Realm
{
    public sealed class RealmServer : IDisposable
    {
        private sealed class Session
        {
            public string Csrf = Token(), ClaimCsrf, SwitchCsrf, AddCsrf;
            public Dictionary<string, object> Account;
        }

        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, string> objects = new Dictionary<string, string>();
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };
        private readonly Dictionary<string, object> data;
        private readonly string patchFolder, modelsFolder, manifest;

        public RealmServer(string accountsFile, string patchFolder, string modelsFolder, long revision)
        {
            data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(accountsFile));
            this.patchFolder = Path.GetFullPath(patchFolder);
            this.modelsFolder = Path.GetFullPath(modelsFolder);
            manifest = Publish(revision);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Origin);
            listener.Start();
            Task.Run(Serve);
        }

        public string Origin { get; private set; }

        /// <summary>The public half of the signing key, as the launcher's UpdateKey setting takes it.</summary>
        public string PublicKey { get { return key.ToXmlString(false); } }

        public void Dispose() { listener.Close(); }

        private static string Token() { var bytes = new byte[16]; using (var random = new RNGCryptoServiceProvider()) random.GetBytes(bytes); return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

        private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        private string Publish(long revision)
        {
            var files = new List<object>();
            foreach (string file in Directory.GetFiles(patchFolder, "*", SearchOption.AllDirectories).OrderBy(name => name, StringComparer.Ordinal))
            {
                byte[] bytes = File.ReadAllBytes(file);
                string hash = Hash(bytes);
                objects[hash] = file;
                files.Add(new Dictionary<string, object> { { "Path", file.Substring(patchFolder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') }, { "Hash", hash }, { "Size", bytes.LongLength } });
            }
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "Format", 1 }, { "Policy", 1 }, { "Revision", revision }, { "PublishedUtc", DateTime.UtcNow.ToString("o") }, { "Files", files } }));
            return json.Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) });
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var ignored = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            string type = "application/json; charset=utf-8";
            byte[] body;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/patch/") || path.StartsWith("/templates/mivabex/roster-models/"))
                {
                    body = Static(path, ref type);
                }
                else
                {
                    var form = context.Request.HttpMethod == "POST" ? HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd()) : new System.Collections.Specialized.NameValueCollection();
                    object answer;
                    lock (sessions) answer = Api(context, path, form);
                    body = Encoding.UTF8.GetBytes(json.Serialize(answer));
                }
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                body = Encoding.UTF8.GetBytes(json.Serialize(new { error = refusal.Message }));
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private sealed class Refusal : Exception
        {
            public readonly int Status;
            public Refusal(int status, string message) : base(message) { Status = status; }
        }

        private byte[] Static(string path, ref string type)
        {
            if (path == "/patch/latest.json") return Encoding.UTF8.GetBytes(manifest);
            Match found = Regex.Match(path, "^/patch/objects/([a-f0-9]{64})\\.bin$");
            string file;
            if (found.Success && objects.TryGetValue(found.Groups[1].Value, out file) && File.Exists(file))
            {
                type = "application/octet-stream";
                return File.ReadAllBytes(file);
            }
            found = Regex.Match(path, "^/templates/mivabex/roster-models/(models/[a-f0-9]{24}\\.glb|textures/[a-f0-9]{24}\\.png)$");
            if (found.Success && File.Exists(Path.Combine(modelsFolder, found.Groups[1].Value)))
            {
                type = path.EndsWith(".png") ? "image/png" : "model/gltf-binary";
                return File.ReadAllBytes(Path.Combine(modelsFolder, found.Groups[1].Value));
            }
            throw new Refusal(404, "Not found.");
        }

        private object Api(HttpListenerContext context, string path, System.Collections.Specialized.NameValueCollection form)
        {
            Cookie cookie = context.Request.Cookies["realm_session"];
            Session session;
            if (cookie == null || !sessions.TryGetValue(cookie.Value, out session))
            {
                string id = Token();
                sessions[id] = session = new Session();
                context.Response.AppendHeader("Set-Cookie", "realm_session=" + id + "; Path=/; HttpOnly");
            }
            bool post = context.Request.HttpMethod == "POST";
            string section = context.Request.QueryString["section"];
            if (path == "/api/launcher-session.php") return post ? SessionAction(session, form) : SessionState(session);
            if (session.Account == null) throw new Refusal(401, "Sign in first.");
            if (path == "/api/launcher-data.php" && !post) return Panel(session, section);
            if (path == "/api/launcher-data.php" && section == "gameaccounts") return GameAccountAction(session, form);
            if (path == "/api/launcher-data.php" && section == "rewards") return Claim(session, form);
            if (path == "/api/appearance.php" && !post) return Appearance(session, context.Request.QueryString["character"]);
            throw new Refusal(404, "Not found.");
        }

        private static object SessionState(Session session)
        {
            return new Dictionary<string, object> { { "csrf", session.Csrf }, { "authenticated", session.Account != null }, { "account", session.Account == null ? null : session.Account["username"] } };
        }

        private static void CheckToken(string expected, string sent)
        {
            if (string.IsNullOrEmpty(expected) || expected != sent) throw new Refusal(403, "Your session expired. Try again.");
        }

        private object SessionAction(Session session, System.Collections.Specialized.NameValueCollection form)
        {
            CheckToken(session.Csrf, form["mivabex_csrf"]);
            if (form["action"] == "login")
            {
                var account = List(data, "accounts").FirstOrDefault(a => string.Equals((string)a["username"], form["username"], StringComparison.OrdinalIgnoreCase) && (string)a["password"] == form["password"]);
                if (account == null) throw new Refusal(401, "Wrong account or password.");
                session.Account = account;
            }
            else if (form["action"] == "logout") session.Account = null;
            else throw new Refusal(400, "Unknown action.");
            session.Csrf = Token();
            return SessionState(session);
        }

        private static List<Dictionary<string, object>> List(Dictionary<string, object> owner, string name)
        {
            object value;
            if (!owner.TryGetValue(name, out value) || !(value is ArrayList)) owner[name] = value = new ArrayList();
            return ((ArrayList)value).Cast<Dictionary<string, object>>().ToList();
        }

        private object Panel(Session session, string section)
        {
            var account = session.Account;
            var panel = new Dictionary<string, object> { { "section", section }, { "account", account["username"] } };
            switch (section)
            {
                case "account":
                    var active = List(account, "gameAccounts").FirstOrDefault(g => (bool)g["active"]);
                    panel["title"] = "Your realm";
                    panel["rows"] = new[] { Row("Account", account["username"]), Row("Active game account", active == null ? "none" : active["name"]), Row("Credits", account["credits"]), Row("VIP", account["vip"]) };
                    break;
                case "gameaccounts":
                    panel["title"] = "Game accounts";
                    panel["gameAccounts"] = List(account, "gameAccounts");
                    panel["switchCsrf"] = session.SwitchCsrf = Token();
                    panel["addCsrf"] = session.AddCsrf = Token();
                    break;
                case "characters":
                    panel["title"] = "My characters";
                    panel["characters"] = List(account, "characters").Select(c => new Dictionary<string, object> { { "id", c["id"] }, { "name", c["name"] }, { "class", c["class"] }, { "level", c["level"] } }).ToList();
                    break;
                case "rewards":
                    panel["title"] = "Reward vault";
                    panel["rewards"] = List(account, "rewards");
                    panel["claimCsrf"] = session.ClaimCsrf = Token();
                    break;
                default:
                    object text;
                    if (section == null || !((Dictionary<string, object>)data["sections"]).TryGetValue(section, out text)) throw new Refusal(404, "Unknown section.");
                    panel["title"] = ((Dictionary<string, object>)text)["title"];
                    panel["rows"] = ((Dictionary<string, object>)text)["rows"];
                    break;
            }
            return panel;
        }

        private static object Row(string label, object value) { return new Dictionary<string, object> { { "label", label }, { "value", Convert.ToString(value) } }; }

        private object GameAccountAction(Session session, System.Collections.Specialized.NameValueCollection form)
        {
            CheckToken(form["action"] == "switch" ? session.SwitchCsrf : session.AddCsrf, form["mivabex_csrf"]);
            var owned = List(session.Account, "gameAccounts");
            if (form["action"] == "switch")
            {
                var target = owned.FirstOrDefault(g => Convert.ToString(g["id"]) == form["target"]);
                if (target == null) throw new Refusal(404, "That game account is not yours.");
                foreach (var game in owned) game["active"] = game == target;
            }
            else if (form["action"] == "add")
            {
                if ((string)session.Account["password"] != form["primaryPassword"]) throw new Refusal(403, "Your current password is wrong.");
                if (!Regex.IsMatch(form["username"] ?? "", "^[A-Za-z0-9]{4,10}$")) throw new Refusal(400, "Use 4 to 10 letters or digits for the new account.");
                if (List(data, "accounts").SelectMany(a => List(a, "gameAccounts")).Any(g => string.Equals((string)g["name"], form["username"], StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "That game account name is taken.");
                if ((form["password"] ?? "").Length < 4 || form["password"] != form["confirmation"]) throw new Refusal(400, "The passwords do not match.");
                ((ArrayList)session.Account["gameAccounts"]).Add(new Dictionary<string, object> { { "id", owned.Max(g => Convert.ToInt32(g["id"])) + 1 }, { "name", form["username"] }, { "active", false } });
            }
            else throw new Refusal(400, "Unknown action.");
            session.SwitchCsrf = session.AddCsrf = null;
            return new { ok = true };
        }

        private object Claim(Session session, System.Collections.Specialized.NameValueCollection form)
        {
            CheckToken(session.ClaimCsrf, form["mivabex_csrf"]);
            if (form["action"] != "claim") throw new Refusal(400, "Unknown action.");
            var reward = List(session.Account, "rewards").FirstOrDefault(r => string.Equals((string)r["entitlement"], form["entitlement"], StringComparison.OrdinalIgnoreCase));
            if (reward == null) throw new Refusal(404, "No such reward.");
            if ((bool)reward["claimed"]) throw new Refusal(409, "This reward was already claimed.");
            reward["claimed"] = true;
            session.ClaimCsrf = null;
            return new { ok = true };
        }

        private object Appearance(Session session, string character)
        {
            var hero = List(session.Account, "characters").FirstOrDefault(c => Convert.ToString(c["id"]) == character);
            if (hero == null) throw new Refusal(404, "No such character.");
            var items = List(hero, "items").Select(i => new Dictionary<string, object> { { "slot", i["slot"] }, { "name", i["name"] }, { "model", ((string)i["model"]).StartsWith("/") ? Origin + ((string)i["model"]).TrimStart('/') : i["model"] } }).ToList();
            return new Dictionary<string, object> { { "character", hero["id"] }, { "name", hero["name"] }, { "items", items } };
        }
    }
}
