/*
 * Hosts an in-private WebView2 in the given panel, opens the registration address and lets only
 * pages on that address's origin through. Show creates the environment under the profile folder,
 * applies settings and handlers, registers a page-trimming script, and then navigates. A
 * cancellation check follows each await, so a cancelled caller stops before the next setup step.
 * The navigation handler shares an authenticating flag, which lets it send a post-sign-in redirect
 * back to the registration page. Problems reach the caller through the notice callback rather than
 * as exceptions.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CylaVik.Reader {
    internal static class SerialRegistrationView {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static async Task Show(Panel parent, string profile, string loader, Uri registration, CancellationToken cancel, Action<string> notice) {
            BrowserLiveSession.SetLoader(loader);
            var browser = new WebView2 { Dock = DockStyle.Fill, AccessibleName = "CYLAVIK シリアルコード入力" };
            parent.Controls.Add(browser);
            // The user data folder sits under the given profile, so this browser's data is kept
            // apart from any other WebView2 data stored under that profile.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "reader-serial-browser"), null);
            cancel.ThrowIfCancellationRequested();
            var options = env.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await browser.EnsureCoreWebView2Async(env, options);
            var core = browser.CoreWebView2;
            cancel.ThrowIfCancellationRequested();
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
                e.State = CoreWebView2PermissionState.Deny;
            };
            core.LaunchingExternalUriScheme += delegate(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
            // Every frame navigation is cancelled, so iframes never load a document.
            core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; };
            string origin = registration.GetLeftPart(UriPartial.Authority);
            Func<string, Uri> trusted = delegate(string address) {
                Uri u;
                return !Uri.TryCreate(address, UriKind.Absolute, out u) || u.UserInfo.Length > 0
                    || !string.Equals(u.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : u;
            };
            // Every new-window request is suppressed. Only a user-clicked link to the bare /login
            // path on the same origin is reopened here, and BeginInvoke makes Navigate run after
            // this event returns.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                e.Handled = true;
                var target = trusted(e.Uri);
                if (e.IsUserInitiated && target != null && target.AbsolutePath == "/login" && target.Query.Length == 0) {
                    browser.BeginInvoke(new Action(delegate {
                        if (!cancel.IsCancellationRequested && !browser.IsDisposed) core.Navigate(target.AbsoluteUri);
                    }));
                }
            };
            // Set when any sign-in page starts. It is cleared when a serial page is reached or
            // after one post-sign-in redirect is diverted.
            bool authenticating = false;
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                var current = trusted(e.Uri);
                if (current == null) {
                    e.Cancel = true;
                    return;
                }
                string path = current.AbsolutePath;
                if (path == "/login" || path == "/register" || path == "/change-password" || path == "/forgot-password") {
                    authenticating = true;
                    return;
                }
                // A redirect to an account page after sign-in is cancelled, and the registration
                // address is loaded instead, so the user comes back to code entry.
                if (authenticating && e.IsRedirected && (path == "/dashboard" || path == "/admin"
                    || path == "/compensations" || path == "/minecraft-profile")) {
                    e.Cancel = true;
                    authenticating = false;
                    browser.BeginInvoke(new Action(delegate {
                        if (!cancel.IsCancellationRequested && !browser.IsDisposed)
                            core.Navigate(registration.AbsoluteUri);
                    }));
                    return;
                }
                // Serial pages pass only with the registration's own query or no query; if the
                // registration ends in ?id=5, then ?id=5 passes and ?id=6 does not.
                if ((path == "/comment-reader/serial" || path == "/comment-reader/connect")
                    && (current.Query == registration.Query || current.Query.Length == 0)) {
                    authenticating = false;
                    return;
                }
                // Any other same-origin path is blocked.
                e.Cancel = true;
            };
            // The "*" filter makes every request raise WebResourceRequested. A cross-origin
            // request gets an empty 403, so scripts, images and fetches from other hosts never
            // load.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
                if (trusted(e.Request.Uri) == null)
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(), 403, "Forbidden", "");
            };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                // Reports only failures with no HTTP status, where no response arrived; cancelled
                // navigations are skipped.
                if (!cancel.IsCancellationRequested && !e.IsSuccess && e.HttpStatusCode == 0
                    && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    notice("H3LIVEに接続できませんでした。通信状態を確認してもう一度お試しください。");
            };
            core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) {
                if (!cancel.IsCancellationRequested) notice("登録画面が停止しました。もう一度お試しください。");
            };
            // Runs once per document on DOMContentLoaded. It makes the sign-in link open in this
            // view, removes the top-level navbar and footer, and reduces the main padding.
            const string script =
                "document.addEventListener('DOMContentLoaded',function(){" +
                "var login=document.querySelector(\"a[href='/login'][target='_blank']\");" +
                "if(login)login.target='_self';" +
                "document.querySelectorAll('body>nav.navbar,body>footer').forEach(function(el){el.remove()});" +
                "var main=document.querySelector('body>main.container');" +
                "if(main){main.classList.remove('py-5');main.classList.add('py-3')}},{once:true});";
            await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
            cancel.ThrowIfCancellationRequested();
            // Navigation starts only after the script is registered, so the first page also gets
            // it.
            core.Navigate(registration.AbsoluteUri);
        }
    }
}
