/*
 * Signs a desktop user in to the account portal and keeps that sign-in usable through one shared
 * HttpClient whose pipeline runs through an AccountTransport built with a session file path.
 * Request is the common JSON call: GET without a body, POST with one, with failure statuses turned
 * into user-facing messages. Email and Google sign-in each end by calling RestoreAsync, which
 * counts a sign-in as done only if the session endpoint returns a user with a non-blank id and the
 * transport still reports Active. SignOutAsync tells the server when a session is active and then
 * always clears it locally through the transport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Pelnozo.Studio
{
    public sealed class AccountSession : IDisposable
    {
        /// <summary>
        /// Base for every relative request path and for the browser pages, so all calls and handoff
        /// checks are tied to this one origin.
        /// </summary>
        internal static readonly Uri Origin = new Uri("https://portal.example/");
        /// <summary>
        /// Exactly 43 characters from the URL-safe Base64 alphabet with no padding, which is the
        /// length Base64Url gives for 32 bytes: 44 characters minus one '='.
        /// </summary>
        internal static readonly Regex HandoffToken = new Regex(@"\A[A-Za-z0-9_-]{43}\z");
        private readonly AccountTransport transport;
        private readonly Action<Uri> openBrowser;
        public HttpClient Http { get; private set; }
        /// <summary>
        /// Default wiring: a handler with its own cookie handling turned off, a session.dat path
        /// under the user's local application data folder, and the system shell as the browser.
        /// </summary>
        public AccountSession() : this(new HttpClientHandler { UseCookies = false },
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelnozo", "Studio", "session.dat"), OpenInBrowser)
        {
        }
        /// <summary>
        /// Lets a caller supply the network handler, session path and browser opener in place of
        /// the defaults.
        /// </summary>
        internal AccountSession(HttpMessageHandler network, string path, Action<Uri> openBrowser)
        {
            transport = new AccountTransport(network, path);
            // Every request, including RestoreAsync calls made without a token, is capped at 30
            // seconds by this timeout.
            Http = new HttpClient(transport) { BaseAddress = Origin, Timeout = TimeSpan.FromSeconds(30) };
            Http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("PelnozoStudioWorkspace/1.2.0");
            this.openBrowser = openBrowser;
        }
        internal async Task<Dictionary<string, object>> Request(string path, object body, CancellationToken ct)
        {
            // A null body selects GET; any other body, even an empty anonymous object, selects
            // POST with a JSON body.
            var serializer = new JavaScriptSerializer(); var method = body == null ? HttpMethod.Get : HttpMethod.Post;
            using (var request = new HttpRequestMessage(method, path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(serializer.Serialize(body), Encoding.UTF8, "application/json");
                }
                using (var response = await Http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    // Check status before inspecting the body, especially for 5xx.
                    var statusCode = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        if (statusCode == 429)
                        {
                            throw new InvalidOperationException("Too many attempts. Wait a few minutes and try again.");
                        }
                        // The 400 and 403 messages apply only to the email verify call; elsewhere
                        // those statuses get the generic message below.
                        if (statusCode == 400 && path == "api/auth/verify")
                        {
                            throw new InvalidOperationException("Check the email and six-digit code, or request a new code.");
                        }
                        if (statusCode == 403 && path == "api/auth/verify")
                        {
                            throw new InvalidOperationException("Use Google to complete the required account verification.");
                        }
                        if (statusCode == 401)
                        {
                            throw new InvalidOperationException("Your sign-in expired. Please sign in again.");
                        }
                        throw new InvalidOperationException("Pelnozo could not complete sign-in. Please try again.");
                    }
                    // Only a success status reaches here, so the caller gets the parsed JSON
                    // object and failures never return a value.
                    return serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                }
            }
        }
        public async Task<bool> RestoreAsync()
        {
            // Without an active transport the server is not asked at all.
            if (!transport.Active)
            {
                return false;
            }
            using (var response = await Http.GetAsync("api/auth/session").ConfigureAwait(false))
            {
                // Check for 401 before calling EnsureSuccessStatusCode, which would throw HttpRequestException for it.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return false;
                }
                response.EnsureSuccessStatusCode();
                var serializer = new JavaScriptSerializer();
                var payload = serializer.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                object user;
                // A successful response still fails unless user is a JSON object whose id is a
                // non-blank string, so a 200 with an empty or partial body throws instead of
                // counting as signed in.
                if (payload == null || !payload.TryGetValue("user", out user)
                    || !(user is Dictionary<string, object>) || !((Dictionary<string, object>)user).TryGetValue("id", out object identifier)
                    || string.IsNullOrWhiteSpace(identifier as string))
                {
                    throw new InvalidOperationException("Pelnozo could not verify your account. Please try again.");
                }
                // Re-reads Active after the call, so true means the identity checked out and the
                // transport still reports a session.
                return transport.Active;
            }
        }
        internal async Task<bool> EmailAvailableAsync(CancellationToken ct)
        {
            var status = await Request("api/auth/google/status", null, ct).ConfigureAwait(false);
            // Only a JSON boolean true counts; a missing key, false, or a string such as "true"
            // all give false.
            return status.TryGetValue("emailEnabled", out object enabled) && true.Equals(enabled);
        }
        internal void OpenEmailPage()
        {
            openBrowser(new Uri(Origin, "signin?method=email&client=windows"));
        }
        internal async Task VerifyEmailAsync(string address, string code, CancellationToken ct)
        {
            // Any failure throws from Request before the session check runs.
            await Request("api/auth/verify", new { email = address, code = code }, ct).ConfigureAwait(false);
            // restoring session confirms the cookie and identity.
            if (!await RestoreAsync().ConfigureAwait(false))
            {
                throw new InvalidOperationException("Your account could not be verified. Try signing in again.");
            }
        }
        internal async Task GoogleAsync(CancellationToken ct)
        {
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                using (var callback = new AccountCallback())
                {
                    // The outer token can still cancel sooner; this only caps the whole Google
                    // flow at ten minutes.
                    cancellation.CancelAfter(TimeSpan.FromMinutes(10));
                    var verifier = new byte[32];
                    using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(verifier); }
                    // The 32 random bytes become the secret verifier; only its SHA-256 hash (the
                    // challenge) is sent at start, and the verifier itself is sent only in the
                    // exchange.
                    string codeVerifier = Base64Url(verifier), challenge = "";
                    using (var sha = SHA256.Create()) { challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier))); }
                    var started = await Request("api/auth/google/desktop-start", new { challenge = challenge, port = callback.Port }, cancellation.Token).ConfigureAwait(false);
                    var id = started.TryGetValue("id", out object value) ? value as string : null;
                    var authorize = started.TryGetValue("authorizeUrl", out object url) ? url as string : null;
                    // Accept the handoff only if it points back to this account origin.
                    if (!HandoffToken.IsMatch(id ?? "")
                        || authorize != new Uri(Origin, "api/auth/google/start?desktop=" + id).AbsoluteUri)
                    {
                        throw new InvalidOperationException("Pelnozo returned an invalid sign-in address. Please try again.");
                    }
                    // Checked again before opening the browser so a flow cancelled during the
                    // start call shows nothing to the user.
                    cancellation.Token.ThrowIfCancellationRequested();
                    openBrowser(new Uri(authorize));
                    // Waits on the callback's port, the same one sent at start, until it yields a
                    // code or the linked token cancels.
                    var code = await callback.Receive(cancellation.Token).ConfigureAwait(false);
                    await Request("api/auth/google/desktop-exchange", new { id = id, verifier = codeVerifier, code = code }, cancellation.Token).ConfigureAwait(false);
                    if (!await RestoreAsync().ConfigureAwait(false))
                    {
                        throw new InvalidOperationException("Your account could not be verified. Try signing in again.");
                    }
                }
            }
        }
        internal static string Base64Url(byte[] value)
        {
            // Standard Base64 made URL-safe: for bytes FB FF, "+/8=" becomes "+/8" and then "-_8".
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        public async Task SignOutAsync()
        {
            try
            {
                if (transport.Active)
                {
                    // The empty object makes Request POST "{}", and no token is passed, so only
                    // the 30-second timeout limits this call.
                    await Request("api/auth/logout", new { }, CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                // Revoke locally even if the server request fails.
                transport.Forget();
            }
        }
        /// <summary>
        /// HttpClient built from a handler disposes that handler by default, so the transport goes
        /// with it.
        /// </summary>
        public void Dispose() { Http.Dispose(); }
        private static void OpenInBrowser(Uri uri)
        {
            // Shell execution lets the operating system open the URL in the default browser.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
