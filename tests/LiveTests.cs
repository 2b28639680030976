/*
 * Covers live connections from three sides: slot management through non-public ReaderForm methods
 * called by reflection, browser-hosted chat pages whose web messages become comments, and the
 * YouTube listeners polling a loopback HTTP relay. Host gives each test a fresh profile folder and
 * deletes it on Dispose. Relay answers every request with the next scripted reply and records the
 * path, query and Authorization header, so the tests can check the cursor chain and the backoff
 * pauses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CylaVik.Reader.Tests {
    /// <summary>
    /// Slots through the form's own code, and the listeners the licence gate would run, called
    /// directly with the real form as owner.
    /// </summary>
    public class LiveTests {
        /// <summary>The reader over a fresh profile folder of its own, removed afterwards.</summary>
        sealed class Host : FormHost {
            internal readonly string Profile;
            Host(string profile) : base(profile, (w, v, d, t) => { }) { Profile = profile; }
            internal Host() : this(Path.Combine(Path.GetTempPath(), "reader-live-" + Guid.NewGuid().ToString("N"))) { }
            /// <summary>
            /// The folder is deleted after the form is disposed. An IOException is ignored.
            /// </summary>
            public override void Dispose() { base.Dispose(); try { Directory.Delete(Profile, true); } catch (IOException) { } }
        }

        /// <summary>
        /// The relay records this value after Bearer in each request's Authorization header.
        /// </summary>
        const string Access = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJ0123456";
        static readonly JavaScriptSerializer Codec = new JavaScriptSerializer();

        /// <summary>
        /// Searches instance and static non-public methods, so target is null for static ones such
        /// as RoomForSettings.
        /// </summary>
        static object Call(object target, string name, params object[] args) =>
            typeof(ReaderForm).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(target, args);

        [Fact]
        public void SlotsAreSavedAddedUpToFiveRemovedAndKeptAcrossARestart() {
            using (var host = new Host()) {
                var slots = (List<LiveSlot>)host.Get("slots");
                host.Run(() => {
                    // A Niconico video id gives no room. A Twitch link gives the lowercased
                    // channel name.
                    Assert.Null(Call(null, "RoomForSettings", LivePlatform.Nico, "sm12345"));
                    Assert.Equal("somechannel", Call(null, "RoomForSettings", LivePlatform.Twitch, "https://www.twitch.tv/SomeChannel"));
                    Assert.True((bool)Call(host.Form, "SaveLiveTarget", slots[0], LivePlatform.TikTok, "@someone"));
                    // Four additions fill slots 1 to 4, five in all, so a sixth is refused.
                    for (int i = 0; i < 4; i++) Assert.True((bool)Call(host.Form, "AddLiveSlot", LivePlatform.Twitch, "channel" + i));
                    Assert.False((bool)Call(host.Form, "AddLiveSlot", LivePlatform.Twitch, "sixth"));
                    Assert.True((bool)Call(host.Form, "SaveLiveTarget", slots[1], LivePlatform.Nico, "lv123"));
                    // The default slot and a connected one stay; the selected extra one goes.
                    Assert.False((bool)Call(host.Form, "RemoveLiveSlot", slots[0]));
                    // A non-null Connection makes the slot count as connected. It is cleared
                    // afterwards so later steps see it idle.
                    slots[2].Connection = new CancellationTokenSource();
                    Assert.False((bool)Call(host.Form, "RemoveLiveSlot", slots[2]));
                    slots[2].Connection = null;
                    host.Set("selectedSlot", slots[4]);
                    Assert.True((bool)Call(host.Form, "RemoveLiveSlot", slots[4]));
                    // Removing the selected slot 4 moves the selection to slot 3.
                    Assert.Same(slots[3], host.Get("selectedSlot"));
                    Assert.Equal("2 ニコ生", ((ToneButton[])host.Get("slotTabs"))[1].Text);
                    // A second start on the same profile reads the slots back.
                    using (var again = new ReaderForm(host.Profile)) {
                        var restored = (List<LiveSlot>)typeof(ReaderForm).GetField("slots", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(again);
                        Func<LiveSlot, LivePlatform> platform = s => (LivePlatform)Call(again, "SelectedPlatform", s);
                        // Trace: slot 0 TikTok, slots 1 to 4 channel0 to channel3. Slot 1 is then
                        // saved as Niconico lv123 and slot 4 removed, leaving tiktok, nicolive,
                        // channel1, channel2.
                        Assert.Equal(new[] { "tiktok", "nicolive", "twitch", "twitch" }, restored.Select(s => platform(s).Id));
                        Assert.Equal(new[] { "@someone", "lv123", "channel1", "channel2" }, restored.Select(s => (string)Call(again, "SavedRoom", s, platform(s))));
                    }
                });
            }
        }

        [Fact]
        public void PageMessagesOfTheRoomBecomeCommentsAndTheRestIsRefused() {
            using (var host = new Host()) {
                var got = new List<Comment>();
                var stop = new CancellationTokenSource();
                Func<string, Tuple<Task, CoreWebView2>> open = room => host.Run(() => {
                    var task = BrowserLiveWindow.Listen(host.Form, new Uri(room), Path.Combine(host.Profile, "browser"), s => { },
                        c => { got.Add(c); host.Form.ReceiveComment(c); }, stop.Token);
                    // The WebView2 core comes from the last owned form, so each Listen call yields
                    // its own session window.
                    return Tuple.Create(task, host.Form.OwnedForms.Last().Controls.OfType<WebView2>().Single().CoreWebView2);
                });
                var tiktok = open("https://www.tiktok.com/@someone/live");
                // Objects are serialized and then serialized again, so they arrive as JSON text
                // inside a string. A string is serialized once, so "{not json" arrives as broken
                // text inside a string.
                Action<CoreWebView2, object> post = (core, message) =>
                    host.Run(() => core.DeliverWebMessage(Codec.Serialize(message as string ?? Codec.Serialize(message))));
                // msg:1 is posted twice.
                for (int i = 0; i < 2; i++) post(tiktok.Item2, new { kind = "chat", id = "msg:1", name = "alice", text = "こんにちは" });
                post(tiktok.Item2, new { kind = "chat", id = "msg:2", name = "bob", text = "よろしく [smile]",
                    stamps = new[] { new { at = 5, length = 7, token = "[smile]", imageUrl = "https://p16.tiktokcdn.com/s.png" } } });
                post(tiktok.Item2, new { kind = "gift", id = "gift:3", name = "carol", text = "Rose ×3", giftName = "Rose", count = 3 });
                post(tiktok.Item2, new { kind = "like", id = "msg:4", name = "dan", text = "liked" });
                post(tiktok.Item2, new { kind = "chat", id = "msg:5", name = "erin", text = "  " });
                post(tiktok.Item2, "{not json");
                // A bare JSON object, not wrapped in a string, whose text is not a string.
                host.Run(() => tiktok.Item2.DeliverWebMessage("{\"kind\":\"chat\",\"text\":\"not a string\"}"));
                // After the page leaves the room address, later posts from it are dropped.
                host.Run(() => tiktok.Item2.Navigate("https://www.tiktok.com/foryou"));
                post(tiktok.Item2, new { kind = "chat", id = "msg:6", name = "frank", text = "another page" });
                var twitch = open("https://www.twitch.tv/popout/somechannel/chat");
                post(twitch.Item2, new { kind = "gift", id = "gift:7", name = "gina", text = "gift" });
                post(twitch.Item2, new { kind = "chat", name = "hal", text = "hi" });

                // Of eleven posts, only four become comments. The repeated msg:1, the like, the
                // blank text, the broken and unwrapped messages, the post after navigating away
                // and the Twitch gift are dropped. Twitch's chat passes without an id.
                Assert.Equal(new[] { "alice", "bob", "carol", "hal" }, got.Select(c => c.Name));
                // Room is the handle for TikTok and the channel name for Twitch.
                Assert.Equal(new[] { "@someone", "@someone", "@someone", "somechannel" }, got.Select(c => c.Room));
                Assert.Equal("https://p16.tiktokcdn.com/s.png", got[1].Stamps.Single().ImageUrl);
                Assert.Equal(Tuple.Create("Rose", (int?)3, "Twitch"), Tuple.Create(got[2].GiftName, got[2].GiftQuantity, got[3].Source));
                // The form's history and the simple log grid both hold the four comments.
                host.Run(() => Assert.Equal(Tuple.Create(4, 4), Tuple.Create(host.Form.HistoryNewestFirst.Count(), ((DataGridView)host.Get("simpleLog")).Rows.Count)));
                // Cancelling closes both session windows and ends their listeners.
                stop.Cancel();
                // Both listener tasks share one token, so one Cancel ends both.
                host.Until(() => tiktok.Item1.IsCompleted && twitch.Item1.IsCompleted);
            }
        }

        /// <summary>A loopback relay answering each request with the next scripted reply (the last repeats).</summary>
        sealed class Relay : IDisposable {
            readonly HttpListener listener = new HttpListener();
            internal readonly List<string> Requests = new List<string>();
            internal readonly Uri Address;
            internal Relay(params Tuple<int, object>[] replies) {
                // Port 0 makes the OS pick a free port. The probe is stopped so HttpListener can
                // bind that port.
                var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
                Address = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"); probe.Stop();
                listener.Prefixes.Add(Address.AbsoluteUri); listener.Start();
                Task.Run(async () => {
                    // Loops until Dispose closes the listener, which makes the pending
                    // GetContextAsync fail and ends the task.
                    for (int i = 0; ; i++) {
                        var context = await listener.GetContextAsync();
                        // A missing header adds nothing, so the entry ends with the space.
                        lock (Requests) Requests.Add(context.Request.Url.PathAndQuery + " " + context.Request.Headers["Authorization"]);
                        // Past the end the last reply repeats: with four replies, the sixth
                        // request gets the fourth.
                        var reply = replies[Math.Min(i, replies.Length - 1)];
                        // A string body is sent as is, anything else as JSON.
                        var body = Encoding.UTF8.GetBytes(reply.Item2 as string ?? Codec.Serialize(reply.Item2));
                        context.Response.StatusCode = reply.Item1;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }
            public void Dispose() { listener.Close(); }
        }

        /// <summary>
        /// Each comment string is id|text. The page also gives the ended flag, a 1 ms poll delay
        /// and the next cursor.
        /// </summary>
        static Tuple<int, object> Page(string cursor, bool ended, params string[] comments) =>
            Tuple.Create(200, (object)new { comments = comments.Select(c => new { id = c.Split('|')[0], name = "viewer", text = c.Split('|')[1] }),
                ended, pollAfterMs = 1, nextCursor = cursor, state = "connected" });

        [Fact]
        public void YouTubeCommentsArriveInOrderWithEmotePlaceholdersFilled() {
            // m0 on the first page is not delivered, m2 appears on two pages but arrives once, and
            // the fourth page ends the stream.
            using (var host = new Host())
            using (var relay = new Relay(Page("c1", false, "m0|old"), Page("c2", false, "m1|first", "m2|hi :wave:"),
                    Page("c3", false, "m2|hi :wave:", "m3|yo :wave:"), Page("c4", true))) {
                var got = new List<Comment>(); var states = new List<string>();
                // The stamp covers :wave: in hi :wave:, starting at offset 3 with length 6, and
                // carries the image URL.
                var packet = new { video = "abcdefghijk", id = "m2", text = "hi :wave:", stamps = new[] {
                    new { at = 3, length = 6, token = "UCx/wave", imageUrl = "https://yt3.ggpht.com/wave.png", alternate = ":wave:" } } };
                var done = host.Run(() => YouTubeEmoteChat.Listen(host.Form, host.Profile, new HttpClient { BaseAddress = relay.Address },
                    "abcdefghijk", Access, "primary", s => {
                        // The hidden chat page opens on connection; play its part with one packet.
                        if (states.Count == 0) host.Form.Controls.OfType<WebView2>().Single().CoreWebView2.DeliverWebMessage(Codec.Serialize(Codec.Serialize(packet)));
                        states.Add(s);
                    }, c => { got.Add(c); host.Form.ReceiveComment(c); }, CancellationToken.None));
                host.Until(() => done.IsCompleted, 9);
                Assert.Null(done.Exception);
                Assert.Equal(new[] { "first", "hi :wave:", "yo :wave:" }, got.Select(c => c.Text));
                // m3 also gets the image, so the emote from m2's packet fills the same placeholder
                // in later comments.
                Assert.All(got.Skip(1), c => Assert.Equal("https://yt3.ggpht.com/wave.png", c.Stamps.Single().ImageUrl));
                Assert.Equal("配信終了", states.Last());
                // The first request carries the slot and the token. The second replaces slot with
                // the first page's cursor.
                Assert.Equal("/api/comment-reader/youtube/comments?videoId=abcdefghijk&slot=primary Bearer " + Access, relay.Requests[0]);
                Assert.StartsWith("/api/comment-reader/youtube/comments?videoId=abcdefghijk&cursor=c1 ", relay.Requests[1]);
                host.Run(() => Assert.Equal(3, host.Form.HistoryNewestFirst.Count()));
            }
        }

        [Theory]
        [InlineData(401, "", "H3LIVEの端末連携が切れました。もう一度「接続」を押してください。")]
        [InlineData(403, "", "YouTube接続は準備中です。テスター・管理者のみ利用できます。")]
        [InlineData(200, "[]", "H3LIVEのコメント応答を読み取れませんでした。")]
        [InlineData(500, "", "H3LIVEのコメント接続を再開できませんでした。時間をおいてお試しください。")]
        public void YouTubeBacksOffOnTransientFailuresAndStopsOnAccessAndFormatErrors(int code, string body, string message) {
            var last = Tuple.Create(code, (object)body);
            // For 500 the relay fails on every request. Otherwise it answers 503, then 429, two
            // pages, then the case's reply from then on.
            using (var relay = code == 500 ? new Relay(last) : new Relay(Tuple.Create(503, (object)""), Tuple.Create(429, (object)""),
                    Page("c1", false, "m0|old"), Page("c2", false, "m1|hello"), last)) {
                var pauses = new List<int>(); var got = new List<string>();
                // The pause delegate records each wait instead of sleeping. Wait rethrows the
                // failure inside an AggregateException, whose inner message is checked.
                var error = Assert.ThrowsAny<Exception>(() => YouTubeChat.Listen(new HttpClient { BaseAddress = relay.Address }, "abcdefghijk", Access,
                    s => { }, c => got.Add(c.Text), CancellationToken.None, (ms, t) => { pauses.Add(ms); return Task.CompletedTask; })
                    .Wait(8000));
                Assert.Equal(message, error.InnerException.Message);
                // 503 and 429 wait 3000 ms, then 6000 ms, doubling, and each delivered page waits
                // 1000 ms. A steady 500 doubles to 24000 ms and then gives up after four waits.
                Assert.Equal(code == 500 ? new[] { 3000, 6000, 12000, 24000 } : new[] { 3000, 6000, 1000, 1000 }, pauses);
                // old from the first page is not delivered. hello is delivered before the closing
                // reply stops the listener.
                Assert.Equal(code == 500 ? new string[0] : new[] { "hello" }, got);
            }
        }
    }
}
