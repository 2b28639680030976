/*
 * Drives the main reader window: the simple comment log, the connection status, the colour theme,
 * update checks and installs, comment intake (history, overlay and speech), and the small tool
 * dialogs, including serial-code sign-up in an embedded browser. Incoming comments go through
 * ReceiveComment, which records them, marks history dirty and starts the flush timer, so saves are
 * batched rather than written per comment. EnableUpdates hooks the update checks to the button,
 * the timer and the first Shown.
 * ApplyLook rebuilds the palette, and SetConnection recolours the status with it, so the look must
 * be applied before status colours appear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Web.WebView2.WinForms;

namespace CylaVik.Reader {
    sealed partial class ReaderForm : Form {
        /// <summary>
        /// Builds a two-row viewport: the grid sits in row 0 and the empty-log label in row 1,
        /// which starts in the empty state.
        /// </summary>
        void MountSimpleLog(TableLayoutPanel page) {
            page.Controls.Add(simpleViewport, 0, 0);
            simpleLog.AccessibleName = "受信コメント";
            simpleLog.AllowUserToResizeColumns = false;
            simpleLog.BorderStyle = BorderStyle.None;
            simpleLog.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            simpleLog.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            simpleLog.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            simpleLog.ScrollBars = ScrollBars.Vertical;
            simpleLog.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            simpleLog.Columns[0].Width = 80; simpleLog.Columns[1].Width = 116;
            simpleLog.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // The thumbnail cache is owned by the grid and disposed with it; cells in column 2
            // draw emotes from the part list stored in their Tag.
            InlineEmoteImages thumbnails = new InlineEmoteImages(simpleLog, 2);
            simpleLog.Columns[2].CellTemplate = new InlineEmoteCell { Images = thumbnails };
            simpleLog.Disposed += (_, _) => thumbnails.Dispose();
            simpleLog.Columns[2].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            simpleLog.DefaultCellStyle.Padding = new Padding(4, 3, 4, 3);
            // Mono sizes rows without the vertical padding and then draws no text in cells that
            // are too low for it, so there the cells have no vertical padding.
            if (Type.GetType("Mono.Runtime") != null) simpleLog.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            simpleLog.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 3, 0, 3);
            // Column headers stay outside this resizing contract.
            simpleLog.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            simpleLog.Margin = Padding.Empty;
            // In the empty state the grid row is exactly the header height plus one pixel, so only
            // the headers show above the placeholder.
            simpleViewport.RowStyles.Add(new RowStyle(SizeType.Absolute, simpleLog.ColumnHeadersHeight + 1));
            simpleViewport.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The resize only applies while empty, because when rows exist this row is Percent and
            // its Height must stay 100.
            simpleLog.ColumnHeadersHeightChanged += (_, _) => {
                if (simpleLog.Rows.Count == 0) simpleViewport.RowStyles[0].Height = simpleLog.ColumnHeadersHeight + 1;
            };
            simpleViewport.Controls.Add(simpleLog, 0, 0);
            emptyLog.TextAlign = ContentAlignment.MiddleCenter;
            simpleViewport.Controls.Add(emptyLog, 0, 1);
        }

        /// <summary>
        /// Swaps the two row sizes between the empty layout (grid fixed at header height, label
        /// 100%) and the filled layout (grid 100%, label 0 px).
        /// </summary>
        void UpdateSimpleLogPlaceholder() {
            bool empty = simpleLog.Rows.Count == 0;
            RowStyle gridRow = simpleViewport.RowStyles[0];
            // Returns early when the layout already matches, because an Absolute first row means
            // the empty layout is already in place.
            if (empty == (gridRow.SizeType == SizeType.Absolute)) return;
            simpleViewport.SuspendLayout();
            emptyLog.Visible = empty;
            gridRow.SizeType = empty ? SizeType.Absolute : SizeType.Percent;
            gridRow.Height = empty ? simpleLog.ColumnHeadersHeight + 1 : 100;
            RowStyle label = simpleViewport.RowStyles[1];
            label.SizeType = empty ? SizeType.Percent : SizeType.Absolute;
            label.Height = empty ? 100 : 0;
            simpleViewport.ResumeLayout(true);
        }
        /// <summary>
        /// Muted comments never get a row. The row's Tag keeps the Comment so later emote refreshes
        /// can find it by reference.
        /// </summary>
        void InsertSimpleRow(Comment item, int index) {
            if (suikaLog.IsMuted(item)) return;
            DataGridViewRow row = new DataGridViewRow { Tag = item };
            row.CreateCells(simpleLog, item.Received.ToString("HH:mm:ss"),
                suikaLog.DisplayName(item), item.LogText(toolSettings.Readings));
            // Pinned comments get the pin prefix in their inline parts; the Tag is set only when
            // there is something to draw.
            List<InlineEmotePart> parts = InlineEmotes.Parts(item, item.IsPin ? "【ピン留め】" : "");
            if (parts.Count > 0) row.Cells[2].Tag = parts;
            row.Cells[1].ToolTipText = item.Name + " / " + item.Source + (string.IsNullOrEmpty(item.Room) ? "" : " / " + item.Room);
            simpleLog.Rows.Insert(index, row);
        }
        /// <summary>
        /// Rows are kept newest first. Before the new comment goes in at the top, at most one
        /// bottom row is dropped if its LogSeq has fallen behind the history's oldest kept entry.
        /// </summary>
        void AddSimpleComment(Comment item) {
            int last = simpleLog.Rows.Count - 1;
            if (last >= 0 && ((Comment)simpleLog.Rows[last].Tag).LogSeq < suikaLog.Oldest) simpleLog.Rows.RemoveAt(last);
            InsertSimpleRow(item, 0);
            UpdateSimpleLogPlaceholder();
        }
        void RefreshSimpleLog() {
            simpleLog.Rows.Clear();
            // Each comment is appended at the current row count, which keeps the newest-first
            // order of HistoryNewestFirst.
            foreach (Comment item in HistoryNewestFirst) InsertSimpleRow(item, simpleLog.Rows.Count);
            UpdateSimpleLogPlaceholder();
        }
        /// <summary>
        /// The placeholder text depends on whether any slot still has a connection, so it says it
        /// is waiting rather than echoing the status.
        /// </summary>
        void SetConnection(string s) {
            status.Text = s == "接続中" ? "接続中…" : s;
            tips.SetToolTip(status, status.Text);
            bool good = s.Contains(" ページを表示中") || s == "YouTube 接続済み";
            emptyLog.Text = slots.Any(slot => slot.Connection != null) ? "コメントを待っています" :
                s == "未接続" ? "配信に接続するとコメントが表示されます。" : status.Text;
            // The palette is null until ApplyLook first runs; after that, connected states show
            // the good colour and reconnecting states the warning colour.
            if (palette != null) status.ForeColor = good ? palette.Good :
                s.Contains("再接続") ? palette.Warn : palette.Muted;
        }
        /// <summary>
        /// The status text is passed back through SetConnection so its colour is recomputed from
        /// the new palette.
        /// </summary>
        internal void ApplyLook(Appearance a) { shownLook = a; palette = new(a, Palette.SystemDark()); palette.PaintControls(this); SetConnection(status.Text); }
        void OpenStudio(Button source) {
            using (var studio = new CylaVik.Studio.StudioDialog(false, null, false)) {
                studio.Icon = Icon; studio.StartPosition = FormStartPosition.CenterParent;
                studio.ShowDialog(this);
            }
            // Focus is returned to the calling button unless the form is shutting down.
            if (!closing) source.Focus();
        }
        /// <summary>
        /// The dialog previews through ApplyLook and saves through the second callback. If saving
        /// fails, prefs.Design is rolled back before the exception is rethrown.
        /// </summary>
        void OpenDesign(Form owner) {
            try {
                using (var d = new DesignDialog(prefs.Design, ApplyLook, look => {
                    var previous = prefs.Design; prefs.Design = look;
                    try { prefs.Save(settings); } catch { prefs.Design = previous; throw; }
                })) { designer = d; d.ShowDialog(owner); }
            } finally { designer = null; if (!closing) { ApplyLook(prefs.Design); settingsButton.Focus(); } }
        }
        protected override void OnShown(EventArgs e) {
            ApplyLook(prefs.Design);
            base.OnShown(e);
        }
        protected override void WndProc(ref Message m) {
            base.WndProc(ref m);
            // WM_SETTINGCHANGE: reapply the system look once Windows has handled it.
            if (m.Msg == 0x1A && !closing && shownLook != null &&
                shownLook.ModePreference == "system" && IsHandleCreated)
                BeginInvoke((Action)(() => {
                    // closing and the mode are checked again because the form may have started
                    // closing, or the preference may have changed, between posting and running.
                    if (!closing && shownLook.ModePreference == "system") {
                        ApplyLook(shownLook);
                        if (designer != null) designer.Apply();
                    }
                }));
        }
        protected override void Dispose(bool disposing) {
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// The button checks and installs, the timer and the first Shown check silently.
        /// </summary>
        internal void EnableUpdates(HttpClient client) {
            updateClient = client; updateLife = new();
            update.Click += UpdateClick; updateTimer.Tick += UpdateTimerTick; Shown += (_, _) => StartUpdateChecks();
        }
        void Notice(string message) { updateNotice.Text = message; tips.SetToolTip(updateNotice, message); }
        /// <summary>
        /// updateLife is non-null only after EnableUpdates, so the token is cancelled and the
        /// client disposed only when updates were enabled.
        /// </summary>
        void StopUpdates() { updateTimer.Dispose(); if (updateLife != null) { updateLife.Cancel(); updateLife.Dispose(); updateClient.Dispose(); } }
        /// <summary>
        /// Subscribers to commentSeen are stored on commentSeenHandlers, which ReceiveComment invokes
        /// for every received comment.
        /// </summary>
        event Action<Comment> commentSeen { add { commentSeenHandlers += value; } remove { commentSeenHandlers -= value; } }
        internal IEnumerable<Comment> HistoryNewestFirst { get { return suikaLog.NewestFirst; } }
        void RestoreOverlay() {
            // Each saved comment is replayed through RecordSuikaLog. Only the listed load and
            // parse errors are reported; the reader keeps running with partial or no history.
            try { foreach (Comment c in CommentHistory.Load(toolDir)) RecordSuikaLog(c); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or InvalidDataException or FormatException or OverflowException)
                { Note("保存済みのコメント履歴を読み込めませんでした。", true, null); }
            // flush acts as a debounce: it stops itself, then writes whatever settings and history
            // are pending.
            flush.Tick += (_, _) => { flush.Stop(); SavePendingTools(); };
            // The overlay starts only when enabled. A socket failure leaves overlay null, which
            // every publish path checks.
            if (toolSettings.OverlayOn) try { overlay = new LocalCommentOverlay(toolSettings.Port, toolSettings.OverlayId, nico); }
                catch (SocketException) { Note("オーバーレイを開始できません。「オーバーレイ（おまけ）」の詳細設定でポートを確認してください。", true, null); }
        }
        /// <summary>
        /// On failure dirty stays true, so the next flush tries the settings save again.
        /// </summary>
        bool StoreTools() { try { toolSettings.Save(toolDir); dirty = false; return true; }
            catch { dirty = true; Note("コメント設定を保存できませんでした。", true, null); return false; } }
        void SavePendingTools() {
            if (dirty) StoreTools();
            if (!historyDirty) return;
            // historyDirty is cleared only after a successful save. Only IO and access errors are
            // caught here.
            try { CommentHistory.Save(toolDir, HistoryNewestFirst); historyDirty = false; }
            catch (IOException) { Note("コメント履歴を保存できませんでした。", true, null); }
            catch (UnauthorizedAccessException) { Note("コメント履歴を保存できませんでした。", true, null); }
        }
        /// <summary>
        /// The timer is stopped before the final save, so a pending tick cannot run a second save
        /// during shutdown.
        /// </summary>
        void StopTools() { flush.Stop(); flush.Dispose(); SavePendingTools(); StopSuikaLog(); if (overlay != null) overlay.Dispose(); }
        event Action<Comment> emotesDiscovered { add { emotesDiscoveredHandlers += value; } remove { emotesDiscoveredHandlers -= value; } }
        void RememberEmotes(Comment c) {
            // Each unseen emote token gets an empty reading, up to 512 entries, and the settings
            // are marked for saving.
            foreach (var stamp in c.Stamps) if (toolSettings.Readings.Count < 512 && !toolSettings.Readings.ContainsKey(stamp.Token)) {
                toolSettings.Readings[stamp.Token] = ""; dirty = true; }
            if (c.Stamps.Length > 0) emotesDiscoveredHandlers?.Invoke(c);
        }
        void RefreshEmoteImages(Comment c) {
            // Comments that have left the history are ignored, as are all comments once closing
            // starts.
            if (closing || !HistoryNewestFirst.Contains(c)) return;
            RememberEmotes(c);
            // Finds the comment's row by reference. The row is re-measured because image parts can
            // change its height.
            foreach (DataGridViewRow row in simpleLog.Rows) if (row.Tag == c) {
                List<InlineEmotePart> parts = InlineEmotes.Parts(c, c.IsPin ? "【ピン留め】" : "");
                row.Cells[2].Tag = parts.Count > 0 ? parts : null;
                row.Cells[2].Value = c.LogText(toolSettings.Readings);
                simpleLog.AutoResizeRow(row.Index);
                simpleLog.InvalidateCell(row.Cells[2]); break;
            }
            if (logViews.Count > 0) PushLogState();
            if (overlay != null && !suikaLog.IsMuted(c)) overlay.RefreshEmotes(c);
            historyDirty = true;
            if (!flush.Enabled) flush.Start();
        }
        /// <summary>
        /// Order matters: stamps are parsed first if none were supplied, then readings are learnt,
        /// and only then is the comment recorded, saved, published and spoken with those readings.
        /// </summary>
        internal void ReceiveComment(Comment c, LiveSlot slot = null) {
            if (c.Stamps.Length == 0) c.Stamps = EmoteText.Parse(c.Text, null);
            RememberEmotes(c);
            RecordSuikaLog(c);
            historyDirty = true;
            if (!flush.Enabled) flush.Start();
            if (overlay != null && !suikaLog.IsMuted(c)) {
                string text = EmoteText.Transform(c, toolSettings.Readings, true);
                if (c.IsPin) overlay.PublishPinned(c, text);
                else overlay.Publish(c, c.IsGift ? "【ギフト】" + suikaLog.DisplayName(c) + "：" + text : text);
            }
            commentSeenHandlers?.Invoke(c);
            // Speech also needs the enable checkbox and Ready(); gifts are never spoken.
            if (!c.IsGift && enabled.Checked && Ready()) SpeakComment(c, slot);
        }
        void SpeakComment(Comment c) { SpeakComment(c, null); }
        void SpeakComment(Comment c, LiveSlot slot) {
            // The guard is repeated here because this overload is also reachable without going
            // through ReceiveComment.
            if (c.IsGift || suikaLog.IsMuted(c)) return;
            string text = nico.SpeechText(EmoteText.Transform(c, toolSettings.Readings, false));
            if (!string.IsNullOrWhiteSpace(text))
                Enqueue((names.Checked ? suikaLog.DisplayName(c) + "、" : "") + text, rules, slot);
        }
        /// <summary>
        /// Builds a DPI-scaled modal shell whose minimum size is its starting size, and which
        /// closes on Escape.
        /// </summary>
        Form ToolDialog(string title, int width, int height) {
            var f = new Form { Text = title, Icon = Icon, Font = this.Font, StartPosition = FormStartPosition.CenterParent,
                AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi,
                ClientSize = new(width, height), MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, KeyPreview = true };
            f.MinimumSize = f.Size;
            f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; f.Close(); } };
            return f;
        }
        /// <summary>
        /// Negative heights mean percent and others mean pixels. For example, (66, -100, 42) gives
        /// 66 px, 100 % and 42 px rows.
        /// </summary>
        static TableLayoutPanel ToolRows(Control f, params int[] heights) {
            var t = Table(-100); t.Padding = new(12); t.RowCount = heights.Length;
            foreach (int h in heights) t.RowStyles.Add(new(h < 0 ? SizeType.Percent : SizeType.Absolute, h < 0 ? -h : h));
            f.Controls.Add(t); return t;
        }
        static ToneButton Command(string text, Action action) {
            var b = new ToneButton(); StyleButton(b, text); b.Click += (_, _) => action(); return b;
        }
        static TableLayoutPanel Actions(params Control[] buttons) {
            // Each column gets -100 / n; for example, two buttons give -50 each.
            var actions = Table(buttons.Select(b => -100 / buttons.Length).ToArray());
            for (int i = 0; i < buttons.Length; i++) actions.Controls.Add(buttons[i], i, 0);
            return actions;
        }
        static TextBox Field(string name, string text) => new() { AccessibleName = name, Text = text, Dock = DockStyle.Fill };
        void ShowTool(Form dialog, Form owner) { palette.PaintControls(dialog); dialog.ShowDialog(owner); }
        void OpenSettings() {
            bool showDevices = ReaderLiveAccess.DeviceCheckEnabled;
            // The dialog height and row count grow when the device and serial options are shown,
            // and the last button moves from row 1 to row 3.
            using var dialog = ToolDialog("設定", 350, showDevices ? 211 : 119);
            var t = showDevices ? ToolRows(dialog, 46, 46, 46, 46) : ToolRows(dialog, 46, 46);
            t.Controls.Add(Command("デザイン", () => { OpenDesign(dialog); palette.PaintControls(dialog); }), 0, 0);
            if (showDevices) t.Controls.Add(Command("シリアルコード入力", RegisterThisPc), 0, 1);
            if (showDevices) t.Controls.Add(Command("プラン・端末管理", () => ReaderLiveAccess.ShowAccountOptions(dialog)), 0, 2);
            t.Controls.Add(Command("開発者支援（ブラウザーで開く）", () => {
                try {
                    using (Process.Start(ReaderLiveAccess.Browser(
                        "https://tools.example/support?source=comment_reader"))) { }
                } catch (System.ComponentModel.Win32Exception) {
                    MessageBox.Show(dialog, "ブラウザーで支援ページを開けませんでした。", "開発者支援");
                }
            }), 0, showDevices ? 3 : 1);
            ShowTool(dialog, this);
        }
        /// <summary>
        /// editable switches adding, deleting and editing together. Columns fill the width and
        /// cannot be sorted.
        /// </summary>
        static DataGridView Grid(bool editable, params string[] headers) {
            var g = new DataGridView { Dock = DockStyle.Fill, RowHeadersVisible = false, AllowUserToAddRows = editable, AllowUserToDeleteRows = editable,
                ReadOnly = !editable, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToResizeRows = false };
            foreach (var h in headers) g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = h, SortMode = DataGridViewColumnSortMode.NotSortable });
            return g;
        }
    }
}
