/*
 * Builds the reader form's tool screens: a dialog that searches past comments and reads one aloud,
 * a page for editing emote and stamp readings, a page that runs the local overlay, and a dialog
 * for editing stream connection slots. The screens share the form's state: `toolSettings`,
 * `prefs`, `slots`, `selectedSlot`, `overlay` and `dirty`. Each screen subscribes to
 * `commentSeen`, `emotesDiscovered` or `liveSlotsChanged` only while it is open. `slots[0]` is
 * always the default slot, whose `Target` is null and whose values live in the `prefs` browser
 * fields and `toolSettings.Video`. Any extra slots are stored in `prefs.ExtraLiveSlots`.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Speech.Synthesis;
namespace CylaVik.Reader {
 sealed partial class ReaderForm : Form {
  private void OpenCommentLog(Form owner) { using (var f = ToolDialog("検索・再試聴", 660, 440)) {
   var layout = ToolRows(f, new [] { 24, 33, -100, 40 });
   var query = Field("検索", "");
   var grid = Grid(false, "時刻", "配信元", "リスナー", "コメント");
   // Fill weights are relative, so the comment column gets 245 of 468, about 52% of the width.
   grid.Columns[0].FillWeight = 58; grid.Columns[1].FillWeight = 65; grid.Columns[2].FillWeight = 100; grid.Columns[3].FillWeight = 245;
   // The thumbnail cache serves column 3 only and is disposed together with the grid.
   var thumbnails = new InlineEmoteImages(grid, 3);
   grid.Columns[3].CellTemplate = new InlineEmoteCell { Images = thumbnails };
   grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
   grid.Columns[3].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
   grid.Disposed += (s, e) => thumbnails.Dispose();
   layout.Controls.Add(LabelAt("コメント・リスナーを検索", null), 0, 0); layout.Controls.Add(query, 0, 1); layout.Controls.Add(grid, 0, 2);
   // The filter is a case-insensitive substring match on name, readable text and source, so an
   // empty query keeps every comment. With `first` true the row goes on top, which keeps the
   // newest-first order.
   Action<Comment, bool> add = (c, first) => {
    var text = c.LogText(toolSettings.Readings);
    if ((c.Name + " " + text + " " + c.Source).IndexOf(query.Text, StringComparison.OrdinalIgnoreCase) < 0) return;
    var row = new DataGridViewRow { Tag = c }; row.CreateCells(grid, c.Received.ToString("HH:mm:ss"), c.Source, c.Name, text);
    // The cell `Tag` stays null when there are no inline parts, so the cell shows plain text.
    var parts = InlineEmotes.Parts(c, c.IsPin ? "【ピン留め】" : "");
    if (parts.Count > 0) row.Cells[3].Tag = parts;
    if (first) grid.Rows.Insert(0, row); else grid.Rows.Add(row);
   };
   // Rebuilds the whole grid from history on every keystroke in the query box.
   var refresh = new Action(() => { grid.Rows.Clear(); foreach (var c in HistoryNewestFirst) add(c, false); });
   // A new arrival goes on top. If the bottom row's comment has left the history, that row is
   // dropped, so the grid stays about as long as the history. Only one row is checked per arrival.
   Action<Comment> seen = c => { add(c, true);
    if (grid.Rows.Count > 0) { var r=grid.Rows[grid.Rows.Count-1]; if (!HistoryNewestFirst.Contains((Comment)r.Tag)) grid.Rows.Remove(r); } };
   query.TextChanged += (sender, e) => refresh();
   refresh();
   var read = Command("選択を読み上げ", () => {
    var c = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Comment;
    // Gift comments are never spoken, and `syncRead` keeps the button disabled for them.
    if (c == null || c.IsGift) return;
    if (Ready()) SpeakComment(c); else MessageBox.Show(f, "先に音声モデルを選択してください。", f.Text); });
   Action syncRead = () => { var c = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as Comment; read.Enabled = c != null && !c.IsGift; };
   grid.CurrentCellChanged += (sender, e) => syncRead(); syncRead();
   layout.Controls.Add(Actions(read, Command("閉じる", () => f.Close())), 0, 3);
   // Matches rows by reference and updates only the first row holding the comment. The row is
   // resized because the new images can change its height.
   Action<Comment> refreshThumbnail = c => { foreach (DataGridViewRow r in grid.Rows) if (r.Tag == c) {
    var parts = InlineEmotes.Parts(c, c.IsPin ? "【ピン留め】" : "");
    r.Cells[3].Tag = parts.Count > 0 ? parts : null;
    r.Cells[3].Value = c.LogText(toolSettings.Readings);
    grid.AutoResizeRow(r.Index); grid.InvalidateCell(r.Cells[3]); break; } };
   commentSeen += seen; emotesDiscovered += refreshThumbnail;
   // The handlers are detached in `finally`, so events stop reaching the grid after the dialog
   // closes, even if `ShowTool` throws.
   try { ShowTool(f, owner); } finally { commentSeen -= seen; emotesDiscovered -= refreshThumbnail; } } }
  private void MountEmotes(Control page) {
   var layout = ToolRows(page, -100, 28, 38);
   layout.Padding = new Padding(4);
   var grid = Grid(true, "絵文字・スタンプID", "読み方", "表示例");
   layout.Controls.Add(grid, 0, 0);
   var thumbnails = new InlineEmoteImages(grid, 2);
   grid.Columns[2].ReadOnly = true; grid.Columns[2].FillWeight = 64; grid.Columns[2].CellTemplate = new InlineEmoteCell { Images = thumbnails };
   grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
   grid.Disposed += (s, e) => thumbnails.Dispose();
   var state = LabelAt("読み方が空欄の絵文字は読み上げません。", "muted");
   layout.Controls.Add(state, 0, 1);
   // `known` holds the tokens listed as rows. On save, readings for tokens in `known` come only
   // from the grid, so a deleted row removes its reading. `examples` maps a token to the row whose
   // preview shows it.
   var known = new HashSet<string>(toolSettings.Readings.Keys); var examples = new Dictionary<string, DataGridViewRow>();
   foreach (var item in toolSettings.Readings.OrderBy(x=>x.Key)) examples[item.Key] = grid.Rows[grid.Rows.Add(new object[] { item.Key, item.Value })];
   // Editing the ID column clears that row's preview, because the image belonged to the old token.
   grid.CellEndEdit += (s, e) => { if (e.ColumnIndex != 0 || e.RowIndex < 0) return; var c = grid.Rows[e.RowIndex].Cells[2]; c.Tag = null; c.Value = null; };
   // A failed `EndEdit` aborts the save. Any bad token, a reading over 80 characters, a duplicate
   // token or a 513th entry aborts the whole save with settings unchanged. Rows whose ID and
   // reading are both blank are skipped.
   Action commit = () => { if (!grid.EndEdit()) return;
    var saved = new Dictionary<string,string>();
    foreach (DataGridViewRow r in grid.Rows) { if (r.IsNewRow) continue; string token=Convert.ToString(r.Cells[0].Value).Trim(), reading=Convert.ToString(r.Cells[1].Value).Trim();
     if (token=="" && reading=="") continue;
     if (!EmoteText.ValidToken(token) || reading.Length>80 || saved.ContainsKey(token) || saved.Count>=512) { state.Text="絵文字・IDの形式、重複、読み方（80字まで）を確認してください。"; return;}
     saved.Add(token, reading); }
    // Readings added to settings outside this grid since it was loaded are kept, within the same
    // 512-entry cap.
    foreach (var item in toolSettings.Readings.Where(x => !known.Contains(x.Key)))
     if (saved.Count < 512 && !saved.ContainsKey(item.Key)) saved.Add(item.Key, item.Value);
    // `before` restores the in-memory readings if saving to disk fails, so memory still matches
    // the file.
    var before=toolSettings.Readings;
    toolSettings.Readings=saved;
    // On success `known` and `examples` are rebuilt from the grid rows alone, keyed by trimmed ID,
    // so previews follow any IDs that were edited and readings kept from outside stay outside.
    try { toolSettings.Save(toolDir); dirty=false; examples.Clear();
     foreach(DataGridViewRow r in grid.Rows) if(!r.IsNewRow) examples[Convert.ToString(r.Cells[0].Value).Trim()] = r; known=new HashSet<string>(examples.Keys); state.Text="読み方を保存しました。"; }
    catch(Exception) { toolSettings.Readings=before; state.Text="読み方を保存できませんでした。"; } };
   layout.Controls.Add(Actions(Command("選択行を削除", () => { if (grid.CurrentRow != null && !grid.CurrentRow.IsNewRow) grid.Rows.Remove(grid.CurrentRow); }), Command("保存", commit)), 0, 2);
   // For each stamp whose token has a reading entry, a row with a blank reading is added if the
   // token is not listed yet. A preview is filled only when the row is still in this grid, still
   // holds that token and has none yet. The displayed text is the stamp's span of the comment, or
   // the token when the span is empty, and the object replacement character becomes [スタンプ]. The
   // image URL falls back to the standard emote URL, and with neither, only the text is shown.
   Action<Comment> discover = c => { foreach (var st in c.Stamps)
    if (toolSettings.Readings.ContainsKey(st.Token)) { if (known.Add(st.Token)) examples[st.Token]=grid.Rows[grid.Rows.Add(new object[]{st.Token, ""})]; DataGridViewRow row; if(examples.TryGetValue(st.Token,out row)&&row.DataGridView==grid&&Equals(row.Cells[0].Value,st.Token)&&row.Cells[2].Tag==null){ var displayed=st.Length>0?c.Text.Substring(st.At,st.Length):st.Token; if(displayed=="￼")displayed="[スタンプ]"; var url=InlineEmotes.ImageUrl(st.ImageUrl); if(url=="") url=NicoSettings.StandardEmoteUrl(st.Token); if(!string.IsNullOrEmpty(url))row.Cells[2].Tag=new List<InlineEmotePart>{new InlineEmotePart{type="image",alt=displayed,url=url}}; row.Cells[2].Value=displayed; }} };
   // Previews are seeded from the history first, then updated live until the page is disposed.
   foreach (var c in HistoryNewestFirst) discover(c);
   emotesDiscovered += discover;
   page.Disposed += (s, e) => emotesDiscovered -= discover; }
  private void MountOverlay(Panel page) { page.AutoScroll = true;
   // Row height is at least 36 pixels and grows with the font.
   int row = Math.Max(36, Font.Height + 16);
   // Four fixed rows, plus a fifth for the details panel that starts at zero height.
   var layout = ToolRows(page, row, row, row, row, 0);
   layout.Dock = DockStyle.Top; layout.Padding = new Padding(4);
   var details = Table(-100);
   for (int i=0; i<3; i++) details.RowStyles.Add(new RowStyle(SizeType.Absolute,row));
   var port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = toolSettings.Port, AccessibleName = "ポート", Dock = DockStyle.Fill };
   var portRow = Table(120, -100); portRow.Controls.Add(LabelAt("ローカルポート", null), 0, 0); portRow.Controls.Add(port, 1, 0); details.Controls.Add(portRow, 0, 0);
   var url = Field("OBSブラウザソースURL", "");
   url.ReadOnly = true;
   var urlRow = Table(120, -100);
   urlRow.Controls.Add(LabelAt("OBS用URL", null), 0, 0);
   urlRow.Controls.Add(url, 1, 0);
   details.Controls.Add(urlRow, 0, 1);
   var state = LabelAt("", null);
   var probe = Command("表示テスト", () => { var o=overlay; if (o != null) o.Publish("コメント表示テスト"); });
   var settingsButton = Command("表示設定", () => { EventHandler validate=null;
    // The `Shown` handler removes itself, so the settings page is opened once.
    using (var editor=ToolDialog("コメントの表示設定",800,660)) { editor.MinimumSize=new Size(480,340); editor.Shown += validate=delegate{ OpenNicoSettings(editor);
     editor.Shown -= validate; }; editor.ShowDialog(this); } });
   bool expanded=false;
   var advanced=new ToneButton(); StyleButton(advanced, "詳細設定");
   // The height is set explicitly because the layout is docked at the top of a scrolling panel.
   // With `row` 36 and padding 4, that is 8+144=152 pixels closed and 260 open.
   Action<bool> showDetails = open => { expanded=open; details.Visible=open; layout.RowStyles[4].Height=open?3*row:0; layout.Height=layout.Padding.Vertical+4*row+(open?3*row:0); advanced.Picked = open; advanced.Invalidate(); };
   advanced.Click += (s, e) => showDetails(!expanded);
   var stop=new ToneButton(); StyleButton(stop, "出力を停止");
   // The port is editable only while stopped, since a running overlay is bound to its port.
   Action sync=delegate {var o=overlay; bool on=o!=null; port.Enabled=!on; probe.Enabled=stop.Enabled=on; url.Text = on ? o.Url : ""; state.Text = on ? "出力中" : "出力停止中"; };
   stop.Click += (s, e) => { if (overlay==null) return; overlay.Dispose(); overlay=null; toolSettings.OverlayOn=false; sync(); StoreTools(); };
   // The first click starts the overlay. A `SocketException` reveals the details and focuses the
   // port, and `Port` and `OverlayOn` are stored only after a successful start. Later clicks just
   // copy the URL.
   var updateOutput = Command("オーバーレイURLをコピー", () => { if (overlay == null) {
     try { overlay = new LocalCommentOverlay((int)port.Value, toolSettings.OverlayId, nico); }
     catch (SocketException) { showDetails(true); port.Focus(); state.Text = "出力を開始できません。別のポートでお試しください。"; return; }
     toolSettings.Port=(int)port.Value; toolSettings.OverlayOn=true; dirty=true; }
    sync(); if (dirty) StoreTools();
    // If the clipboard fails, the URL field is selected so the user can copy it by hand.
    try { CopyOverlayUrlToClipboard(overlay.Url); state.Text = "出力中 · URLをコピーしました。"; }
    catch (ExternalException) { state.Text="出力中 · URL欄を選択しました。Ctrl+Cでコピーしてください。"; showDetails(true); url.Focus(); url.SelectAll(); } });
   updateOutput.Primary = true;
   layout.Controls.Add(updateOutput, 0, 0);
   layout.Controls.Add(state, 0, 1);
   layout.Controls.Add(Actions(probe, settingsButton), 0, 2);
   layout.Controls.Add(advanced, 0, 3);
   details.Controls.Add(stop, 0, 2);
   layout.Controls.Add(details, 0, 4);
   sync(); showDetails(false); }
  /// <summary>
  /// A saved slot with an unknown platform id falls back to TikTok. The default slot uses the
  /// stored platform id if it is known. Otherwise it picks YouTube only when no TikTok user is
  /// saved and `toolSettings.Video` yields a video id.
  /// </summary>
  LivePlatform SelectedPlatform(LiveSlot slot) {
   if (slot.Target != null) return LivePlatform.ById(slot.Target.PlatformId) ?? LivePlatform.TikTok;
   var selected = LivePlatform.ById(prefs.BrowserPlatformId); if (selected != null) return selected;
   return !string.IsNullOrEmpty(prefs.TikTokBrowserUser) || YouTubeChat.VideoId(toolSettings.Video) == null ? LivePlatform.TikTok : LivePlatform.YouTube;
  }
  /// <summary>
  /// The default slot keeps TikTok and YouTube values in their own fields, and other platforms in
  /// the room dictionary. A missing value gives "".
  /// </summary>
  string SavedRoom(LiveSlot slot, LivePlatform platform) { var rooms = slot.Target == null ? prefs.BrowserRooms : slot.Target.Rooms;
   if (slot.Target == null) { if (platform == LivePlatform.TikTok) return prefs.TikTokBrowserUser ?? ""; if (platform == LivePlatform.YouTube) return toolSettings.Video ?? ""; }
   return rooms != null && rooms.TryGetValue(platform.Id, out var value) && value != null ? value : ""; }
  internal static Uri TikTokLiveAddress(string input) { return LivePlatform.TikTok.Address(input); }
  static string RoomForSettings(LivePlatform platform, string input) { var raw=input.Trim(); if (platform == LivePlatform.YouTube) return YouTubeChat.VideoId(raw) != null ? raw : null;
   var uri = platform.Address(raw); return uri == null ? null : (platform == LivePlatform.TikTok ? "@" : "") + platform.RoomId(uri); }
  void OpenBrowserSettings(LiveSlot slot) { using (var dialog=ToolDialog("配信接続設定", 535, 256)) {
   var layout=ToolRows(dialog, 23, 35, 25, 34, -100, 42);
   var services=new ToneCombo(); Combo(services, "配信サービス");
   services.FormattingEnabled = true;
   services.Format += (sender, e) => { if (e.ListItem == LivePlatform.YouTube) e.Value = "YouTube（準備中）"; };
   foreach (var item in LivePlatform.All) services.Items.Add(item);
   layout.Controls.Add(LabelAt("配信サービス", null), 0, 0); layout.Controls.Add(services, 0, 1);
   var label=LabelAt("", null); var address=Field("", ""); address.MaxLength=2048;
   layout.Controls.Add(label, 0, 2); layout.Controls.Add(address, 0, 3);
   var help=LabelAt("", null); layout.Controls.Add(help, 0, 4);
   // `drafts` keeps unsaved text for each service, so switching back restores it rather than the
   // saved room.
   var drafts=new Dictionary<string,string>(); LivePlatform current=null;
   services.SelectedIndexChanged += (sender, e) => {
    if (current != null) drafts[current.Id] = address.Text;
    current = (LivePlatform)services.SelectedItem;
    label.Text = address.AccessibleName = current.InputLabel;
    string draft; address.Text = drafts.TryGetValue(current.Id, out draft) ? draft : SavedRoom(slot, current);
    string addHint = slots.Count < MaxLiveSlots ? "「追加」で新しい枠を作成します。" : "配信枠は5つまでです。";
    help.Text = current == LivePlatform.YouTube ? ReaderLiveAccess.YouTubeNotice + " 配信URLは保存できます。" : addHint + (slot.Connection==null ? "「保存」で今の枠を更新します。" : "「保存」の変更は次回の接続から使います。"); };
   // Setting `SelectedItem` raises `SelectedIndexChanged`, which sets `current` before `commit`
   // can use it.
   services.SelectedItem = SelectedPlatform(slot);
   // The dialog closes only on success. Adding creates a new slot and leaves this slot unchanged.
   Action<bool> commit = addNew => { var room = RoomForSettings(current, address.Text);
    if (room == null) { help.Text = current == LivePlatform.YouTube ? "公開ライブ配信のURLまたは動画IDを入力してください。" : "入力例\u3000" + current.Example; address.Focus(); return; }
    if (addNew) { if (!AddLiveSlot(current, room)) { help.Text = "配信枠を追加できませんでした。"; return; } }
    else { if (!SaveLiveTarget(slot, current, room)) { help.Text = "接続先を保存できませんでした。設定フォルダーを確認してください。"; return; } RefreshLiveSlots(); Note(current == LivePlatform.YouTube ? "配信URLを保存しました。" + ReaderLiveAccess.YouTubeNotice : slot.Connection == null ? "接続先を保存しました。左の「接続」を押してください。" : "次回の接続先を保存しました。", false); }
    dialog.Close(); };
   var add=Command("追加", () => commit(true));
   var save=Command("保存", () => commit(false)); var cancel=Command("キャンセル", () => dialog.Close());
   var remove=Command("削除", () => { if (RemoveLiveSlot(slot)) dialog.Close(); else help.Text = "配信枠を削除できませんでした。"; });
   // Re-runs on `liveSlotsChanged` while the dialog is open, so the buttons track the slot count
   // and connection state.
   Action sync = () => { add.Enabled = slots.Count < MaxLiveSlots; remove.Enabled = CanRemoveLiveSlot(slot); };
   sync(); dialog.AcceptButton=save; dialog.CancelButton=cancel;
   layout.Controls.Add(Actions(add, save, cancel, remove), 0, 5);
   dialog.Shown += (sender, e) => address.Focus(); liveSlotsChanged += sync;
   try { ShowTool(dialog, this); } finally { liveSlotsChanged -= sync; } } }
  /// <summary>
  /// Captures every value it may touch and restores them all if any step throws. For a default
  /// YouTube slot, `toolSettings` is saved only when the video changed. If `prefs` then fails to
  /// save, the old video is saved back, and if that fails too, `dirty` is set and a note is shown.
  /// </summary>
  bool SaveLiveTarget(LiveSlot slot, LivePlatform platform, string room) { bool first=slot.Target==null; var before=first?prefs.BrowserRooms:slot.Target.Rooms;
   string old=first?prefs.BrowserPlatformId:slot.Target.PlatformId, oldTikTok=prefs.TikTokBrowserUser, oldVideo=toolSettings.Video; bool livePersisted=false;
   try { if (first && platform == LivePlatform.YouTube) { toolSettings.Video=room; if (room != oldVideo) { toolSettings.Save(toolDir); livePersisted=true; } }
    else if (first && platform == LivePlatform.TikTok) prefs.TikTokBrowserUser=room;
    else { var rooms=before==null?new Dictionary<string,string>():new Dictionary<string,string>(before); rooms[platform.Id]=room; if (first) prefs.BrowserRooms=rooms; else slot.Target.Rooms=rooms; }
    if (first) prefs.BrowserPlatformId=platform.Id; else slot.Target.PlatformId=platform.Id; prefs.Save(settings); return true; }
   catch(Exception) { if (first) { prefs.BrowserRooms=before; prefs.BrowserPlatformId=old; prefs.TikTokBrowserUser=oldTikTok; toolSettings.Video=oldVideo; }
    else { slot.Target.Rooms=before; slot.Target.PlatformId=old; } if (livePersisted) try { toolSettings.Save(toolDir); } catch(Exception) { dirty=true; Note("配信URLの設定を戻せませんでした。", true); } return false; }
  }
  event Action liveSlotsChanged { add { liveSlotsChangedHandlers += value; } remove { liveSlotsChangedHandlers -= value; } }
  /// <summary>
  /// Five equal tab columns plus an 87-pixel remove button. Saved slots are skipped when null, when
  /// the id is invalid or when the id is a case-insensitive duplicate, up to five slots in total.
  /// </summary>
  TableLayoutPanel BuildLiveSlots() { var layout=Table(-20,-20,-20,-20,-20,87); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
   // `index` is copied each iteration so every handler keeps its own slot number. Clicking an
   // empty tab does nothing.
   for (int i=0;i<MaxLiveSlots;i++) { int index=i; ToneButton b=slotTabs[i]=new ToneButton(); StyleButton(b,""); b.AccessibleName="配信枠"+(i+1); b.SizeChanged+=delegate{UpdateSlotCaption(index);}; b.Click+=delegate{ if (index<slots.Count) { selectedSlot=slots[index]; RefreshLiveSlots(); } }; layout.Controls.Add(b,i,0); }
   StyleButton(removeSlot,"枠を削除"); removeSlot.AccessibleName="枠を削除"; removeSlot.Click+=delegate{RemoveLiveSlot(selectedSlot);}; layout.Controls.Add(removeSlot,5,0);
   selectedSlot=new LiveSlot(null); slots.Add(selectedSlot);
   var identities=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var target in prefs.ExtraLiveSlots??new List<LiveTargetSettings>()) if(slots.Count<MaxLiveSlots && target!=null && LiveTargetSettings.ValidId(target.Id)&&identities.Add(target.Id))slots.Add(new LiveSlot(target));
   return layout; }
  /// <summary>
  /// Swaps in the new list and puts the old one back if saving fails.
  /// </summary>
  bool SaveSlotList(List<LiveTargetSettings> targets) { var old=prefs.ExtraLiveSlots; prefs.ExtraLiveSlots=targets; try { prefs.Save(settings); return true; } catch(Exception) { prefs.ExtraLiveSlots=old; Note("配信枠を保存できませんでした。",true); return false; } }
  /// <summary>
  /// The saved list is every slot except the default one, plus the new target. The in-memory slots
  /// change only after the save succeeds.
  /// </summary>
  bool AddLiveSlot(LivePlatform platform,string room) { if(slots.Count>=MaxLiveSlots) return false;
   var setting=new LiveTargetSettings{PlatformId=platform.Id,Rooms=new Dictionary<string,string>{{platform.Id,room}}};
   var targets=slots.Skip(1).Select(s=>s.Target).ToList(); targets.Add(setting);
   if(!SaveSlotList(targets)) return false;
   selectedSlot=new LiveSlot(setting); slots.Add(selectedSlot); RefreshLiveSlots(); Note(platform==LivePlatform.YouTube?ReaderLiveAccess.YouTubeNotice:"配信枠を追加しました。左の「接続」を押してください。",false); return true; }
  /// <summary>
  /// Only an extra slot that is still listed and not connected can be removed.
  /// </summary>
  bool CanRemoveLiveSlot(LiveSlot slot) { return slot.Target!=null && slot.Connection==null && slots.Contains(slot); }
 }
}
