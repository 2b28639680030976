/*
 * Builds the main reader window and runs its speech queue. Comments are added to a bounded queue
 * together with a hash key, and one async loop (ReadQueue) takes them out one at a time.
 * The fields `warming` and `reading` hold the cancel sources for the current step, so that
 * `StopAudio` can interrupt the step. The layout methods build a table of rows and tabs, and mount
 * the test and overlay pages only the first time they are opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace CylaVik.Reader
{
    sealed partial class ReaderForm : Form
    {
        /// <summary>
        /// Empties the queue and cancels any warm-up or speech in progress. `Cancel` does not clear
        /// `warming` or `reading`; only `ReadQueue`'s finally blocks do that. So the check below still
        /// sees a step that was interrupted.
        /// </summary>
        void StopAudio(bool keepIdle = false)
        {
            pending.Clear();
            if (warming != null) warming.Cancel();
            if (reading != null) reading.Cancel();
            idle.Stop();
            // With `keepIdle`, the lab keeps running only when nothing was warming or reading. If
            // either was busy, the lab is stopped anyway.
            if (!keepIdle || warming != null || reading != null) lab.Stop();
            UpdateCount(); UpdateButtons();
        }

        void Enqueue(string text) { Enqueue(text, rules); }
        void Enqueue(string text, ReadingRules policy) { Enqueue(text, policy, null); }
        void Enqueue(string text, ReadingRules policy, LiveSlot slot) {
            // The queue holds at most 24 items. When it is full, the new comment is counted in
            // `dropped` and discarded, so the 25th comment in a burst is lost.
            if (pending.Count >= 24) { dropped++; }
            else {
                string scope;
                // The key is the Base64 SHA-256 of the policy scope, the name checkbox state and
                // the raw text, joined with "|". The same comment under the same rules and
                // checkbox gives the same key. Changing any one of the three gives a new key.
                using (SHA256 sha = SHA256.Create()) scope = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(policy.Scope + "|" + names.Checked + "|" + text)));
                pending.Enqueue(new Utterance { Text = policy.Prepare(text), Scope = scope, Slot = slot });
            }
            UpdateCount();
            // Only one `ReadQueue` loop runs at a time. While it is playing, it picks up newly queued
            // items itself.
            if (!playing) ReadQueue();
        }


        /// <summary>
        /// `closing` is set first, so a `ReadQueue` that resumes from an await exits instead of
        /// starting another item. Connections, tools, updates and loading are cancelled before
        /// audio is stopped and the engines are disposed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { closing = true; foreach (LiveSlot slot in slots) if (slot.Connection != null) slot.Connection.Cancel(); StopTools(); StopUpdates(); if (loading != null) loading.Cancel(); StopAudio(); idle.Dispose(); lab.Dispose(); voicevox.Dispose(); base.OnFormClosing(e); }
        /// <summary>
        /// A width of zero or less means a percentage of its negated value; a positive width means
        /// pixels. `Table(-100, 65)` gives a 100% column and then a 65-pixel column.
        /// </summary>
        static TableLayoutPanel Table(params int[] widths) { TableLayoutPanel p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = widths.Length, Margin = Padding.Empty, Padding = Padding.Empty }; foreach (int width in widths) p.ColumnStyles.Add(new ColumnStyle(width <= 0 ? SizeType.Percent : SizeType.Absolute, width <= 0 ? -width : width)); return p; }
        /// <summary>
        /// The role string is stored in `Tag`, for example "muted" or "accent".
        /// </summary>
        static Label LabelAt(string text, string role = null) { return new Label { Text = text, Tag = role, Dock = DockStyle.Fill, Margin = Padding.Empty, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true }; }
        static void StyleButton(ToneButton b, string text) { b.Text = text; b.Dock = DockStyle.Fill; b.Margin = new Padding(3, 2, 2, 2); }
        static Sheet Card() { return new Sheet { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 10), Margin = new Padding(0, 0, 0, 10) }; }
        /// <summary>
        /// `IntegralHeight` is turned off so that the fixed drop-down height of 224 is used.
        /// </summary>
        static void Combo(ComboBox c, string name) { c.DropDownStyle = ComboBoxStyle.DropDownList; c.Anchor = AnchorStyles.Left | AnchorStyles.Right; c.AccessibleName = name; c.IntegralHeight = false; c.DropDownHeight = 224; }

        /// <summary>
        /// The root table has five rows: live slots (36), header (57), voice settings card (256),
        /// workspace (fills the rest) and the status bar (25).
        /// </summary>
        void BuildLayout() {
            StartPosition = FormStartPosition.CenterScreen; AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new System.Drawing.Font("Yu Gothic UI", 10F); ClientSize = new Size(744, 720); MinimumSize = new Size(615, 569);
            TableLayoutPanel root = Table(-100); root.Padding = new Padding(16, 8, 16, 8); Controls.Add(root); root.RowCount = 5;
            foreach (int height in new[] { 36, 57, 256 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            root.Controls.Add(BuildLiveSlots(), 0, 0);
            TableLayoutPanel header = Table(-100, 65, 96, 164, 78, 43); header.Margin = new Padding(0, 0, 0, 6); root.Controls.Add(header, 0, 1);
            TableLayoutPanel titles = Table(-100); titles.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F)); titles.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TableLayoutPanel statusLine = Table(52, -100); titles.Controls.Add(statusLine, 0, 0);
            Label wordmark = LabelAt("CYLAVIK", "accent"); wordmark.Font = new System.Drawing.Font("Segoe UI", 9F, FontStyle.Bold); statusLine.Controls.Add(wordmark, 0, 0);
            Label title = LabelAt("コメントリーダー"); title.Font = new System.Drawing.Font(Font.FontFamily, 15F, FontStyle.Bold); titles.Controls.Add(title, 0, 1);
            header.Controls.Add(titles, 0, 0);
            status.Dock = DockStyle.Fill; status.Text = "未接続"; status.AutoEllipsis = true;
            status.Font = new System.Drawing.Font(Font.FontFamily, 9F); status.TextAlign = System.Drawing.ContentAlignment.MiddleRight; statusLine.Controls.Add(status, 1, 0);
            // The settings button shows an icon-font glyph. Its accessible name and tooltip give
            // it a text label.
            StyleButton(connect, "接続"); connect.Primary = true; StyleButton(settingsButton, "\uE713"); settingsButton.Font = new System.Drawing.Font("Segoe MDL2 Assets", 13F); settingsButton.AccessibleName = "設定"; tips.SetToolTip(settingsButton, "設定");
            StyleButton(update, UpdateIdle); tips.SetToolTip(update, UpdateHint);
            ToneButton studio = new ToneButton(); StyleButton(studio, "録音ラボ"); studio.Click += delegate { OpenStudio(studio); };
            StyleButton(browserConnect, "配信接続"); browserConnect.Click += delegate { OpenBrowserSettings(selectedSlot); }; tips.SetToolTip(browserConnect, "配信サービスと接続先を選んで、枠の追加・編集ができます");
            foreach (ToneButton button in new ToneButton[] { connect, browserConnect, update, studio, settingsButton }) button.Margin = new Padding(5, 8, 0, 6);
            header.Controls.Add(connect, 1, 0); header.Controls.Add(browserConnect, 2, 0); header.Controls.Add(update, 3, 0); header.Controls.Add(studio, 4, 0); header.Controls.Add(settingsButton, 5, 0);
            settingsButton.Click += delegate { OpenSettings(); };

            Sheet setupCard = Card(); root.Controls.Add(setupCard, 0, 2);
            TableLayoutPanel settingsArea = Table(-100); setupCard.Controls.Add(settingsArea);
            foreach (int height in new[] { 36, 55, 34, 34, 34, 34 }) settingsArea.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            TableLayoutPanel quickRow = Table(-100, 94, 108, 125); settingsArea.Controls.Add(quickRow, 0, 0);
            Label heading = LabelAt("声の設定"); heading.Font = new System.Drawing.Font(Font.FontFamily, 12F, FontStyle.Bold);
            ToneButton dict = new ToneButton(); StyleButton(dict, "読み辞書");
            // The dialog gets the current rules, the shown look, a getter for the activity text
            // and `Ready`. Its preview callback queues text under the draft rules, so a preview
            // uses unsaved edits. Its save callback writes the file before replacing `rules`, so a
            // failed save leaves the rules unchanged.
            dict.Click += delegate { using (ReadingDialog d = new ReadingDialog(rules, shownLook, () => activity.Text, Ready, (text, draft) => Enqueue(text, draft), r => { r.Save(policyFile); rules = r; })) d.ShowDialog(this); dict.Focus(); };
            quickRow.Controls.Add(heading, 0, 0); quickRow.Controls.Add(dict, 1, 0); StyleButton(import, "声パック取込"); StyleButton(forget, "声パックを削除"); quickRow.Controls.Add(import, 2, 0); quickRow.Controls.Add(forget, 3, 0);

            TableLayoutPanel voiceRow = Table(151, -100, 78); settingsArea.Controls.Add(voiceRow, 0, 1);
            voiceRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 21F)); voiceRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            voiceRow.Controls.Add(LabelAt("音声方式", "muted"), 0, 0); voiceRow.Controls.Add(LabelAt("声", "muted"), 1, 0);
            Combo(engines, "音声方式"); engines.Items.AddRange(new[] { "Windows 標準", "音声ラボ", "VOICEVOX" }); voiceRow.Controls.Add(engines, 0, 1);
            Combo(voices, "音声モデル"); voiceRow.Controls.Add(voices, 1, 1); StyleButton(reload, "再取得"); voiceRow.Controls.Add(reload, 2, 1);

            TableLayoutPanel options = Table(98, 108, -100, 171); settingsArea.Controls.Add(options, 0, 2);
            // Besides its own use, the `names` state also feeds the queue hash key.
            enabled.Text = "読み上げ"; names.Text = "名前も読む"; enabled.Checked = prefs.Enabled; names.Checked = prefs.NameFirst; foreach (CheckBox check in new[] { enabled, names }) { check.Dock = DockStyle.Fill; check.AutoSize = false; check.Margin = new Padding(1, 0, 1, 0); }
            // The saved lab mode is clamped to 0..3, so 7 selects index 3 and -1 selects index 0.
            options.Controls.Add(enabled, 0, 0); options.Controls.Add(names, 1, 0); labCaption.Text = "推論方式"; labCaption.TextAlign = System.Drawing.ContentAlignment.MiddleRight; labCaption.Dock = DockStyle.Fill; Combo(labMode, "音声ラボの推論方式"); labMode.Items.AddRange(new[] { "従来方式", "高速：話者特徴", "高速：声質優先", "読み方優先" }); labMode.SelectedIndex = Math.Max(0, Math.Min(3, prefs.LabMode)); tips.SetToolTip(labMode, "読み方優先：読みの補正と声の特徴を優先します。"); options.Controls.Add(labCaption, 2, 0); options.Controls.Add(labMode, 3, 0);

            TableLayoutPanel levelRow = Table(43, -100, 55, 78); settingsArea.Controls.Add(levelRow, 0, 3);
            // The track bar runs from 0 to 100, and the label beside it shows the same value as a
            // percentage.
            levelRow.Controls.Add(LabelAt("音量", "muted"), 0, 0); volume.AutoSize = false; volume.Dock = DockStyle.Fill; volume.TickStyle = TickStyle.None; volume.Minimum = 0; volume.Maximum = 100; volume.Value = prefs.Volume; volume.AccessibleName = "読み上げ音量"; volume.Margin = new Padding(0, 6, 0, 0); levelRow.Controls.Add(volume, 1, 0); amount.Text = prefs.Volume + "%"; amount.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; amount.Dock = DockStyle.Fill;
            levelRow.Controls.Add(amount, 2, 0); StyleButton(test, "試聴"); levelRow.Controls.Add(test, 3, 0);
            AddVoiceAdjustments(settingsArea);
            AddAudioOutputRow(settingsArea);

            // Each of these tables has one row, and the 100% row style lets that row fill the
            // table's height.
            foreach (TableLayoutPanel r in new[] { header, statusLine, quickRow, options, levelRow }) r.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Sheet workCard = Card(); workCard.Padding = new Padding(8); workCard.Margin = new Padding(0, 0, 0, 4); root.Controls.Add(workCard, 0, 3); BuildWorkspace(workCard);
            TableLayoutPanel bottom = Table(-100, 134); bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.Controls.Add(bottom, 0, 4);
            activity.Dock = count.Dock = DockStyle.Fill; activity.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; activity.AutoEllipsis = true; count.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // The live-slot row is refreshed only after every control exists.
            activity.Tag = count.Tag = "muted"; bottom.Controls.Add(activity, 0, 0); bottom.Controls.Add(count, 1, 0); RefreshLiveSlots();
        }

        void AddVoiceAdjustments(TableLayoutPanel settingsArea)
        {
            // Two 50% columns split the space left after the fixed label and button columns.
            TableLayoutPanel adjust = Table(105, -50, 90, -50, 115);
            adjust.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            settingsArea.Controls.Add(adjust, 0, 4);
            pitchControl.AccessibleName = "ピッチ（半音）"; pitchControl.Minimum = Prefs.MinPitch; pitchControl.Maximum = Prefs.MaxPitch; pitchControl.Value = prefs.PitchSemitones;
            // The speed is stored as a percentage and shown as a multiplier: a `SpeedPercent` of
            // 125 shows as 1.25. The range is 0.5 to 2 in steps of 0.05.
            speedControl.AccessibleName = "読み上げ速度（倍）"; speedControl.DecimalPlaces = 2; speedControl.Increment = .05M; speedControl.Minimum = .5M; speedControl.Maximum = 2; speedControl.Value = prefs.SpeedPercent / 100M;
            foreach (NumericUpDown control in new[] { pitchControl, speedControl }) { control.Anchor = AnchorStyles.Left | AnchorStyles.Right; control.TextAlign = HorizontalAlignment.Center; }
            adjust.Controls.Add(LabelAt(pitchControl.AccessibleName, "muted"), 0, 0); adjust.Controls.Add(pitchControl, 1, 0);
            Label speedLabel = LabelAt("速度（倍）", "muted"); speedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            adjust.Controls.Add(speedLabel, 2, 0); adjust.Controls.Add(speedControl, 3, 0);
            // While `resetting` is true, each value change skips `Save`. A reset therefore saves
            // once, with both values already set, and not once per control.
            bool resetting = false;
            EventHandler changed = delegate { if (!resetting) Save(); };
            pitchControl.ValueChanged += changed; speedControl.ValueChanged += changed;
            // The try/finally clears the flag even if setting a value throws.
            ToneButton reset = Command("標準に戻す", delegate { resetting = true; try { pitchControl.Value = 0; speedControl.Value = 1; } finally { resetting = false; } Save(); });
            tips.SetToolTip(reset, "ピッチを0半音、速度を1.00倍に戻す");
            adjust.Controls.Add(reset, 4, 0);
        }

        /// <summary>
        /// Adds the output device row: a label, the device list and a refresh button.
        /// </summary>
        void AddAudioOutputRow(TableLayoutPanel settingsArea)
        {
            TableLayoutPanel output = Table(60, -100, 78);
            output.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            settingsArea.Controls.Add(output, 0, 5);
            output.Controls.Add(LabelAt("出力先", "muted"), 0, 0);
            Combo(audioOutputs, "音声出力先");
            output.Controls.Add(audioOutputs, 1, 0);
            StyleButton(refreshOutputs, "更新"); refreshOutputs.AccessibleName = "音声出力先を更新";
            tips.SetToolTip(refreshOutputs, "接続されている音声出力先の一覧を更新します");
            output.Controls.Add(refreshOutputs, 2, 0);
        }

        /// <summary>
        /// A side rail of tab buttons, a pane of stacked pages, an update notice and a stop button.
        /// </summary>
        void BuildWorkspace(Control parent)
        {
            TableLayoutPanel layout = Table(164, -100); parent.Controls.Add(layout);
            TableLayoutPanel rail = Table(-100); rail.Padding = new Padding(0, 0, 8, 0); layout.Controls.Add(rail, 0, 0);
            string[] labels = { "コメントログ", "読み上げテスト", "絵文字の読みかた", "オーバーレイ（おまけ）" };
            string[] names = { "workspaceLog", "workspaceSpeechTest", "workspaceEmotes", "workspaceOverlay" };
            foreach (string _ in labels) rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            rail.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Panel content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; layout.Controls.Add(content, 1, 0);
            ToneButton[] tabs = new ToneButton[labels.Length]; Panel[] pages = new Panel[labels.Length];
            for (int i = 0; i < labels.Length; i++) {
                // A `for` loop variable is shared across iterations, so each handler captures its
                // own copy of `index`.
                int index = i;
                Panel page = pages[i] = new Panel { Name = names[i], AccessibleName = labels[i], Dock = DockStyle.Fill, Visible = false };
                content.Controls.Add(page);
                tabs[i] = Command(labels[i], delegate {
                    // The test, emoji and overlay pages are built the first time their tab is
                    // picked, then painted by the palette if there is one. Page 0 is filled during
                    // the build below, so this branch never runs for it.
                    if (page.Controls.Count == 0) { if (index == 1) MountSpeechTest(page); if (index == 2) MountEmotes(page); if (index == 3) MountOverlay(page); if (palette != null) palette.PaintControls(page); }
                    for (int n = 0; n < tabs.Length; n++) { tabs[n].Picked = n == index; tabs[n].Invalidate(); pages[n].Visible = n == index; }
                    page.BringToFront();
                    // The comment windows are opened every time the log tab is picked, not only
                    // the first time.
                    if (index == 0) OpenCommentWindows();
                });
                tabs[i].AccessibleName = labels[i]; tabs[i].AccessibleRole = AccessibleRole.PageTab;
                // Up and Down wrap around: with 4 tabs, Up from index 0 gives (0+3)%4 = 3. Home
                // and End jump to the first and last tab. The new tab is focused and clicked, so
                // its page is mounted and shown.
                tabs[i].KeyDown += delegate(object sender, KeyEventArgs e) { int next = index; if (e.KeyCode == Keys.Up) next = (index + tabs.Length - 1) % tabs.Length; else if (e.KeyCode == Keys.Down) next = (index + 1) % tabs.Length; else if (e.KeyCode == Keys.Home) next = 0; else if (e.KeyCode == Keys.End) next = tabs.Length - 1; else return; e.SuppressKeyPress = true; tabs[next].Focus(); tabs[next].PerformClick(); };
                // Marking these keys as input keys sends them to `KeyDown` instead of to focus
                // navigation.
                tabs[i].PreviewKeyDown += delegate(object sender, PreviewKeyDownEventArgs e) { if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) e.IsInputKey = true; };
                rail.Controls.Add(tabs[i], 0, i);
            }
            TableLayoutPanel commentPage = Table(-100); pages[0].Controls.Add(commentPage); commentPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); commentPage.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F)); MountSimpleLog(commentPage);
            TableLayoutPanel commentActions = Table(-100, 110); commentPage.Controls.Add(commentActions, 0, 1);
            commentActions.Controls.Add(Command("検索・再試聴", delegate { OpenCommentLog(this); }), 1, 0);
            // The test button opens the speech test tab, which mounts it if needed, before
            // focusing the draft box.
            test.Click += delegate { tabs[1].PerformClick(); sampleDraft.Focus(); }; rail.Controls.Add(updateNotice, 0, labels.Length);
            // Rows 0–3 hold the tabs, row 4 (the 100% row) holds the update notice, and the stop
            // button goes in row 5.
            StyleButton(halt, "読み上げ停止"); rail.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F)); rail.Controls.Add(halt, 0, labels.Length + 1);
            // Tab height is the smaller of the font height plus 17 and an equal share of the
            // height left after the stop row, with a minimum of 1. For a 300-pixel rail with a
            // 17-pixel font: (300−36)/4 = 66, so tabs are 34 high.
            rail.SizeChanged += delegate { int available = rail.ClientSize.Height - (int)rail.RowStyles[labels.Length + 1].Height; int tabHeight = Math.Min(rail.Font.Height + 17, Math.Max(1, available / labels.Length)); for (int x = 0; x < labels.Length; x++) rail.RowStyles[x].Height = tabHeight; };
            // The log tab starts selected without a click, so the comment windows are not opened
            // here.
            tabs[0].Picked = true; pages[0].Visible = true; pages[0].BringToFront();
        }

        void MountSpeechTest(Panel page)
        {
            // The rows are the preset label, the preset picker with its button, the draft label,
            // and a draft box that fills the rest.
            TableLayoutPanel layout = Table(-100, 112); layout.Padding = new Padding(8, 0, 4, 0);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            page.Controls.Add(layout);
            layout.Controls.Add(LabelAt("定型コメント"), 0, 0);
            Combo(sampleComments, "定型コメント"); sampleComments.Items.AddRange(new[] { "こんにちは", "初見です、こんばんは！", "声、よく聞こえています。", "この曲は何ですか？", "おつかれさまでした！" }); sampleComments.SelectedIndex = 0;
            layout.Controls.Add(sampleComments, 0, 1); StyleButton(playSample, "定型文を読む"); playSample.Click += delegate { Enqueue((string)sampleComments.SelectedItem); }; layout.Controls.Add(playSample, 1, 1);
            layout.Controls.Add(LabelAt("手入力の文章"), 0, 2); sampleDraft.AccessibleName = "手入力の文章"; sampleDraft.Multiline = true; sampleDraft.ScrollBars = ScrollBars.Vertical; sampleDraft.Dock = DockStyle.Fill; layout.Controls.Add(sampleDraft, 0, 3);
            // The draft is trimmed before it is queued. Each edit re-evaluates whether its button
            // is enabled.
            StyleButton(playDraft, "入力文を読む"); playDraft.Dock = DockStyle.Top; playDraft.Height = 32; playDraft.Primary = true; playDraft.Click += delegate { Enqueue(sampleDraft.Text.Trim()); }; sampleDraft.TextChanged += delegate { UpdateSpeechTestButtons(); }; layout.Controls.Add(playDraft, 1, 3);
            UpdateSpeechTestButtons();
        }

        /// <summary>
        /// Both buttons need `Ready()`, and the draft button also needs text that is not just
        /// whitespace.
        /// </summary>
        void UpdateSpeechTestButtons()
        {
            playSample.Enabled = Ready();
            playDraft.Enabled = Ready() && !string.IsNullOrWhiteSpace(sampleDraft.Text);
        }
    }
}
