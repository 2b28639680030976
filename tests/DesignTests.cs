/*
 * Tests the reader's look: how the saved mode and accent in settings.json load, including their
 * fallbacks, and which palette follows from them, and how the design dialog previews, validates,
 * saves and cancels on a live ReaderForm. It also covers the dark-look colours and the failure
 * state of the device-registration dialog, and the recording lab opening modally. Host runs the
 * form on its own UI thread and reaches private members by reflection. Later posts clicks that
 * open modal dialogs, so the test thread can keep polling with Until and Dialog. Each test runs in
 * a throwaway profile folder from InProfile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class DesignTests {
        /// <summary>A ReaderForm as Entry runs it, with modal dialogs opened from posted actions.</summary>
        sealed class Host : FormHost {
            /// <summary>
            /// Handles of every posted action, kept so Dispose can wait for the modal loops they
            /// started to return.
            /// </summary>
            readonly List<IAsyncResult> posted = new List<IAsyncResult>();
            internal Host(string profile) : base(profile, null) { }
            /// <summary>Posts an action that opens a modal dialog, so the test thread goes on while it is up.</summary>
            internal void Later(Action a) => posted.Add(Form.BeginInvoke(a));
            /// <summary>
            /// Reads a private instance field on whatever thread calls it, without marshalling; a
            /// misspelt name makes GetField return null, so GetValue throws NullReferenceException.
            /// </summary>
            internal static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
            internal Form Dialog(string title) {
                Form found = null;
                // Polls for up to 8 seconds and fails the assertion if no form appears;
                // LastOrDefault takes the latest match in OpenForms when several visible forms
                // share the caption.
                Until(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Visible)) != null, 8);
                return found;
            }
            /// <summary>
            /// Searches the whole tree under root on the UI thread; First throws if no ToneButton
            /// has exactly that text.
            /// </summary>
            internal ToneButton Button(Control root, string text) => Run(() => All(root).OfType<ToneButton>().First(b => b.Text == text));
            /// <summary>
            /// Depth first: each child comes before its own descendants, and root itself is not
            /// included.
            /// </summary>
            static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
            /// <summary>
            /// OpenSettings shows its dialog modally, so it is posted rather than run, and the
            /// window is then found by its caption.
            /// </summary>
            internal Form Settings() { Later(() => Call("OpenSettings")); return Dialog("設定"); }
            /// <summary>A modal opened by Later has to unwind before the window closes, or its loop keeps the thread.</summary>
            public override void Dispose() { foreach (var r in posted) r.AsyncWaitHandle.WaitOne(8000); base.Dispose(); }
        }

        /// <summary>
        /// A GUID keeps parallel or repeated runs apart; the folder is not created here, and it is
        /// deleted recursively even when the test throws.
        /// </summary>
        static void InProfile(Action<string> test) {
            string profile = Path.Combine(Path.GetTempPath(), "design-test-" + Guid.NewGuid().ToString("N"));
            try { test(profile); } finally { if (Directory.Exists(profile)) Directory.Delete(profile, true); }
        }

        /// <summary>
        /// The valid modes are kept, and the accent is trimmed and upper-cased (" #e0457b " gives
        /// "#E0457B"). A wrong-case mode, a number or null falls back to "system", and a hex with
        /// non-hex digits, three digits or eight digits falls back to "#2F6BDE". ink names the text
        /// colour expected on the accent.
        /// </summary>
        [Theory]
        [InlineData("\"dark\"", "\" #e0457b \"", "dark", "#E0457B", "Black")]
        [InlineData("\"light\"", "\"#18835A\"", "light", "#18835A", "White")]
        [InlineData("\"Dark\"", "\"#12GG45\"", "system", "#2F6BDE", "White")]
        [InlineData("5", "\"#FFF\"", "system", "#2F6BDE", "White")]
        [InlineData("null", "\"#2F6BDE00\"", "system", "#2F6BDE", "White")]
        public void SavedDesignGivesTheLookAndAReadablePalette(string mode, string accent, string wantMode, string wantAccent, string ink) {
            InProfile(profile => {
                Directory.CreateDirectory(profile);
                string file = Path.Combine(profile, "settings.json");
                // The mode and accent are spliced in as raw JSON, so cases can give a number, null
                // or a string that still needs trimming.
                File.WriteAllText(file, "{\"Engine\":0,\"Selected\":[null,null,null],\"Volume\":85,\"Design\":{\"ModePreference\":" + mode + ",\"AccentHex\":" + accent + "}}");
                Appearance look = Prefs.Load(file).Design;
                Assert.Equal(wantMode, look.ModePreference);
                Assert.Equal(wantAccent, look.AccentHex);
                // "system" follows the system setting, here dark.
                var colors = new Palette(look, true);
                Assert.Equal(Palette.C(wantAccent), colors.Solid);
                // Only the light mode yields a surface brighter than .5, so "system" is checked as
                // dark.
                Assert.Equal(wantMode == "light", colors.Surface.GetBrightness() > .5);
                Assert.Equal(wantMode == "light" ? Color.Black : Color.White, Palette.On(colors.Surface));
                Assert.Equal(Color.FromName(ink), Palette.On(colors.Solid));
            });
        }

        [Fact]
        public void DesignPreviewsRefusesBadHexSavesForTheRestartAndCancelsBack() {
            InProfile(profile => {
                using (var host = new Host(profile)) {
                    Form settings = host.Settings();
                    // The button is looked up first, then its click is posted, because the design
                    // dialog it opens is modal and would keep Run from returning.
                    host.Later(host.Button(settings, "デザイン").PerformClick);
                    host.Until(() => Host.Field<DesignDialog>(host.Form, "designer") != null, 8);
                    var dialog = host.Run(() => Host.Field<DesignDialog>(host.Form, "designer"));
                    var save = Host.Field<ToneButton>(dialog, "save");
                    // Both edits are made in one UI call, so the checks below see the state after
                    // the mode preview and the hex validation together.
                    host.Run(() => { Host.Field<ComboBox>(dialog, "mode").SelectedIndex = 2; Host.Field<TextBox>(dialog, "hex").Text = "#12GG45"; });
                    // The mode is previewed on the main window and the dialog; the bad hex is refused.
                    Assert.True(host.Run(() => host.Form.BackColor.GetBrightness() < .5 && dialog.BackColor == host.Form.BackColor));
                    Assert.Equal("# と6桁の半角英数字（0–9、A–F）で入力してください。", host.Run(() => Host.Field<Label>(dialog, "error").Text));
                    Assert.False(host.Run(() => save.Enabled));
                    // Draft keeps the default accent, because the refused hex is never copied into
                    // it.
                    Assert.Equal("#2F6BDE", dialog.Draft.AccentHex);
                    // The corrected hex is typed in lower case; the saved file and the button
                    // colour below show it upper-cased.
                    host.Run(() => { Host.Field<TextBox>(dialog, "hex").Text = "#e0457b"; save.PerformClick(); });
                    host.Until(() => Host.Field<DesignDialog>(host.Form, "designer") == null, 8);
                    // The exact substring also fixes the key order: ModePreference comes before
                    // AccentHex.
                    Assert.Contains("\"Design\":{\"ModePreference\":\"dark\",\"AccentHex\":\"#E0457B\"}", File.ReadAllText(Path.Combine(profile, "settings.json")));
                    Assert.Equal(Palette.C("#E0457B"), host.Run(() => Host.Field<ToneButton>(host.Form, "connect").Colors.Solid));

                    // A cancelled draft goes back to the saved look.
                    host.Later(host.Button(settings, "デザイン").PerformClick);
                    host.Until(() => Host.Field<DesignDialog>(host.Form, "designer") != null, 8);
                    dialog = host.Run(() => Host.Field<DesignDialog>(host.Form, "designer"));
                    host.Run(() => Host.Field<ComboBox>(dialog, "mode").SelectedIndex = 1);
                    Assert.True(host.Run(() => host.Form.BackColor.GetBrightness() > .5));
                    // Cancel only closes the dialog rather than opening one, so it can run
                    // synchronously.
                    host.Run(host.Button(dialog, "キャンセル").PerformClick);
                    host.Until(() => Host.Field<DesignDialog>(host.Form, "designer") == null, 8);
                    Assert.True(host.Run(() => host.Form.BackColor.GetBrightness() < .5));
                    // Closing settings lets the action posted by Settings return before Dispose
                    // waits on it.
                    host.Run(() => settings.Close());
                }
                // A second host on the same profile stands for a restart and shows what was saved.
                using (var host = new Host(profile)) {
                    Appearance shown = host.Run(() => Host.Field<Appearance>(host.Form, "shownLook"));
                    Assert.Equal(("dark", "#E0457B"), (shown.ModePreference, shown.AccentHex));
                    Assert.True(host.Run(() => host.Form.BackColor.GetBrightness() < .5));
                }
            });
        }

        [Fact]
        public void SerialCodeEntryEndsInTheFailureMessageWhenTheAccountServerIsUnreachable() {
            InProfile(profile => {
                // The page stays white in the dark look, so its text has to stay dark.
                Directory.CreateDirectory(profile);
                File.WriteAllText(Path.Combine(profile, "settings.json"), "{\"Engine\":0,\"Selected\":[null,null,null],\"Volume\":85,\"Design\":{\"ModePreference\":\"dark\"}}");
                using (var host = new Host(profile)) {
                    Form settings = host.Settings();
                    host.Later(host.Button(settings, "シリアルコード入力").PerformClick);
                    Form register = host.Dialog("端末を登録");
                    ToneButton retry = host.Button(register, "もう一度試す");
                    // Single throws unless the dialog has exactly one Label among its direct
                    // children.
                    Label status = host.Run(() => register.Controls.OfType<Label>().Single());
                    Assert.True(host.Run(() => status.ForeColor.GetBrightness() < .3 && retry.Colors.Surface == Color.FromArgb(255, 255, 255)));
                    // account.example never resolves, so asking it for a code fails at once.
                    for (int attempt = 0; attempt < 2; attempt++) {
                        // The first attempt starts when the dialog opens; later ones start from
                        // retry, and retry showing again marks the end of each.
                        if (attempt > 0) host.Run(retry.PerformClick);
                        host.Until(() => retry.Visible, 8);
                        Assert.Equal("登録画面を開けませんでした。通信とMicrosoft Edge WebView2ランタイムを確認して、もう一度お試しください。", host.Run(() => status.Text));
                    }
                    host.Run(host.Button(register, "閉じる").PerformClick);
                    // Either state counts, since closing may hide the dialog or dispose it.
                    host.Until(() => register.IsDisposed || !register.Visible, 8);
                    host.Run(() => settings.Close());
                }
            });
        }

        [Fact]
        public void RecordingLabOpensTheStudioModallyAndGivesFocusBack() {
            InProfile(profile => {
                using (var host = new Host(profile)) {
                    ToneButton button = host.Button(host.Form, "録音ラボ");
                    // Posted because the studio opens modally; Run would block until it closed.
                    host.Later(button.PerformClick);
                    Form studio = host.Dialog("録音ラボ");
                    Assert.True(host.Run(() => studio.Modal && studio.GetType().FullName == "CylaVik.Studio.StudioDialog"));
                    host.Run(() => studio.Close());
                    // Focus returning to the button shows the main window got control back after
                    // the modal closed.
                    host.Until(() => button.Focused, 8);
                }
            });
        }
    }
}
