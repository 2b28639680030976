/*
 * Passes a live video's chat comments to the reader while a hidden, private WebView2 chat page
 * posts packets that tie message ids and emoji tokens to platform image URLs. Listen runs the chat
 * feed and opens the view once, either on connection or on the first comment. YouTubeEmoteFeed
 * holds comments that still carry unresolved colon-style placeholders for a short timer window,
 * fills them in from packets remembered by id or by alias, and delivers them in arrival order.
 * Packets that arrive later repaint the matching rows among the last 100 delivered. The view
 * limits navigation, messages and injected script to the one chat room and reports failure so the
 * feed stops holding comments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CylaVik.Reader {
    // Reads the YouTube chat and, once connected, opens a hidden chat page whose element events supply
    // the emoji images that the plain chat messages lack.
    internal static class YouTubeEmoteChat {
        /// <summary>
        /// Both the connected state and the first comment call open, and attempted makes sure it
        /// runs at most once, even if that run threw. CanCollect stays false unless a view was
        /// created, so Add delivers at once when there is no packet source. After the chat loop
        /// ends, Flush releases anything still held. The view is disposed in finally on
        /// cancellation or error, and the feed's using then disposes its timer.
        /// </summary>
        internal static async Task Listen(Form owner, string profile, HttpClient http, string video, string access,
                string slotId, Action<string> state, Action<Comment> receive, CancellationToken token,
                Action<Comment> repaint = null) {
            IDisposable view = null;
            bool attempted = false;
            using (var feed = new YouTubeEmoteFeed(video, receive, repaint, token)) {
                Action open = delegate() {
                    if (attempted || token.IsCancellationRequested) return;
                    attempted = true;
                    try {
                        string directory = Path.Combine(profile, "YouTubeBrowser");
                        string loader = BrowserLiveWindow.PrepareLibraries(directory);
                        view = YouTubeEmoteView.Open(owner, directory, loader, video,
                            feed.Register, delegate() { feed.CanCollect = false; });
                        feed.CanCollect = view != null;
                    } catch (Exception) { feed.CanCollect = false; }
                };
                try {
                    await YouTubeChat.Listen(http, video, access, delegate(string value) {
                        // Opening before forwarding the state starts the view as soon as the fixed
                        // connected text is reported.
                        if (value == "YouTube 接続済み") open();
                        state(value);
                    }, delegate(Comment comment) { open(); feed.Add(comment); }, token, null, slotId);
                    feed.Flush();
                } finally {
                    if (view != null) view.Dispose();
                }
            }
        }

        internal static bool IsRoom(string address, string video) {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && BrowserLiveWindow.IsHttps(uri) &&
                uri.Host == "www.youtube.com" && uri.AbsolutePath == "/live_chat" &&
                string.Equals(HttpUtility.ParseQueryString(uri.Query)["v"], video, StringComparison.Ordinal);
        }
    }

    internal sealed class YouTubeEmoteFeed : IDisposable {
        /// <summary>
        /// Registered packets keyed by message id, capped at 256 by Put in first-insertion order.
        /// </summary>
        readonly Dictionary<string, Comment> rows = new Dictionary<string, Comment>(StringComparer.Ordinal);
        readonly Queue<string> rowOrder = new Queue<string>();
        /// <summary>
        /// Token text mapped to its stamp, or to null once the label has shown conflicting tokens;
        /// capped at 512.
        /// </summary>
        readonly Dictionary<string, Stamp> aliases = new Dictionary<string, Stamp>(StringComparer.Ordinal);
        readonly Queue<string> aliasOrder = new Queue<string>();
        /// <summary>
        /// The last 100 delivered comments, the only rows a late packet can repaint.
        /// </summary>
        readonly List<Comment> recent = new List<Comment>();
        /// <summary>
        /// Comments held in arrival order while the timer runs; once anything is pending, every
        /// later comment queues behind it so order is kept.
        /// </summary>
        readonly Queue<Comment> pending = new Queue<Comment>();
        readonly string video;
        readonly Action<Comment> receive;
        readonly Action<Comment> repaint;
        readonly CancellationToken token;
        // A packet can follow its chat message by a frame. Collect the tiny window in which substitutions are
        // known.
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
        internal bool CanCollect;

        internal YouTubeEmoteFeed(string video, Action<Comment> receive, Action<Comment> repaint, CancellationToken token) {
            this.video = video; this.receive = receive; this.repaint = repaint; this.token = token;
            timer.Tick += delegate { Flush(); };
        }

        /// <summary>
        /// A new key evicts the oldest key by first-insertion order, while overwriting an existing
        /// key keeps its place. With max 2 and keys a and b present, adding c makes the order
        /// a,b,c, and since the count 3 exceeds 2, a is dequeued and removed.
        /// </summary>
        static void Put<T>(Dictionary<string, T> map, Queue<string> order, string key, T item, int max) {
            if (!map.ContainsKey(key)) {
                order.Enqueue(key);
                if (order.Count > max) map.Remove(order.Dequeue());
            }
            map[key] = item;
        }

        static bool YouTubeImage(string address) {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && BrowserLiveWindow.IsHttps(uri) &&
                (uri.Host == "yt3.ggpht.com" || uri.Host == "yt3.googleusercontent.com" ||
                (uri.Host == "fonts.gstatic.com" && uri.AbsolutePath.StartsWith("/s/e/", StringComparison.Ordinal)) ||
                (uri.Host == "www.youtube.com" && uri.AbsolutePath.StartsWith("/s/gaming/emoji/", StringComparison.Ordinal)));
        }

        /// <summary>
        /// A null entry also forces null, so once a label has met two different tokens it stays
        /// null for good, and Enrich skips it. Registering the same token again only refreshes the
        /// stored stamp.
        /// </summary>
        void RememberAlias(string label, Stamp stamp) {
            Stamp existing;
            // A different alternate for one id is not an alias at all: keep the text and image atomic.
            if (aliases.TryGetValue(label, out existing) && (existing == null || existing.Token != stamp.Token)) stamp = null;
            Put(aliases, aliasOrder, label, stamp, 512);
        }

        // The renderer must map exactly the emoji ids announced for each id; comparing by button URL or emoji
        // family would render an authorized placeholder as a stronger emoji media than YouTube sent.
        internal void Register(string json) {
            // Packets after cancellation, empty ones, or ones over 98304 characters (96 × 1024)
            // are dropped, and malformed JSON is ignored through the two caught exception types.
            if (token.IsCancellationRequested || string.IsNullOrEmpty(json) || json.Length > 98304) return;
            Dictionary<string, object> root;
            try {
                root = Json.Map(Json.Codec().DeserializeObject(json));
            } catch (ArgumentException) { return; } catch (InvalidOperationException) { return; }
            if (Json.Get(root, "video") as string != video) return;
            string id = Json.Get(root, "id") as string, text = Json.Get(root, "text") as string;
            IList stamps = Json.Get(root, "stamps") as IList;
            // One stamp whose image URL fails YouTubeImage below rejects the whole packet, as do
            // missing fields or oversized ones.
            if (string.IsNullOrEmpty(id) || id.Length > 255 || string.IsNullOrEmpty(text) || text.Length > 500 ||
                stamps == null || stamps.Count > 32) return;
            foreach (object value in stamps)
                if (!YouTubeImage(Json.Get(Json.Map(value), "imageUrl") as string)) return;
            Stamp[] parsed = EmoteText.ParsePacket(text, stamps, "YouTube");
            // Only platform stamps with an image and a nonzero span count, so a packet without any
            // stores nothing.
            Stamp[] real = parsed.Where(delegate(Stamp s) { return s.FromPlatform && !string.IsNullOrEmpty(s.ImageUrl) && s.Length > 0; }).ToArray();
            if (real.Length == 0) return;
            // The row keeps every parsed stamp, so a later match by id replaces the comment's text
            // and its whole stamp array.
            Put(rows, rowOrder, id, new Comment { Text = text, Stamps = parsed }, 256);
            foreach (Stamp stamp in real) {
                // The label is the exact covered substring: text "hi :wave:" with At 3 and Length
                // 6 gives ":wave:".
                string label = text.Substring(stamp.At, stamp.Length);
                if (EmoteText.ValidToken(label)) RememberAlias(label, stamp);
                // The raw item is matched on both at and token, and only the first match counts.
                // Its alternate is remembered only if it starts with a colon and passes
                // ValidToken.
                foreach (object raw in stamps) {
                    Dictionary<string, object> item = Json.Map(raw);
                    if (!object.Equals(Json.Get(item, "at"), stamp.At) || !object.Equals(Json.Get(item, "token"), stamp.Token)) continue;
                    string alternate = Json.Get(item, "alternate") as string;
                    if (string.IsNullOrEmpty(alternate) || !alternate.StartsWith(":", StringComparison.Ordinal) || !EmoteText.ValidToken(alternate)) break;
                    RememberAlias(alternate, stamp);
                    break;
                }
            }
            // The live chat transport can expose a placeholder a few seconds before this element event.
            // Repaint recent rows that gain images from it.
            foreach (Comment row in recent) if (Enrich(row) && repaint != null) repaint(row);
        }

        /// <summary>
        /// If the id has a registered row, text and stamps are replaced wholesale, and true is
        /// returned unless the arrays are already the same, which stops repeated repaints.
        /// Otherwise each imageless stamp is looked up by token in aliases and replaced in place on
        /// a non-null hit. The result tells the caller whether to repaint.
        /// </summary>
        bool Enrich(Comment comment) {
            Comment row;
            if (comment.Id != null && rows.TryGetValue(comment.Id, out row)) {
                if (ReferenceEquals(comment.Stamps, row.Stamps)) return false;
                comment.Text = row.Text; comment.Stamps = row.Stamps;
                return true;
            }
            bool changed = false;
            for (int i = 0; i < comment.Stamps.Length; i++) {
                Stamp stamp = comment.Stamps[i]; Stamp known;
                if (!string.IsNullOrEmpty(stamp.ImageUrl) || !aliases.TryGetValue(stamp.Token, out known) || known == null) continue;
                // The public text alias and the element event may spell the stamp differently; position and
                // span stay, while display follows the image.
                comment.Stamps[i] = new Stamp { At = stamp.At, Length = stamp.Length, Token = known.Token,
                    ImageUrl = known.ImageUrl, FromPlatform = true };
                changed = true;
            }
            return changed;
        }

        // A platform-private alias can arrive either just before or just after the public message that uses it.
        // The timer catches the later half; the pending queue catches the earlier half. Only alias-like
        // placeholders are queued – plain text and already resolved stamps stay immediate.
        internal void Add(Comment comment) {
            if (token.IsCancellationRequested) return;
            Enrich(comment);
            // A comment is worth holding when an imageless stamp's token starts with a colon, or
            // when its text contains the object replacement character U+FFFC.
            bool possible = comment.Stamps.Any(delegate(Stamp s) {
                return string.IsNullOrEmpty(s.ImageUrl) && s.Token.StartsWith(":", StringComparison.Ordinal); }) ||
                comment.Text.IndexOf('￼') >= 0;
            // Immediate delivery happens only with an empty queue, so a plain comment never
            // overtakes a held one.
            if (pending.Count == 0 && (!CanCollect || !possible)) { Deliver(comment); return; }
            // Do not hold a backlog hostage to one private alias. If the packet is still alive it can
            // repaint a recent row.
            pending.Enqueue(comment);
            // At 200 held comments everything is flushed. Otherwise a stopped timer is started,
            // and a running one is not restarted, so the first held comment bounds the wait at
            // about 300 ms.
            if (pending.Count >= 200) Flush(); else if (!timer.Enabled) timer.Start();
        }

        void Deliver(Comment comment) {
            if (token.IsCancellationRequested) return;
            // Oldest first out keeps recent at 100 rows.
            if (recent.Count >= 100) recent.RemoveAt(0);
            recent.Add(comment);
            receive(comment);
        }

        internal void Flush() {
            // Stopping first keeps a queue that is already empty from ticking again, and each
            // comment gets one last Enrich before delivery.
            timer.Stop();
            while (pending.Count > 0) { Comment comment = pending.Dequeue(); Enrich(comment); Deliver(comment); }
        }

        public void Dispose() { timer.Dispose(); pending.Clear(); recent.Clear(); }
    }

    // This private page is opened only after the chat connects and stays hidden behind the reader's window.
    internal sealed class YouTubeEmoteView : IDisposable {
        readonly WebView2 view;
        readonly string video;
        readonly Action<string> packet;
        readonly Action unavailable;
        bool disposed;

        YouTubeEmoteView(Form owner, string video, Action<string> packet, Action unavailable) {
            this.video = video; this.packet = packet; this.unavailable = unavailable;
            // Parked outside the visible area so the hidden host never shows.
            view = new WebView2 { Location = new Point(-800, -800), Size = new Size(600, 480), TabStop = false, AccessibleRole = AccessibleRole.None };
            owner.Controls.Add(view); // ordinary child: no always-on-top or activation demand
            view.SendToBack();
        }

        /// <summary>
        /// Returns null if the owner form is gone. Otherwise it returns at once while the async
        /// void Initialize goes on, so startup failures arrive through unavailable rather than as
        /// exceptions. SetLoader runs before any WebView2 is created.
        /// </summary>
        internal static IDisposable Open(Form owner, string directory, string loader, string video, Action<string> packet, Action unavailable) {
            if (owner.IsDisposed || owner.Disposing) return null;
            BrowserLiveSession.SetLoader(loader);
            var result = new YouTubeEmoteView(owner, video, packet, unavailable);
            result.Initialize(directory);
            return result;
        }

        bool Stopped { get { return disposed || view.IsDisposed; } }

        /// <summary>
        /// Each await is followed by a Stopped check because Dispose may run meanwhile. The private
        /// session uses its own emoji-chat data folder under directory.
        /// </summary>
        async void Initialize(string directory) {
            try {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(directory, "emoji-chat"));
                if (Stopped) return;
                var options = environment.CreateCoreWebView2ControllerOptions();
                options.IsInPrivateModeEnabled = true;
                await view.EnsureCoreWebView2Async(environment, options);
                if (Stopped) return;
                CoreWebView2 core = view.CoreWebView2;
                core.IsMuted = true;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsWebMessageEnabled = true;
                // Popups, navigation outside the room, downloads and permission requests are all
                // refused.
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    if (!YouTubeEmoteChat.IsRoom(e.Uri, video)) e.Cancel = true;
                };
                core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e) {
                    // A message is accepted only if both its sender and the current top-level page
                    // are the room. A message that is not a string throws ArgumentException and is
                    // dropped.
                    if (Stopped || !YouTubeEmoteChat.IsRoom(e.Source, video) || !YouTubeEmoteChat.IsRoom(core.Source, video)) return;
                    string value;
                    try { value = e.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
                    packet(value);
                };
                string script = Encoding.UTF8.GetString(BrowserLiveWindow.Embedded("reader.youtube-emotes.js"));
                // The capture is limited to this selected chat only; every other YouTube page remains untouched.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(
                    "if(window===window.top && location.origin==='https://www.youtube.com' && location.pathname==='/live_chat' && new URLSearchParams(location.search).get('v')===" +
                    Json.Codec().Serialize(video) + "){document.addEventListener('DOMContentLoaded',()=>{" + script + "},{once:true});}");
                if (!Stopped) core.Navigate("https://www.youtube.com/live_chat?is_popout=1&v=" + video);
            } catch (Exception) {
                // The browser host is unavailable; message text remains usable.
                if (!Stopped) { unavailable(); Dispose(); }
            }
        }

        public void Dispose() {
            // Repeated calls are harmless, and the disposed flag also makes Stopped true for
            // pending awaits and handlers.
            if (disposed) return;
            disposed = true;
            view.Dispose();
        }
    }
}
