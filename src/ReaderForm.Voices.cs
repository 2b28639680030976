/*
 * Fills the form's voice list for the selected engine, imports and removes voice-lab packs, and
 * warms up the lab with a short request. Engine index 0 lists system voices, 1 lists imported lab
 * packs, and 2 asks voicevox under a timeout. The token sources loading and warming mark which load and
 * which warm-up are current. After every await, a method touches controls only if its own source
 * is still current and the form is not closing, so a superseded call leaves the UI alone. Warm
 * needs the runtime that a lab-engine load looks up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CylaVik.Reader
{
    internal sealed partial class ReaderForm : Form
    {
        async Task Initial()
        {
            initial = false;
            RestoreOverlay();
            // Passing null makes the load reselect the voice id saved in prefs for the current
            // engine.
            await LoadVoices(null);
            // The form may start closing while voices load, so this check comes after the await.
            if (!closing)
                RefreshAudioOutputs(true);
        }

        async void Warm()
        {
            // The "声を選択" placeholder is a string, so v is null when it is selected and warming is
            // skipped.
            Voice v = voices.SelectedItem as Voice;
            if (closing || engines.SelectedIndex != 1 || !enabled.Checked || labMode.SelectedIndex < 1 || runtime == null || v == null)
                return;
            // Storing the source in warming lets LoadVoices hold back its status note while a
            // warm-up runs.
            CancellationTokenSource c = warming = new CancellationTokenSource();
            string mode = Mode();
            Note("音声ラボを準備中…");
            UpdateButtons();
            try
            {
                await Task.Run(() => lab.Request("こんにちは。", v, mode, true, null, c.Token, ""));
                // The note is skipped while playing, or once a newer warm-up replaced this one, so it
                // does not overwrite the playback status or the newer warm-up's note.
                if (!closing && warming == c && !c.IsCancellationRequested && !playing)
                    Note(lab.LastRoute == "reference" ? "音声ラボ待機中（全文生成）" : "音声ラボ待機中（ストリーミング）");
            }
            catch (Exception x)
            {
                if (!closing && warming == c && !c.IsCancellationRequested && !playing)
                    Note("音声ラボを準備できません。声と読み上げ環境を確認してください。", true, x.Message);
            }
            finally
            {
                // Clears the field only if no newer warm-up has replaced it.
                if (warming == c)
                    warming = null;
                c.Dispose();
                if (!closing)
                    UpdateButtons();
            }
        }

        async Task LoadVoices(string choose)
        {
            // A newer load supersedes an older one; the older one then fails the loading == c
            // checks below.
            if (loading != null)
                loading.Cancel();
            CancellationTokenSource c = loading = new CancellationTokenSource();
            // The token reaches only voicevox.Voices, so the 6-second limit applies to engine 2 alone.
            c.CancelAfter(6000);
            int engine = engines.SelectedIndex;
            string wanted = choose ?? prefs.Selected[engine];
            voices.Items.Clear();
            UpdateButtons();
            Note("音声モデルを取得中…");
            try
            {
                if (engine == 1)
                    runtime = runtimeOverride ?? Lab.FindRuntime();
                List<Voice> found = engine == 0
                    ? await Task.Run(() => LocalVoices())
                    : engine == 1
                        ? await Task.Run(() => library.List())
                        : await voicevox.Voices(c.Token);
                if (loading == c && !closing)
                {
                    foreach (Voice v in found)
                        voices.Items.Add(v);
                    // With no saved lab voice, the placeholder goes first so that no pack is
                    // picked until the user chooses one.
                    if (engine == 1 && wanted == "" && found.Count > 0)
                    {
                        voices.Items.Insert(0, "声を選択");
                        voices.SelectedIndex = 0;
                    }
                    else if (found.Count > 0)
                        voices.SelectedIndex = Math.Max(0, found.FindIndex(item => item.Id == wanted));
                    else if (engine == 1)
                        StopAudio(false);
                    if (warming == null)
                        Note(engine == 1 && found.Count == 0 ? "音声ラボの声パック（WAV）を取り込んでください。" : engine == 1 && runtime == null ? "音声ラボの読み上げ環境または録音・制作版の導入が必要です。" : (found.Count > 0 ? "待機中" : "利用できる音声モデルがありません。"));
                }
            }
            catch (Exception x)
            {
                if (loading == c && !closing)
                    Note(engine == 2 ? "VOICEVOXを起動して「再取得」を押してください。" : "声を取得できません。「再取得」を押してください。", true, x.Message);
            }
            finally
            {
                if (loading == c)
                {
                    loading = null;
                    // After an error, a timeout or an empty result, the placeholder keeps the list
                    // from being blank.
                    if (!closing && voices.Items.Count == 0)
                        voices.SelectedIndex = voices.Items.Add("声を選択");
                }
                c.Dispose();
            }
        }

        async Task ChooseLabVoice()
        {
            using (OpenFileDialog choose = new OpenFileDialog
            {
                Title = "音声ラボの声パックを取り込む",
                Filter = "声パック (*.wav)|*.wav",
                CheckFileExists = true
            })
            {
                if (choose.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // Inspecting first gives the name and id for the consent prompt before
                    // anything is copied.
                    Voice probe = library.Inspect(choose.FileName);
                    // The default button is Cancel, so pressing Enter does not import the pack.
                    if (MessageBox.Show(this, "「" + probe.Name + "」をこのPCの読み上げ用に取り込みますか？\n声の持ち主から使用の許可を得たパックのみ使用してください。", "声パックの取り込み", MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                        return;
                    // This is checked before Import; a re-import keeps the mode the user chose,
                    // and only a new pack gets mode 3.
                    bool firstImport = !library.List().Any(item => item.Id == probe.Id);
                    library.Import(choose.FileName, probe.Id);
                    prefs.Selected[1] = probe.Id;
                    if (firstImport)
                        prefs.SetMode(probe.Id, 3);
                    if (engines.SelectedIndex != 1)
                        engines.SelectedIndex = 1;
                    else
                        await LoadVoices(probe.Id);
                    Save();
                }
                catch (Exception)
                {
                    // Every failure, including one from LoadVoices or Save, ends in this one
                    // generic message.
                    MessageBox.Show(this, "取り込めませんでした。音声ラボの「声パックを書き出す」で作成したWAVか、保存先の空き容量・登録上限（50件）を確認してください。", "声パック");
                }
            }
        }

        async Task ForgetLabVoice()
        {
            if (!(voices.SelectedItem is Voice v) || engines.SelectedIndex != 1)
                return;
            if (MessageBox.Show(this, "「" + v.Name + "」をコメントリーダーから削除しますか？\n録音ラボの元音声と本体のコピーは残ります。", "声パックを削除", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            // The dialog is modal, so the engine or the selection may have changed; deleting then
            // goes ahead only for the voice that was confirmed.
            if (engines.SelectedIndex != 1 || !ReferenceEquals(voices.SelectedItem, v))
                return;
            // Audio stops before the pack is removed from the library.
            StopAudio(false);
            try
            {
                library.Forget(v);
                if (prefs.VoiceModes != null)
                    prefs.VoiceModes.Remove(v.Id);
                // The empty id makes the reload below show the placeholder first instead of
                // selecting another pack.
                prefs.Selected[1] = "";
                Save();
                await LoadVoices(null);
            }
            catch (IOException)
            {
                Note("声パックを削除できませんでした。", true);
            }
            catch (UnauthorizedAccessException)
            {
                Note("声パックの削除権限がありません。", true);
            }
        }
    }
}
