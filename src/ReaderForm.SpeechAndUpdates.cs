/*
 * Reads queued comments aloud and checks for newer releases of the reader. ReadQueue drains the
 * pending queue one job at a time, splitting each text into phrases, making audio with the engine
 * picked in the form and playing it, while exposing the current CancellationTokenSource in reading
 * so other handlers can stop it. The update path runs a silent check at start and on a timer, and
 * a manual check that can also install. Both paths share one in-flight lookup task. The closing,
 * playing and updating flags keep UI changes from happening during shutdown or overlapping with
 * each other.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVik.Reader
{
    internal sealed partial class ReaderForm : Form
    {
        // 待ち行列のコメントを一件ずつ読み上げる。
        private async void ReadQueue()
        {
            playing = true;
            idle.Stop();
            UpdateButtons();
            try
            {
                while (!closing && pending.Count > 0)
                {
                    var job = pending.Dequeue();
                    string text = job.Text;
                    UpdateCount();
                    // With no voice selected the job has already been dequeued, so it is dropped
                    // without being read.
                    var v = voices.SelectedItem as Voice;
                    if (v == null) continue;
                    // Engine, volume, pitch, speed and device are captured once per job, so
                    // changes made while it is being read apply from the next comment.
                    int engine = engines.SelectedIndex;
                    int vol = volume.Value;
                    int pitch = prefs.PitchSemitones;
                    int speed = prefs.SpeedPercent;
                    string outDeviceId = prefs.AudioOutputDeviceId ?? "";
                    var c = reading = new CancellationTokenSource();
                    readingSlot = job.Slot;
                    try
                    {
                        try
                        {
                            // A cancel checked between phrases stops the rest of the comment, not
                            // just the current phrase.
                            string[] phrases = Lab.Phrases(text);
                            for (int i = 0; i < phrases.Length; i++)
                            {
                                string part = phrases[i];
                                byte[] wave;
                                c.Token.ThrowIfCancellationRequested();
                                Note("音声を生成中…", false, null);
                                // In this branch audio is played while it is generated: each chunk
                                // goes through the tuning into the ring. A null result means
                                // everything was already played, so the loop moves on without
                                // calling output.
                                if (engine == 1 && labMode.SelectedIndex > 0)
                                {
                                    var mode = Mode();
                                    wave = await Task.Run(async () =>
                                    {
                                        using (var ring = new WaveRing(vol, RingDrained, 24000, 1, outDeviceId))
                                        {
                                            var tuning = new PlaybackTuning(24000, 1, pitch, speed, pcm => ring.Write(pcm, c.Token));
                                            byte[] result = await lab.Request(part, v, mode, false, chunk => tuning.Push(chunk), c.Token, job.Scope).ConfigureAwait(false);
                                            // Finish is only reached on the tuning for a null
                                            // result, flushing what it still holds before the ring
                                            // is finished.
                                            if (result == null) tuning.Finish(c.Token);
                                            ring.Finish(c.Token);
                                            return result;
                                        }
                                    });
                                    if (wave == null) continue;
                                }
                                else if (engine == 0)
                                    wave = await Task.Run(() => Audio.WindowsWave(part, v.Id, c.Token));
                                else if (engine == 1)
                                    wave = await lab.Generate(part, v, c.Token);
                                else
                                    wave = await voicevox.Generate(part, v, c.Token);
                                c.Token.ThrowIfCancellationRequested();
                                if (closing) break;
                                Note("読み上げ中", false, null);
                                // Playing always goes through output on a worker thread, so the
                                // next phrase is not generated until this one has finished
                                // playing.
                                await Task.Run(() => output(wave, vol, outDeviceId, c.Token));
                            }
                            if (!closing) Note("待機中", false, null);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (AudioOutputException ex)
                        {
                            if (!closing && !c.IsCancellationRequested)
                            {
                                // The device list is refreshed before the message is shown, so a
                                // device that has gone missing can be picked again.
                                RefreshAudioOutputs(false);
                                Note(ex.Message, true, ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!closing && !c.IsCancellationRequested)
                                Note(engine == 2 ? "VOICEVOXの生成に失敗しました。接続を確認してください。" : "読み上げできません。声を選び直して「試聴」を押してください。", true, ex.Message);
                        }
                    }
                    finally
                    {
                        // Cleared before Dispose so other handlers never cancel a disposed source.
                        reading = null;
                        readingSlot = null;
                        c.Dispose();
                    }
                }
            }
            finally
            {
                playing = false;
                if (!closing)
                {
                    UpdateButtons();
                    // The idle timer starts again only for engine 1 when labMode is at index 0 or
                    // enabled is unchecked.
                    if (engines.SelectedIndex == 1 && (labMode.SelectedIndex == 0 || !enabled.Checked))
                        idle.Start();
                }
            }
        }

        private async void UpdateClick(object sender, EventArgs e)
        {
            await CheckUpdate(true);
        }

        private async void UpdateTimerTick(object sender, EventArgs e)
        {
            await CheckUpdate(false);
        }

        private async void StartUpdateChecks()
        {
            // 14400000 ms is four hours between background checks.
            updateTimer.Interval = 14400000;
            updateTimer.Start();
            // Old files are cleaned up on a worker thread before the first silent check.
            await Task.Run(() => ReaderSwap.CleanupOld(AppDomain.CurrentDomain.BaseDirectory));
            await CheckUpdate(false);
        }

        // 公開中の版情報を取り、今より新しければ返す。
        private async Task<ReaderRelease> NewerRelease()
        {
            // Linked to updateLife so a shutdown cancels the request. CancelAfter adds a 12-second
            // timeout.
            using (var c = CancellationTokenSource.CreateLinkedTokenSource(updateLife.Token))
            {
                c.CancelAfter(12000);
                byte[] data = await ReaderRelease.Fetch(updateClient, new Uri("https://updates.example/assets/downloads/CylaVik-Comment-Reader-stable.json"), 16384, c.Token);
                // A leading byte order mark is stripped before parsing. Bad data throws and is
                // caught in CheckUpdate.
                var release = ReaderRelease.Parse(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
                // Returns null unless the published version is strictly greater than the running
                // executable's file version.
                return release.Version > ReaderRelease.FileVersionOf(Application.ExecutablePath) ? release : null;
            }
        }

        private async Task CheckUpdate(bool apply)
        {
            // A timer tick during a manual check is ignored, and so is a second click.
            if (closing || updating) return;
            if (apply)
            {
                updating = true;
                update.Enabled = false;
                update.Text = "確認中…";
                Notice("");
            }
            bool ready = false;
            try
            {
                try
                {
                    // A manual and a timed check that overlap await the same task instead of
                    // sending two requests.
                    if (lookup == null || lookup.IsCompleted)
                        lookup = NewerRelease();
                    ReaderRelease release = await lookup;
                    // A background result that arrives during a manual check leaves the UI to the
                    // manual call.
                    if (closing || (!apply && updating)) return;
                    updateTimer.Interval = 14400000;
                    // ready is set before PerformUpdate, so an install failure shows the
                    // update-failed message rather than the check-failed one.
                    ready = release != null;
                    update.UpdateAvailable = ready;
                    update.Text = ready ? UpdateReady : UpdateIdle;
                    update.Invalidate();
                    tips.SetToolTip(update, ready ? "バージョン " + release.Version + " に更新して再起動します。接続と読み上げは停止します。" : UpdateHint);
                    if (ready && apply)
                        await PerformUpdate(release);
                    else if (ready)
                        Notice("リーダー " + release.Version + " に更新できます。");
                    else if (apply)
                        Notice("リーダーは最新版です（" + ReaderRelease.FileVersionOf(Application.ExecutablePath) + "）。");
                    else
                        Notice("最新版 v" + ReaderRelease.FileVersionOf(Application.ExecutablePath));
                }
                catch (Exception)
                {
                    if (!closing)
                    {
                        // After a failure the next timed check comes in 15 minutes instead of four
                        // hours.
                        updateTimer.Interval = 900000;
                        if (apply)
                            Notice(ready ? "更新に失敗しました。通信と展開先の書き込み権限を確認してください。" : "リーダーの更新を確認できませんでした。");
                        else if (!update.UpdateAvailable)
                            Notice("");
                    }
                }
            }
            finally
            {
                // Only the manual path disabled the button, so only it restores the button and
                // clears updating.
                if (apply)
                {
                    updating = false;
                    if (!closing)
                    {
                        update.Text = update.UpdateAvailable ? UpdateReady : UpdateIdle;
                        update.Enabled = true;
                    }
                }
            }
        }
    }
}
