/*
 * Gates live comment reading behind an online account check, using a browser device-code login
 * whose access token is stored encrypted for the current Windows user. Run reads the stored token
 * and checks the entitlement. If the token is missing or rejected, Run starts a pairing, opens the
 * browser, polls for the token and saves it. It then checks again and either offers the plan page
 * or hands listening to ReaderLease with a periodic recheck. LoginLock serialises every token
 * read, pairing, serial registration and sign-out. Replacing accountLife cancels all running
 * connections when the stored account changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CylaVik.Reader
{
    internal static class ReaderLiveAccess
    {
        private const string Host = "https://account.example";
        /// <summary>
        /// Mirrors BillingActive, so callers can ask whether the device check runs at all.
        /// </summary>
        internal static bool DeviceCheckEnabled { get { return BillingActive; } }
        internal static string YouTubeNotice
        {
            get
            {
                return BillingActive
                    ? YouTubeRestricted
                    : "YouTube接続は準備中です。テスター・管理者はテスター版で接続できます。";
            }
        }
        internal const string YouTubePending = "YouTube接続は準備中です。";
        internal const string YouTubeRestricted = "YouTube接続は準備中です。テスター・管理者のみ利用できます。";
        private const string DevicePage = "https://account.example/comment-reader/connect?code=";
        private const string BillingPage = "https://account.example/billing/comment-reader";
        private static readonly bool BillingActive = true;
        internal const string SerialRegistrationPage = "https://account.example/comment-reader/serial";
        private const string VaultFile = "device.dat";
        /// <summary>
        /// Resolves to the per-user LocalApplicationData folder under CylaVik\CommentReader, so
        /// each Windows user has their own encrypted token.
        /// </summary>
        private static readonly string Vault = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CylaVik", "CommentReader", VaultFile);

        /// <summary>
        /// Allows one holder at a time, so only one flow at a time reads, replaces or deletes the
        /// stored token.
        /// </summary>
        private static readonly SemaphoreSlim LoginLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by every account call: redirects and cookies are off, calls time out after 10
        /// seconds, and response bodies are capped at 16 KB.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = !Host.StartsWith("http://", StringComparison.Ordinal)
        })
        {
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 16 * 1024
        };
        /// <summary>
        /// Not readonly, because CancelAccountConnections swaps in a new source; every Run links
        /// its own token to the source current when it starts.
        /// </summary>
        private static CancellationTokenSource accountLife = new CancellationTokenSource();

        /// <summary>
        /// Each call returns a new client with a 20-second timeout, a 1 MiB response cap and Host
        /// as its base address; the caller owns and disposes it.
        /// </summary>
        internal static HttpClient NewRelayClient()
        {
            HttpClient http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = !new Uri(Host).IsLoopback
            });
            http.BaseAddress = new Uri(Host);
            http.Timeout = TimeSpan.FromSeconds(20);
            http.MaxResponseContentBufferSize = 1024L * 1024L;
            return http;
        }

        /// <summary>
        /// A caller can pass the same instance across retries, so the browser login and the plan
        /// dialog are each offered at most once per instance.
        /// </summary>
        internal sealed class ConnectionPrompts { internal bool ActivationAttempted; internal bool PlanOffered; }

        internal static Task<bool> Run(Form owner, Action<string> notify, Action stop, CancellationToken token,
            Func<CancellationToken, Task> listen)
        {
            // Uses a fresh prompts object, checks the normal entitlement rather than YouTube, and
            // passes no grant callback.
            return Run(owner, notify, stop, token, new ConnectionPrompts(), false, null, listen);
        }

        // 通知・プラン案内は前回失敗分から引き継げる。
        internal static async Task<bool> Run(Form owner, Action<string> notify, Action stop, CancellationToken token,
            ConnectionPrompts prompts, bool youtube, Action<string> grant, Func<CancellationToken, Task> listen)
        {
            // With billing inactive, no account or token is involved and the listener runs
            // directly.
            if (!BillingActive)
            {
                await listen(token);
                return true;
            }
            // Cancels on either the caller's token or accountLife, so a sign-out or
            // re-registration also stops this connection.
            CancellationTokenSource account = CancellationTokenSource.CreateLinkedTokenSource(token, accountLife.Token);
            try
            {
                CancellationToken cancel = account.Token;
                // Shows the progress notice only on the first pass, not when retrying with a
                // prompts object that already shows an attempt.
                if (!prompts.ActivationAttempted && !prompts.PlanOffered)
                    notify((Host.StartsWith("http://", StringComparison.Ordinal) ? "［ローカル試験版］" : "") + "配信接続の利用状況を確認しています…");
                await LoginLock.WaitAsync(cancel);
                string access;
                bool allowed;
                try
                {
                    access = ReadToken();
                    Reply me = access == null ? null : await Check(access, cancel);
                    // A null reply means no usable stored token; a 401 means the server rejected
                    // it. Both lead to a new pairing.
                    if (me == null || me.Status == 401)
                    {
                        // At most one browser login per prompts object; a later retry fails
                        // quietly instead of opening the browser again.
                        if (prompts.ActivationAttempted) return false;
                        prompts.ActivationAttempted = true;
                        // 認可画面とシリアル登録画面だけは10分上限。読み上げ連携全体へ広げない。
                        try { access = await Activate(owner, notify, cancel); }
                        catch (OperationCanceledException) { if (cancel.IsCancellationRequested) prompts.ActivationAttempted = false; throw; }
                        // Null means the user cancelled the pairing dialog or the server denied
                        // access.
                        if (access == null)
                        {
                            if (youtube) notify(YouTubeRestricted);
                            return false;
                        }
                        me = await Check(access, cancel);
                    }
                    allowed = MayConnect(me, youtube);
                }
                finally { LoginLock.Release(); }
                // Checked after the lock is released, so a cancellation during the check stops the
                // connection and never leaves the lock held.
                cancel.ThrowIfCancellationRequested();
                if (!allowed)
                {
                    if (youtube)
                    {
                        notify(YouTubeRestricted);
                        return false;
                    }
                    // The plan dialog appears once per prompts object; later refusals return false
                    // silently.
                    if (prompts.PlanOffered) return false;
                    prompts.PlanOffered = true;
                    if (MessageBox.Show(owner,
                        "このアカウントには配信読み上げの利用権がありません。\n" +
                        "コメントリーダー単独プラン（月額500円・税込）に申し込むか、ゲーム・雑談・コンプリートプラン、絆サイトの対象アカウントで連携してください。\n" +
                        "テスター用シリアルは設定の「シリアルコード入力」から登録できます。\n\n" +
                        "料金・申込ページをブラウザーで開きますか？",
                        "CYLAVIK 配信接続", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        Open(BillingPage);
                    return false;
                }
                // Receives the token that passed the check, before listening starts.
                if (grant != null) grant(access);
                // Hands ReaderLease the listener, a recheck that repeats MayConnect with a fresh
                // entitlement request, the stop callback, and a four-minute delay.
                await ReaderLease.Run(cancel, listen, async delegate(CancellationToken t) { return MayConnect(await Check(access, t), youtube); }, stop, delegate(CancellationToken t) { return Task.Delay(TimeSpan.FromMinutes(4), t); });
                return true;
            }
            catch (OperationCanceledException)
            {
                // Reached without our tokens cancelled when the HttpClient timeout fires, since
                // that surfaces as an OperationCanceledException; only then is the timeout notice
                // shown.
                if (!account.IsCancellationRequested) notify("H3LIVEの確認がタイムアウトしました。接続をやり直してください。");
            }
            catch (Exception x)
            {
                // Stays silent when the window is gone or the connection was cancelled on purpose.
                if (owner.IsDisposed || account.IsCancellationRequested) return false;
                notify(x is ReaderAccessError ? x.Message : "配信接続を確認できませんでした。通信状態を確認してもう一度お試しください。");
            }
            finally { account.Dispose(); }
            return false;
        }

        private static bool MayConnect(Reply reply, bool youtube)
        {
            // 401 and 403 always mean no access, whether or not the body has a flag.
            if (reply.Status == 401 || reply.Status == 403) return false;
            if (youtube && reply.Status == 200)
            {
                object y;
                return reply.Data.TryGetValue("can_connect_youtube", out y) && y is bool && (bool)y;
            }
            // For normal access, anything other than 200 with a boolean can_connect counts as an
            // unreadable reply, not a refusal.
            if (reply.Status != 200 || !reply.Data.ContainsKey("can_connect") || !(reply.Data["can_connect"] is bool))
                throw new ReaderAccessError("H3LIVEの利用権を確認できませんでした。時間をおいてお試しください。");
            return (bool)reply.Data["can_connect"];
        }

        private static Task<Reply> Check(string token, CancellationToken cancel) { return Request("entitlement", HttpMethod.Get, null, token, cancel); }
        /// <summary>
        /// Accepts exactly 43 characters from A–Z, a–z, 0–9, underscore and hyphen. The \A and \z
        /// anchors also reject a trailing newline.
        /// </summary>
        private static bool ValidToken(string token) { return token != null && Regex.IsMatch(token, @"\A[A-Za-z0-9_-]{43}\z"); }

        // 匿名端末のデバイスコード（使い捨て）。device/start で受ける。
        private sealed class DevicePairing
        {
            /// <summary>
            /// Sent back on every device/token poll; it is never shown to the user.
            /// </summary>
            internal string Device;
            /// <summary>
            /// The short code the user compares in the browser.
            /// </summary>
            internal string Code;
            internal int Interval;
            internal int Expiry;
            /// <summary>
            /// Starts when the pairing is created, so time spent in the confirmation dialog counts
            /// against Expiry.
            /// </summary>
            internal readonly Stopwatch Clock = Stopwatch.StartNew();
        }

        // StartPairing はサーバー通信のみを行う（ロック・メッセージボックス無し）。
        private static async Task<DevicePairing> StartPairing(CancellationToken cancel)
        {
            Reply start = await Request("device/start", HttpMethod.Post, "{}", null, cancel);
            // Text returns an empty string for missing or non-string fields, so the regex checks
            // below never see null.
            string device = start.Text("device_code");
            string code = start.Text("user_code");
            string complete = start.Text("verification_uri_complete");
            // The completion URL must equal DevicePage plus the code exactly, so the page opened
            // in the browser always matches the code shown to the user.
            if (start.Status != 200 || !ValidToken(device) || !Regex.IsMatch(code, @"\A[A-Z]{4}-[A-Z]{4}\z") ||
                complete != DevicePage + code)
                throw new ReaderAccessError("端末連携を開始できませんでした。時間をおいてお試しください。");
            // Values outside 5–30 seconds or 1–600 seconds make Number throw, so an odd reply
            // aborts the pairing instead of polling too fast or too long.
            int interval = start.Number("interval", 5, 30);
            int expires = start.Number("expires_in", 1, 600);
            return new DevicePairing { Device = device, Code = code, Interval = interval, Expiry = expires };
        }

        // ブラウザで認可して受け取ったアクセストークンを保存して返す（キャンセル → null）。
        private static async Task<string> Activate(Form owner, Action<string> notify, CancellationToken cancel)
        {
            DevicePairing pairing = await StartPairing(cancel);
            if (MessageBox.Show(owner, "H3LIVEのログイン画面をブラウザーで開きます。\n" +
                "画面に表示されるコードが " + pairing.Code + " と同じことを確認してください。",
                "この端末を連携", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return null;
            // Checked after the modal dialog, which may stay open while cancellation happens.
            cancel.ThrowIfCancellationRequested();
            Open(DevicePage + pairing.Code);
            notify("ブラウザーで連携を確認してください　" + pairing.Code);
            string access = await PollPairing(pairing, cancel);
            // Saved only here, so a denied or expired pairing never overwrites an existing token.
            if (access != null) WriteToken(access);
            return access;
        }

        // 端末コードの認可確認を待ち、アクセストークンを返す（拒否 → null）。
        private static async Task<string> PollPairing(DevicePairing pairing, CancellationToken cancel)
        {
            int interval = pairing.Interval;
            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "device_code", pairing.Device } });
            // Waits before each poll, including the first. Expiry is checked again after the
            // delay, so no request is sent once the pairing has expired.
            while (pairing.Clock.Elapsed < TimeSpan.FromSeconds(pairing.Expiry))
            {
                await Task.Delay(interval * 1000, cancel);
                if (pairing.Clock.Elapsed >= TimeSpan.FromSeconds(pairing.Expiry)) break;
                Reply result = await Request("device/token", HttpMethod.Post, body, null, cancel);
                string access = result.Text("access_token");
                if (result.Status == 200 && result.Text("token_type") == "Bearer" && ValidToken(access))
                {
                    cancel.ThrowIfCancellationRequested(); return access;
                }
                if (result.Status == 400 && result.Text("error") == "authorization_pending") continue;
                if ((result.Status == 400 || result.Status == 429) && result.Text("error") == "slow_down")
                {
                    // Example: starting at 5 seconds, repeated slow_down replies give 10, 15 and
                    // so on, never more than 60.
                    interval = Math.Min(60, interval + 5); continue;
                }
                if (result.Text("error") == "access_denied") return null;
                // Any other reply, such as expired_token or an unreadable body, ends polling and
                // falls through to the expiry error.
                break;
            }
            throw new ReaderAccessError("端末連携の期限が切れたか、確認が中断されました。もう一度お試しください。");
        }

        internal static async Task<string> RegisterSerial(Func<string, Task> showRegistration, CancellationToken cancel)
        {
            // Does not wait for the lock: if a login or sign-out holds it, this fails at once with
            // a message.
            if (!await LoginLock.WaitAsync(0, cancel)) throw new ReaderAccessError("端末連携が進行中です。完了してから、もう一度お試しください。");
            try
            {
                // Read before pairing, so the old token can be released on the server once the new
                // one is stored.
                string previous = ReadToken();
                DevicePairing pairing = await StartPairing(cancel);
                await showRegistration(pairing.Code);
                string access = await PollPairing(pairing, cancel);
                if (access == null) throw new ReaderAccessError("このPCの連携をキャンセルしました。");
                ExceptionDispatchInfo failure = null;
                // If cancellation or the file write fails, the new token is never used, so it is
                // logged out on the server before the original exception is rethrown with its
                // stack trace.
                try { cancel.ThrowIfCancellationRequested(); WriteToken(access); }
                catch (Exception x) { failure = ExceptionDispatchInfo.Capture(x); }
                if (failure != null)
                {
                    await ReleaseUnusedToken(access);
                    failure.Throw();
                }
                // Running connections still use the old account's token, so they are cancelled
                // before that token is logged out.
                if (previous != null && previous != access)
                {
                    CancelAccountConnections();
                    if (!await ReleaseUnusedToken(previous)) return "登録と端末連携が完了しました。以前の端末連携の解除はサーバーで確認できませんでした。";
                }
                return "シリアル登録とこのPCの連携が完了しました。配信読み上げを利用できます。";
            }
            finally { LoginLock.Release(); }
        }

        /// <summary>
        /// Uses CancellationToken.None, so the release runs even after the caller cancelled. A 401
        /// also counts as released, since the token is already invalid. Request errors, including a
        /// 404 turned into ReaderAccessError, give false instead of throwing.
        /// </summary>
        private static async Task<bool> ReleaseUnusedToken(string token)
        {
            try
            {
                Reply result = await Request("device/logout", HttpMethod.Post, "{}", token, CancellationToken.None);
                return result.Status == 204 || result.Status == 401;
            }
            catch (HttpRequestException) { return false; }
            catch (OperationCanceledException) { return false; }
            catch (ReaderAccessError) { return false; }
        }

        private static void Open(string url)
        { Process.Start(Browser(url)); }

        /// <summary>
        /// Mono cannot shell-execute an address, so there the desktop's opener gets it.
        /// </summary>
        internal static ProcessStartInfo Browser(string url)
        { return Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("xdg-open", url) { UseShellExecute = false } : new ProcessStartInfo(url) { UseShellExecute = true }; }

        private sealed class Reply
        {
            internal int Status;
            internal Dictionary<string, object> Data;
            internal string Text(string key)
            { object value; return Data.TryGetValue(key, out value) ? value as string ?? "" : ""; }
            internal int Number(string key, int min, int max)
            { object value; if (Data.TryGetValue(key, out value) && value is int && (int)value >= min && (int)value <= max) return (int)value; throw new ReaderAccessError("端末連携の応答を確認できませんでした。"); }
        }

        /// <summary>
        /// async void, so SignOut failures are caught here and shown in a message box; none reach
        /// the caller.
        /// </summary>
        internal static async void ShowAccountOptions(Form owner)
        {
            using (Form form = new Form())
            {
                form.Text = "プラン・端末管理";
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = false; form.MaximizeBox = false;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.ClientSize = new Size(365, 112); form.AutoScaleMode = AutoScaleMode.Font;
                Button close = new Button { Text = "閉じる", DialogResult = DialogResult.Cancel, Location = new Point(262, 71), Size = new Size(88, 28) };
                form.Controls.Add(close); form.CancelButton = close;
                bool disconnect = false;
                if (BillingActive)
                {
                    LinkLabel plan = new LinkLabel { Text = "配信接続プラン（月額500円・税込）の申込・管理", AutoSize = true, Location = new Point(14, 14) };
                    plan.LinkClicked += delegate { Open(BillingPage); };
                    form.Controls.Add(plan);
                }
                // The unlink link appears only when a token file exists.
                if (BillingActive && File.Exists(Vault))
                {
                    LinkLabel disconnectLink = new LinkLabel { Text = "この端末の連携を解除", AutoSize = true, Location = new Point(14, 41) };
                    disconnectLink.LinkClicked += delegate
                    {
                        if (MessageBox.Show(form, "この端末の配信接続を終了してアカウント連携を解除しますか？", "CYLAVIK", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            disconnect = true; form.Close();
                        }
                    };
                    form.Controls.Add(disconnectLink);
                }
                form.Shown += delegate { close.Focus(); };
                form.ShowDialog(owner);
                // Sign-out runs after the dialog has closed, so the confirmation box and any error
                // box are owned by the main window.
                if (!disconnect) return;
                try { await SignOut(); }
                catch (ReaderAccessError x) { MessageBox.Show(owner, x.Message, "CYLAVIK"); }
                catch { MessageBox.Show(owner, "この端末の連携解除を確認できませんでした。", "CYLAVIK"); }
            }
        }

        /// <summary>
        /// Returns null for a missing file, a file that fails to decrypt for this user, or content
        /// that is not a 43-character token.
        /// </summary>
        private static string ReadToken()
        {
            if (!File.Exists(Vault)) return null;
            try
            {
                string token = Encoding.ASCII.GetString(
                    ProtectedData.Unprotect(File.ReadAllBytes(Vault), null, DataProtectionScope.CurrentUser));
                return ValidToken(token) ? token : null;
            }
            catch (CryptographicException) { return null; }
        }

        private static void WriteToken(string token)
        {
            string folder = Path.GetDirectoryName(Vault), file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllBytes(file, ProtectedData.Protect(Encoding.ASCII.GetBytes(token), null, DataProtectionScope.CurrentUser));
                if (File.Exists(Vault)) File.Replace(file, Vault, null);
                else File.Move(file, Vault);
            }
            finally { if (File.Exists(file)) File.Delete(file); }
        }

        private static void CancelAccountConnections()
        {
            // The new source is installed before the old one is cancelled, so a Run starting
            // during the swap links to the live source, not a cancelled one.
            CancellationTokenSource oldLife = accountLife;
            accountLife = new CancellationTokenSource();
            oldLife.Cancel(); oldLife.Dispose();
        }

        private static async Task SignOut()
        {
            // Done before waiting for the lock, so a Run holding the lock or listening is
            // cancelled and cannot keep the sign-out waiting.
            CancelAccountConnections();
            await LoginLock.WaitAsync();
            try
            {
                string token = ReadToken();
                // The local token is deleted before contacting the server, so the PC is unlinked
                // locally even if the server call fails.
                if (File.Exists(Vault)) File.Delete(Vault);
                if (token == null) return;
                try
                {
                    Reply result = await Request("device/logout", HttpMethod.Post, "{}", token, CancellationToken.None);
                    if (result.Status == 204 || result.Status == 401) return;
                }
                catch (HttpRequestException)
                {
                }
                catch (OperationCanceledException)
                {
                }
                // Reached when the server answer was neither 204 nor 401, or the request failed or
                // timed out; it reports that only the local removal is confirmed.
                throw new ReaderAccessError("この端末の連携情報を削除しました。サーバー側での解除は確認できませんでした。");
            }
            finally { LoginLock.Release(); }
        }

        private static async Task<Reply> Request(string path, HttpMethod method, string body, string bearer, CancellationToken cancel)
        {
            using (HttpRequestMessage message = new HttpRequestMessage(method, Host + "/api/comment-reader/" + path))
            {
                if (bearer != null) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
                if (body != null) message.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(message, cancel))
                {
                    // A 404 means the host has no device-linking API, so it throws instead of
                    // returning a reply.
                    if (response.StatusCode == HttpStatusCode.NotFound) throw new ReaderAccessError("この接続先ではH3LIVEの端末連携を利用できません。");
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    // Only non-204 JSON responses are parsed; any other body leaves Data empty, so
                    // Text returns empty strings and Number throws.
                    if (response.StatusCode != HttpStatusCode.NoContent &&
                        response.Content.Headers.ContentType != null &&
                        string.Equals(response.Content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        // The 16 KB limit matches MaxResponseContentBufferSize on the shared
                        // client.
                        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
                        string text = await response.Content.ReadAsStringAsync();
                        Dictionary<string, object> payload = serializer.Deserialize<Dictionary<string, object>>(text);
                        if (payload != null) data = payload;
                    }
                    return new Reply { Status = (int)response.StatusCode, Data = data };
                }
            }
        }
    }
}
