/*
 * Modal editor for the reading dictionary, with a sample line whose rewritten form is shown live
 * and can be played. Every grid edit, checkbox change or sample change rebuilds a draft
 * ReadingRules. A validation error clears the draft, shows the message and disables save and
 * preview. Preview passes the sample and draft to play. Save passes the draft to commit and closes
 * with OK, while storage errors are shown instead. A 400 ms timer keeps refreshing the status line
 * and preview availability from the host's status and ready callbacks.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CylaVik.Reader {
    internal sealed class ReadingDialog : Form {
        private readonly DataGridView grid = new DataGridView();
        private readonly CheckBox correct = new CheckBox();
        private readonly TextBox original = new TextBox();
        private readonly TextBox spoken = new TextBox();
        private readonly Label state = new Label();
        private readonly ToneButton preview = new ToneButton(), save = new ToneButton();
        private readonly Func<bool> ready;
        private readonly Func<string> status;
        private readonly Timer update = new Timer { Interval = 400 };
        /// <summary>
        /// Null whenever the current grid contents fail ReadingRules validation.
        /// </summary>
        private ReadingRules draft;
        /// <summary>
        /// An error message that takes precedence over status() until the next successful rebuild
        /// or save attempt.
        /// </summary>
        private string issue;
        internal ReadingDialog(ReadingRules source, Appearance look, Func<string> status, Func<bool> ready, Action<string,ReadingRules> play, Action<ReadingRules> commit) {
            this.ready = ready; this.status = status; Text = "読み辞書・試聴";
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; MaximizeBox = false;
            AutoScaleDimensions = new SizeF(96F,96F); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Yu Gothic UI",10F);
            ClientSize = new Size(492,449); MinimumSize = new Size(416,432);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1 }; Controls.Add(root);
            // A negative value marks a percent row, so the grid takes all the space the fixed rows
            // leave.
            foreach (int h in new[] {32,-100,32,23,32,23,40,34,38}) root.RowStyles.Add(new RowStyle(h < 0 ? SizeType.Percent : SizeType.Absolute,Math.Abs(h)));
            correct.Text = "読み補正を使う"; correct.Dock = DockStyle.Fill; correct.Checked = source.Policy.Enabled; root.Controls.Add(correct,0,0);
            grid.AccessibleName = "読み辞書"; grid.Dock = DockStyle.Fill; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; grid.MultiSelect = false;
            grid.RowHeadersWidth = 24; grid.AllowUserToResizeRows = false; grid.EnableHeadersVisualStyles = false;
            // MaxInputLength mirrors the 48/64 limits, but those limits are checked again after
            // trimming when the draft is built.
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "表記",MaxInputLength = 48,SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "読み",MaxInputLength = 64,SortMode = DataGridViewColumnSortMode.NotSortable });
            foreach (var w in source.Policy.Words) grid.Rows.Add(new object[] { w.Term,w.Reading }); root.Controls.Add(grid,0,1);
            var remove = new ToneButton { Text = "選択行を削除",Width = 111,Dock = DockStyle.Right };
            // The new-row placeholder cannot be removed.
            remove.Click += delegate { if (grid.CurrentRow != null && !grid.CurrentRow.IsNewRow) grid.Rows.RemoveAt(grid.CurrentRow.Index); };
            root.Controls.Add(remove,0,2);
            // The 180-character sample limit matches the 180 floor of Prepare's length cap.
            original.MaxLength = 180; original.Dock = spoken.Dock = DockStyle.Fill; spoken.ReadOnly = true; spoken.Multiline = true; spoken.ScrollBars = ScrollBars.Vertical;
            original.AccessibleName = "原文"; spoken.AccessibleName = "読み上げる文";
            root.Controls.Add(Caption("原文"),0,3); root.Controls.Add(original,0,4); root.Controls.Add(Caption("読み上げる文"),0,5); root.Controls.Add(spoken,0,6);
            state.Dock = DockStyle.Fill; state.TextAlign = ContentAlignment.MiddleLeft; state.AutoEllipsis = true; root.Controls.Add(state,0,7);
            var buttons = new TableLayoutPanel { Dock = DockStyle.Fill,Margin = Padding.Empty,ColumnCount = 3 }; root.Controls.Add(buttons,0,8);
            foreach (int w in new[] {34,33,33}) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,w));
            var close = new ToneButton { Text = "閉じる",DialogResult = DialogResult.Cancel }; preview.Text = "試聴"; save.Text = "保存"; save.Primary = true;
            foreach (var b in new[] { preview, close, save }) { b.Dock = DockStyle.Fill; buttons.Controls.Add(b); }
            CancelButton = close;
            // EndEdit commits an open cell edit so the draft includes it. RefreshDraft also
            // updates preview.Enabled before that check.
            preview.Click += delegate { grid.EndEdit(); RefreshDraft(); if (preview.Enabled) play(original.Text,draft); };
            // Only IOException and UnauthorizedAccessException are turned into messages. Any other
            // exception from commit propagates.
            save.Click += delegate { grid.EndEdit(); RefreshDraft(); if (draft == null) return; try { commit(draft); DialogResult = DialogResult.OK; } catch (System.IO.IOException) { issue = "保存できません。保存先を確認してください。"; } catch (UnauthorizedAccessException) { issue = "設定の保存先に書き込めません。"; } RefreshState(); };
            grid.CellValueChanged += delegate { RefreshDraft(); }; grid.RowsRemoved += delegate { RefreshDraft(); };
            // Mono commits the first value typed into the new row while that row is still the new
            // row and only then adds the next one, so the draft is rebuilt again at that point.
            grid.UserAddedRow += delegate { RefreshDraft(); };
            correct.CheckedChanged += delegate { RefreshDraft(); }; original.TextChanged += delegate { RefreshDraft(); };
            // The first RefreshDraft runs before the timer starts, so save, preview and the status
            // line are correct on open.
            new Palette(look,Palette.SystemDark()).PaintControls(this); RefreshDraft(); update.Tick += delegate { RefreshState(); }; update.Start();
        }
        private static Label Caption(string text) {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }
        /// <summary>
        /// The preview also requires ready() and a non-blank sample, which is why the timer polls
        /// this method.
        /// </summary>
        private void RefreshState() { state.Text = issue ?? status(); preview.Enabled = draft != null && ready() && !string.IsNullOrWhiteSpace(original.Text); }
        private void RefreshDraft() {
            try {
                // Rows where both cells are empty are dropped, and Convert.ToString turns null
                // cells into "". A whitespace-only row is kept and then fails validation after
                // trimming, as do more than 100 rows.
                draft = new ReadingRules(new ReadingPolicy { Enabled = correct.Checked,Words = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => new ReadingWord { Term = Convert.ToString(r.Cells[0].Value),Reading = Convert.ToString(r.Cells[1].Value) }).Where(w => w.Term != "" || w.Reading != "").ToArray() });
                issue = null; spoken.Text = draft.Prepare(original.Text);
            } catch (System.IO.InvalidDataException e) { draft = null; issue = e.Message; spoken.Clear(); }
            save.Enabled = draft != null; RefreshState();
        }
        protected override void Dispose(bool disposing) { if (disposing) update.Dispose(); base.Dispose(disposing); }
    }
}
