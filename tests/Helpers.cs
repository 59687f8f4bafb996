using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The session file is protected with the user's key, which the first test to need it creates.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelnozo.Studio.Tests {
    /// <summary>
    /// The customer's browser: the email page has the portal send a code; the Google address is
    /// followed through the portal's redirect to the loopback callback, after a request with
    /// WrongHost when that is set.
    /// </summary>
    sealed class Browser {
        readonly PortalStub portal;
        public string Email, Code, WrongHost;
        public readonly List<string> Replies = new List<string>();
        /// <summary>The Google visit, which ends once the callback has answered it.</summary>
        public Task Visit = Task.FromResult(0);
        public Browser(PortalStub portal, string email) { this.portal = portal; Email = email; }

        public void Open(Uri uri) {
            if (uri.PathAndQuery == "/signin?method=email&client=windows") { Code = portal.IssueCode(Email); return; }
            // The callback is read only after this returns, so the visit runs beside it.
            Visit = Task.Run(async () => {
                using (var client = new HttpClient(portal, false))
                using (var redirect = await client.GetAsync(uri)) {
                    var location = redirect.Headers.Location;
                    if (WrongHost != null) Replies.Add(Callback(location.Port, location.PathAndQuery, WrongHost));
                    Replies.Add(Callback(location.Port, location.PathAndQuery, location.Authority));
                }
            });
        }
        /// <summary>Sends one request to the loopback callback and gives the reply's status line.</summary>
        public static string Callback(int port, string target, string host, string method = "GET") {
            using (var client = new TcpClient("127.0.0.1", port)) {
                var stream = client.GetStream();
                var request = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\n" + (host == null ? "" : "Host: " + host + "\r\n") + "\r\n");
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream).ReadLine();
            }
        }
    }

    /// <summary>A network that answers every request with what the test gives, and keeps the requests.</summary>
    sealed class Answer : HttpMessageHandler {
        readonly Func<HttpRequestMessage, HttpResponseMessage> reply;
        public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();
        public Answer(Func<HttpRequestMessage, HttpResponseMessage> reply) { this.reply = reply; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
            Requests.Add(request);
            return Task.FromResult(reply(request));
        }
    }

    /// <summary>A folder of its own for each test's session and brief files, deleted afterwards.</summary>
    public abstract class TempFolder : IDisposable {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "pelnozo-" + Guid.NewGuid().ToString("N"));
        protected string SessionFile { get { return Path.Combine(Folder, "session.dat"); } }
        public void Dispose() { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }

        /// <summary>Signs in with an emailed code, as the sign-in view does.</summary>
        internal static async Task<AccountSession> SignIn(PortalStub portal, string email, string path) {
            var browser = new Browser(portal, email);
            var session = new AccountSession(portal, path, browser.Open);
            session.OpenEmailPage();
            await session.VerifyEmailAsync(email, browser.Code, CancellationToken.None);
            return session;
        }
    }
}
