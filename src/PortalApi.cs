/*
 * Maps the portal's project endpoints onto typed calls. Each method builds a relative path, Send
 * issues it over the given HttpClient, and the JSON reply is read into the plain classes whose
 * property names match the reply's keys. Paths are relative, so they resolve against the
 * HttpClient's base address. A status outside 2xx becomes a PortalException that keeps the status
 * code and carries one fixed message. CreateAsync and MessageAsync send an id chosen by the
 * caller, so a retried call can repeat the id of the first attempt.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pelnozo.Studio {
    // The members are named exactly as the portal's JSON keys, so JavaScriptSerializer fills them
    // and DisplayMemberPath binds to them.
    public sealed class WorkspaceOption {
        public string id { get; set; }
        public string name { get; set; }
        public string label { get; set; }
    }

    public sealed class ClientProject {
        public string id { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public string stage { get; set; }
        public string brief { get; set; }
        public string job_type { get; set; }
        public string due_date { get; set; }
        public string product_name { get; set; }
        public string updated_at { get; set; }
    }

    public sealed class ProjectMessage {
        public string id { get; set; }
        public string author_name { get; set; }
        public string body { get; set; }
        public string created_at { get; set; }
        /// <summary>
        /// This property has no setter, so it is computed from created_at on every read rather than
        /// filled from JSON.
        /// </summary>
        public string dateLabel { get { return Workspace.DateLabel(created_at, true); } }
    }

    public sealed class ProjectDetail {
        public ClientProject project { get; set; }
        public WorkspaceOption product { get; set; }
        public ProjectMessage[] messages { get; set; }
    }

    public sealed class Dashboard {
        public string orgId { get; set; }
        public WorkspaceOption[] orgs { get; set; }
        public ClientProject[] projects { get; set; }
        public WorkspaceOption[] jobTypes { get; set; }
        public WorkspaceOption[] products { get; set; }
    }

    /// <summary>
    /// Status keeps the HTTP code so callers can tell, for example, 401 from 403, while Message is
    /// the same for every status.
    /// </summary>
    public sealed class PortalException : Exception {
        public HttpStatusCode Status { get; private set; }
        public PortalException(HttpStatusCode status) : base("Pelnozo could not complete the request. Please try again.") {
            Status = status;
        }
    }

    internal interface IProjectApi {
        Task<Dashboard> DashboardAsync(string orgId);
        Task<ProjectDetail> ProjectAsync(string orgId, string projectId);
        Task<ClientProject> CreateAsync(string orgId, string name, string jobType, string brief, WorkspaceOption product, string createId);
        Task MessageAsync(string orgId, string projectId, string body, string messageId);
    }

    /// <summary>
    /// The portal's project calls over the session's HttpClient, so each request goes through
    /// AccountTransport and carries the session cookie.
    /// </summary>
    internal sealed class PortalApi : IProjectApi {
        readonly HttpClient http;
        public PortalApi(HttpClient http) { this.http = http; }

        public async Task<Dashboard> DashboardAsync(string orgId) {
            // A null org lets the portal choose the workspace.
            string path = orgId == null ? "api/dashboard" : "api/dashboard?org=" + Uri.EscapeDataString(orgId);
            // ConfigureAwait(false) lets the reply be parsed off the caller's synchronization
            // context; the caller's own await still resumes where it began.
            return new JavaScriptSerializer().Deserialize<Dashboard>(await Send(path, null).ConfigureAwait(false));
        }
        public async Task<ProjectDetail> ProjectAsync(string orgId, string projectId) {
            return new JavaScriptSerializer().Deserialize<ProjectDetail>(await Send(Project(orgId, projectId), null).ConfigureAwait(false));
        }
        /// <summary>
        /// createId goes out as requestId, so a retried create can carry the same id as the first
        /// attempt.
        /// </summary>
        public async Task<ClientProject> CreateAsync(string orgId, string name, string jobType, string brief, WorkspaceOption product, string createId) {
            // A null product_id asks for a new product named after the project.
            var body = new { requestId = createId, name = name, job_type = jobType, brief = brief, product_id = product == null ? null : product.id };
            // Unlike DashboardAsync, orgId must not be null here, because Uri.EscapeDataString
            // throws on null.
            return new JavaScriptSerializer().Deserialize<ClientProject>(await Send("api/orgs/" + Uri.EscapeDataString(orgId) + "/projects", body).ConfigureAwait(false));
        }
        public Task MessageAsync(string orgId, string projectId, string body, string messageId) {
            // Returns Send's task directly; the reply body is read but never parsed.
            return Send(Project(orgId, projectId) + "/messages", new { id = messageId, body = body });
        }
        static string Project(string orgId, string projectId) {
            // For orgId "labs" and projectId "project-2" this gives
            // "api/orgs/labs/projects/project-2". Escaping turns a slash inside an id into %2F, so
            // the id cannot add a path segment.
            return "api/orgs/" + Uri.EscapeDataString(orgId) + "/projects/" + Uri.EscapeDataString(projectId);
        }
        async Task<string> Send(string path, object body) {
            // A null body means GET, any other body POST, as in AccountSession.Request.
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path)) {
                if (body != null)
                    request.Content = new StringContent(new JavaScriptSerializer().Serialize(body), Encoding.UTF8, "application/json");
                // Both using blocks dispose the request and the response even when PortalException
                // is thrown. The body is read fully into a string before the response is disposed.
                using (var response = await http.SendAsync(request).ConfigureAwait(false)) {
                    if (!response.IsSuccessStatusCode) throw new PortalException(response.StatusCode);
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
