/*
 * Tests the reading dictionary and emote readings. ReadingRules replaces terms at ICU word breaks
 * outside locked spans such as URLs, mentions and numbers, stops before an output cap, refuses bad
 * entries with fixed messages, and loads back from disk or falls back to an empty enabled policy.
 * ReadingDialog previews an unsaved draft and saves through a commit callback. EmoteText.Transform
 * renders stamps for speech and overlay. The form's emote-reading tab saves into
 * comment-tools.json. Each test instance gets its own temp directory, removed in Dispose, and
 * private controls are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CylaVik.Reader.Tests {
    // Jobs 8 (読み辞書) and 9 (絵文字の読みかた).
    public class ReadingTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own directory.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "reading-tests-" + Guid.NewGuid().ToString("N"));
        public ReadingTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        // "term=reading|term=reading"
        static ReadingRules Rules(string words, bool enabled = true) {
            // Splits "term=reading|term=reading" into ReadingWord entries, so "草=くさ|ok=オーケー" gives
            // two words; the ReadingRules constructor validates them, which is where
            // BadEntriesAreRefused expects its exception.
            return new ReadingRules(new ReadingPolicy { Enabled = enabled, Words = words.Split('|').Select(w => w.Split('=')).Select(p => new ReadingWord { Term = p[0], Reading = p[1] }).ToArray() });
        }
        /// <summary>
        /// Reads a non-public instance field by name through reflection, used for the dialog's
        /// private controls.
        /// </summary>
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        /// <summary>
        /// Unlike OverlayTests' walk, descendants come before the control itself; the cast through
        /// object lets the type test compile for any T.
        /// </summary>
        static IEnumerable<T> All<T>(Control c) { return c.Controls.Cast<Control>().SelectMany(x => All<T>(x).Concat(x is T ? new[] { (T)(object)x } : new T[0])); }

        // The fallback (ICU not loaded) returns every text unchanged, so each replacement below shows
        // that icu.dll reached libicuuc through the exe's config. "くさい" is one ICU word, so the
        // hiragana term is only replaced where ICU puts a break after it.
        [Theory]
        [InlineData("Good Morning！草生える 草", "おはよう！草生える くさ")]
        [InlineData("くさ、くさい", "クサ、くさい")]
        [InlineData("見て https://example.com/草/Good Morning 草", "見て https://example.com/草/Good Morning くさ")]
        [InlineData("ok@mail.example @ok #ok ok", "ok@mail.example @ok #ok オーケー")]
        [InlineData("10.5 と 10時 1:10", "10.5 と じゅう時 1:10")]
        [InlineData("xok okx ok_1 ok", "xok okx ok_1 オーケー")]
        public void PrepareReplacesTermsAtIcuWordBreaksOutsideLockedSpans(string text, string spoken) {
            // Replaced text is not scanned again: 草 becomes くさ and is not then turned into クサ by
            // the later くさ term. URLs, addresses, mentions, hashtags, decimals and times are
            // locked, and ok next to other letters, digits or an underscore is not a match.
            Assert.Equal(spoken, Rules("草=くさ|Good Morning=おはよう|くさ=クサ|ok=オーケー|10=じゅう").Prepare(text));
        }

        [Fact]
        public void ReadingsStopWhereTheTextWouldOutgrowItsCapAndOffMeansUnchanged() {
            string a = new string('あ', 64);
            // Each reading is 64 characters, so the first two a's give 133 characters; a third
            // replacement would take the text to 196, past the cap, so it and the last a stay as
            // written.
            Assert.Equal(a + " " + a + " a a", Rules("a=" + a).Prepare("a a a a"));
            // With Enabled false, Prepare returns the text unchanged.
            Assert.Equal("a a", Rules("a=" + a, false).Prepare("a a"));
        }

        /// <summary>
        /// In order the rows have a blank term, a blank reading, a 49-character term, a
        /// 65-character reading, a zero-width character in the term, two terms equal after
        /// trimming, and 101 entries.
        /// </summary>
        [Theory]
        [InlineData(" =x", "表記は1～48文字、読みは1～64文字で入力してください。")]
        [InlineData("a= ", "表記は1～48文字、読みは1～64文字で入力してください。")]
        [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa=x", "表記は1～48文字、読みは1～64文字で入力してください。")]
        [InlineData("a=xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "表記は1～48文字、読みは1～64文字で入力してください。")]
        [InlineData("a\u200b=x", "表記は1～48文字、読みは1～64文字で入力してください。")]
        [InlineData("草=くさ| 草 =そう", "同じ表記が複数あります。")]
        [InlineData("101", "読み辞書は100件までです。")]
        public void BadEntriesAreRefused(string words, string message) {
            // The "101" row expands to 101 entries, t0=r through t100=r.
            if (words == "101") words = string.Join("|", Enumerable.Range(0, 101).Select(i => "t" + i + "=r"));
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Rules(words)).Message);
        }

        [Fact]
        public void SavedRulesLoadBackTrimmedAndBadFilesLoadEmpty() {
            // The profile subfolder doesn't exist yet, so Save has to create it.
            string file = Path.Combine(dir, "profile", "reading-policy.json");
            // Spaces around the term and reading are trimmed, so " 草 = くさ " loads back as 草=くさ.
            var saved = Rules(" 草 = くさ |Good Morning=おはよう", false);
            saved.Save(file);
            var loaded = ReadingRules.Load(file);
            Assert.Equal(saved.Scope, loaded.Scope);
            Assert.False(loaded.Policy.Enabled);
            Assert.Equal("草=くさ", loaded.Policy.Words[0].Term + "=" + loaded.Policy.Words[0].Reading);
            // Saving leaves only the target file in its folder.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)));
            // The bad files are unparseable JSON, an entry with an empty term, and valid JSON
            // followed by 131072 spaces.
            foreach (string bad in new[] { "{", "{\"Enabled\":true,\"Words\":[{\"Term\":\"\",\"Reading\":\"x\"}]}", "{\"Enabled\":false,\"Words\":[{\"Term\":\"a\",\"Reading\":\"b\"}]}" + new string(' ', 131072) }) {
                File.WriteAllText(file, bad);
                // Every bad file loads as enabled with no words, even the third, whose JSON says
                // Enabled false.
                Assert.True(ReadingRules.Load(file).Policy.Enabled);
                Assert.Empty(ReadingRules.Load(file).Policy.Words);
            }
        }

        // The dialog as ReaderForm.Layout.cs opens it: grid edits typed into the new row, live sample, a bad
        // entry blocking save and preview, preview with the unsaved draft, save through commit.
        [Fact]
        public void DialogEditsPreviewsAndSavesTheDraft() {
            string file = Path.Combine(dir, "reading-policy.json"), played = null; ReadingRules committed = null;
            // The preview callback records what the draft makes of the text, and the commit
            // callback saves the rules to file and keeps them.
            using (var d = new ReadingDialog(Rules("草=くさ"), Appearance.Make("light", null), () => "待機中", () => true, (text, draft) => played = draft.Prepare(text), r => { r.Save(file); committed = r; })) {
                d.Show();
                var grid = Field<DataGridView>(d, "grid"); var original = Field<TextBox>(d, "original");
                Button preview = Field<Button>(d, "preview"), save = Field<Button>(d, "save");
                // Selects a cell in the grid's last, new row and commits an edit there; committing
                // into the new row makes it a real row, so the first entry typed lands at row 1.
                Action<int, string> type = (column, value) => { grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[column]; grid.BeginEdit(false); grid.EditingControl.Text = value; grid.NotifyCurrentCellDirty(true); grid.EndEdit(); };
                original.Text = "Good Morning 草";
                type(0, "Good Morning");
                // With only a term typed the entry is incomplete, so the state label shows the
                // length message and both buttons are disabled.
                Assert.Equal("表記は1～48文字、読みは1～64文字で入力してください。", Field<Label>(d, "state").Text);
                Assert.False(save.Enabled); Assert.False(preview.Enabled);
                // Filling the reading completes the entry, and the live sample of "Good Morning 草"
                // becomes "おはよう くさ".
                grid.Rows[1].Cells[1].Value = "おはよう";
                Assert.Equal("おはよう くさ", Field<TextBox>(d, "spoken").Text);
                Assert.True(save.Enabled && preview.Enabled);
                preview.PerformClick();
                Assert.Equal("おはよう くさ", played);
                // Preview plays the draft without writing the file.
                Assert.False(File.Exists(file));
                save.PerformClick();
                Assert.Equal(DialogResult.OK, d.DialogResult);
                Assert.Equal(committed.Scope, ReadingRules.Load(file).Scope);
            }
        }

        // "token=reading;…" readings; comments parsed as intake does for an unknown source.
        [Theory]
        [InlineData("草 :wave: すごい", ":wave:=てをふる", "草 てをふる すごい", "草 てをふる すごい")]
        [InlineData("a :wave: b", ":wave:=", "a  b", "a :wave: b")]
        [InlineData("a :wave: b", "", "a :wave: b", "a :wave: b")]
        [InlineData("at 12:30:45 [zzz]", ":wave:=x", "at 12:30:45 [zzz]", "at 12:30:45 [zzz]")]
        public void TransformReadsEachStampWithItsSavedReading(string text, string readings, string speech, string overlay) {
            // "a=b;c=d" becomes a map of token to reading; an empty string gives an empty map, and
            // ":wave:=" maps the token to an empty reading.
            var map = readings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            var c = new Comment { Text = text, Stamps = EmoteText.Parse(text, null) };
            // false gives the speech text and true the overlay text; an empty reading drops the
            // token from speech and leaves two spaces, while the overlay keeps it.
            Assert.Equal(speech, EmoteText.Transform(c, map, false));
            Assert.Equal(overlay, EmoteText.Transform(c, map, true));
            // The object replacement character at index 1 is tied to emote e1 by the metadata's
            // placeInComment.
            var placed = new Comment { Text = "x￼y", Stamps = EmoteText.Parse("x￼y", new Dictionary<string, object> { { "emotes", new object[] { new Dictionary<string, object> { { "emoteId", "e1" }, { "placeInComment", 1 } } } } }) };
            // Without a reading the placed emote is dropped from speech and shows as a bracketed
            // placeholder on the overlay; with the reading "いち " its text is spoken in its place.
            Assert.Equal("xy|x[スタンプ]y|xいち y", EmoteText.Transform(placed, map, false) + "|" + EmoteText.Transform(placed, map, true) + "|" + EmoteText.Transform(placed, new Dictionary<string, string> { { "e1", "いち " } }, false));
        }

        // The 絵文字の読みかた tab of the real form: saved readings listed, a token seen in a comment
        // added with its preview, a deleted row dropped, a reading saved from another page kept over
        // two saves, and bad grids refused with the file kept.
        [Theory]
        [InlineData("", true)]
        [InlineData("outside", true)]
        [InlineData("bad token=x", false)]
        [InlineData(":a:=xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", false)]
        [InlineData(":a:=x| :a: =y", false)]
        [InlineData("513", false)]
        public void EmoteReadingsSaveToTheToolSettings(string extra, bool saves) {
            // Seeds the tool settings with one saved reading, a port and a fresh overlay id.
            File.WriteAllText(Path.Combine(dir, "comment-tools.json"), "{\"Readings\":{\":old:\":\"おーるど\"},\"Port\":21946,\"OverlayId\":\"" + Guid.NewGuid().ToString("N") + "\"}");
            using (var form = new ReaderForm(dir, null, new Uri("http://127.0.0.1:9/"), (b, v, t) => { }, dir))
            using (var host = new Form()) {
                var page = new Panel { Dock = DockStyle.Fill }; host.Controls.Add(page); host.Show();
                var mount = typeof(ReaderForm).GetMethod("MountEmotes", BindingFlags.NonPublic | BindingFlags.Instance);
                // MountEmotes is private and is invoked to build the tab onto the test's panel.
                mount.Invoke(form, new object[] { page });
                var grid = All<DataGridView>(page).Single();
                Assert.Equal(":old:", grid.Rows[0].Cells[0].Value);
                // A comment holding :new: adds a row with an empty reading and the token in the
                // preview column.
                form.ReceiveComment(new Comment { Source = "YouTube", Name = "n", Text = "hi :new:" });
                Assert.Equal(":new:|", grid.Rows[1].Cells[0].Value + "|" + grid.Rows[1].Cells[1].Value);
                Assert.Equal(":new:", grid.Rows[1].Cells[2].Value);
                grid.Rows[1].Cells[1].Value = "にゅー";
                // Removing the :old: row means a successful save must drop :old: from the file.
                grid.Rows.RemoveAt(0);
                if (extra == "outside") {
                    var other = new Panel(); host.Controls.Add(other); mount.Invoke(form, new object[] { other });
                    // In the "outside" case a second mount saves :b: first; the main grid never
                    // shows it, yet two saves from there must keep it.
                    All<DataGridView>(other).Single().Rows.Add(":b:", "びー"); All<Button>(other).Single(b => b.Text == "保存").PerformClick();
                }
                // "513" adds 512 rows to the :new: row, 513 entries in all, which must be refused.
                var rows = extra == "513" ? Enumerable.Range(0, 512).Select(i => ":e" + i + ":=r") : extra == "outside" ? new string[0] : extra.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var r in rows) grid.Rows.Add(r.Split('='));
                All<Button>(page).Single(b => b.Text == "保存").PerformClick();
                // Saving twice checks that a repeated save keeps the same readings.
                All<Button>(page).Single(b => b.Text == "保存").PerformClick();
                string json = File.ReadAllText(Path.Combine(dir, "comment-tools.json"));
                // The state label is found by either message's opening word.
                var state = All<Label>(page).Single(l => l.Text.StartsWith("読み方", StringComparison.Ordinal) || l.Text.StartsWith("絵文字", StringComparison.Ordinal));
                if (saves) {
                    Assert.Equal("読み方を保存しました。", state.Text);
                    var expected = new Dictionary<string, string> { { ":new:", "にゅー" } };
                    if (extra == "outside") expected[":b:"] = "びー";
                    Assert.Equal(expected, ToolSettings.Load(dir).Readings);
                } else {
                    Assert.Equal("絵文字・IDの形式、重複、読み方（80字まで）を確認してください。", state.Text);
                    // On refusal the file still holds :old: and gains none of the unsaved edits.
                    Assert.Contains(":old:", json); Assert.DoesNotContain("にゅー", json);
                }
            }
        }
    }
}
