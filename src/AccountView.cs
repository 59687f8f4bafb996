/*
 * Builds the sign-in screen from the embedded Account.xaml resource and connects its buttons to
 * the session. Google sign-in and email-code verification both go through SignInAsync, which
 * disables both sign-in buttons, shows a status line and raises SignedIn only when the session
 * call finishes without throwing. RequestCode calls OpenEmailPage directly, outside that busy
 * handling. One cancellation source is shared by every session call, and Dispose cancels it, so
 * pending calls end when the view goes away.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Pelnozo.Studio {
    /// <summary>
    /// The sign-in screen that Workspace puts into AccountHost. It raises SignedIn once the
    /// session holds a verified sign-in; the portal judges the address and code.
    /// </summary>
    internal sealed class AccountView : UserControl, IDisposable {
        readonly AccountSession session;
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        public event EventHandler SignedIn;

        public AccountView(AccountSession session) {
            this.session = session;
            // The loaded XAML becomes Content, and Get looks named elements up inside it, so this
            // line must run before any Get call.
            using(var xaml = typeof(AccountView).Assembly.GetManifestResourceStream("Account.xaml")) Content = XamlReader.Load(xaml);
            Get<Button>("GoogleSignIn").Click += async (_, __) => await SignInAsync("Finish signing in with Google in your browser…", () => session.GoogleAsync(cancellation.Token));
            Get<Button>("RequestCode").Click += (_, __) => session.OpenEmailPage();
            Get<Button>("EmailSignIn").Click += async (_, __) => await SignInAsync("Signing in…", () => session.VerifyEmailAsync(
                Get<TextBox>("EmailAddress").Text.Trim(), Get<TextBox>("EmailCode").Text.Trim(), cancellation.Token));
            // Started without await; its own catch keeps a failed check from escaping an async
            // void method.
            OfferEmailAsync();
        }
        T Get<T>(string name) where T : class {
            return (T)((FrameworkElement)Content).FindName(name);
        }
        /// <summary>
        /// The email part stays hidden unless the portal says it offers email sign-in; a failed
        /// check leaves it hidden.
        /// </summary>
        async void OfferEmailAsync() {
            try {
                if (await session.EmailAvailableAsync(cancellation.Token)) Get<UIElement>("EmailPart").Visibility = Visibility.Visible;
            } catch (Exception) {}
        }
        async Task SignInAsync(string status, Func<Task> signIn) {
            Busy(true, status);
            try {
                await signIn();
            } catch (Exception error) {
                Busy(false, error is HttpRequestException ? "Connection interrupted. Check your connection and retry."
                    : error is OperationCanceledException ? "Sign-in was cancelled or timed out. Please try again." : error.Message);
                return;
            }
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        void Busy(bool busy, string status) {
            Get<Button>("GoogleSignIn").IsEnabled = Get<Button>("EmailSignIn").IsEnabled = !busy;
            Get<TextBlock>("AccountStatus").Text = status;
        }
        public void Dispose() { cancellation.Cancel(); }
    }
}
