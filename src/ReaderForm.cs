/*
 * Runs the main reader window: it wires the settings controls, voice lists and audio output
 * choices to the saved preferences, and manages the queue of comments waiting to be spoken across
 * up to five live input panels. The constructor loads preferences, reading rules and the voice
 * engines from the profile folder, builds the layout, and attaches handlers. Each handler writes
 * its change back through Save, which does nothing while the initial flag is set or the window is
 * closing. Voice lists load asynchronously through LoadVoices, where engine index 0 means the
 * system voices, 1 the lab engine and 2 the Voicevox engine. Connecting a panel starts every configured
 * panel at once, and disconnecting one removes only that panel's queued comments and playback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace CylaVik.Reader {
    sealed partial class ReaderForm : Form {
        const string UpdateIdle = "アップデート確認", UpdateReady = "アップデートがあります";
        const string UpdateHint = "コメントリーダーの更新を確認します。新版がある場合は更新して再起動し、接続と読み上げが停止します。";
        /// <summary>
        /// Sizes the slotTabs array, so at most this many input panels can have a tab.
        /// </summary>
        const int MaxLiveSlots = 5;
        readonly ToneButton connect = new ToneButton(),
            test = new ToneButton(),
            halt = new ToneButton(),
            import = new ToneButton(),
            forget = new ToneButton(),
            reload = new ToneButton(),
            refreshOutputs = new ToneButton();
        readonly ComboBox engines = new ToneCombo(), voices = new ToneCombo(),
            labMode = new ToneCombo(), audioOutputs = new ToneCombo();
        readonly CheckBox enabled = new CheckBox(), names = new CheckBox();
        readonly Label status = new Label(), activity = new Label(), count = new Label(), amount = new Label();
        readonly TrackBar volume = new TrackBar();
        readonly NumericUpDown pitchControl = new NumericUpDown(), speedControl = new NumericUpDown();
        /// <summary>
        /// Comments waiting to be spoken, in arrival order; each carries the panel it came from, so
        /// StopSlotAudio can remove one panel's entries and keep the rest.
        /// </summary>
        readonly Queue<Utterance> pending = new Queue<Utterance>();
        readonly string policyFile;
        ReadingRules rules;
        readonly string settings;
        readonly Prefs prefs;
        readonly Library library;
        readonly Voicevox voicevox;
        readonly Lab lab;
        readonly BrowserListener listenBrowser;
        readonly YouTubeListener listenYouTube;
        readonly Func<List<AudioOutputDevice>> listOutputs;
        /// <summary>
        /// Plays a clip with a volume and an output device id, and stops when the token is
        /// cancelled; the constructor picks which implementation is used.
        /// </summary>
        readonly Action<byte[], int, string, CancellationToken> output;
        /// <summary>
        /// After 90 seconds without a restart, the tick stops the lab engine unless a comment is
        /// still playing.
        /// </summary>
        readonly Timer idle = new Timer { Interval = 90000 };
        /// <summary>
        /// Cancellation sources for the current utterance, the running voice-list load and the
        /// latest lab warm-up; each call that starts such work replaces the matching field.
        /// </summary>
        CancellationTokenSource reading, loading, warming;
        LiveSlot readingSlot;
        /// <summary>
        /// restoringMode and restoringOutputs are raised while code changes a selection itself, so
        /// the matching SelectedIndexChanged handlers skip saving; initial keeps Save from writing
        /// anything.
        /// </summary>
        bool playing, initial = true, closing, restoringMode, restoringOutputs;
        int dropped;
        /// <summary>
        /// Path of the lab runtime, or null when none was found; Ready and LoadVoices treat null as
        /// the lab engine being unavailable.
        /// </summary>
        string runtime; readonly string runtimeOverride;

        readonly ToneButton settingsButton = new ToneButton();
        readonly ToneCombo sampleComments = new ToneCombo();
        readonly TextBox sampleDraft = new TextBox();
        readonly ToneButton playSample = new ToneButton(), playDraft = new ToneButton();
        readonly Label labCaption = new Label();
        readonly DataGridView simpleLog = Grid(false, "時刻", "リスナー", "コメント");
        readonly TableLayoutPanel simpleViewport = Table(-100);
        readonly Label emptyLog = LabelAt("", "muted");
        readonly ToolTip tips = new ToolTip();
        Appearance shownLook;
        Palette palette;
        DesignDialog designer;

        readonly ToneButton update = new ToneButton();
        readonly Label updateNotice = LabelAt("", "muted");
        readonly Timer updateTimer = new Timer();
        HttpClient updateClient; CancellationTokenSource updateLife; Task<ReaderRelease> lookup;
        bool updating;
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

        readonly string toolDir;
        readonly ToolSettings toolSettings;
        readonly NicoSettings nico;
        readonly Timer flush = new Timer { Interval = 1500 };
        LocalCommentOverlay overlay;
        /// <summary>
        /// Internal and assignable, so the clipboard call can be replaced; it defaults to
        /// Clipboard.SetText.
        /// </summary>
        internal Action<string> CopyOverlayUrlToClipboard = Clipboard.SetText;
        Action<Comment> commentSeenHandlers;
        bool dirty, historyDirty;
        Action<Comment> emotesDiscoveredHandlers;

        // ----- 複数入力（最大5）。選んだパネルが接続・話者・表示の対象 -----
        readonly ToneButton browserConnect = new ToneButton();
        readonly List<LiveSlot> slots = new List<LiveSlot>();
        LiveSlot selectedSlot;
        readonly ToneButton[] slotTabs = new ToneButton[MaxLiveSlots];
        readonly ToneButton removeSlot = new ToneButton();
        Action liveSlotsChangedHandlers;
        readonly List<LogView> logViews = new List<LogView>();
        readonly Timer logRefresh = new Timer { Interval = 100 };
        SuikaLogState suikaLog;
        string logAssetPath, logBridge;

        internal ReaderForm(string profile, BrowserListener listenBrowser = null, Uri vox = null,
                            Action<byte[], int, CancellationToken> output = null, string runtimeOverride = null,
                            YouTubeListener listenYouTube = null,
                            Func<List<AudioOutputDevice>> listOutputs = null,
                            Action<byte[], int, string, CancellationToken> outputToDevice = null) {
            this.listenBrowser = listenBrowser ?? BrowserLiveWindow.Listen;
            this.listOutputs = listOutputs ?? AudioOutput.List;
            // Picks the player in this order: outputToDevice as given, then the device-less output
            // with the device id dropped, then Audio.Play with the device passed through.
            this.output = outputToDevice ?? (output == null
                ? (Action<byte[], int, string, CancellationToken>)((b, v, dev, t) => Audio.Play(b, v, t, dev))
                : ((b, v, dev, t) => output(b, v, t)));
            // Without a supplied listener, YouTube is only wired when
            // ReaderLiveAccess.DeviceCheckEnabled is true; otherwise the field stays null and
            // ToggleConnection reports YouTube as unavailable.
            this.listenYouTube = listenYouTube ?? (ReaderLiveAccess.DeviceCheckEnabled ? new YouTubeListener(
                (http, video, access, slotId, state, receive, token) =>
                    YouTubeEmoteChat.Listen(this, profile, http, video, access, slotId, state, receive, token, RefreshEmoteImages)) : null);
            settings = Path.Combine(profile, "settings.json");
            prefs = Prefs.Load(settings);
            library = new Library(profile);
            toolDir = profile;
            toolSettings = ToolSettings.Load(profile);
            nico = NicoSettings.Load(profile);
            InitializeSuikaLog();
            policyFile = Path.Combine(profile, "reading-policy.json");
            rules = ReadingRules.Load(policyFile);
            this.runtimeOverride = runtimeOverride;
            // An explicit runtime path wins; otherwise Lab.FindRuntime is asked, and
            // RecheckRuntime may search again later.
            runtime = runtimeOverride ?? Lab.FindRuntime();
            lab = new Lab(runtime, "auto", Path.Combine(profile, "voice-features"));
            // Without a given address, the Voicevox client talks to a local engine on port 50021.
            voicevox = new Voicevox(vox ?? new Uri("http://127.0.0.1:50021/"));

            Text = "CYLAVIK コメントリーダー v" + typeof(ReaderForm).Assembly.GetName().Version.ToString(3);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Layout is suspended while controls are built and the saved theme is applied, so the
            // window lays out once with the final look.
            SuspendLayout();
            BuildLayout();
            ApplyLook(prefs.Design); // 前回終了時の画面テーマを最初に反映する
            ResumeLayout(true);
            RefreshAudioOutputs(false);

            idle.Tick += (s, e) => { idle.Stop(); if (!playing) { lab.Stop(); } };
            // This is set before the engines handler is attached below, so it does not trigger a
            // voice load; the Shown handler loads the voices instead.
            engines.SelectedIndex = prefs.Engine;
            engines.AccessibleName = "音声方式";
            connect.Click += (s, e) => ToggleConnection(selectedSlot);
            halt.Click += (s, e) => { StopAudio(false); Note("現在の読み上げと順番待ちを停止しました。"); };
            // Turning reading off stops current audio and preloads nothing; turning it on warms
            // the lab engine ahead of the first comment.
            enabled.CheckedChanged += (s, e) => { if (!enabled.Checked) { StopAudio(false); } else { Warm(); } Save(); };
            names.CheckedChanged += (s, e) => Save();
            volume.ValueChanged += (s, e) => { amount.Text = volume.Value + "%"; Save(); };
            voices.SelectedIndexChanged += (s, e) => {
                var value = voices.SelectedItem as Voice;
                if (value != null) {
                    // Remembers the chosen voice per engine, so switching engines later reselects
                    // each engine's own voice.
                    prefs.Selected[engines.SelectedIndex] = value.Id;
                    // ラボ固有の方式は声ごとに保存済みのモードへ戻す。
                    if (engines.SelectedIndex == 1) {
                        // The flag keeps the labMode handler from writing this restored mode
                        // straight back into the preferences.
                        restoringMode = true;
                        try { labMode.SelectedIndex = prefs.ModeFor(value.Id); }
                        finally { restoringMode = false; }
                    }
                    StopAudio(engines.SelectedIndex == 1 && labMode.SelectedIndex > 0);
                    Save();
                    Warm();
                } else if (engines.SelectedIndex == 1 && voices.SelectedItem is string && voices.Items.Count > 1) {
                    StopAudio(false);
                    prefs.Selected[engines.SelectedIndex] = "";
                    Save();
                }
                UpdateButtons();
            };
            labMode.SelectedIndexChanged += (s, e) => {
                var value = voices.SelectedItem as Voice;
                // Ignores changes made while restoring a voice's mode, changes outside the lab
                // engine, and changes made with no voice selected.
                if (restoringMode || engines.SelectedIndex != 1 || value == null) { return; }
                prefs.SetMode(value.Id, labMode.SelectedIndex);
                StopAudio(labMode.SelectedIndex > 0);
                Save();
                Warm();
            };
            // Rechecks the runtime first, so switching to the lab engine sees a newly installed
            // runtime before its voices load.
            engines.SelectedIndexChanged += async (s, e) => {
                RecheckRuntime();
                prefs.Engine = engines.SelectedIndex;
                Save();
                await LoadVoices(prefs.Selected[engines.SelectedIndex]);
            };
            // 出力先のプルダウンは開くたびに更新する。
            audioOutputs.DropDown += (s, e) => RefreshAudioOutputs(false);
            audioOutputs.SelectedIndexChanged += (s, e) => {
                // RefreshAudioOutputs rebuilds the list and sets SelectedIndex itself; this guard
                // keeps that from being treated as a user choice.
                if (restoringOutputs) { return; }
                var value = audioOutputs.SelectedItem as AudioOutputDevice; if (value == null) { return; }
                // The system default is stored with an empty id and name, so it stays selected
                // even when the default device changes.
                prefs.AudioOutputDeviceId = value.IsDefault ? "" : value.Id;
                prefs.AudioOutputDeviceName = value.IsDefault ? "" : value.Name;
                tips.SetToolTip(audioOutputs, value.Label);
                Save();
                if (!playing) { Note(value.Missing
                    ? "選択中の音声出力先が接続されていません。出力先を選び直してください。"
                    : "音声出力先：" + value.Label, value.Missing); }
            };
            refreshOutputs.Click += (s, e) => {
                RefreshAudioOutputs(false);
                var value = audioOutputs.SelectedItem as AudioOutputDevice;
                if (value != null && !playing) { Note(value.Missing
                    ? "選択中の音声出力先が接続されていません。出力先を選び直してください。"
                    : "音声出力先を更新しました：" + value.Label, value.Missing); }
            };
            // Reloads the current engine's voices and keeps the selected voice when it is still
            // listed.
            reload.Click += async (s, e) => { RecheckRuntime(); await LoadVoices(voices.SelectedItem as Voice == null ? "" : ((Voice)voices.SelectedItem).Id); };
            import.Click += async (s, e) => await ChooseLabVoice();
            forget.Click += async (s, e) => await ForgetLabVoice();
            // Voices load once the window is shown; queued comments then play when reading is
            // enabled and a voice is ready, or else the lab engine is warmed when the reading box
            // is checked.
            Shown += async (s, e) => { await Initial(); if (prefs.Enabled && Ready() && pending.Count > 0) { ReadQueue(); } else if (enabled.Checked) { Warm(); } };
            UpdateCount();
            UpdateButtons();
        }

        void RefreshAudioOutputs(bool announceMissing) {
            if (closing) return;
            // A failing device query is treated as an empty device list, so the choices come only
            // from what BuildChoices builds from the saved id and name.
            List<AudioOutputDevice> detected; try { detected = listOutputs(); } catch (Exception) { detected = new List<AudioOutputDevice>(); }
            var values = AudioOutput.BuildChoices(detected, prefs.AudioOutputDeviceId, prefs.AudioOutputDeviceName);
            restoringOutputs = true;
            try {
                audioOutputs.BeginUpdate();
                try {
                    audioOutputs.Items.Clear();
                    foreach (var value in values) { audioOutputs.Items.Add(value); }
                    // 切断中は保持した出力先が表示される。復帰したときは同じIDへ戻す
                    int index = values.FindIndex(delegate(AudioOutputDevice item) {
                        return string.Equals(item.Id, prefs.AudioOutputDeviceId ?? "", StringComparison.OrdinalIgnoreCase); });
                    audioOutputs.SelectedIndex = index >= 0 ? index : 0;
                } finally { audioOutputs.EndUpdate(); }
            } finally { restoringOutputs = false; }
            var selected = audioOutputs.SelectedItem as AudioOutputDevice;
            if (selected != null) {
                // 見つかった出力先は名前も最新にして、今度は同名で切断してもそのまま復帰できるようにする
                if (!selected.IsDefault && !selected.Missing && selected.Name != ""
                    && selected.Name != prefs.AudioOutputDeviceName) { prefs.AudioOutputDeviceName = selected.Name; Save(); }
                tips.SetToolTip(audioOutputs, selected.Label);
                if (announceMissing && selected.Missing && !playing) { Note(
                    "選択中の音声出力先が接続されていません。出力先を選び直してください。", true); }
            }
        }

        /// <summary>
        /// Shows a status line; Tag records the error or muted state even before a palette exists,
        /// so a later theme change can recolor it, and the tooltip shows the detail when one is
        /// given.
        /// </summary>
        void Note(string text, bool error = false, string detail = null) {
            activity.Text = text;
            activity.AccessibleName = text;
            activity.Tag = error ? "error" : "muted";
            if (palette != null) { activity.ForeColor = error ? palette.Error : palette.Muted; }
            tips.SetToolTip(activity, detail ?? text);
        }

        /// <summary>
        /// For example, three queued comments and two dropped ones show as 待機 3  /  上限超過 2; the
        /// dropped part is hidden while the count is zero.
        /// </summary>
        void UpdateCount() { count.Text = "待機 " + pending.Count + (dropped > 0 ? "  /  上限超過 " + dropped : ""); }
        /// <summary>
        /// A voice must be selected, and for the lab engine a runtime must also have been found.
        /// </summary>
        bool Ready() { return voices.SelectedItem is Voice && (engines.SelectedIndex != 1 || runtime != null); }

        void UpdateButtons() {
            var hasVoice = voices.SelectedItem is Voice;
            bool lab = engines.SelectedIndex == 1;
            UpdateSpeechTestButtons();
            test.Enabled = Ready();
            forget.Enabled = lab && hasVoice;
            labMode.Visible = labCaption.Visible = lab;
            labMode.Enabled = hasVoice;
            tips.SetToolTip(forget, lab && hasVoice ? "選択した声パックをリーダーから削除" : "音声方式を「音声ラボ」にして、削除する声パックを選択してください。");
            // Stop stays enabled while anything is playing, warming or queued, or while a lab
            // voice is in a non-zero mode.
            halt.Enabled = playing || warming != null || pending.Count > 0 || (lab && labMode.SelectedIndex > 0 && hasVoice);
        }

        /// <summary>
        /// Maps mode indexes 1 to 3 onto the array, so index 2 gives icl and index 3 gives
        /// priority; index 0, no selection and larger indexes all give legacy.
        /// </summary>
        string Mode() { var index = labMode.SelectedIndex; return index >= 1 && index <= 3 ? new[] { "legacy", "xvector", "icl", "priority" }[index] : "legacy"; }

        bool Save() {
            // Returns false without writing while the constructor is still running or the window
            // is closing, so handlers fired by setup or teardown leave the file untouched.
            if (initial || closing) return false;
            prefs.Engine = engines.SelectedIndex; prefs.Enabled = enabled.Checked;
            prefs.NameFirst = names.Checked; prefs.Volume = volume.Value;
            prefs.PitchSemitones = (int)pitchControl.Value;
            // Speed is stored as a whole percent; for example, 1.255 becomes 125.5 and rounds away
            // from zero to 126.
            prefs.SpeedPercent = (int)decimal.Round(speedControl.Value * 100, 0, MidpointRounding.AwayFromZero);
            try { prefs.Save(settings); return true; }
            catch (IOException) { Note("設定を保存できませんでした。"); }
            catch (UnauthorizedAccessException) { Note("設定を保存できませんでした。"); }
            return false;
        }
        void ToggleConnection(LiveSlot slot) {
            if (closing) { return; }
            // A panel that is already connected is only disconnected; its queued comments and
            // playback are stopped and the other panels keep running.
            if (slot.Connection != null) { slot.Connection.Cancel(); StopSlotAudio(slot); RefreshLiveSlots(); return; }
            // Ask for every columns credentials in one modal round only if needed
            var prompts = new ReaderLiveAccess.ConnectionPrompts();
            bool started = false;
            foreach (var item in slots) {
                if (item.Connection != null) { started = true; continue; }
                var platform = SelectedPlatform(item);
                string room = SavedRoom(item, platform), video = null; Uri address = null;
                // Without a YouTube listener, a YouTube panel counts as started when it is the
                // clicked panel or has a saved room, so the settings dialog does not open; only
                // the clicked panel gets the notice.
                if (platform == LivePlatform.YouTube) { if (listenYouTube == null) {
                    if (item == slot || !string.IsNullOrEmpty(room)) { started = true; if (item == slot) { Note("YouTube接続は準備中です。"); } }
                    continue; } video = YouTubeChat.VideoId(room); }
                else { address = platform.Address(room); }
                if (address != null || video != null) { started = true; Connect(item, platform, address, video, prompts); }
            }
            // When no panel had a usable address, the clicked panel's browser settings open
            // instead.
            if (!started) { OpenBrowserSettings(slot); }
        }
        void StopSlotAudio(LiveSlot slot) {
            if (closing) { return; }
            // このパネルの未再生分だけ外す（他のパネルの読み上げ予約は残す）
            for (int pass = pending.Count; pass > 0; pass--) { var value = pending.Dequeue(); if (!ReferenceEquals(value.Slot, slot)) { pending.Enqueue(value); } }
            if (reading != null && ReferenceEquals(readingSlot, slot)) { reading.Cancel(); }
            bool other = slots.Any(delegate(LiveSlot s) { return !ReferenceEquals(s, slot) && s.Connection != null; });
            // Lab warm-up, the idle timer and the engine are stopped only when no other panel is
            // connected, the queue is empty, and nothing from another panel is being read.
            if (!other && pending.Count == 0) { if (reading == null || ReferenceEquals(readingSlot, slot)) {
                if (warming != null) { warming.Cancel(); } idle.Stop(); lab.Stop(); } }
            UpdateCount(); UpdateButtons();
        }
    }
}
