// Stand-in for the Pelnozo portal (https://portal.example/), which can't be had here. Not part of
// the program: an in-memory HttpMessageHandler that the tests hand to AccountSession as its
// network. It does the portal's work for real: it issues email codes, checks the Google desktop
// handoff (PKCE), keeps session cookies, and holds organisations, projects and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pelnozo.Studio.Tests {
    public sealed class PortalStub : HttpMessageHandler {
        const string CookieName = "__Host-exd_session";
        const int LatestMessages = 200;
        readonly object gate = new object();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, Handoff> handoffs = new Dictionary<string, Handoff>();
        readonly List<Org> orgs = new List<Org>();
        readonly List<Option> jobTypes = new List<Option>();
        int next;

        /// <summary>Whether the portal offers sign-in with an emailed code.</summary>
        public bool EmailEnabled { get; set; } = true;
        /// <summary>The account that Google signs in; Google's own part is collapsed.</summary>
        public string GoogleEmail { get; set; }
        public int SessionSeconds { get; set; } = 3600;

        sealed class Session { public string Email; public DateTime Expires; }
        sealed class Handoff { public string Challenge, Code; public int Port; }
        sealed class Org { public string Id, Name; public HashSet<string> Members; public List<Project> Projects = new List<Project>(); public List<Option> Products = new List<Option>(); }
        sealed class Option { public string id, name, label; }
        sealed class Message { public string id, author_name, body, created_at; }
        sealed class Project {
            public string id, name, code, stage, brief, job_type, product_name, updated_at;
            [ScriptIgnore] public string RequestId;
            [ScriptIgnore] public Option Product;
            [ScriptIgnore] public List<Message> Messages = new List<Message>();
        }

        public void AddOrganisation(string id, string name, params string[] members) {
            lock (gate) orgs.Add(new Org { Id = id, Name = name, Members = new HashSet<string>(members) });
        }
        public void AddJobType(string id, string label) {
            lock (gate) jobTypes.Add(new Option { id = id, label = label });
        }
        /// <summary>The email: issues a new six-digit code for the address and hands it over.</summary>
        public string IssueCode(string email) {
            var bytes = new byte[4];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            lock (gate) return codes[email] = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
        }
        /// <summary>Ends every session of the account, as a sign-out elsewhere would.</summary>
        public void EndSessions(string email) {
            lock (gate) foreach (var token in sessions.Where(s => s.Value.Email == email).Select(s => s.Key).ToList()) sessions.Remove(token);
        }

        /// <summary>
        /// The cancellation token is never checked, so a cancelled request still gets its reply
        /// here, whereas HttpClientHandler would end it with a cancellation.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
            string text = request.Content == null ? "" : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
            var body = text.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
            lock (gate) return Route(request, body);
        }

        HttpResponseMessage Route(HttpRequestMessage request, Dictionary<string, object> body) {
            string path = request.RequestUri.AbsolutePath, token = Token(request);
            bool post = request.Method == HttpMethod.Post;
            Session session;
            string user = token != null && sessions.TryGetValue(token, out session) && session.Expires > DateTime.UtcNow ? session.Email : null;
            if (path == "/api/auth/google/status") return Reply(new { emailEnabled = EmailEnabled });
            if (path == "/api/auth/verify" && post) {
                string email = Field(body, "email"), code;
                if (email == null || !codes.TryGetValue(email, out code) || code != Field(body, "code")) return Status(HttpStatusCode.BadRequest);
                codes.Remove(email);
                return SignIn(email);
            }
            if (path == "/api/auth/google/desktop-start" && post) {
                string id = RandomId();
                handoffs[id] = new Handoff { Challenge = Field(body, "challenge"), Port = Convert.ToInt32(body["port"]) };
                return Reply(new { id = id, authorizeUrl = "https://portal.example/api/auth/google/start?desktop=" + id });
            }
            if (path == "/api/auth/google/start") {
                Handoff handoff;
                if (!handoffs.TryGetValue(Query(request, "desktop") ?? "", out handoff) || GoogleEmail == null) return Status(HttpStatusCode.BadRequest);
                handoff.Code = RandomId();
                var redirect = Status(HttpStatusCode.Found);
                redirect.Headers.Location = new Uri("http://127.0.0.1:" + handoff.Port + "/complete?code=" + handoff.Code);
                return redirect;
            }
            if (path == "/api/auth/google/desktop-exchange" && post) {
                string id = Field(body, "id") ?? "";
                Handoff handoff;
                if (!handoffs.TryGetValue(id, out handoff) || handoff.Code == null || handoff.Code != Field(body, "code")
                    || Challenge(Field(body, "verifier") ?? "") != handoff.Challenge) return Status(HttpStatusCode.BadRequest);
                handoffs.Remove(id);
                return SignIn(GoogleEmail);
            }
            if (path == "/api/auth/session") return user == null ? Status(HttpStatusCode.Unauthorized) : Reply(new { user = new { id = "user-" + user, email = user } });
            if (path == "/api/auth/logout" && post) {
                if (user != null) sessions.Remove(token);
                return Cookie(Reply(new { }), "", 0);
            }
            if (user == null) return Status(HttpStatusCode.Unauthorized);
            if (path == "/api/dashboard") return Dashboard(user, Query(request, "org"));
            var match = Regex.Match(path, @"\A/api/orgs/([^/]+)/projects(?:/([^/]+)(/messages)?)?\z");
            if (!match.Success) return Status(HttpStatusCode.NotFound);
            var org = orgs.FirstOrDefault(o => o.Id == Uri.UnescapeDataString(match.Groups[1].Value));
            if (org == null || !org.Members.Contains(user)) return Status(HttpStatusCode.Forbidden);
            if (!match.Groups[2].Success) return post ? Create(org, body) : Status(HttpStatusCode.MethodNotAllowed);
            var project = org.Projects.FirstOrDefault(p => p.id == Uri.UnescapeDataString(match.Groups[2].Value));
            if (project == null) return Status(HttpStatusCode.NotFound);
            if (match.Groups[3].Success) return post ? Send(project, user, body) : Status(HttpStatusCode.MethodNotAllowed);
            return post ? Status(HttpStatusCode.MethodNotAllowed)
                : Reply(new { project = project, product = project.Product, messages = project.Messages.Skip(Math.Max(0, project.Messages.Count - LatestMessages)) });
        }

        HttpResponseMessage SignIn(string email) {
            string token = RandomId();
            sessions[token] = new Session { Email = email, Expires = DateTime.UtcNow.AddSeconds(SessionSeconds) };
            return Cookie(Reply(new { user = new { id = "user-" + email, email = email } }), token, SessionSeconds);
        }
        static HttpResponseMessage Cookie(HttpResponseMessage response, string token, int seconds) {
            response.Headers.TryAddWithoutValidation("Set-Cookie", CookieName + "=" + token + "; Path=/; Secure; HttpOnly; Max-Age=" + seconds);
            return response;
        }
        HttpResponseMessage Dashboard(string user, string orgId) {
            var mine = orgs.Where(o => o.Members.Contains(user)).ToList();
            // Without an org the portal chooses the user's first workspace.
            var org = orgId == null ? mine.FirstOrDefault() : mine.FirstOrDefault(o => o.Id == orgId);
            if (org == null) return Status(HttpStatusCode.Forbidden);
            return Reply(new { orgId = org.Id, orgs = mine.Select(o => new Option { id = o.Id, name = o.Name }), projects = org.Projects,
                jobTypes = jobTypes, products = org.Products });
        }
        HttpResponseMessage Create(Org org, Dictionary<string, object> body) {
            string requestId = Field(body, "requestId"), name = Field(body, "name"), jobType = Field(body, "job_type"), productId = Field(body, "product_id");
            // A repeated request gives the project the first one created.
            var project = org.Projects.FirstOrDefault(p => requestId != null && p.RequestId == requestId);
            if (project != null) return Reply(project);
            if (string.IsNullOrWhiteSpace(name) || !jobTypes.Any(j => j.id == jobType)) return Status(HttpStatusCode.BadRequest);
            var product = productId == null ? new Option { id = "product-" + ++next, name = name.Trim() } : org.Products.FirstOrDefault(p => p.id == productId);
            if (product == null) return Status(HttpStatusCode.BadRequest);
            if (productId == null) org.Products.Add(product);
            project = new Project { id = "project-" + ++next, name = name.Trim(), code = "PN-" + next.ToString("D4"), stage = "Submitted",
                brief = Field(body, "brief"), job_type = jobType, product_name = product.name, updated_at = Now(), RequestId = requestId, Product = product };
            org.Projects.Insert(0, project);
            return Reply(project);
        }
        HttpResponseMessage Send(Project project, string user, Dictionary<string, object> body) {
            string id = Field(body, "id"), text = Field(body, "body");
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(text)) return Status(HttpStatusCode.BadRequest);
            // A message sent again with the same id is stored once.
            var message = project.Messages.FirstOrDefault(m => m.id == id);
            if (message == null) {
                message = new Message { id = id, author_name = user, body = text, created_at = Now() };
                project.Messages.Add(message);
                project.updated_at = message.created_at;
            }
            return Reply(message);
        }

        HttpResponseMessage Reply(object value) {
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json.Serialize(value), Encoding.UTF8, "application/json") };
        }
        static HttpResponseMessage Status(HttpStatusCode status) { return new HttpResponseMessage(status); }
        static string Field(Dictionary<string, object> body, string key) {
            object value;
            return body != null && body.TryGetValue(key, out value) ? value as string : null;
        }
        static string Query(HttpRequestMessage request, string key) {
            var match = Regex.Match(request.RequestUri.Query, "[?&]" + key + "=([^&]*)");
            return match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : null;
        }
        static string Token(HttpRequestMessage request) {
            IEnumerable<string> headers;
            if (!request.Headers.TryGetValues("Cookie", out headers)) return null;
            return headers.SelectMany(h => h.Split(';')).Select(c => c.Trim())
                .Where(c => c.StartsWith(CookieName + "=", StringComparison.Ordinal)).Select(c => c.Substring(CookieName.Length + 1)).FirstOrDefault();
        }
        static string Now() { return DateTime.UtcNow.ToString("o"); }
        static string RandomId() {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Base64Url(bytes);
        }
        static string Challenge(string verifier) {
            using (var sha = SHA256.Create()) return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }
        static string Base64Url(byte[] value) {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
