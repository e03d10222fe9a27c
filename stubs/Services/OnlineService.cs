// Stand-in for the player's online service (sign-in and storage), for running and testing the
// player on this machine. Written from the player's ExchangeClient calls and the fields it reads:
// it signs in the one user and password of its settings (others get 401 and an errorText), issues
// random tokens with an expiry (kept in its storage folder, so a restart still knows them),
// answers the connection check, keeps uploaded recordings in a folder (list with next_cursor
// paging, download, download confirmation, delete) and answers storage usage from what it holds.
// Runs come from a server that simulates; this one keeps a submitted run and answers its status
// plainly (the RunStatus setting), it does not simulate.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Services
{
    internal sealed class OnlineService
    {
        private const string Api = "api/player/v1/";
        private readonly string basePath, folder, sessionsFile;
        private readonly NameValueCollection settings;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, DateTime> sessions;
        private readonly Dictionary<string, Dictionary<string, object>> runs = new Dictionary<string, Dictionary<string, object>>();
        private readonly Dictionary<string, long> runSizes = new Dictionary<string, long>();

        // settings: User, Password, TokenType, FilesPath, RunStatus, QuotaBytes, PageSize,
        // SessionMinutes, StorageFolder (empty: a temporary folder) and Limit.* (processing limits).
        internal OnlineService(string baseUrl, NameValueCollection settings)
        {
            basePath = new Uri(baseUrl).AbsolutePath;
            this.settings = settings;
            folder = string.IsNullOrEmpty(settings["StorageFolder"]) ? Path.Combine(Path.GetTempPath(), "online-stand-in") : settings["StorageFolder"];
            Directory.CreateDirectory(folder);
            sessionsFile = Path.Combine(folder, "sessions");
            sessions = File.Exists(sessionsFile) ? json.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(sessionsFile)) : new Dictionary<string, DateTime>();
        }

        internal bool Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (!path.StartsWith(basePath)) return false;
            string route = path.Substring(basePath.Length), method = request.HttpMethod;
            bool files = route == settings["FilesPath"];
            if (!files && !route.StartsWith(Api)) return false;
            string[] parts = files ? new[] { "" } : route.Substring(Api.Length).Split('/');
            if (parts[0] == "session" && method == "POST") return SignIn(context);
            if (parts[0] == "connection" && request.Headers["Authorization"] == null) return Json(context, 200, new { online = true });
            string token = Token(request);
            if (token == null) return Json(context, 401, new { errorText = "The session is not valid." });
            if (parts[0] == "session" && method == "DELETE") { sessions.Remove(token); SaveSessions(); return Json(context, 200, new { signed_out = true }); }
            if (parts[0] == "connection") return Json(context, 200, new { online = true });
            if (parts[0] == "processing-limits")
                return Json(context, 200, settings.AllKeys.Where(k => k.StartsWith("Limit.")).ToDictionary(k => k.Substring(6), k => (object)long.Parse(settings[k])));
            if (parts[0] == "storage") return Json(context, 200, Storage());
            if (files)
            {
                var page = Page(Recordings().Select(r => (object)new { id = r["id"], request_id = r["request_id"], title = r["title"], kind = "fentevik", size_bytes = r["size_bytes"] }), request.QueryString["cursor"]);
                return Json(context, 200, new { files = page.Key, next_cursor = page.Value, storage = Storage() });
            }
            if (parts[0] == "recordings" && parts.Length == 1 && method == "GET")
            {
                var page = Page(Recordings().Select(Public), request.QueryString["cursor"]);
                return Json(context, 200, new { recordings = page.Key, next_cursor = page.Value });
            }
            if (parts[0] == "recordings" && parts.Length == 1 && method == "POST") return Upload(context);
            if (parts[0] == "recordings")
            {
                string meta = Path.Combine(folder, parts[1] + ".json");
                if (!Regex.IsMatch(parts[1], "^[0-9a-f-]{36}$") || !File.Exists(meta)) return Json(context, 404, new { errorText = "No such recording." });
                var recording = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(meta));
                if (parts.Length == 2 && method == "DELETE")
                {
                    File.Delete(Path.Combine(folder, parts[1] + ".bin")); File.Delete(meta);
                    return Json(context, 200, new { deleted = true, retained = false, storage = Storage() });
                }
                if (parts.Length == 3 && parts[2] == "download" && method == "GET")
                {
                    Program.Reply(context.Response, 200, "application/x-fentevik-result", File.ReadAllBytes(Path.Combine(folder, parts[1] + ".bin")));
                    return true;
                }
                if (parts.Length == 3 && parts[2] == "download-confirmation" && method == "POST")
                {
                    // Shared recordings stay on the server after a confirmed download.
                    object sha256; json.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream).ReadToEnd()).TryGetValue("sha256", out sha256);
                    if (!string.Equals(sha256 as string, (string)recording["sha256"], StringComparison.OrdinalIgnoreCase)) return Json(context, 409, new { errorText = "The hash does not match the recording." });
                    return Json(context, 200, new { deleted = false, retained = true, storage = Storage() });
                }
                return false;
            }
            if (parts[0] == "runs" && parts.Length == 1 && method == "POST") return Submit(context);
            if (parts[0] == "runs" && parts.Length == 2)
            {
                Dictionary<string, object> run;
                if (!runs.TryGetValue(parts[1], out run)) return Json(context, 404, new { errorText = "No such run." });
                if (method == "GET") return Json(context, 200, new { run });
                if (method == "DELETE") { runs.Remove(parts[1]); runSizes.Remove(parts[1]); return Json(context, 200, new { removed = true }); }
            }
            return false;
        }

        private bool SignIn(HttpListenerContext context)
        {
            var body = json.Deserialize<Dictionary<string, object>>(new StreamReader(context.Request.InputStream).ReadToEnd()) ?? new Dictionary<string, object>();
            object login, password;
            body.TryGetValue("login", out login); body.TryGetValue("password", out password);
            if (login as string != settings["User"] || password as string != settings["Password"])
                return Json(context, 401, new { errorText = "The user name or password is wrong." });
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            string token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            DateTime expires = DateTime.UtcNow.AddMinutes(double.Parse(settings["SessionMinutes"]));
            sessions[token] = expires;
            SaveSessions();
            return Json(context, 200, new { access_token = token, token_type = settings["TokenType"], expires_at = expires.ToString("o"), user = new { id = settings["User"], display_name = settings["User"], is_guest = false } });
        }

        private void SaveSessions()
        {
            File.WriteAllText(sessionsFile, json.Serialize(sessions));
        }

        private string Token(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "", prefix = settings["TokenType"] + " ";
            string token = header.StartsWith(prefix) ? header.Substring(prefix.Length) : null;
            DateTime expires;
            return token != null && sessions.TryGetValue(token, out expires) && expires > DateTime.UtcNow ? token : null;
        }

        private bool Upload(HttpListenerContext context)
        {
            Dictionary<string, byte[]> form = ReadForm(context.Request);
            Func<string, string> text = name => form.ContainsKey(name) ? Encoding.UTF8.GetString(form[name]) : null;
            string requestId = text("client_request_id");
            // A repeated request id is the same upload: the stored recording is answered again.
            var earlier = Recordings().FirstOrDefault(r => (string)r["request_id"] == requestId);
            if (earlier != null) return Json(context, 200, new { recording = Public(earlier) });
            Guid project, run;
            if (!form.ContainsKey("snapshot") || form["snapshot"].Length == 0 || !Guid.TryParse(text("project_id"), out project) || !Guid.TryParse(text("run_id"), out run) || requestId == null)
                return Json(context, 400, new { errorText = "The upload is incomplete." });
            string sha256 = Sha256(form["snapshot"]);
            if (!string.Equals(sha256, text("input_sha256"), StringComparison.OrdinalIgnoreCase)) return Json(context, 400, new { errorText = "The upload does not match its hash." });
            string id = Guid.NewGuid().ToString("D");
            var recording = new Dictionary<string, object>
            {
                { "id", id }, { "title", text("title") }, { "project_id", text("project_id") }, { "run_id", text("run_id") }, { "sha256", sha256 },
                { "size_bytes", form["snapshot"].LongLength }, { "updated_at", DateTime.UtcNow.ToString("o") }, { "request_id", requestId }
            };
            File.WriteAllBytes(Path.Combine(folder, id + ".bin"), form["snapshot"]);
            File.WriteAllText(Path.Combine(folder, id + ".json"), json.Serialize(recording));
            return Json(context, 200, new { recording = Public(recording) });
        }

        private bool Submit(HttpListenerContext context)
        {
            Dictionary<string, byte[]> form = ReadForm(context.Request);
            Func<string, string> text = name => form.ContainsKey(name) ? Encoding.UTF8.GetString(form[name]) : null;
            string id = text("client_request_id");
            Guid parsed;
            if (!Guid.TryParseExact(id ?? "", "D", out parsed) || !form.ContainsKey("snapshot")) return Json(context, 400, new { errorText = "The submission is incomplete." });
            if (!string.Equals(Sha256(form["snapshot"]), text("input_sha256"), StringComparison.OrdinalIgnoreCase)) return Json(context, 400, new { errorText = "The snapshot does not match its hash." });
            // The run is addressed by its request id, so a repeated submission answers the kept run.
            if (!runs.ContainsKey(id))
            {
                runs[id] = new Dictionary<string, object> { { "id", id }, { "client_request_id", id }, { "project_id", text("project_id") }, { "input_sha256", text("input_sha256") }, { "status", settings["RunStatus"] }, { "title", text("title") } };
                runSizes[id] = form["snapshot"].LongLength;
            }
            return Json(context, 200, new { run = runs[id] });
        }

        private List<Dictionary<string, object>> Recordings()
        {
            return Directory.GetFiles(folder, "*.json").Select(f => json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f)))
                .OrderByDescending(r => (string)r["updated_at"]).ThenBy(r => (string)r["id"]).ToList();
        }

        private static object Public(Dictionary<string, object> r)
        {
            return new { id = r["id"], title = r["title"], project_id = r["project_id"], run_id = r["run_id"], sha256 = r["sha256"], size_bytes = Convert.ToInt64(r["size_bytes"]), updated_at = r["updated_at"] };
        }

        private KeyValuePair<List<object>, string> Page(IEnumerable<object> items, string cursor)
        {
            int size = int.Parse(settings["PageSize"]), from = cursor == null ? 0 : int.Parse(cursor);
            List<object> all = items.ToList();
            return new KeyValuePair<List<object>, string>(all.Skip(from).Take(size).ToList(), from + size < all.Count ? (from + size).ToString() : null);
        }

        private object Storage()
        {
            long library = Recordings().Sum(r => Convert.ToInt64(r["size_bytes"])), projects = runSizes.Values.Sum(), quota = long.Parse(settings["QuotaBytes"]);
            return new { used_bytes = library + projects, quota_bytes = quota, available_bytes = Math.Max(0, quota - library - projects), projects_bytes = projects, results_bytes = 0L, library_bytes = library, shared_guest = false };
        }

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        // Splits a multipart/form-data body into its named parts; Latin-1 maps each byte to one char.
        private static Dictionary<string, byte[]> ReadForm(HttpListenerRequest request)
        {
            Encoding latin1 = Encoding.GetEncoding(28591);
            string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');
            string body;
            using (var reader = new StreamReader(request.InputStream, latin1)) body = reader.ReadToEnd();
            var form = new Dictionary<string, byte[]>();
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0) continue;
                string name = Regex.Match(part.Substring(0, split), "[; ]name=\"?([^\";\r\n]+)").Groups[1].Value;
                form[name] = latin1.GetBytes(part.Substring(split + 4, part.Length - split - 6));
            }
            return form;
        }

        private bool Json(HttpListenerContext context, int status, object value)
        {
            Program.Reply(context.Response, status, "application/json", Encoding.UTF8.GetBytes(json.Serialize(value)));
            return true;
        }
    }
}
