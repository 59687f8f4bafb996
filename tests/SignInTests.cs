/*
 * Exercises AccountSession, AccountTransport and AccountCallback. Most tests use PortalStub as the
 * network and a Browser helper whose Open receives the addresses the session opens. Where a test
 * needs fixed replies, Answer takes the network's place, and its Requests show what was sent or
 * that nothing was. The tests cover email and Google sign-in, restoring and ending a session,
 * which Set-Cookie headers the transport keeps, which addresses it refuses, the messages for
 * failed requests, and the loopback callback's checks. Whether SessionFile exists shows whether a
 * session was saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Pelnozo.Studio.Tests {
    public class SignInTests : TempFolder {
        readonly PortalStub portal = new PortalStub();

        [Fact]
        public async Task EmailCodeSignsIn() {
            var browser = new Browser(portal, "ana@example.com");
            using (var session = new AccountSession(portal, SessionFile, browser.Open)) {
                Assert.True(await session.EmailAvailableAsync(CancellationToken.None));
                session.OpenEmailPage();
                // Picks a code that is sure to differ from the issued one, so the refusal cannot
                // pass by chance.
                var wrong = browser.Code == "000000" ? "111111" : "000000";
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => session.VerifyEmailAsync(browser.Email, wrong, CancellationToken.None));
                Assert.Equal("Check the email and six-digit code, or request a new code.", refused.Message);
                await session.VerifyEmailAsync(browser.Email, browser.Code, CancellationToken.None);
                Assert.True(await session.RestoreAsync());
                Assert.True(File.Exists(SessionFile));
            }
        }

        [Fact]
        public async Task GoogleSignsInThroughTheLoopbackCallback() {
            portal.GoogleEmail = "ana@example.com";
            var browser = new Browser(portal, null) { WrongHost = "portal.example" };
            using (var session = new AccountSession(portal, SessionFile, browser.Open))
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
                await session.GoogleAsync(timeout.Token);
                await browser.Visit;
                // The callback's answers were a 400 and then a 200, so it refused the first visit
                // and still accepted the second.
                Assert.Equal(new[] { "HTTP/1.1 400 Bad Request", "HTTP/1.1 200 OK" }, browser.Replies);
                Assert.True(await session.RestoreAsync());
            }
        }

        [Fact]
        public async Task SavedSessionIsRestoredUntilThePortalEndsIt() {
            (await SignIn(portal, "ana@example.com", SessionFile)).Dispose();
            portal.AddOrganisation("studio", "Studio", "ana@example.com");
            using (var session = new AccountSession(portal, SessionFile, uri => { })) {
                Assert.True(await session.RestoreAsync());
                portal.EndSessions("ana@example.com");
                // Once the portal has dropped the session, the next API call gets 401. The
                // assertions after it show that this also deletes the saved file and makes restore
                // fail.
                var error = await Assert.ThrowsAsync<PortalException>(() => new PortalApi(session.Http).DashboardAsync(null));
                Assert.Equal(HttpStatusCode.Unauthorized, error.Status);
                Assert.False(File.Exists(SessionFile));
                Assert.False(await session.RestoreAsync());
            }
        }

        [Fact]
        public async Task SignOutEndsTheSessionAtThePortal() {
            var copy = Path.Combine(Folder, "copy.dat");
            using (var session = await SignIn(portal, "ana@example.com", SessionFile)) {
                // The copy keeps the cookie from before sign-out, for the stale-session check at
                // the end.
                File.Copy(SessionFile, copy);
                await session.SignOutAsync();
                Assert.False(File.Exists(SessionFile));
                Assert.False(await session.RestoreAsync());
            }
            // The old cookie no longer opens a session at the portal.
            using (var stale = new AccountSession(portal, copy, uri => { })) Assert.False(await stale.RestoreAsync());
        }

        /// <summary>
        /// Only the first row, with Path=/, Secure, HttpOnly, a Max-Age and no Domain, replaces the
        /// first cookie. A missing attribute, another path, a Domain, no Max-Age, a comma in the
        /// value or another cookie name leaves "first" in place. Max-Age=0 or an empty value clears
        /// the cookie and the saved file.
        /// </summary>
        [Theory]
        [InlineData("__Host-exd_session=second; Path=/; Secure; HttpOnly; Max-Age=60", "second")]
        [InlineData("__Host-exd_session=second; Path=/; HttpOnly; Max-Age=60", "first")]
        [InlineData("__Host-exd_session=second; Path=/; Secure; Max-Age=60", "first")]
        [InlineData("__Host-exd_session=second; Path=/api; Secure; HttpOnly; Max-Age=60", "first")]
        [InlineData("__Host-exd_session=second; Path=/; Secure; HttpOnly; Domain=portal.example; Max-Age=60", "first")]
        [InlineData("__Host-exd_session=second; Path=/; Secure; HttpOnly", "first")]
        [InlineData("__Host-exd_session=sec,ond; Path=/; Secure; HttpOnly; Max-Age=60", "first")]
        [InlineData("exd_session=second; Path=/; Secure; HttpOnly; Max-Age=60", "first")]
        [InlineData("__Host-exd_session=second; Path=/; Secure; HttpOnly; Max-Age=0", null)]
        [InlineData("__Host-exd_session=; Path=/; Secure; HttpOnly; Max-Age=60", null)]
        public async Task TransportKeepsOnlyAPortalSessionCookie(string setCookie, string sent) {
            // The first reply sets the "first" cookie, the second sends the row's header and the
            // third sets none. The cookie on the third request shows what the transport kept.
            int replies = 0;
            var network = new Answer(request => {
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                if (replies++ < 2) response.Headers.TryAddWithoutValidation("Set-Cookie",
                    replies == 1 ? "__Host-exd_session=first; Path=/; Secure; HttpOnly; Max-Age=60" : setCookie);
                return response;
            });
            using (var http = new HttpClient(new AccountTransport(network, SessionFile))) {
                for (int i = 0; i < 3; i++) (await http.GetAsync("https://portal.example/api/auth/session")).Dispose();
            }
            var cookie = network.Requests[2].Headers.Contains("Cookie") ? network.Requests[2].Headers.GetValues("Cookie").Single() : null;
            Assert.Equal(sent == null ? null : "__Host-exd_session=" + sent, cookie);
            // The file exists exactly when a cookie is still held.
            Assert.Equal(sent != null, File.Exists(SessionFile));
        }

        /// <summary>
        /// The rows are plain http, another host, another port, a user name in the address, and a
        /// portal path outside /api. Each must throw before anything reaches the network.
        /// </summary>
        [Theory]
        [InlineData("http://portal.example/api/auth/session")]
        [InlineData("https://other.example/api/auth/session")]
        [InlineData("https://portal.example:8443/api/auth/session")]
        [InlineData("https://ana@portal.example/api/auth/session")]
        [InlineData("https://portal.example/signin")]
        public async Task TransportSendsOnlyToThePortalApi(string address) {
            var network = new Answer(request => new HttpResponseMessage(HttpStatusCode.OK));
            using (var http = new HttpClient(new AccountTransport(network, SessionFile)))
                await Assert.ThrowsAsync<InvalidOperationException>(() => http.GetAsync(address));
            Assert.Empty(network.Requests);
        }

        [Fact]
        public void UnreadableSessionFileIsDeleted() {
            Directory.CreateDirectory(Folder);
            // This text is not in the protected format; just constructing the transport removes
            // the file.
            File.WriteAllText(SessionFile, "not a protected session");
            new AccountTransport(new Answer(request => null), SessionFile).Dispose();
            Assert.False(File.Exists(SessionFile));
        }

        /// <summary>
        /// Each message depends on both status and path. A 400 reads differently for the email
        /// verify and the Google exchange, and 401 reports an expired sign-in.
        /// </summary>
        [Theory]
        [InlineData(429, "api/auth/verify", "Too many attempts. Wait a few minutes and try again.")]
        [InlineData(400, "api/auth/verify", "Check the email and six-digit code, or request a new code.")]
        [InlineData(403, "api/auth/verify", "Use Google to complete the required account verification.")]
        [InlineData(400, "api/auth/google/desktop-exchange", "Pelnozo could not complete sign-in. Please try again.")]
        [InlineData(401, "api/auth/google/status", "Your sign-in expired. Please sign in again.")]
        public async Task RequestFailuresSayWhatWentWrong(int status, string path, string message) {
            var network = new Answer(request => new HttpResponseMessage((HttpStatusCode)status));
            using (var session = new AccountSession(network, SessionFile, uri => { })) {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.Request(path, new { }, CancellationToken.None));
                Assert.Equal(message, error.Message);
            }
        }

        [Theory]
        [InlineData("{\"emailEnabled\":true}", true)]
        [InlineData("{\"emailEnabled\":\"true\"}", false)]
        public async Task EmailIsOfferedOnlyForTrue(string reply, bool offered) {
            var network = new Answer(request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) });
            using (var session = new AccountSession(network, SessionFile, uri => { }))
                Assert.Equal(offered, await session.EmailAvailableAsync(CancellationToken.None));
        }

        [Fact]
        public async Task GoogleRefusesAHandoffToAnotherAddress() {
            // The reply gives a well-formed id but points the browser at another host. The session
            // refuses it and never calls the open callback.
            var id = new string('a', 43);
            var network = new Answer(request => new HttpResponseMessage(HttpStatusCode.OK) {
                Content = new StringContent("{\"id\":\"" + id + "\",\"authorizeUrl\":\"https://other.example/api/auth/google/start?desktop=" + id + "\"}") });
            bool opened = false;
            using (var session = new AccountSession(network, SessionFile, uri => opened = true)) {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => session.GoogleAsync(CancellationToken.None));
                Assert.Equal("Pelnozo returned an invalid sign-in address. Please try again.", error.Message);
            }
            Assert.False(opened);
        }

        /// <summary>
        /// Each row changes one thing from a good request: an extra query parameter, a short code,
        /// another path, POST, no Host header, or a second Host line. The callback must answer 400
        /// and keep waiting, then accept the good request that follows.
        /// </summary>
        [Theory]
        [InlineData("GET", "/complete?code={code}&next=x", "{host}")]
        [InlineData("GET", "/complete?code=short", "{host}")]
        [InlineData("GET", "/other?code={code}", "{host}")]
        [InlineData("POST", "/complete?code={code}", "{host}")]
        [InlineData("GET", "/complete?code={code}", null)]
        [InlineData("GET", "/complete?code={code}", "{host}\r\nHost: {host}")]
        public async Task CallbackRefusesAnythingButTheCode(string method, string target, string host) {
            // 43 characters is the length of 32 bytes in base64url without padding (44 characters
            // minus one "="), the same length RandomId produces.
            var code = new string('c', 43);
            using (var callback = new AccountCallback())
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20))) {
                var received = callback.Receive(timeout.Token);
                string expected = "127.0.0.1:" + callback.Port;
                Assert.Equal("HTTP/1.1 400 Bad Request", Browser.Callback(callback.Port, target.Replace("{code}", code), host == null ? null : host.Replace("{host}", expected), method));
                Assert.Equal("HTTP/1.1 200 OK", Browser.Callback(callback.Port, "/complete?code=" + code, expected));
                // received completes only with the accepted code, so the refused request did not
                // end Receive.
                Assert.Equal(code, await received);
            }
        }
    }
}
