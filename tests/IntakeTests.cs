/*
 * Drives the reader form end to end through a FormHost subclass. Comments go into
 * ReaderForm.ReceiveComment, and the test then checks the simple log grid, the pending speech
 * items, the saved history file, the search dialog and the browser-hosted log page. Each test gets
 * its own GUID-named profile folder, which Dispose deletes. Preference and history files are
 * written into it before the reader starts, so startup reads them. The Reader constructor waits
 * for readiness and then enables name reading, so every queued item shows name, a Japanese comma
 * and the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class IntakeTests : IDisposable {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder and no
        /// test shares saved files with another.
        /// </summary>
        readonly string profile = Path.Combine(Path.GetTempPath(), "reader-intake-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Wraps request strings as JSON string values for DeliverWebMessage and parses the replies
        /// the log page posts back.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>The reader as Entry runs it, with speech held in the queue.</summary>
        sealed class Reader : FormHost {
            /// <summary>
            /// Until blocks until the form's initial flag is false and its Ready method returns
            /// true. Only then are the names checkbox and the playing flag set.
            /// </summary>
            internal Reader(string profile) : base(profile, (w, v, d, t) => { }) {
                Until(() => !(bool)Get("initial") && (bool)Call("Ready"));
                Run(() => { ((CheckBox)Get("names")).Checked = true; Set("playing", true); });
            }
            /// <summary>
            /// Each pending item keeps Text in a non-public instance field, so it is read by
            /// reflection on the item's own runtime type.
            /// </summary>
            internal string[] Queue() => Run(() => ((IEnumerable<object>)Get("pending")).Select(u => (string)u.GetType().GetField("Text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(u)).ToArray());
            /// <summary>
            /// Cell 0 of every row is skipped and the rest are joined with a pipe, giving rows such
            /// as たろう|Rose in display order. The tests expect that order to be newest first.
            /// </summary>
            internal string[] Rows(DataGridView grid) => Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value))).ToArray());
        }

        /// <summary>
        /// GiftName copies the text only when kind is gift. GiftQuantity is 5 on every comment,
        /// gift or not.
        /// </summary>
        static Comment Chat(string source, string listener, string name, string text, string kind = "chat") =>
            new Comment { Source = source, ListenerId = listener, Name = name, Text = text, LiveKind = kind, GiftName = kind == "gift" ? text : null, GiftQuantity = 5 };

        /// <summary>
        /// Delivers all the comments inside a single Run call, in argument order.
        /// </summary>
        void Feed(Reader reader, params Comment[] comments) => reader.Run(() => { foreach (var c in comments) reader.Form.ReceiveComment(c); });

        /// <summary>
        /// A folder that was never created throws DirectoryNotFoundException, which derives from
        /// IOException, so tests that skip creating the profile still dispose quietly.
        /// </summary>
        public void Dispose() { try { Directory.Delete(profile, true); } catch (IOException) { } }

        [Fact]
        public void CommentsAreLoggedSavedAndSpokenExceptGiftsAndMutedListeners() {
            Directory.CreateDirectory(profile);
            // The muted key is lowercase source, a colon and the listener id. troll_99 is fed with
            // source TikTok, so matching has to ignore the source's case.
            File.WriteAllText(Path.Combine(profile, "comment-log-preferences.json"), "{\"Main\":null,\"Aliases\":{},\"Muted\":[\"tiktok:troll_99\"]}");
            using (var reader = new Reader(profile)) {
                Feed(reader, Chat("TikTok", "sakura_01", "さくら", "こんにちは"), Chat("TikTok", "taro_22", "たろう", "Rose", "gift"), Chat("TikTok", "troll_99", "あらし", "うるさい"));
                // The gift gets a row and the muted listener gets none. たろう's later gift sits
                // above さくら's chat.
                Assert.Equal(new[] { "たろう|Rose", "さくら|こんにちは" }, reader.Rows((DataGridView)reader.Get("simpleLog")));
                // Only the chat is queued: neither the gift nor the muted listener is spoken.
                Assert.Equal(new[] { "さくら、こんにちは" }, reader.Queue());
                // The row is drawn with its listener, Japanese included.
                var grid = (DataGridView)reader.Get("simpleLog");
                Assert.True(reader.Run(() => {
                    // Column 1 is the first column Rows reads, the name. Row 1 is the older
                    // comment, さくら's, because rows run newest first.
                    var cell = grid.GetCellDisplayRectangle(1, 1, false);
                    using (var image = new System.Drawing.Bitmap(grid.Width, grid.Height)) {
                        grid.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, grid.Width, grid.Height));
                        // Passes only if some pixel inside that cell's rectangle has brightness
                        // below 0.5.
                        return Enumerable.Range(cell.Left, cell.Width).Any(x => Enumerable.Range(cell.Top, cell.Height).Any(y => image.GetPixel(x, y).GetBrightness() < 0.5f));
                    } }), "さくら is not drawn");
                // The history file is written after the comments arrive, so the test polls for it
                // instead of reading it at once.
                reader.Until(() => File.Exists(Path.Combine(profile, "comment-history.json")));
                // History keeps all three comments in arrival order, the muted listener's
                // included. Muting filters only the grid and the speech queue.
                Assert.Equal(new[] { "chat", "gift", "chat" }, CommentHistory.Load(profile).Select(c => c.LiveKind));
            }
            // The next start loads the history back into the grid, still without the muted listener.
            using (var reader = new Reader(profile))
                Assert.Equal(new[] { "たろう|Rose", "さくら|こんにちは" }, reader.Rows((DataGridView)reader.Get("simpleLog")));
        }

        /// <summary>
        /// The last case surrounds one valid pin with a null entry, an unreadable time and an
        /// unfamiliar kind. Only the pin can satisfy the count, so Load must not throw and must
        /// mark the pin as History.
        /// </summary>
        [Theory]
        [InlineData("null", true, 0)]
        [InlineData("[{\"Time\":", true, 0)]
        [InlineData("many", true, 0)]
        [InlineData("[null,{\"Time\":\"yesterday\",\"Source\":\"TikTok\",\"Name\":\"a\",\"Text\":\"b\",\"Kind\":\"chat\"},{\"Time\":\"2026-01-02T03:04:05.0000000Z\",\"Source\":\"TikTok\",\"Name\":\"a\",\"Text\":\"b\",\"Kind\":\"vote\"},{\"Time\":\"2026-01-02T03:04:05.0000000Z\",\"Source\":\"TikTok\",\"Name\":\"a\",\"Text\":\"b\",\"Kind\":\"pin\"}]", false, 1)]
        public void HistoryLoadRefusesBadFilesAndSkipsBadEntries(string content, bool refused, int kept) {
            Directory.CreateDirectory(profile);
            // Builds Limit + 1 empty objects, one past the cap, so the refusal comes from the
            // count alone and not from entry content.
            if (content == "many") content = "[" + string.Join(",", Enumerable.Repeat("{}", CommentHistory.Limit + 1)) + "]";
            File.WriteAllText(Path.Combine(profile, "comment-history.json"), content);
            // A refused file throws one of the kinds RestoreOverlay turns into its note (which kind
            // depends on the runtime's JSON reader).
            if (refused) Assert.True(Assert.ThrowsAny<Exception>(() => CommentHistory.Load(profile).ToList()) is InvalidDataException or ArgumentException or InvalidOperationException);
            else Assert.Equal(kept, CommentHistory.Load(profile).Count(c => c.History && c.IsPin));
        }

        [Fact]
        public void BrokenHistoryGivesTheNoteAndTheReaderRunsOn() {
            Directory.CreateDirectory(profile);
            // A whole file of null is one of the refused contents in the theory above.
            File.WriteAllText(Path.Combine(profile, "comment-history.json"), "null");
            using (var reader = new Reader(profile)) {
                // RestoreOverlay is called explicitly and the activity label must then hold the
                // fixed note.
                Assert.Equal("保存済みのコメント履歴を読み込めませんでした。", reader.Run(() => { reader.Call("RestoreOverlay"); return ((Label)reader.Get("activity")).Text; }));
                Feed(reader, Chat("Twitch", "ken", "Ken", "やあ"));
                // After the failed restore the grid holds only the new comment, so nothing from
                // the broken file reached it.
                Assert.Single(reader.Rows((DataGridView)reader.Get("simpleLog")));
            }
        }

        [Fact]
        public void SearchFiltersAsYouTypeAddsArrivalsAndReadsTheSelection() {
            using (var reader = new Reader(profile)) {
                Feed(reader, Chat("TikTok", "sakura_01", "さくら", "こんにちは"), Chat("YouTube", "UCabcdefghijklmnopqrstuv", "Ken", "おつかれ"), Chat("TikTok", "taro_22", "たろう", "Rose", "gift"));
                // BeginInvoke returns without waiting for OpenCommentLog. The test then finds the
                // dialog by polling Application.OpenForms for its title.
                reader.Form.BeginInvoke(new Action(() => reader.Call("OpenCommentLog", reader.Form)));
                reader.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "検索・再試聴"));
                var dialog = reader.Run(() => Application.OpenForms.Cast<Form>().First(f => f.Text == "検索・再試聴"));
                // Controls walks the whole control tree, so the first TextBox, grid and read
                // button are found at any nesting depth.
                var query = reader.Run(() => Controls(dialog).OfType<TextBox>().First());
                var grid = reader.Run(() => Controls(dialog).OfType<DataGridView>().First());
                var read = reader.Run(() => Controls(dialog).OfType<Button>().First(b => b.Text == "選択を読み上げ"));
                // The dialog grid adds the source column, runs newest first and includes the gift
                // row.
                Assert.Equal(new[] { "TikTok|たろう|Rose", "YouTube|Ken|おつかれ", "TikTok|さくら|こんにちは" }, reader.Rows(grid));
                // The match ignores case: tIkToK keeps both TikTok rows and drops the YouTube one.
                reader.Run(() => query.Text = "tIkToK");
                Assert.Equal(2, reader.Rows(grid).Length);
                Assert.False(reader.Run(() => read.Enabled)); // the gift row is current
                reader.Run(() => query.Text = "ken");
                // A comment arriving while the dialog is open and matching the filter is added at
                // the top.
                Feed(reader, Chat("Twitch", "kenji", "kenji", "こんばんは"));
                Assert.Equal(new[] { "Twitch|kenji|こんばんは", "YouTube|Ken|おつかれ" }, reader.Rows(grid));
                // Row 1 is Ken's comment. Clicking read queues it in the same name、text form that
                // arrivals use.
                reader.Run(() => { grid.CurrentCell = grid.Rows[1].Cells[0]; read.PerformClick(); dialog.Close(); });
                Assert.Equal("Ken、おつかれ", reader.Queue().Last());
            }
        }

        /// <summary>
        /// Depth first, each control listed before its children.
        /// </summary>
        static IEnumerable<Control> Controls(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        [Fact]
        public void LogPageRequestsAreServedThroughTheBrowserControl() {
            using (var reader = new Reader(profile)) {
                Feed(reader, Chat("TikTok", "sakura_01", "さくら", "こんにちは"));
                reader.Run(() => reader.Call("OpenCommentWindows"));
                Form window = null; WebView2 web = null;
                // Waits for the window, its WebView2 and a page source ending in the log page
                // path. window and web are assigned inside the condition so the loop leaves the
                // last values it found.
                reader.Until(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "コメントログ")) != null
                    && (web = Controls(window).OfType<WebView2>().FirstOrDefault()) != null && web.CoreWebView2?.Source.EndsWith("/desktop/comment-log.html") == true);
                Assert.Contains("suikaLogBridge", web.CoreWebView2.AddedScripts.Single());
                // The request string is serialized again, so the page receives the JSON as a
                // string value. The reply is the last posted message that begins with an id field,
                // which skips the page's other posts.
                Func<string, Dictionary<string, object>> page = request => reader.Run(() => {
                    web.CoreWebView2.DeliverWebMessage(json.Serialize(request));
                    return (Dictionary<string, object>)json.DeserializeObject(web.CoreWebView2.PostedMessages.Last(m => m.StartsWith("{\"id\"")));
                });
                // state returns a scope value that every later command carries, along with the
                // entries.
                var state = (Dictionary<string, object>)page("{\"id\":1,\"command\":{\"action\":\"state\"}}")["result"];
                string scope = (string)state["scope"];
                var entry = (Dictionary<string, object>)((object[])state["entries"]).Single();
                // The listener key is the lowercased source, a colon and the listener id.
                Assert.Equal("tiktok:sakura_01", entry["listenerKey"]);
                // speech-test selects an entry by scope and seq and queues it with the same text
                // the reader speaks.
                var spoken = (Dictionary<string, object>)page("{\"id\":2,\"command\":{\"action\":\"speech-test\",\"scope\":\"" + scope + "\",\"seq\":" + entry["seq"] + "}}")["result"];
                Assert.Equal(true, spoken["ok"]);
                Assert.Equal("さくら、こんにちは", reader.Queue().Last());
                page("{\"id\":3,\"command\":{\"action\":\"mute-add\",\"scope\":\"" + scope + "\",\"source\":\"tiktok\",\"id\":\"sakura_01\"}}");
                // A fresh SuikaLogState over the profile reports the mute even with an empty name
                // and text, so the mute is saved and keyed by source and id only.
                Assert.True(new SuikaLogState(profile).IsMuted(Chat("TikTok", "sakura_01", "", "")));
                // Muting also removes the listener's existing rows from the simple log.
                Assert.Empty(reader.Rows((DataGridView)reader.Get("simpleLog")));
                // A message with no id, a message with no command and an unrecognised action must
                // each get a reply with an error field.
                foreach (var refused in new[] { "{\"command\":{\"action\":\"state\"}}", "{\"id\":4}", "{\"id\":5,\"command\":{\"action\":\"refresh\"}}" })
                    Assert.True(page(refused).ContainsKey("error"));
                page("{\"id\":6,\"command\":{\"action\":\"close\"}}");
                reader.Until(() => window.IsDisposed);
                var saved = File.ReadAllText(Path.Combine(profile, "comment-log-preferences.json"));
                // Closing the window saved its position and a width of 480 to the preferences
                // file.
                Assert.Contains("\"x\":", saved); Assert.Contains("\"width\":480", saved);
            }
        }
    }
}
