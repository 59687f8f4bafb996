using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Pelnozo.Studio {
internal sealed class AccountCallback : IDisposable {
	private readonly TcpListener listener;
	/// <summary>
	/// The listener binds port 0, so this reads the port the OS assigned.
	/// </summary>
	public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
	public AccountCallback() {
		listener = new TcpListener(IPAddress.Loopback, 0);
		listener.ExclusiveAddressUse = true;
		listener.Start(4);
	}
	public void Dispose() {
		listener.Stop();
	}
	public async Task<string> Receive(CancellationToken ct) {
		string expected = "127.0.0.1:" + Port;
		// Cancelling stops the listener, so a pending accept throws, and the catches turn that
		// into OperationCanceledException.
		using (ct.Register(listener.Stop)) {
			for (;;) {
				ct.ThrowIfCancellationRequested();
				TcpClient client;
				try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
				catch (SocketException) { ct.ThrowIfCancellationRequested(); throw; }
				catch (ObjectDisposedException) { ct.ThrowIfCancellationRequested(); throw; }
				using (client) using (var peer = CancellationTokenSource.CreateLinkedTokenSource(ct)) using (peer.Token.Register(client.Close)) {
					// Each connection gets three seconds; the linked token then closes the client,
					// which aborts a stalled read or write.
					peer.CancelAfter(TimeSpan.FromSeconds(3));
					try {
						var stream = client.GetStream();
						byte[] buffer = new byte[8192];
						int length = 0;
						string headers = "";
						// Reads only up to the blank line after the headers, 8192 bytes, or end of
						// stream; any body is ignored.
						while (length < buffer.Length && !headers.Contains("\r\n\r\n")) {
							int read = await stream.ReadAsync(buffer, length, buffer.Length - length).ConfigureAwait(false);
							if (read == 0) break;
							length += read;
							headers = Encoding.ASCII.GetString(buffer, 0, length);
						}
						string code = CallbackCode(headers, expected);
						string body = code == null ? "This address is for Pelnozo sign-in." : "You can return to Pelnozo Studio Workspace to finish signing in.";
						// Content-Length uses body.Length, which equals the byte count only
						// because both bodies are ASCII.
						byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + (code == null ? "400 Bad Request" : "200 OK") + "\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; frame-ancestors 'none'\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
						await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
						// A bad request gets a 400 and the loop waits for the next connection.
						if (code != null) return code;
					} catch (IOException) { ct.ThrowIfCancellationRequested(); }
					catch (ObjectDisposedException) { ct.ThrowIfCancellationRequested(); }
					catch (SocketException) { ct.ThrowIfCancellationRequested(); }
				}
			}
		}
	}
	private static string CallbackCode(string headers, string expectedHost) {
		int end = headers.IndexOf("\r\n\r\n", StringComparison.Ordinal);
		if (end < 0) return null;
		var lines = headers.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
		// The request line must be exactly a GET of /complete whose only query value is a
		// 43-character code from the letters, digits, '_' and '-'.
		Match request = Regex.Match(lines[0], @"\AGET /complete\?code=([A-Za-z0-9_-]{43}) HTTP/1\.[01]\z");
		if (!request.Success) return null;
		bool seenHost = false;
		for (int i = 1; i < lines.Length; i++) {
			if (lines[i].StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) {
				// A second Host header, or one that differs from the expected value, rejects the
				// request.
				if (seenHost || lines[i].Substring(5).Trim() != expectedHost) return null;
				seenHost = true;
			}
		}
		// A request with no Host header is also rejected.
		return seenHost ? request.Groups[1].Value : null;
	}
}

internal sealed class AccountTransport : DelegatingHandler {
	private const string CookieName = "__Host-exd_session";
	private readonly object gate = new object();
	private readonly string path;
	private string token;
	private DateTime expires;
	/// <summary>
	/// Forget bumps this count, so a reply to a request sent before a Forget cannot restore or
	/// clear the newer state.
	/// </summary>
	private long generation;
	internal AccountTransport(HttpMessageHandler network, string path) : base(network) {
		this.path = path;
		if (!File.Exists(path)) return;
		try {
			// The saved form is the expiry in UTC ticks, a newline, then the token.
			string[] saved = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)).Split('\n');
			DateTime savedExpires = new DateTime(long.Parse(saved[0], CultureInfo.InvariantCulture), DateTimeKind.Utc);
			if (saved.Length == 2 && ValidToken(saved[1]) && savedExpires > DateTime.UtcNow) {
				expires = savedExpires;
				token = saved[1];
				return;
			}
		} catch (CryptographicException) {
		} catch (FormatException) {
		} catch (ArgumentOutOfRangeException) {
		} catch (OverflowException) {
		}
		// A file that cannot be decrypted or parsed, or holds an expired or malformed token, is
		// deleted.
		Forget();
	}
	private static bool ValidToken(string value) {
		return Regex.IsMatch(value ?? "", @"\A[A-Za-z0-9._-]{1,8192}\z");
	}
	internal bool Active { get { lock (gate) return token != null && expires > DateTime.UtcNow; } }
	internal void Forget() {
		lock (gate) {
			generation++;
			token = null;
			expires = DateTime.MinValue;
			if (File.Exists(path)) File.Delete(path);
		}
	}
	private void ReceiveCookie(string header) {
		string[] parts = header.Split(';').Select(p => p.Trim()).ToArray();
		// Set-Cookie headers for other cookies are ignored.
		if (!parts[0].StartsWith(CookieName + "=", StringComparison.Ordinal)) return;
		if (!parts.Contains("Secure", StringComparer.OrdinalIgnoreCase) || !parts.Contains("HttpOnly", StringComparer.OrdinalIgnoreCase) || !parts.Contains("Path=/", StringComparer.OrdinalIgnoreCase) || parts.Any(p => p.StartsWith("Domain=", StringComparison.OrdinalIgnoreCase))) return;
		string value = parts[0].Substring(CookieName.Length + 1);
		string maxAge = parts.FirstOrDefault(p => p.StartsWith("Max-Age=", StringComparison.OrdinalIgnoreCase));
		int seconds;
		// A cookie without a numeric Max-Age is ignored, even if it has Expires.
		if (maxAge == null || !int.TryParse(maxAge.Substring(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)) return;
		// A Max-Age of zero or less, or an empty value, ends the session.
		if (seconds <= 0 || value.Length == 0) { Forget(); return; }
		if (!ValidToken(value)) return;
		DateTime savedExpires = DateTime.UtcNow.AddSeconds(seconds);
		byte[] stored = ProtectedData.Protect(Encoding.UTF8.GetBytes(savedExpires.Ticks.ToString(CultureInfo.InvariantCulture) + "\n" + value), null, DataProtectionScope.CurrentUser);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// Writes to a unique temp file and then swaps it in, so the saved file is never
		// half-written; finally removes the temp file if it remains.
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			File.WriteAllBytes(temp, stored);
			if (File.Exists(path)) File.Replace(temp, path, null);
			else File.Move(temp, path);
		} finally { File.Delete(temp); }
		// Memory is updated only after the file write has succeeded.
		token = value;
		expires = savedExpires;
	}
	protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) {
		Uri uri = req.RequestUri;
		if (!uri.IsAbsoluteUri || uri.Scheme != "https" || uri.Host != AccountSession.Origin.Host || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || !uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)) throw new InvalidOperationException("The workspace connection must use the Pelnozo portal.");
		// Any Cookie or Origin header set by the caller is dropped, so only this handler supplies
		// them.
		req.Headers.Remove("Cookie");
		req.Headers.Remove("Origin");
		if (req.Method != HttpMethod.Get && req.Method != HttpMethod.Head) req.Headers.TryAddWithoutValidation("Origin", AccountSession.Origin.GetLeftPart(UriPartial.Authority));
		long sentGeneration; string sentToken;
		// Drops an expired token before sending, and records the generation and token that went
		// out.
		lock (gate) { if (token != null && expires <= DateTime.UtcNow) Forget(); sentGeneration = generation; sentToken = token; if (sentToken != null) req.Headers.TryAddWithoutValidation("Cookie", CookieName + "=" + sentToken); }
		HttpResponseMessage response = await base.SendAsync(req, ct).ConfigureAwait(false);
		try {
			// Applies the reply only if no Forget or cookie change happened while the request was
			// in flight.
			lock (gate) if (sentGeneration == generation && token == sentToken) {
				if (response.StatusCode == HttpStatusCode.Unauthorized && sentToken != null) Forget();
				else { IEnumerable<string> cookies; if (response.Headers.TryGetValues("Set-Cookie", out cookies)) foreach (string cookie in cookies) ReceiveCookie(cookie); }
			}
			return response;
		} catch {
			response.Dispose();
			throw;
		}
	}
}
}
