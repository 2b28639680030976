/*
 * The program's self-update. ReaderRelease reads the published feed and downloads with a size
 * bound. ReaderSwap picks a patch by the running exe's SHA-256, checks the download against the
 * feed, unpacks it into a staging folder "_reader-update-*" beside the program (a patch is
 * completed from the current install) and starts this exe again in update mode. Update mode waits
 * for the old process, moves the replaced files into a backup folder "_reader-backup-*", moves the
 * staged files into place and starts the new version, which then deletes the backup. Any failure
 * moves the backup back so the old version stays runnable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CylaVik.Reader {
    /// <summary>
    /// One entry of the feed's "patches": a zip holding only the files changed since the build
    /// whose exe has the SHA-256 <see cref="From"/>.
    /// </summary>
    internal sealed class ReaderPatch {
        internal readonly string From, Sha256;
        internal readonly Uri Url;
        internal readonly int Size;
        internal ReaderPatch(string from, Uri url, int size, string sha256) { From = from; Url = url; Size = size; Sha256 = sha256; }
    }

    /// <summary>
    /// The published release. Feed format (UTF-8 JSON, unknown keys ignored):
    /// <code>{ "version": "1.2.0", "package": "https://…/full.zip", "size": 123456, "sha256": "64 hex",
    ///   "patches": [ { "from": "64 hex: SHA-256 of the exe it applies to", "url": "https://…/p.zip",
    ///                  "size": 2345, "sha256": "64 hex" } ] }</code>
    /// "patches" may be missing. A patch url may be relative to "package". Urls must be https, or
    /// http to a loopback host; sizes are 1 to <see cref="MaxSize"/> bytes.
    /// </summary>
    internal sealed class ReaderRelease {
        /// <summary>
        /// Largest package or patch accepted; downloads are held in memory.
        /// </summary>
        private const int MaxSize = 128 << 20;
        internal readonly Version Version;
        internal readonly Uri Package;
        internal readonly int ZipSize;
        internal readonly string Sha256;
        private readonly List<ReaderPatch> patches;

        private ReaderRelease(Version version, Uri package, int size, string sha256, List<ReaderPatch> list) {
            Version = version; Package = package; ZipSize = size; Sha256 = sha256; patches = list;
        }

        /// <summary>
        /// Redirects are not followed, so every download comes from the address in the feed.
        /// </summary>
        internal static HttpClient Client() {
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90), MaxResponseContentBufferSize = MaxSize };
        }

        /// <summary>
        /// Returns the body of a successful response, throwing once it exceeds <paramref name="limit"/>
        /// bytes. Cancelling the token disposes the response, which ends a stalled read.
        /// </summary>
        internal static async Task<byte[]> Fetch(HttpClient client, Uri uri, int limit, CancellationToken token) {
            if (!Allowed(uri) || limit <= 0) throw new ArgumentException("更新の取得先が不正です。");
            using (HttpResponseMessage response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
            using (token.Register(response.Dispose)) {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                if (length > limit) throw new InvalidDataException("更新データが大きすぎます。");
                using (Stream body = await response.Content.ReadAsStreamAsync())
                using (MemoryStream copy = new MemoryStream()) {
                    byte[] buffer = new byte[81920];
                    int n;
                    try {
                        while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
                            if (copy.Length + n > limit) throw new InvalidDataException("更新データが大きすぎます。");
                            copy.Write(buffer, 0, n);
                        }
                    } catch (Exception) when (token.IsCancellationRequested) { }
                    token.ThrowIfCancellationRequested();
                    return copy.ToArray();
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException for anything that does not match the documented format.
        /// The version is padded to four parts so it compares equal to a file version.
        /// </summary>
        internal static ReaderRelease Parse(string json) {
            var feed = new JavaScriptSerializer { MaxJsonLength = 65536 }.DeserializeObject(json) as Dictionary<string, object>;
            Require(feed != null);
            Version v;
            Require(Version.TryParse(Text(feed, "version"), out v));
            v = new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
            Uri package = Address(null, Text(feed, "package"));
            var list = new List<ReaderPatch>();
            object raw;
            if (feed.TryGetValue("patches", out raw)) {
                Require(raw is IEnumerable && !(raw is string) && !(raw is IDictionary));
                foreach (object item in (IEnumerable)raw) {
                    var p = item as Dictionary<string, object>;
                    Require(p != null);
                    list.Add(new ReaderPatch(Hex(p, "from"), Address(package, Text(p, "url")), Size(p), Hex(p, "sha256")));
                }
            }
            return new ReaderRelease(v, package, Size(feed), Hex(feed, "sha256"), list);
        }

        /// <summary>
        /// The file version of an executable, four parts, e.g. 1.2.0.0.
        /// </summary>
        internal static Version FileVersionOf(string path) {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        /// <summary>
        /// The patch made for the build <paramref name="exeSha256"/> (see ReaderSwap.Probe), or null
        /// when only the full package fits.
        /// </summary>
        internal ReaderPatch Choose(string exeSha256) {
            return patches.FirstOrDefault(p => string.Equals(p.From, exeSha256, StringComparison.OrdinalIgnoreCase));
        }

        internal Uri PatchUrl(ReaderPatch patch) {
            if (!patches.Contains(patch)) throw new ArgumentException("この版の差分ではありません。");
            return patch.Url;
        }

        internal static bool Allowed(Uri u) {
            return u != null && u.IsAbsoluteUri && string.IsNullOrEmpty(u.UserInfo)
                && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
        }
        private static void Require(bool ok) { if (!ok) throw new InvalidDataException("更新情報の形式が正しくありません。"); }
        private static string Text(Dictionary<string, object> map, string key) {
            object v; Require(map.TryGetValue(key, out v) && v is string && ((string)v).Length > 0);
            return (string)v;
        }
        private static string Hex(Dictionary<string, object> map, string key) {
            string v = Text(map, key).ToLowerInvariant();
            Require(v.Length == 64 && v.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')));
            return v;
        }
        private static int Size(Dictionary<string, object> map) {
            object v; Require(map.TryGetValue("size", out v) && (v is int || v is long));
            long n = Convert.ToInt64(v);
            Require(n > 0 && n <= MaxSize);
            return (int)n;
        }
        private static Uri Address(Uri relativeTo, string text) {
            Uri u;
            Require(relativeTo == null ? Uri.TryCreate(text, UriKind.Absolute, out u) : Uri.TryCreate(relativeTo, text, out u));
            Require(Allowed(u));
            return u;
        }
    }

    internal static class ReaderSwap {
        private const string Staging = "_reader-update-", Backup = "_reader-backup-";

        /// <summary>
        /// The running build, as the lowercase hex SHA-256 of its exe (what a patch's "from" names).
        /// </summary>
        internal static string Probe(string exePath) {
            using (FileStream s = File.OpenRead(exePath)) return Sha(s);
        }

        /// <summary>
        /// Checks size and SHA-256 against the feed, unpacks into a new staging folder beside the
        /// program, fills in unchanged files for a patch and requires the staged exe to carry the
        /// release version. Returns the folder; on failure it is deleted and the error rethrown.
        /// </summary>
        internal static string Verify(byte[] zip, ReaderRelease release, ReaderPatch patch) {
            using (MemoryStream s = new MemoryStream(zip))
                if (zip.Length != (patch == null ? release.ZipSize : patch.Size) || Sha(s) != (patch == null ? release.Sha256 : patch.Sha256))
                    throw new InvalidDataException("取得した更新データが公開情報と一致しません。");
            string exe = System.Windows.Forms.Application.ExecutablePath, home = Folder(exe);
            string dir = Path.Combine(home, Staging + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try {
                using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        string name = entry.FullName.Replace('\\', '/'), to = Path.GetFullPath(Path.Combine(dir, name));
                        if (!to.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("更新データに不正なパスがあります。");
                        Directory.CreateDirectory(name.EndsWith("/") ? to : Path.GetDirectoryName(to));
                        if (!name.EndsWith("/")) entry.ExtractToFile(to, false);
                    }
                if (patch != null)
                    foreach (string rel in Files(home)) {
                        string to = Path.Combine(dir, rel);
                        if (File.Exists(to)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(Path.Combine(home, rel), to);
                    }
                string staged = Path.Combine(dir, Path.GetFileName(exe));
                if (!File.Exists(staged) || ReaderRelease.FileVersionOf(staged) != release.Version)
                    throw new InvalidDataException("更新データの版が公開情報と一致しません。");
                return dir;
            } catch {
                Clean(dir);
                throw;
            }
        }

        /// <summary>
        /// Starts this exe as the updater for <paramref name="dir"/>; nothing is copied yet. The
        /// caller must exit next, since the updater waits for this process.
        /// </summary>
        internal static bool Start(string dir, string target) {
            if (Inside(Folder(target), dir, Staging) == null || !Directory.Exists(dir)) return false;
            int pid;
            using (Process self = Process.GetCurrentProcess()) pid = self.Id;
            using (Process p = Launch(target, "--apply-reader-update " + Quote(Path.GetFullPath(dir)) + " " + Quote(target) + " " + pid))
                return p != null;
        }

        /// <summary>
        /// Update mode: args are --apply-reader-update &lt;staged dir&gt; &lt;target exe&gt; &lt;pid&gt;.
        /// Returns 0 once the new version is started, 1 when the swap failed (and was undone),
        /// 2 for bad arguments, 3 when the old process did not exit.
        /// </summary>
        internal static int Run(string[] args, Action<string> show) {
            int pid = 0;
            string target = args.Length == 4 && int.TryParse(args[3], out pid) && File.Exists(args[2]) ? Path.GetFullPath(args[2]) : null;
            string home = target == null ? null : Folder(target), staged = home == null ? null : Inside(home, args[1], Staging);
            if (staged == null || !File.Exists(Path.Combine(staged, Path.GetFileName(target)))) {
                show("更新の指定が正しくありません。");
                return 2;
            }
            // Polled, because Mono's WaitForExit returns at once for a process it did not start.
            for (DateTime until = DateTime.UtcNow.AddSeconds(30); !Exited(pid); Thread.Sleep(200))
                if (DateTime.UtcNow > until) {
                    show("コメントリーダーが終了しないため、更新を中止しました。");
                    Clean(staged);
                    return 3;
                }
            string backupName = Backup + Guid.NewGuid().ToString("N"), backup = Path.Combine(home, backupName);
            var saved = new List<string>();
            var placed = new List<string>();
            try {
                foreach (string rel in Files(staged)) {
                    string dest = Path.Combine(home, rel), keep = Path.Combine(backup, rel);
                    if (File.Exists(dest)) {
                        Directory.CreateDirectory(Path.GetDirectoryName(keep));
                        File.Move(dest, keep);
                        saved.Add(rel);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Move(Path.Combine(staged, rel), dest);
                    placed.Add(rel);
                }
                using (Process p = Launch(target, "--reader-updated " + Quote(backupName)))
                    if (p == null) throw new IOException("新しい版を起動できませんでした。");
            } catch (Exception ex) {
                bool restored = true;
                foreach (string rel in placed) restored &= Try(() => File.Delete(Path.Combine(home, rel)));
                foreach (string rel in saved) restored &= Try(() => File.Move(Path.Combine(backup, rel), Path.Combine(home, rel)));
                Clean(staged);
                if (restored) Clean(backup);
                show(restored ? "更新を適用できなかったため、元の版に戻しました。\n" + ex.Message
                    : "更新を適用できず、元の版にも戻せませんでした。次のフォルダーから手動で戻してください。\n" + backup + "\n" + ex.Message);
                return 1;
            }
            Clean(staged);
            return 0;
        }

        /// <summary>
        /// Called by the new version once its window is shown: deletes the backup folder named by
        /// <paramref name="arg"/>, which must be a backup folder directly in the program folder.
        /// </summary>
        internal static void Acknowledge(string arg) {
            string dir = Inside(AppDomain.CurrentDomain.BaseDirectory, arg, Backup);
            if (dir != null) Clean(dir);
        }

        /// <summary>
        /// Deletes staging and backup folders in <paramref name="baseDir"/> untouched for ten
        /// minutes, so a swap that is still running is left alone.
        /// </summary>
        internal static void CleanupOld(string baseDir) {
            try {
                foreach (string dir in Directory.GetDirectories(baseDir, "_reader-*"))
                    if (Inside(baseDir, dir, Staging) != null || Inside(baseDir, dir, Backup) != null)
                        if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddMinutes(-10)) Clean(dir);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Best-effort delete of a staging or backup folder; other paths are left alone.
        /// </summary>
        internal static void Clean(string dir) {
            string name = Path.GetFileName(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar));
            if ((name.StartsWith(Staging, StringComparison.Ordinal) || name.StartsWith(Backup, StringComparison.Ordinal)) && Directory.Exists(dir))
                Try(() => Directory.Delete(dir, true));
        }

        /// <summary>
        /// Under Mono an exe is started as "mono &lt;exe&gt;" with the runtime this process runs on.
        /// </summary>
        private static Process Launch(string exe, string args) {
            bool mono = Type.GetType("Mono.Runtime") != null;
            string runtime = "mono";
            if (mono) Try(() => { using (Process self = Process.GetCurrentProcess()) runtime = self.MainModule.FileName; });
            return Process.Start(new ProcessStartInfo(mono ? runtime : exe, mono ? Quote(exe) + " " + args : args) { UseShellExecute = false, WorkingDirectory = Folder(exe) });
        }

        /// <summary>
        /// The full path of <paramref name="path"/> (relative to <paramref name="home"/>) when it
        /// names an entry directly in <paramref name="home"/> starting with <paramref name="prefix"/>.
        /// </summary>
        private static string Inside(string home, string path, string prefix) {
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
            string root = Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar), full = Path.GetFullPath(Path.Combine(root, path)).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith(prefix, StringComparison.Ordinal) ? full : null;
        }
        /// <summary>
        /// Paths of all files under <paramref name="root"/>, relative to it, leaving out the
        /// update's own folders.
        /// </summary>
        private static List<string> Files(string root) {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1))
                .Where(rel => !rel.StartsWith(Staging, StringComparison.Ordinal) && !rel.StartsWith(Backup, StringComparison.Ordinal)).ToList();
        }
        private static bool Exited(int pid) {
            try {
                using (Process p = Process.GetProcessById(pid)) return p.HasExited;
            } catch (ArgumentException) { return true; } catch (InvalidOperationException) { return true; }
        }
        private static string Folder(string exe) { return Path.GetDirectoryName(Path.GetFullPath(exe)); }
        private static string Quote(string s) {
            if (s.IndexOf('"') >= 0) throw new ArgumentException("パスに使えない文字があります。");
            return "\"" + s.TrimEnd('\\') + "\"";
        }
        private static string Sha(Stream s) {
            using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        private static bool Try(Action a) {
            try { a(); return true; } catch (Exception) { return false; }
        }
    }
}
