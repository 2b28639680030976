/*
 * Runs a speech-synthesis worker as a long-lived Python child process and exchanges one framed
 * request at a time with it over standard input and output. FindRuntime picks an installed
 * runtime. Start unpacks the embedded scripts into a private temporary folder and launches the
 * worker there, reusing it while it stays alive. Request serializes callers with a semaphore, and
 * Exchange writes one JSON line, then reads typed, length-prefixed frames until an end or error
 * frame. Any break in the protocol, a timeout or a cancellation kills the child, so the next
 * request starts a fresh one; Dispose kills it for good and deletes the unpacked scripts.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;

namespace CylaVik.Reader
{
    // Thin adapter to the embedded voice-lab worker. The worker scripts are
    // unpacked from resources into a temporary folder and run with the
    // installed runtime's Python.
    internal sealed class Lab : IDisposable
    {
        internal static readonly string[] Scripts = { "worker.py", "live_graph.py", "generation.py", "lab_reader.py", "reader_stream.py", "prompt_store.py" };

        internal static string FindRuntime()
        {
            // A registered location counts only if it is an absolute path inside the per-user
            // Programs folder; otherwise that candidate is null and only the fixed fallback folder
            // is tried.
            string registered = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\CylaVik\VoiceStudio", "Location", null) as string;
            // The trailing separator makes the prefix test match whole folder names, so a sibling
            // folder whose name merely starts with "Programs" is rejected.
            string programs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") + Path.DirectorySeparatorChar;
            string migrated = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"tiktok-suika-overlay\optional-modules\voice-lab\runtime");
            foreach (string candidate in new[] {
                registered != null && Path.IsPathRooted(registered)
                    && Path.GetFullPath(registered).StartsWith(programs, StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(registered, @"resources\studio-runtime") : null,
                migrated })
            {
                // A candidate is returned only when both the Python interpreter and the model
                // weights file exist, so a partly installed runtime is skipped; null means none
                // qualified.
                if (candidate != null
                    && File.Exists(Path.Combine(candidate, @"cpython\python\python.exe"))
                    && File.Exists(Path.Combine(candidate, @"qwen3-tts-0.6b\model.safetensors")))
                return candidate;
            }
            return null;
        }

        private readonly string runtime;
        private readonly object gate = new object();
        /// <summary>
        /// Allows one exchange at a time, because request and response frames share a single pair
        /// of pipes with the child.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);

        private readonly string device;
        private readonly string cacheDir;
        private Process child;
        /// <summary>
        /// Created once per instance, reused by every restart of the child, and removed in Dispose.
        /// </summary>
        private string staging;
        private bool disposed;

        internal Lab(string root, string device = "auto", string cacheDir = null)
        {
            runtime = root;
            // Only "auto" and "cpu" are accepted, because the value is pasted unquoted into the
            // worker's command line.
            if (device != "auto" && device != "cpu") throw new ArgumentException();
            this.device = device;
            this.cacheDir = cacheDir;
        }

        // Splits text into chunks of at most 180 characters. Prefer sentence,
        // pause, space, then hard boundaries.
        internal static string[] Phrases(string text)
        {
            var output = new List<string>();
            while (text.Length > 180)
            {
                // The search covers indices 0 to 179, and the +1 cuts just after the mark; for a
                // 250-character text with '。' at index 99, the first chunk is 100 characters and
                // the 150 left are emitted whole. A miss yields -1, so at becomes 0.
                int at = text.LastIndexOfAny(new[] { '。', '！', '？', '!', '?', '\n' }, 179, 180) + 1;
                if (at == 0) at = text.LastIndexOfAny(new[] { '、', ' ', '　' }, 179, 180) + 1;
                if (at == 0) at = Json.Limit(text, 180).Length;
                output.Add(text.Substring(0, at));
                // Each cut ends at or after a found boundary, so the text shrinks on every pass
                // until 180 characters or fewer remain.
                text = text.Substring(at);
            }
            if (text.Length > 0) output.Add(text);
            return output.ToArray();
        }

        // The child stays alive across turns so the model loads once and
        // later turns skip startup entirely.
        private Process Start()
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(Lab));
                if (child != null && !child.HasExited) return child;
                // A child that has exited is released here, and a new one is started below.
                if (child != null) child.Dispose();
                child = null;
                string runtimeRoot = runtime ?? FindRuntime();
                if (runtimeRoot == null) throw new InvalidOperationException("音声ラボの読み上げ環境または録音・制作版1.1.1以降を先に導入してください。");
                if (staging == null)
                {
                    // A random folder name keeps concurrent instances apart; FileMode.CreateNew
                    // below throws rather than overwrite an existing file.
                    staging = Path.Combine(Path.GetTempPath(), "h3-reader-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(staging);
                    foreach (string script in Scripts)
                        using (Stream source = System.Reflection.Assembly.GetExecutingAssembly()
                            .GetManifestResourceStream("lab." + script))
                        using (FileStream dest = new FileStream(Path.Combine(staging, script),
                            FileMode.CreateNew))
                            source.CopyTo(dest);
                }

                string python = Path.Combine(runtimeRoot, @"cpython\python\python.exe");
                string model = Path.Combine(runtimeRoot, "qwen3-tts-0.6b");
                // -I runs Python isolated from user site packages and environment settings, -B
                // skips writing bytecode files, -u unbuffers the pipes, and -X utf8 forces UTF-8
                // I/O to match StandardOutputEncoding.
                var info = new ProcessStartInfo(python,
                    "-I -B -u -X utf8 \"" + Path.Combine(staging, "reader_stream.py") +
                    "\" --device " + device + " --model \"" + model + "\"" +
                    (cacheDir == null ? "" : " --prompt-cache \"" + cacheDir + "\""));
                info.CreateNoWindow = true;
                info.UseShellExecute = false;
                info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
                info.WorkingDirectory = staging;
                info.StandardOutputEncoding = Encoding.UTF8;
                info.EnvironmentVariables["OMP_NUM_THREADS"] = "2";
                info.EnvironmentVariables["TOKENIZERS_PARALLELISM"] = "false";
                child = Process.Start(info);
                // Reading stderr asynchronously keeps a full error pipe from stalling the worker;
                // stdout is read synchronously by Exchange.
                child.BeginErrorReadLine();
                return child;
            }
        }

        internal Task<byte[]> Generate(string text, Voice v, CancellationToken token) =>
            Request(text, v, "legacy", false, null, token);

        internal async Task<byte[]> Request(string text, Voice v, string mode, bool prepare,
            Action<byte[]> pcm, CancellationToken token, string scope = "")
        {
            // the worker exchange is not thread-safe; a newer request queues
            // behind the active one
            await serial.WaitAsync(token).ConfigureAwait(false);
            try { return await Exchange(text, v, mode, prepare, pcm, token, scope).ConfigureAwait(false); }
            finally { serial.Release(); }
        }

        internal string LastRoute { get; private set; }
        internal bool Running
        {
            get
            {
                lock (gate)
                    return child != null && !child.HasExited;
            }
        }
        internal int ElapsedMs { get; private set; }
        internal string Device { get; private set; }

        private async Task<byte[]> Exchange(string text, Voice v, string mode, bool prepare,
            Action<byte[]> pcm, CancellationToken token, string scope)
        {
            token.ThrowIfCancellationRequested();
            var proc = Start();
            string id = Guid.NewGuid().ToString("N");
            // deadline even while the child remains connected but stops responding
            using (var overall = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                overall.CancelAfter(TimeSpan.FromMinutes(3));
                // Killing the child at the deadline makes a blocked read return.
                using (overall.Token.Register(() =>
                {
                    lock (gate)
                    {
                        // The identity check stops a deadline or cancellation from an older
                        // exchange from killing a child restarted since then. Because overall is
                        // linked to token, a caller's cancellation also kills the child.
                        if (ReferenceEquals(child, proc)) Kill();
                    }
                }))
                try
                {
                    // One request is one UTF-8 JSON line; the worker echoes the id in its first
                    // frame.
                    byte[] outgoing = Encoding.UTF8.GetBytes(Json.Codec().Serialize(new
                    {
                        id, text, voiceId = v.Id, refAudio = v.Reference, refText = v.Transcript,
                        sampleSha256 = v.Hash, mode, prepare, pitch = v.Pitch, speed = v.Speed, readingScope = scope
                    }) + "\n");
                    Stream stdin = proc.StandardInput.BaseStream;
                    await stdin.WriteAsync(outgoing, 0, outgoing.Length, overall.Token).ConfigureAwait(false);
                    await stdin.FlushAsync(overall.Token).ConfigureAwait(false);
                    Stream stdout = proc.StandardOutput.BaseStream;
                    bool accepted = false; byte[] wav = null; int total = 0;
                    for (;;)
                    {
                        // Each frame is a one-byte type, a 32-bit length in machine byte order,
                        // then that many body bytes. Read blocks synchronously and only returns
                        // early when killing the child closes the pipe.
                        byte[] header = Read(stdout, 5);
                        char type = (char)header[0];
                        int n = BitConverter.ToInt32(header, 1);
                        // Every frame is capped at 6,000,000 bytes, non-audio frames at 4096, and
                        // the first frame must be 'I', so a corrupt header cannot force a huge
                        // allocation.
                        if (n < 0 || n > 6000000 || (!accepted && type != 'I') ||
                            (type != 'W' && type != 'P' && n > 4096)) throw new InvalidDataException();
                        byte[] body = Read(stdout, n);
                        overall.Token.ThrowIfCancellationRequested();
                        // The acknowledgement must carry this request's id; a mismatched 'I' frame
                        // falls through the chain below to InvalidDataException. It is not audio,
                        // so it is left out of total.
                        if (type == 'I' && !accepted && Encoding.ASCII.GetString(body) == id)
                        { accepted = true; continue; }
                        else if (type == 'X') throw new RequestFailure("音声ラボ: " + Encoding.UTF8.GetString(body));
                        else if (type == 'E')
                        {
                            // The end frame reports the route, device and elapsed time of the
                            // finished request; these properties keep their values until the next
                            // end frame.
                            var r = Json.Map(Json.Codec().DeserializeObject(Encoding.UTF8.GetString(body)));
                            LastRoute = Json.Text(Json.Get(r, "route"));
                            Device = Json.Text(Json.Get(r, "device"));
                            ElapsedMs = Convert.ToInt32(Json.Get(r, "elapsedMs"));
                            if (!prepare && total == 0) throw new InvalidDataException();
                            return wav;
                        }
                        else if (prepare || n == 0 || wav != null || total + n > 6000000) throw new InvalidDataException();
                        else if (type == 'P' && pcm != null && (n & 1) == 0) pcm(body);
                        else if (type == 'W' && total == 0) wav = body;
                        else throw new InvalidDataException();
                        total += n;
                    }
                }
                catch (RequestFailure) { token.ThrowIfCancellationRequested(); throw; }
                catch
                {
                    // Any failure, cancellation or deadline leaves the stream position unknown,
                    // and the loop can see a cancellation before the registration above has
                    // killed the child, so the child is dropped here without waiting for it to
                    // exit and the next request starts a new one.
                    Stop();
                    // Caller cancellation takes precedence and surfaces as
                    // OperationCanceledException.
                    token.ThrowIfCancellationRequested();
                    // the 3-minute deadline fired, not the caller's token
                    if (overall.IsCancellationRequested)
                        throw new TimeoutException("音声ラボの生成がタイムアウトしました。");
                    throw;
                }
            }
        }

        // Kills and releases the child without waiting for it to exit.
        private void Kill()
        {
            // Callers hold gate. Clearing the field first makes Running report false and lets
            // Start launch a replacement.
            Process old = child;
            child = null;
            if (old != null)
            {
                // The process may exit between the check and Kill, which throws
                // InvalidOperationException; it is ignored.
                try { if (!old.HasExited) old.Kill(); }
                catch (InvalidOperationException) { }
                finally { old.Dispose(); }
            }
        }

        private static byte[] Read(Stream src, int n)
        {
            byte[] buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = src.Read(buf, got, n - got);
                // A zero-byte read means the child closed its output, usually because it was
                // killed or crashed.
                if (r == 0) throw new EndOfStreamException();
                got += r;
            }
            return buf;
        }

        private sealed class RequestFailure : Exception
        {
            internal RequestFailure(string message) : base(message) { }
        }

        internal void Stop()
        {
            lock (gate)
                Kill();
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Setting this under the lock makes every later Start throw
                // ObjectDisposedException.
                disposed = true;
                Kill();
                if (staging != null)
                {
                    foreach (string script in Scripts)
                        File.Delete(Path.Combine(staging, script));
                    // The folder is removed only when empty; an IOException leaves it in place.
                    try { Directory.Delete(staging); } catch (IOException) { }
                }
            }
        }
    }
}
