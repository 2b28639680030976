/*
 * Runs a loopback HTTP listener that accepts up to 12 connections, reads one GET request head from
 * each, and answers with the overlay page, an embedded asset, a 404, or a server-sent event
 * stream. The publishing methods and the appearance Changed handler each build a frame once. Under
 * the shared gate lock they push it into every streaming peer's bounded queue and wake that peer's
 * Serve loop, which drains the queue to the socket. Dispose cancels the shared lifetime, stops the
 * listener and closes clients. Each Serve then removes its own peer in its finally block.
 */
using System;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
namespace CylaVik.Reader {
// Loopback endpoint for browser-source overlays.
sealed class LocalCommentOverlay : IDisposable {
 readonly TcpListener server;
 readonly object gate = new object();
 readonly List<Peer> peers = new List<Peer>();
 readonly CancellationTokenSource lifetime = new CancellationTokenSource();
 readonly string route, host;
 internal readonly string Url;
 readonly string template, token;
 readonly NicoSettings settings;
 static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
 /// <summary>
 /// Events is set only once a request becomes a stream. Structured marks the token API stream,
 /// which gets named events with JSON objects. The route events stream gets unnamed frames carrying
 /// only a JSON string.
 /// </summary>
 sealed class Peer { internal TcpClient Client; internal bool Events, Structured;
     internal readonly Queue<string> Queue = new Queue<string>(); internal readonly SemaphoreSlim Wake = new SemaphoreSlim(0, 1);
 }
 internal LocalCommentOverlay(int port, string token, NicoSettings appearance = null) {
     Guid parsed;
     // Only a 32-hex-digit token passes, and the route is built from the parsed Guid rather than
     // the raw text.
     if (!Guid.TryParseExact(token, "N", out parsed)) throw new ArgumentException("URL識別子が不正です。");
     using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("reader.overlay.html"))
     using (StreamReader r = new StreamReader(s)) template = r.ReadToEnd();
     // Per-launch capability prevents another loopback client from guessing the API by enumerating TCP ports.
     this.token = token;
     settings = appearance ?? new NicoSettings(null);
     // Under Mono the option turns address reuse off, so the port's own closed connections would
     // hold it for a minute after a stop; a port another listener holds is refused either way.
     server = new TcpListener(IPAddress.Loopback, port); if (!OnMono) server.ExclusiveAddressUse = true; server.Start(8);
     // The host string uses the port actually bound, so passing 0 still yields a correct Host
     // check and Url.
     host = "127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port; route = "/" + parsed.ToString("N") + "/";
     Url = "http://" + host + route; settings.Changed += Changed; Task.Run(Accept);
 }
 async Task Accept() {
   try { while (!lifetime.IsCancellationRequested) { TcpClient c = await server.AcceptTcpClientAsync();
     Peer peer = new Peer { Client = c }; bool added = false;
     // The cap and the cancellation check share the lock with Dispose, so no peer can be added
     // after Dispose has taken its snapshot of peers.
     lock (gate) { if (!lifetime.IsCancellationRequested && peers.Count < 12) { peers.Add(peer); added = true; } }
     // Serve is not awaited, so the loop goes back to accepting at once.
     if (added) Serve(peer); else { c.Close(); peer.Wake.Dispose(); }
     } }
   catch (ObjectDisposedException) { } catch (SocketException) { }
 }
 static Task Write(Stream s, string text) { var b = Encoding.UTF8.GetBytes(text); return s.WriteAsync(b, 0, b.Length); }
 /// <summary>
 /// For example, Frame("comment", "{}") gives "event: comment\ndata: {}\n\n", and a null kind omits
 /// the event line.
 /// </summary>
 static string Frame(string kind, string json) { return (kind == null ? "" : "event: " + kind + "\n") + "data: " + json + "\n\n"; }
 // Fixed per-viewer queue: slow/stalled browsers must not receive unbounded chat memory.
 static void Queue(Peer peer, string frame) { if (peer.Queue.Count == 32) peer.Queue.Dequeue();
   // Wake has a maximum count of 1, so releasing it only when its count is 0 avoids
   // SemaphoreFullException and works as a pending flag.
   peer.Queue.Enqueue(frame); if (peer.Wake.CurrentCount == 0) peer.Wake.Release(); }
 void Changed() { string frame; lock (gate) { frame = Frame("appearance", settings.CurrentJson);
   foreach (Peer peer in peers.Where(x => x.Events && x.Structured)) Queue(peer, frame); } }
 internal void Publish(string text) { Publish(null, text); }
 internal void Publish(Comment comment, string displayText) { Deliver(comment, displayText, false); }
 internal void PublishPinned(Comment comment, string displayText) { Deliver(comment, displayText, true); }
 static string DisplayId(Comment comment) {
     if (String.IsNullOrEmpty(comment.Id)) return "";
     string id = comment.Source + ":" + (String.IsNullOrEmpty(comment.Room) ? "" : comment.Room + ":") + comment.Id;
     // For example, Source "yt", an empty Room and Id "abc" give "yt:abc". Ids over 200 characters
     // fall back to "log:" plus LogSeq, or to empty.
     return id.Length <= 200 ? id : comment.LogSeq > 0 ? "log:" + comment.LogSeq : "";
 }
 internal void RefreshEmotes(Comment comment) {
     string id = DisplayId(comment);
     // Only comments that carry an id and are neither gifts nor pins get emote updates, matching
     // the ids Deliver assigns.
     if (id.Length == 0 || comment.IsGift || comment.IsPin) return;
     var parts = InlineEmotes.Parts(comment);
     if (parts.Count == 0) return; string frame = Frame("emotes", Json.Codec().Serialize(
       new { id, parts }));
     lock (gate) foreach (Peer peer in peers.Where(p => p.Events && p.Structured)) Queue(peer, frame);
 }
 void Deliver(Comment comment, string text, bool pinned) {
   if (String.IsNullOrWhiteSpace(text)) return;
   if (comment != null && comment.IsGift && !settings.ShowGifts) return;
   string safe = Json.Limit(text, 500);
   Dictionary<string, object> value = new Dictionary<string, object> {
       {"original", safe}, {"pinned", pinned}
   };
   // Pinned entries get no id, so later emote frames cannot target them.
   if (comment != null) { if (!pinned) value["id"] = DisplayId(comment);
       value["avatarUrl"] = comment.AvatarUrl;
       if (comment.IsGift && NicoSettings.CanRenderGiftImage(comment.GiftImageUrl)) {
           value["kind"] = "gift"; value["giftImageUrl"] = comment.GiftImageUrl;
       } else if (!comment.IsGift) value["parts"] = InlineEmotes.Parts(comment);
   }
   string structured = Frame("comment", Json.Codec().Serialize(value));
   string legacy = Frame(null, Json.Codec().Serialize(safe));
   lock (gate) foreach (Peer peer in peers.Where(x => x.Events)) {
     // Legacy peers receive only unpinned text.
     if (peer.Structured) Queue(peer, structured); else if (!pinned) Queue(peer, legacy);
   }
 }
 bool IsOwnHost(string line) { return String.Equals(line.Trim(), "Host: " + host, StringComparison.OrdinalIgnoreCase); }
 /// <summary>
 /// A missing Origin header passes, and a present one must name this exact host.
 /// </summary>
 bool IsForeignOrigin(string line) { return line.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase)
     && !String.Equals(line.Substring(7).Trim(), "http://" + host, StringComparison.OrdinalIgnoreCase); }
 async void Serve(Peer p) { try { using (TcpClient client = p.Client)
       using (NetworkStream s = client.GetStream()) { string head = ""; using (CancellationTokenSource headTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
         // If the head has not fully arrived within 4 seconds, the registration closes the client.
         // The pending read then throws and is caught. Disposing the registration afterwards keeps
         // it from closing the stream later.
         headTimeout.CancelAfter(4000); using (headTimeout.Token.Register(client.Close)) {
         byte[] raw = new byte[4096]; int n = 0; while (true) {
           int r = await s.ReadAsync(raw, n, raw.Length - n); if (r == 0) return; n += r;
           // Reading stops at the blank line or when the 4096-byte buffer fills. A full buffer
           // with no terminator makes ok false and leads to a 404.
           head = Encoding.ASCII.GetString(raw, 0, n); if (head.Contains("\r\n\r\n") || n == raw.Length) break;
         } } }
       string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None); string[] first = lines[0].Split(' ');
       // The request must be a complete GET whose Host header matches this listener exactly.
       bool ok = head.Contains("\r\n\r\n") && first.Length == 3 && first[0] == "GET" && lines.Any(IsOwnHost) && !lines.Any(IsForeignOrigin);
       string path = ok ? first[1].Split('?')[0] : "";
       // There are two stream paths: the token API path is structured, and route plus "events" is
       // legacy.
       bool events = path == "/api/live-comments/stream/" + token, overlay = ok && (events || path == route + "events");
       string embedded = null, contentType = "text/html; charset=utf-8";
       // NicoSettings.AssetForUrl returns null for unknown paths, and that null leads to the 404
       // below.
       if (ok && !overlay && path != route) embedded = NicoSettings.AssetForUrl(path, out contentType);
       if (!ok || !overlay && path != route && embedded == null) { await Write(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return; }
       if (!overlay) {
         // The token and the attribute-encoded appearance JSON are substituted into the page
         // template on every request.
         byte[] body = embedded == null ? Encoding.UTF8.GetBytes(template.Replace("__READER_TOKEN__", token)
             .Replace("__READER_APPEARANCE__", HttpUtility.HtmlAttributeEncode(settings.CurrentJson)))
             : BrowserLiveWindow.Embedded("reader.nico." + embedded);
         await Write(s, "HTTP/1.1 200 OK\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n"
             + "Referrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; "
             + "img-src 'self' https:; connect-src 'self'; frame-ancestors 'none'\r\nContent-Type: " + contentType + "\r\nConnection: close\r\n"
             + "Content-Length: " + body.Length + "\r\n\r\n");
         await s.WriteAsync(body, 0, body.Length); return;
       }
       lock (gate) { p.Events = true; p.Structured = events;
           // Structured streams get the current appearance before any comments.
           if (events) Queue(p, Frame("appearance", settings.CurrentJson)); }
       // The retry field asks the client to reconnect 2 seconds after a drop.
       await Write(s, "HTTP/1.1 200 OK\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Type: text/event-stream\r\nConnection: close\r\n\r\nretry: 2000\n\n");
       while (!lifetime.IsCancellationRequested) { await p.Wake.WaitAsync(15000, lifetime.Token);
         // All queued frames are sent in order in one write, and the queue is cleared under the
         // lock.
         string next; lock (gate) { next = p.Queue.Count == 0 ? ": keepalive\n\n" : String.Concat(p.Queue); p.Queue.Clear(); }
         await Write(s, next); }
       } }
 catch (IOException) { } catch (SocketException) { } catch (InvalidOperationException) { } catch (OperationCanceledException) { }
 finally { lock (gate) { peers.Remove(p); p.Wake.Dispose(); } }
 }
 /// <summary>
 /// The cancellation check makes repeated calls return at once. Closing the clients ends any
 /// pending reads and writes in Serve.
 /// </summary>
 public void Dispose() { lock (gate) { if (lifetime.IsCancellationRequested) return;
     settings.Changed -= Changed; lifetime.Cancel(); server.Stop(); foreach (Peer p in peers.ToArray()) p.Client.Close(); } }
}
}
