/*
 * Tests the local comment overlay end to end. The form's overlay tab chooses a port and copies a
 * loopback URL, and the HTTP server answers only its own GET requests. Its event stream carries
 * appearance and comments, a thirteenth connection is closed, and the legacy route sends plain
 * text. Appearance JSON is checked, saved and applied to speech. The nested Client writes raw HTTP
 * over a TcpClient so the exact bytes the server sends can be checked, and Get wraps it for
 * one-shot requests. Form tests act on the UI inside FormHost.Run and find controls by text or
 * accessible name through the recursive All walk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class OverlayTests {
        /// <summary>
        /// A fixed 32-character token used as the overlay id by tests that build
        /// LocalCommentOverlay directly; request templates put it where they write "/T/".
        /// </summary>
        const string Token = "0123456789abcdef0123456789abcdef";

        /// <summary>A loopback client that sends one request and collects what comes back.</summary>
        sealed class Client : IDisposable {
            readonly TcpClient tcp = new TcpClient();
            /// <summary>
            /// The Decoder keeps state between reads, so a UTF-8 character split across two Read
            /// calls is still decoded whole rather than as two broken halves.
            /// </summary>
            readonly Decoder utf8 = Encoding.UTF8.GetDecoder();
            /// <summary>
            /// Seen holds everything received over the client's life, so each Until call searches
            /// all text so far; a marker that arrived with an earlier read returns at once.
            /// </summary>
            internal readonly StringBuilder Seen = new StringBuilder();
            internal Client(int port, string request) {
                tcp.Connect(IPAddress.Loopback, port);
                // Five seconds without data makes Read throw, so a marker that never arrives fails
                // the test instead of hanging it.
                tcp.ReceiveTimeout = 5000;
                // A null request only connects, which the connection-cap test uses to hold sockets
                // open without asking for anything.
                if (request != null) Send(request);
            }
            internal void Send(string request) { var bytes = Encoding.UTF8.GetBytes(request); tcp.GetStream().Write(bytes, 0, bytes.Length); }
            /// <summary>Reads until the text holds `text`, or (null) until the server closes.</summary>
            internal string Until(string text) {
                var buffer = new byte[8192]; var chars = new char[8192];
                // With text null the condition is always true, so only the server closing ends the
                // loop; with text set, reading stops once the whole buffer contains it, possibly
                // with bytes after it.
                while (text == null || !Seen.ToString().Contains(text)) {
                    int n = tcp.GetStream().Read(buffer, 0, buffer.Length);
                    // A close before the wanted text appears fails through Assert.Null, because
                    // text is non-null in that case; for a null text it is the normal end.
                    if (n == 0) { Assert.Null(text); break; }
                    Seen.Append(chars, 0, utf8.GetChars(buffer, 0, n, chars, 0));
                }
                return Seen.ToString();
            }
            public void Dispose() => tcp.Close();
        }

        static string Get(int port, string path) {
            using (var c = new Client(port, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n")) return c.Until(null);
        }

        static int FreePort() {
            // Binding port 0 lets the system pick an unused loopback port, which is read and then
            // released so the overlay can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        /// <summary>
        /// Parses JSON with the project's codec and turns the result into the dictionary shape that
        /// NicoSettings.Save takes.
        /// </summary>
        static Dictionary<string, object> Map(string json) => Json.Map(Json.Codec().DeserializeObject(json));

        /// <summary>
        /// Depth-first walk in which each control is yielded before its own descendants, covering
        /// the whole tree under c.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void TheOverlayTabServesThePageAndStreamsWhatIntakePublishes() {
            string profile = Path.Combine(Path.GetTempPath(), "overlay-test-" + Guid.NewGuid().ToString("N"));
            try { using (var host = new FormHost(profile, null)) {
                string copied = null;
                // Replacing the copy delegate captures the URL the form would put on the
                // clipboard.
                host.Form.CopyOverlayUrlToClipboard = url => copied = url;
                Func<string, Button> button = text => All(host.Form).OfType<Button>().First(b => b.Text == text);
                // busy keeps one port occupied so that starting the overlay there must fail; port
                // is a second, free one for the start that succeeds.
                var busy = new TcpListener(IPAddress.Loopback, 0); busy.Start();
                int taken = ((IPEndPoint)busy.LocalEndpoint).Port, port = FreePort();
                try {
                    // A port in use gives the tab's note; a free one starts the overlay there.
                    bool noted = host.Run(() => {
                        button("オーバーレイ（おまけ）").PerformClick();
                        All(host.Form).OfType<NumericUpDown>().First(n => n.AccessibleName == "ポート").Value = taken;
                        button("オーバーレイURLをコピー").PerformClick();
                        return All(host.Form).OfType<Label>().Any(l => l.Text == "出力を開始できません。別のポートでお試しください。");
                    });
                    // The tab's note label appearing is the only outcome checked for the busy
                    // port.
                    Assert.True(noted);
                } finally { busy.Stop(); }
                string id = host.Run(() => {
                    All(host.Form).OfType<NumericUpDown>().First(n => n.AccessibleName == "ポート").Value = port;
                    button("オーバーレイURLをコピー").PerformClick();
                    // The overlay id is read from the form's private toolSettings; it is both the
                    // page's path segment and the stream's token.
                    return ((ToolSettings)host.Get("toolSettings")).OverlayId;
                });
                Assert.Equal("http://127.0.0.1:" + port + "/" + id + "/", copied);

                string page = Get(port, "/" + id + "/");
                Assert.StartsWith("HTTP/1.1 200 OK", page);
                // The policy allows scripts only from the server itself, so the script named in
                // the page must be served by it, as the next assertions check.
                Assert.Contains("Content-Security-Policy: default-src 'none'; script-src 'self';", page);
                Assert.Contains("data-token=\"" + id + "\"", page);
                // The appearance JSON sits HTML-encoded in a data attribute; the default is
                // showGifts true.
                Assert.Contains("data-appearance=\"{&quot;showGifts&quot;:true}\"", page);
                Assert.Contains("<script src=\"/js/overlay-live-comments.js\">", page);
                Assert.Contains("/api/live-comments/stream/", Get(port, "/js/overlay-live-comments.js"));

                using (var stream = new Client(port, "GET /api/live-comments/stream/" + id + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n")) {
                    // Reading the opening appearance event first shows the stream is open before a
                    // comment is published into it.
                    stream.Until("event: appearance\ndata: {\"showGifts\":true}\n\n");
                    host.Run(() => host.Form.ReceiveComment(new Comment { Source = "TikTok", Room = "@host", Id = "c1", Name = "みかん", Text = "こんにちは[smile]" }));
                    string seen = stream.Until("\"type\":\"image\"");
                    // The expected id joins Source, Room and Id with colons, "TikTok:@host:c1".
                    Assert.Contains("event: comment\ndata: {\"original\":\"こんにちは[smile]\",\"pinned\":false,\"id\":\"TikTok:@host:c1\"", seen);
                    // The bracketed token becomes an image part pointing at the TikTok emoji
                    // asset, with the token kept as alt text.
                    Assert.Contains("{\"type\":\"image\",\"text\":null,\"url\":\"/assets/tiktok-comment-emojis/smile.png\",\"alt\":\"[smile]\"}", seen);

                    host.Run(() => button("表示テスト").PerformClick());
                    // The test-display comment carries no id field, unlike the received comment
                    // above.
                    stream.Until("{\"original\":\"コメント表示テスト\",\"pinned\":false}");
                    // A saved appearance reaches the open stream.
                    host.Run(() => ((NicoSettings)host.Get("nico")).Save(Map("{\"originalColor\":\"#112233\"}")));
                    stream.Until("event: appearance\ndata: {\"showGifts\":true,\"originalColor\":\"#112233\"}");

                    // The stop button may sit under the advanced settings section, which is opened
                    // first when the button isn't visible.
                    host.Run(() => { if (!button("出力を停止").Visible) button("詳細設定").PerformClick(); button("出力を停止").PerformClick(); });
                    // Until(null) returns only when the server closes the stream, so stopping the
                    // overlay must end open streams.
                    stream.Until(null);
                }
                Assert.Null(host.Get("overlay"));
                // After stopping, the form's overlay field is null and nothing listens on the
                // port.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
                // It starts again at once on the same port, though the stop left closed connections there.
                copied = null;
                // The same id and port come back, as the URL assertion shows.
                host.Run(() => button("オーバーレイURLをコピー").PerformClick());
                Assert.Equal("http://127.0.0.1:" + port + "/" + id + "/", copied);
                host.Run(() => button("出力を停止").PerformClick());
            } } finally { Directory.Delete(profile, true); }
        }

        /// <summary>
        /// Each row gives a request line, headers with the T and P placeholders, and the status the
        /// reply must start with; a foreign Origin, a localhost Host, POST, an unknown file under
        /// the token and a missing emoji all get 404.
        /// </summary>
        [Theory]
        [InlineData("GET /T/", "Host: 127.0.0.1:P", "200 OK")]
        [InlineData("GET /T/", "Host: 127.0.0.1:P\r\nOrigin: http://127.0.0.1:P", "200 OK")]
        [InlineData("GET /assets/tiktok-comment-emojis/smile.png", "Host: 127.0.0.1:P", "200 OK")]
        [InlineData("GET /T/", "Host: localhost:P", "404 Not Found")]
        [InlineData("GET /T/", "Host: 127.0.0.1:P\r\nOrigin: http://evil.example", "404 Not Found")]
        [InlineData("POST /T/", "Host: 127.0.0.1:P", "404 Not Found")]
        [InlineData("GET /T/x.js", "Host: 127.0.0.1:P", "404 Not Found")]
        [InlineData("GET /assets/tiktok-comment-emojis/nothing.png", "Host: 127.0.0.1:P", "404 Not Found")]
        public void TheServerAnswersOnlyItsOwnGetRequests(string line, string headers, string status) {
            // Port 0 lets the overlay choose its own port, read back from its Url.
            using (var overlay = new LocalCommentOverlay(0, Token)) {
                int port = new Uri(overlay.Url).Port;
                // The placeholders are filled in: "/T/" becomes "/" + Token + "/" and ":P" becomes
                // ":" + port, in the Host line and in any Origin.
                string request = (line + " HTTP/1.1\r\n" + headers + "\r\n\r\n").Replace("/T/", "/" + Token + "/").Replace(":P", ":" + port);
                // The server closes after one reply, so Until(null) returns the whole response.
                using (var c = new Client(port, request)) Assert.StartsWith("HTTP/1.1 " + status + "\r\n", c.Until(null));
            }
        }

        [Fact]
        public void TheThirteenthClientIsClosedAtOnce() {
            using (var overlay = new LocalCommentOverlay(0, Token)) {
                int port = new Uri(overlay.Url).Port;
                // Twelve clients connect without sending anything and so hold every slot.
                var twelve = Enumerable.Range(0, 12).Select(_ => new Client(port, null)).ToList();
                try {
                    // The pause gives the server time to accept all twelve before the thirteenth
                    // connects.
                    System.Threading.Thread.Sleep(300);
                    // An empty string means the server closed the thirteenth connection without
                    // writing a byte.
                    using (var thirteenth = new Client(port, null)) Assert.Equal("", thirteenth.Until(null));
                    // The twelve held connections are still served.
                    twelve[0].Send("GET /" + Token + "/ HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\n\r\n");
                    Assert.StartsWith("HTTP/1.1 200 OK", twelve[0].Until(null));
                } finally { twelve.ForEach(c => c.Dispose()); }
            }
        }

        [Fact]
        public void TheLegacyRouteGetsPlainTextFramesWithoutPins() {
            using (var overlay = new LocalCommentOverlay(0, Token))
            using (var legacy = new Client(new Uri(overlay.Url).Port, "GET /" + Token + "/events HTTP/1.1\r\nHost: " + new Uri(overlay.Url).Authority + "\r\n\r\n")) {
                // The retry line opens the legacy stream; waiting for it makes sure the client is
                // connected before anything is published.
                legacy.Until("retry: 2000\n\n");
                // The pinned comment is published before the normal one, so reading up to the
                // normal comment's frame would already include the pin if this route sent it.
                overlay.PublishPinned(new Comment { Source = "TikTok", Id = "p", Text = "ピン", LiveKind = "pin" }, "ピン");
                overlay.Publish(new Comment { Source = "TikTok", Id = "c", Text = "やあ" }, "やあ");
                // On this route each frame's data is a bare JSON string and not an object.
                string seen = legacy.Until("data: \"やあ\"\n\n");
                Assert.DoesNotContain("ピン", seen);
                Assert.DoesNotContain("event:", seen);
            }
        }

        /// <summary>
        /// Each JSON has at least one invalid field; the fifth pairs a bad showGifts with a valid
        /// color, so the valid part is not kept either.
        /// </summary>
        [Theory]
        [InlineData("{\"originalColor\":\"red\"}")]
        [InlineData("{\"pinnedColor\":\"#12345\"}")]
        [InlineData("{\"originalFont\":\"Meiryo;x\"}")]
        [InlineData("{\"originalFont\":\"\"}")]
        [InlineData("{\"showGifts\":\"yes\",\"originalColor\":\"#123456\"}")]
        [InlineData("{\"excludePrefixes\":\"#\"}")]
        [InlineData("{\"excludePrefixes\":[\"12345678901234567890123456789012345678901\"]}")]
        [InlineData("{\"excludePrefixes\":[\"a\\u0007\"]}")]
        public void BadAppearanceIsRefusedWhole(string json) {
            string profile = Path.Combine(Path.GetTempPath(), "overlay-test-" + Guid.NewGuid().ToString("N"));
            var settings = new NicoSettings(profile);
            Assert.Throws<ArgumentException>(() => settings.Save(Map(json)));
            // CurrentJson stays at the default after the refused save.
            Assert.Equal("{\"showGifts\":true}", settings.CurrentJson);
            // A refused save creates no profile directory.
            Assert.False(Directory.Exists(profile));
        }

        [Fact]
        public void GoodAppearanceIsSavedNormalizedAndReloaded() {
            string profile = Path.Combine(Path.GetTempPath(), "overlay-test-" + Guid.NewGuid().ToString("N"));
            try {
                var settings = new NicoSettings(profile); int changed = 0;
                settings.Changed += () => changed++;
                settings.Save(Map("{\"originalColor\":\"#000000\"}"));
                // The first save succeeded, so this second one replaces it and is counted as a
                // second change.
                settings.Save(Map("{\"originalColor\":\"#1a2B3c\",\"originalFont\":\"Yu Gothic UI\",\"showGifts\":false,\"excludePrefixes\":[\"＃ \",\"#\",\"  \"],\"unknown\":1}"));
                // The normalized form puts keys in a fixed order and drops the unknown key. It
                // keeps the color's letter case. The prefixes "＃ ", "#" and "  " fold to "#",
                // where the full-width sign loses its width and the trailing space, the duplicate
                // goes and the blank entry is dropped.
                const string expected = "{\"showGifts\":false,\"originalFont\":\"Yu Gothic UI\",\"originalColor\":\"#1a2B3c\",\"excludePrefixes\":[\"#\"]}";
                Assert.Equal(2, changed);
                Assert.Equal(expected, settings.CurrentJson);
                // A fresh NicoSettings over the same profile reads the same normalized JSON from
                // disk.
                Assert.Equal(expected, new NicoSettings(profile).CurrentJson);
            } finally { Directory.Delete(profile, true); }
        }

        /// <summary>
        /// An empty result means nothing is spoken. A prefix still matches after a leading
        /// zero-width or blank character and a width change. applyToSpeech false leaves speech
        /// untouched. Full-width letters are masked too, one asterisk per character. "shitake" is
        /// left alone. A prefix counts only at the start.
        /// </summary>
        [Theory]
        [InlineData("{\"excludePrefixes\":[\"＃\"]}", "#宣伝です", "")]
        [InlineData("{\"excludePrefixes\":[\"#\"]}", "\u200b ＃宣伝", "")]
        [InlineData("{\"excludePrefixes\":[\"#\"],\"applyToSpeech\":false,\"filterMode\":true}", "#shit", "#shit")]
        [InlineData("{\"filterMode\":true}", "ｓｈｉｔだ", "****だ")]
        [InlineData("{\"filterMode\":true}", "shitake と Fuck", "shitake と ****")]
        [InlineData("{\"filterMode\":true}", "もう死ね😀しね", "もう**😀**")]
        [InlineData("{\"excludePrefixes\":[\"#\"]}", "shit #", "shit #")]
        public void SpeechFollowsTheSavedFilter(string json, string text, string spoken) {
            var settings = new NicoSettings();
            settings.Save(Map(json));
            Assert.Equal(spoken, settings.SpeechText(text));
        }
    }
}
