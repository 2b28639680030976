/*
 * Runs a live-stream reading session in its own WebView2 window, and separately shows one bundled
 * local page in a restricted WebView2 panel. Run builds a session, shows its form and creates a
 * per-platform environment. Attach then wires the navigation, message and failure handlers and
 * opens the room; Run's task ends when the form closes or a browser process exits. The injected
 * script posts JSON strings, and Decode turns each one into a Comment, dropping repeated ids
 * through the seen set and the order queue. OpenAssetDialog maps a folder to a virtual host,
 * cancels every navigation except the one page, and answers most other requests with an empty 403.
 * Both paths call SetLoader before creating an environment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CylaVik.Reader
{
    /// <summary>
    /// One instance per connection; apart from the static loaderSet flag, no state is shared
    /// between sessions.
    /// </summary>
    sealed class BrowserLiveSession
    {
        readonly Uri live;
        readonly LivePlatform platform;
        readonly Action<string> state;
        readonly Action<Comment> receive;
        readonly CancellationToken token;
        readonly Form window;
        readonly WebView2 view;
        readonly Label hint;
        readonly string install;
        /// <summary>
        /// Together with seen this keeps at most 2048 recent message ids: seen answers duplicate
        /// checks and order remembers arrival order so the oldest id can be evicted.
        /// </summary>
        readonly Queue<string> order = new Queue<string>();
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Completed with a result when the form closes, or with an exception when a browser
        /// process exits; Run awaits it to keep the session alive.
        /// </summary>
        readonly TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>();
        /// <summary>
        /// Static, so the loader folder is handed to WebView2 once per process for both sessions
        /// and asset dialogs; it is a plain flag with no lock.
        /// </summary>
        static bool loaderSet;
        /// <summary>
        /// Id of the latest allowed top-level navigation; NavigationCompleted ignores completions
        /// carrying any other id.
        /// </summary>
        ulong navigation;
        /// <summary>
        /// loading is true from an allowed NavigationStarting until its matching completion, and
        /// messages and same-document source changes are ignored meanwhile; closed is set only by
        /// FormClosed.
        /// </summary>
        bool loading, closed;

        BrowserLiveSession(Uri live, Action<string> state, Action<Comment> receive, CancellationToken token)
        {
            this.live = live; this.state = state; this.receive = receive; this.token = token;
            platform = LivePlatform.ForRoom(live);
            // Room path normalized the way the script checks location.pathname, trailing slash
            // removed and lower-cased: for example /Abc/ becomes /abc. It is then JSON-encoded so
            // it can sit in the script as a string literal.
            string path = Json.Codec().Serialize(live.AbsolutePath.TrimEnd('/').ToLowerInvariant());
            // The shared emote script followed by the platform-specific page script, both read as
            // UTF-8 from embedded resources.
            string js = System.Text.Encoding.UTF8.GetString(BrowserLiveWindow.Embedded("reader.chat-emotes.js")) + "\n" +
                System.Text.Encoding.UTF8.GetString(BrowserLiveWindow.Embedded("reader." + platform.Id + "-page.js"));
            // The guard runs the scripts only in the top frame, at the platform's https origin and
            // on exactly this room's path; any other page does nothing with it.
            install = "(function(){if(window.top===window && location.origin===" +
                Json.Codec().Serialize("https://" + platform.Host) +
                " && location.pathname.replace(/\\/$/,'').toLowerCase()===" + path
                + "){" + js + "\n}})();";
            window = new Form {
                Text = platform.Name + " 配信接続",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(900, 640),
                MinimumSize = new Size(480, 330),
                AutoScaleMode = AutoScaleMode.Dpi
            };
            TableLayoutPanel panel = new TableLayoutPanel {
                Dock = DockStyle.Top, Height = 46, ColumnCount = 2,
                RowCount = 1, Padding = new Padding(5)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            hint = new Label { Text = "ブラウザの準備中…", Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft };
            Button reload = new Button { Text = "配信ページを開き直す", AutoSize = true, Dock = DockStyle.Fill };
            view = new WebView2 { Dock = DockStyle.Fill };
            // Re-navigates to the room; it does nothing until the CoreWebView2 exists, because
            // Attach only runs after initialization.
            reload.Click += delegate { if (view.CoreWebView2 != null) view.CoreWebView2.Navigate(live.AbsoluteUri); };
            panel.Controls.Add(hint, 0, 0);
            panel.Controls.Add(reload, 1, 0);
            // The fill-docked view is added before the top-docked panel so the panel claims its
            // strip first and the view takes the rest.
            window.Controls.Add(view);
            window.Controls.Add(panel);
            // Closing the form, whether by the user or through Close, is what ends the session: it
            // marks it stopped and lets Run's await return.
            window.FormClosed += delegate { closed = true; ended.TrySetResult(true); };
        }

        /// <summary>
        /// The caller must be on the UI thread with a non-null SynchronizationContext, because the
        /// cancel callback posts Close back to that context.
        /// </summary>
        internal static async Task Run(Form owner, Uri live, string profileDir, string loader, Action<string> state,
            Action<Comment> receive, CancellationToken token)
        {
            BrowserLiveSession session = new BrowserLiveSession(live, state, receive, token);
            try
            {
                token.ThrowIfCancellationRequested();
                session.window.Show(owner);
                SynchronizationContext ui = SynchronizationContext.Current;
                Action closeOnCancel = delegate { ui.Post(delegate { session.Close(); }, null); };
                CancellationTokenRegistration cancel = token.Register(closeOnCancel);
                try
                {
                    // Must run before CreateAsync, since the loader folder only affects
                    // environments created afterwards.
                    SetLoader(loader);
                    // Each platform gets its own user data folder under profileDir, so its logins
                    // stay apart from other platforms and from the asset dialog.
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null,
                        Path.Combine(profileDir, session.platform.Id + "-live-browser"));
                    // Each await may resume after the window closed or the token was cancelled;
                    // checking Stopped keeps the code from using a view whose form is gone.
                    if (!session.Stopped)
                    {
                        await session.view.EnsureCoreWebView2Async(env);
                        if (!session.Stopped)
                        {
                            session.Attach();
                            // Waits until the form closes; an exception set by ProcessFailed is
                            // rethrown from this await.
                            await session.ended.Task;
                        }
                    }
                }
                catch (WebView2RuntimeNotFoundException error)
                {
                    // A missing runtime becomes a user-facing message only while the session is
                    // still open; after a stop it is ignored.
                    if (!session.Stopped) throw new InvalidOperationException(
                        "Microsoft Edge WebView2 ランタイムをインストールしてから、もう一度接続してください。", error);
                }
                catch (Exception) { if (!session.closed && !token.IsCancellationRequested) throw; }
                finally { cancel.Dispose(); }
            }
            finally { session.Close(); session.window.Dispose(); }
        }

        internal static void SetLoader(string loader)
        {
            if (!loaderSet)
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(loader);
                loaderSet = true;
            }
        }

        internal static async Task OpenAssetDialog(Form dialog, string directory, string relativePath, string profileDir,
            string preload, Action<string, Action<string>> onMessage, string loader)
        {
            Uri page = new Uri("https://reader-assets.invalid/" + relativePath);
            WebView2 local;
            // A dialog that is already disposed or disposing gets nothing added to it.
            if (dialog.IsDisposed || dialog.Disposing) return;
            SetLoader(loader);
            local = new WebView2 { Dock = DockStyle.Fill };
            dialog.Controls.Add(local);
            local.BringToFront();
            try
            {
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(profileDir, "local-display-browser"));
                // The dialog can be closed during either await, so it is rechecked before touching
                // the control.
                if (dialog.IsDisposed || local.IsDisposed) return;
                await local.EnsureCoreWebView2Async(env);
                if (dialog.IsDisposed || local.IsDisposed) return;
                CoreWebView2 core = local.CoreWebView2;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                // Web messages are enabled only when a handler exists to receive them.
                core.Settings.IsWebMessageEnabled = onMessage != null;
                core.Settings.IsStatusBarEnabled = false;
                core.SetVirtualHostNameToFolderMapping("reader-assets.invalid", directory,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                // Exact ordinal match against the one allowed page; a different query or fragment
                // counts as another address.
                Func<string, bool> document = delegate(string address) {
                    return string.Equals(page.AbsoluteUri, address, StringComparison.Ordinal);
                };
                // Counts allowed top-level navigations so a reply posts only if no navigation
                // started since its request, keeping reloaded documents from getting stale
                // answers.
                long generation = 0;
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    // Links or scripts that leave the page are cancelled, and a cancelled
                    // navigation does not advance generation.
                    if (!document(e.Uri)) { e.Cancel = true; return; }
                    generation++;
                };
                // No subframe may navigate at all.
                core.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    e.Cancel = true;
                };
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) {
                    e.Handled = true;
                };
                core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) {
                    e.Cancel = true;
                };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
                    e.State = CoreWebView2PermissionState.Deny;
                };
                // Every request from every source reaches the handler below, which then allows it,
                // strips it or answers it itself.
                core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                core.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
                    Uri requested;
                    // Files under the virtual host pass through unchanged.
                    if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out requested)
                        && BrowserLiveWindow.IsHttps(requested)
                        && string.Equals(requested.Host, "reader-assets.invalid", StringComparison.OrdinalIgnoreCase))
                    {
                        return; // ローカルの静的ファイルは許可
                    }
                    // Inline data URLs and blobs from the asset origin are allowed, but only as
                    // images or media.
                    if ((e.ResourceContext == CoreWebView2WebResourceContext.Image
                            || e.ResourceContext == CoreWebView2WebResourceContext.Media) &&
                        (e.Request.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                         e.Request.Uri.StartsWith("blob:https://reader-assets.invalid/", StringComparison.OrdinalIgnoreCase))) return;
                    // Remote image GETs pass when SuikaLogState.ImageUrl returns a non-empty value
                    // for the address; cookies, authorization and referrer are removed first.
                    if (e.ResourceContext == CoreWebView2WebResourceContext.Image
                        && e.Request.Method == "GET"
                        && !string.IsNullOrEmpty(SuikaLogState.ImageUrl(e.Request.Uri)))
                    {
                        e.Request.Headers.RemoveHeader("Cookie");
                        e.Request.Headers.RemoveHeader("Authorization");
                        e.Request.Headers.RemoveHeader("Referer");
                        return;
                    }
                    // Every other request gets an empty 403 and never leaves the process.
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(), 403, "Forbidden", "");
                };
                if (onMessage != null)
                {
                    core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
                        // Messages are accepted only when both the sender frame and the current
                        // top document are the allowed page.
                        if (dialog.IsDisposed || local.IsDisposed || !document(e.Source) || !document(core.Source)) return;
                        string input;
                        try { input = e.TryGetWebMessageAsString(); }
                        catch (ArgumentException) { return; }
                        // The comment log page may send up to 12582912 characters and every other
                        // page 131072; a longer or null message is dropped and gets no reply.
                        int maximum = relativePath == "desktop/comment-log.html" ? 12582912 : 131072;
                        if (input == null || input.Length > maximum) return;
                        long requestGeneration = generation;
                        // reply can be called from any thread. It marshals to the control's
                        // thread, and if BeginInvoke throws InvalidOperationException the reply is
                        // discarded.
                        Action<string> reply = delegate(string text) {
                            if (text == null || dialog.IsDisposed || local.IsDisposed) return;
                            Action post = delegate {
                                if (!dialog.IsDisposed && !local.IsDisposed
                                    && generation == requestGeneration && document(core.Source)) { core.PostWebMessageAsString(text); }
                            };
                            if (local.InvokeRequired)
                            {
                                try { local.BeginInvoke(post); }
                                catch (InvalidOperationException) { }
                            }
                            else post();
                        };
                        onMessage(input, reply);
                    };
                }
                // The preload carries the same top-frame and exact-address guard, so it runs
                // before page scripts only on the allowed page.
                if (!string.IsNullOrWhiteSpace(preload))
                {
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(
                        "if(window.top===window && location.href===" +
                        Json.Codec().Serialize(page.AbsoluteUri) +
                        "){\n" + preload + "\n}");
                }
                // Navigation comes last so every handler above already filters the very first
                // load.
                if (!dialog.IsDisposed && !local.IsDisposed) core.Navigate(page.AbsoluteUri);
            }
            catch (Exception error)
            {
                // A failure after the dialog closed is silent; otherwise the half-built view is
                // removed before rethrowing.
                if (dialog.IsDisposed || dialog.Disposing || local.IsDisposed) return;
                local.Dispose();
                if (error is WebView2RuntimeNotFoundException)
                {
                    throw new InvalidOperationException("Microsoft Edge WebView2 ランタイムをインストールしてください。", error);
                }
                throw;
            }
        }

        bool Stopped => closed || token.IsCancellationRequested;

        /// <summary>
        /// The guard avoids a second Close after FormClosed has already set closed.
        /// </summary>
        void Close()
        {
            if (!window.IsDisposed && !closed) window.Close();
        }

        /// <summary>
        /// Updates both the caller's callback and the hint label, and goes silent once stopped.
        /// </summary>
        void Status(string message)
        {
            if (Stopped) return;
            state(message);
            hint.Text = message;
        }

        void Attach()
        {
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // The page stays muted because it is only read for comments.
            core.IsMuted = true;
            // ポップアウト等の新規ウィンドウは、読み取り可能なURLだけWebView2内で開く。
            core.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) {
                // Marking the request handled stops any separate window; allowed URLs reuse this
                // view and others are dropped.
                e.Handled = true;
                if (AllowedNavigation(e.Uri)) core.Navigate(e.Uri);
            };
            core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e) {
                e.State = CoreWebView2PermissionState.Deny;
            };
            core.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs e) {
                e.Cancel = true;
            };
            core.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs e) {
                if (!AllowedNavigation(e.Uri))
                {
                    e.Cancel = true;
                    return;
                }
                loading = true;
                // Remembering the id lets a later completion from an overlapping navigation be
                // told apart and ignored.
                navigation = e.NavigationId;
                // Shows a loading message for the room and otherwise asks the user to act in the
                // page, such as logging in.
                Status(BrowserLiveWindow.IsRoom(live, e.Uri)
                    ? platform.Name + " 配信ページを読み込み中…" : platform.Name + "の画面で操作してください。");
            };
            core.SourceChanged += async delegate(object sender, CoreWebView2SourceChangedEventArgs e) {
                // Only same-document URL changes that land in the room, while no navigation is
                // loading, reinstall the observer here; new documents wait for
                // NavigationCompleted.
                if (loading || e.IsNewDocument || !BrowserLiveWindow.IsRoom(live, core.Source)) return;
                await InstallObserver();
            };
            core.NavigationCompleted += async delegate(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                // Completions of superseded navigations are ignored so they cannot clear loading
                // for the current one.
                if (Stopped || e.NavigationId != navigation) return;
                loading = false;
                if (!e.IsSuccess)
                {
                    Status("配信ページを読み込めません。「配信ページを開き直す」で再試行してください。");
                    return;
                }
                if (BrowserLiveWindow.IsRoom(live, core.Source)) await InstallObserver();
                else Status("ログインなどの操作後、「配信ページを開き直す」を押してください。");
            };
            core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
                // Messages count only from the room page, with both sender and current source
                // checked, and never while a new document is loading.
                if (Stopped || loading || !BrowserLiveWindow.IsRoom(live, e.Source) || !BrowserLiveWindow.IsRoom(live, core.Source)) return;
                string input;
                try { input = e.TryGetWebMessageAsString(); }
                catch (ArgumentException) { return; }
                // Messages over 196608 characters are dropped before parsing.
                if (input == null || input.Length > 196608) return;
                Comment comment = Decode(input);
                if (comment != null) receive(comment);
            };
            // Only browser or renderer exits end the session, and the exception surfaces from
            // Run's await.
            core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e) {
                if (!Stopped && (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                    || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited))
                {
                    ended.TrySetException(new InvalidOperationException(platform.Name + "の配信ウィンドウが終了しました。もう一度接続してください。"));
                }
            };
            // The first navigation is issued after all handlers are attached, so it passes through
            // the same checks.
            core.Navigate(live.AbsoluteUri);
        }

        /// <summary>
        /// Unparsable addresses are refused; the rest is decided by platform.AllowsNavigation.
        /// </summary>
        bool AllowedNavigation(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && platform.AllowsNavigation(uri);
        }

        /// <summary>
        /// The install script is idempotent per page only as far as its own code makes it; this
        /// method just runs it and reports. Status is updated only if the view is still on the room
        /// after the await, and script failures become a retry hint.
        /// </summary>
        async Task InstallObserver()
        {
            try
            {
                await view.CoreWebView2.ExecuteScriptAsync(install);
                if (!Stopped && !loading && BrowserLiveWindow.IsRoom(live, view.CoreWebView2.Source))
                {
                    Status((platform == LivePlatform.TikTok ? "TikTok LIVE" : platform.Name)
                        + " ページを表示中。コメント欄を開いたままにしてください。");
                }
            }
            catch (Exception)
            {
                if (!Stopped) Status("コメント欄を確認できません。配信ページを開き直してください。");
            }
        }

        /// <summary>
        /// Returns null for malformed JSON, a disallowed kind, blank text or a repeated id;
        /// otherwise a Comment with every field length-limited.
        /// </summary>
        Comment Decode(string input)
        {
            Dictionary<string, object> data;
            try { data = Json.Map(Json.Codec().DeserializeObject(input)); }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
            string liveKind = Json.Get(data, "kind") as string;
            // chat is accepted for every platform, while gift and pin only for
            // LivePlatform.TikTok; an unknown kind such as like is always dropped.
            if (liveKind != "chat" && (platform != LivePlatform.TikTok || (liveKind != "gift" && liveKind != "pin"))) return null;
            string text = Json.Get(data, "text") as string;
            if (string.IsNullOrWhiteSpace(text)) return null;
            string id = Json.Limit(Json.Text(Json.Get(data, "id")), 255);
            // Only ids starting with msg: or gift: are deduplicated; pins and ids with other
            // prefixes are passed through every time they arrive.
            if (liveKind != "pin" && (id.StartsWith("msg:", StringComparison.Ordinal)
                || id.StartsWith("gift:", StringComparison.Ordinal)))
            {
                if (!seen.Add(id)) return null;
                order.Enqueue(id);
                // When the 2049th id arrives, the oldest leaves seen, so a repeat older than 2048
                // newer ids is accepted again.
                if (order.Count > 2048) seen.Remove(order.Dequeue());
            }
            text = Json.Limit(text, 500);
            // Gift fields stay null for non-gift kinds; the room gets an @ prefix for
            // LivePlatform.TikTok.
            return new Comment {
                LiveKind = liveKind, Text = text,
                Stamps = EmoteText.ParsePacket(text, Json.Get(data, "stamps"), platform.Name),
                Name = Json.Limit(Json.Text(Json.Get(data, "name"), "匿名"), 100),
                Room = (platform == LivePlatform.TikTok ? "@" : "") + platform.RoomId(live),
                Source = platform.Name, Id = id,
                ListenerId = Json.Limit(Json.Text(Json.Get(data, "listenerId")), 200),
                AvatarUrl = SuikaLogState.ImageUrl(Json.Get(data, "avatarUrl") as string),
                GiftName = liveKind == "gift" ? Json.Limit(Json.Text(Json.Get(data, "giftName")), 160) : null,
                GiftImageUrl = liveKind == "gift" ? SuikaLogState.ImageUrl(Json.Get(data, "giftImageUrl") as string) : null,
                GiftQuantity = liveKind == "gift" ? IntegerField(data, "count", 1) : null,
                GiftUnitCoins = liveKind == "gift" ? IntegerField(data, "unitCoins", 0) : null
            };
        }
        /// <summary>
        /// Returns the value only if it is a boxed int at least minimum: a count of 0 with minimum
        /// 1 gives null, as does a value of any other type.
        /// </summary>
        static int? IntegerField(Dictionary<string, object> data, string field, int minimum)
        {
            object value = Json.Get(data, field);
            return value is int && (int)value >= minimum ? (int?)value : null;
        }
    }
}
