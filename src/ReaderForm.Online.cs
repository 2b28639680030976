/*
 * Handles the form's self-update, a modal dialog that registers this PC through an embedded
 * browser page, opening the niconico settings editor, and connecting a live slot to a stream. The
 * methods share the form's `closing` flag, the `updateLife` token, `toolDir` and the `slots` list.
 * Each asynchronous path checks `closing` after awaits so that late results are dropped once the
 * form is shutting down. Connections are keyed by a per-slot token, so callbacks from an earlier
 * connection are ignored.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CylaVik.Reader;

internal sealed partial class ReaderForm : Form
{
    /// <summary>
    /// Probes the running executable to choose between a patch and the full package, then
    /// downloads, verifies into a directory and starts the swap. The `finally` block deletes that
    /// directory unless the swap started.
    /// </summary>
    private async Task PerformUpdate(ReaderRelease release)
    {
        update.Text = "取得中…";
        string dir = null;
        bool started = false;
        try
        {
            // The linked source is cancelled either by the form-wide `updateLife` or by the
            // timeout below, whichever comes first.
            using (CancellationTokenSource life = CancellationTokenSource.CreateLinkedTokenSource(updateLife.Token))
            {
                // 90000 ms means probe, download, verify and start together get 90 seconds.
                life.CancelAfter(90000);
                string target = System.Windows.Forms.Application.ExecutablePath;
                string exeSha256 = await Task.Run(() => ReaderSwap.Probe(target), life.Token);
                // A null patch means the full package, so both the URL and the expected size below
                // switch to `Package` and `ZipSize`.
                ReaderPatch patch = release.Choose(exeSha256);
                Notice(patch == null ? "完全版を取得中…" : "変更分だけを取得中…");
                byte[] zip = await ReaderRelease.Fetch(
                    updateClient,
                    patch == null ? release.Package : release.PatchUrl(patch),
                    patch == null ? release.ZipSize : patch.Size,
                    life.Token);
                // Returning here leaves `dir` null, so the `finally` block has nothing to clean.
                if (closing) return;
                update.Text = "検証中…";
                // From here on, any exception or early return while `started` is still false
                // deletes `dir` in the `finally` block.
                dir = await Task.Run(() => ReaderSwap.Verify(zip, release, patch), life.Token);
                if (closing) return;
                update.Text = "再起動中…";
                started = await Task.Run(() => ReaderSwap.Start(dir, target), life.Token);
                // A false result from `Start` becomes an exception so the failure reaches the
                // caller, and `dir` is still removed.
                if (!started) throw new IOException();
                // The form closes only after `Start` returned true, and it skips `Close` if
                // shutdown is already under way.
                if (!closing) Close();
            }
        }
        finally
        {
            if (!started && dir != null) ReaderSwap.Clean(dir);
        }
    }

    /// <summary>
    /// `run` is one registration attempt. It starts when the dialog is shown and again on each
    /// retry.
    /// </summary>
    private void RegisterThisPc()
    {
        Form dialog = null;
        try
        {
            dialog = new Form
            {
                Text = "端末を登録",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(680, 390),
                MinimumSize = new Size(600, 340),
                BackColor = Color.White
            };
            Label status = new Label { Dock = DockStyle.Top, Height = 112, Text = "登録用の番号を作成しています…", ForeColor = Ink, Padding = new Padding(28, 28, 28, 0), Font = new Font("Yu Gothic UI", 12f, FontStyle.Bold) };
            Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Color.White, Padding = new Padding(24, 14, 24, 14) };
            ToneButton retry = PageButton("もう一度試す", true); retry.Width = 150; retry.Height = 44; retry.Left = 378; retry.Top = 9; retry.Visible = false;
            ToneButton close = PageButton("閉じる", false); close.Width = 110; close.Height = 44; close.Left = 540; close.Top = 9;
            bar.Controls.Add(retry); bar.Controls.Add(close);
            // WinForms docks the last-added control first, so `status` and `bar` take their edges
            // before `body` fills the remaining space.
            dialog.Controls.Add(body); dialog.Controls.Add(bar); dialog.Controls.Add(status);
            // `attempt` is non-null only while a run is active. It blocks overlapping runs and
            // lets closing the dialog cancel the current one.
            CancellationTokenSource attempt = null;
            Action run = null;
            run = async delegate
            {
                if (attempt != null) return;
                using (CancellationTokenSource life = new CancellationTokenSource())
                {
                    attempt = life;
                    retry.Visible = false;
                    status.Text = "H3LIVEの登録画面を開いています…";
                    try
                    {
                        // `RegisterSerial` calls back with a code, and the callback shows that
                        // code and loads the page into `body`. The view's failure callback shows
                        // its message and cancels `life`, so the result or error handled below
                        // does not overwrite that message.
                        string result = await ReaderLiveAccess.RegisterSerial(async delegate(string code)
                        {
                            life.Token.ThrowIfCancellationRequested();
                            status.Text = "端末コード\u3000" + code + "\u3000／\u3000" + new Uri("https://portal.example/comment-reader/serial").Authority
                                + "\n登録先を確認し、「このPCを連携する」を押してください。承認すると現在の配信接続は終了します。";
                            string browserDir = BrowserLiveWindow.PrepareLibraries(toolDir);
                            await SerialRegistrationView.Show(body, toolDir, browserDir,
                                new Uri("https://portal.example/comment-reader/serial?code=" + code),
                                life.Token, delegate(string message)
                                {
                                    status.Text = message;
                                    retry.Visible = true;
                                    life.Cancel();
                                });
                        }, life.Token);
                        // After cancellation, the status keeps whatever message was shown when
                        // cancelling.
                        if (!life.IsCancellationRequested) status.Text = result;
                    }
                    catch (Exception ex)
                    {
                        if (!life.IsCancellationRequested)
                        {
                            // A `ReaderAccessError` message is shown as it is; any other exception
                            // gets the generic text.
                            status.Text = ex is ReaderAccessError ? ex.Message : "登録画面を開けませんでした。通信とMicrosoft Edge WebView2ランタイムを確認して、もう一度お試しください。";
                            retry.Visible = true;
                        }
                    }
                    finally
                    {
                        // Disposing removes a control from `Controls`, so repeatedly disposing
                        // index 0 empties `body` and lets a retry start fresh.
                        if (!body.IsDisposed)
                        {
                            while (body.Controls.Count > 0) body.Controls[0].Dispose();
                            if (!dialog.IsDisposed) close.Focus();
                        }
                        attempt = null;
                    }
                }
            };
            retry.Click += delegate { run(); };
            dialog.Shown += delegate { run(); };
            close.Click += delegate { dialog.Close(); };
            // Cancelling `attempt` ends a registration that is still running when the dialog
            // closes.
            dialog.FormClosing += delegate
            {
                if (attempt != null) attempt.Cancel();
            };
            dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Setup failures close the dialog if it is still open and report the error as a spoken
            // comment.
            if (dialog != null && !dialog.IsDisposed) dialog.Close();
            ReadComment("me", "端末登録を開けませんでした。 " + ex.Message);
        }
        finally
        {
            if (dialog != null) dialog.Dispose();
        }
    }

    /// <summary>
    /// This is `async void`, so failures from `Open` must be caught here. The message is shown over
    /// `editor` and the editor is closed, unless it is already disposed.
    /// </summary>
    private async void OpenNicoSettings(Form editor)
    {
        try { await NicoSettings.Open(editor, toolDir, nico); }
        catch (Exception ex)
        {
            if (!editor.IsDisposed)
            {
                MessageBox.Show(editor, ex.Message, editor.Text);
                editor.Close();
            }
        }
    }

    /// <summary>
    /// A slot holds at most one connection, and the same stream target may not be open in two slots
    /// at once.
    /// </summary>
    private async void Connect(LiveSlot slot, LivePlatform platform, Uri live, string video, ReaderLiveAccess.ConnectionPrompts prompts)
    {
        if (closing || slot.Connection != null) return;
        string target = live == null ? "https://www.youtube.com/watch?v=" + video : live.AbsoluteUri;
        // YouTube targets are compared case-sensitively; for example, video "aB1" and "ab1" are
        // different streams. Other platforms ignore case.
        StringComparison comparison = platform == LivePlatform.YouTube
            ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (slots.Any(other => other.Connection != null &&
            string.Equals(other.ActiveTarget, target, comparison)))
        {
            Note("この配信には別の枠で接続しています。", true);
            return;
        }
        // Callbacks compare `slot.Connection` with `job`, so events arriving after this connection
        // ends or is replaced are dropped.
        CancellationTokenSource job = new CancellationTokenSource();
        slot.Connection = job;
        slot.ActiveLabel = platform.Name;
        slot.ActiveTarget = target;
        slot.Status = platform.Name + " 接続中…";
        RefreshLiveSlots();
        try
        {
            string access = null;
            // The granted access value is captured into `access` before the listener callback
            // runs, and the YouTube listener uses it.
            await ReaderLiveAccess.Run(this, NoteUnlessClosing, delegate { StopSlotAudio(slot); }, job.Token, prompts,
            platform == LivePlatform.YouTube,
            delegate(string granted) { access = granted; },
            async delegate(CancellationToken token)
            {
                Action<string> onStatus = delegate(string value) { if (!closing && slot.Connection == job && !token.IsCancellationRequested) { slot.Status = value; RefreshLiveSlots(); if (value == "配信終了") Note(platform.Name + "の配信が終了しました。", false); } };
                Action<Comment> onComment = delegate(Comment item)
                {
                    if (closing || slot.Connection != job || token.IsCancellationRequested) return;
                    if (string.IsNullOrEmpty(item.Room)) item.Room = platform == LivePlatform.YouTube ? video : platform.RoomId(live);
                    ReceiveComment(item, slot);
                };
                try
                {
                    // `Warm` starts only when engine index 1 is selected and no warm-up or `lab`
                    // run is in progress.
                    if (engines.SelectedIndex == 1 && warming == null && !lab.Running) Warm();
                    if (platform == LivePlatform.YouTube)
                    {
                        using (HttpClient http = ReaderLiveAccess.NewRelayClient())
                            await listenYouTube(http, video, access,
                                slot.Target == null ? "primary" : slot.Target.Id,
                                onStatus, onComment, token);
                        // This return keeps YouTube from falling through to the browser listener.
                        return;
                    }
                    // Each platform gets its own browser folder under `toolDir`: TikTok uses a
                    // fixed name and others use `Id` plus "Browser".
                    string browserName = platform == LivePlatform.TikTok ? "TikTokBrowser" : platform.Id + "Browser";
                    await listenBrowser(this, live, Path.Combine(toolDir, browserName), onStatus, onComment, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is swallowed only when this connection's token requested it.
                    // Other cancellations propagate and reach the outer catch, which reports a
                    // timeout.
                    if (!token.IsCancellationRequested) throw;
                }
                catch (Exception ex)
                {
                    if (ex is ReaderAccessError) StopSlotAudio(slot);
                    // Failures are reported only while the form and this connection are alive.
                    // Afterward the outer `finally` always resets the slot fields and disposes
                    // `job`.
                    if (!closing && !token.IsCancellationRequested) Note(platform.Name + "に接続できませんでした。 " + ex.Message, true);
                }
            });
        }
        catch (OperationCanceledException) { if (!closing && !job.IsCancellationRequested) Note(platform.Name + "の接続がタイムアウトしました。", true); }
        finally { slot.Connection = null; slot.ActiveLabel = null; slot.ActiveTarget = null; slot.Status = "未接続"; job.Dispose(); if (!closing) RefreshLiveSlots(); }
    }

    /// <summary>
    /// The registration dialog is a white page in every mode, so its ink and buttons take the light
    /// look with the saved accent.
    /// </summary>
    private Palette Page => new Palette(Appearance.Make("light", shownLook.AccentHex), false);

    private Color Ink => Page.Ink;

    private ToneButton PageButton(string text, bool primary) => new ToneButton { Text = text, Primary = primary, Colors = Page };

    /// <summary>
    /// Reads a message aloud as if it were a comment from `name`, through the same filters as
    /// comments.
    /// </summary>
    private void ReadComment(string name, string text) => SpeakComment(new Comment { Name = name, Text = text, Stamps = new Stamp[0] });

    private void RecheckRuntime() { runtime = runtimeOverride ?? Lab.FindRuntime(); }

    /// <summary>
    /// Called by the ring once the device starts playing a streamed comment, on the ring's thread.
    /// </summary>
    private void RingDrained() { if (!closing && IsHandleCreated) BeginInvoke((Action)(() => { if (!closing) Note("読み上げ中", false, null); })); }
}
