/*
 * Updates (job 18): the form's update button checks the feed, downloads, verifies and stages a
 * release served by a loopback server of the test's own, then ReaderSwap.Run swaps it into a copy
 * of the built output. The exe of that copy is a short program of a set file version: started
 * plainly it opens the built ReaderForm as Entry does, with updates through a client that sends
 * every request to the test's server, and presses the update button; started with arguments (as
 * the update code restarts it) it records them and exits.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class UpdateTests : IDisposable {
        /// <summary>
        /// Downloads is the URL path under which the test server holds the feed and packages.
        /// </summary>
        const string Exe = "CylaVikCommentReader.exe", Downloads = "/assets/downloads/";
        /// <summary>
        /// The notice expected when a download fails its size or hash check.
        /// </summary>
        const string Failed = "更新に失敗しました。通信と展開先の書き込み権限を確認してください。";
        /// <summary>
        /// Compiled programs cached per version, so each version is built once per run; the lock
        /// guards it across test instances.
        /// </summary>
        static readonly Dictionary<string, byte[]> programs = new Dictionary<string, byte[]>();
        readonly string temp = Path.Combine(Path.GetTempPath(), "cylavik-update-" + Guid.NewGuid().ToString("N"));
        readonly string home, exe;
        readonly HttpListener server = new HttpListener();
        readonly Dictionary<string, byte[]> site = new Dictionary<string, byte[]>();
        readonly int port;

        public UpdateTests() {
            home = Path.Combine(temp, "home"); exe = Path.Combine(home, Exe);
            Directory.CreateDirectory(home);
            foreach (string f in new[] { Exe + ".config", "libcylavikwin32.so", "System.Speech.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(home, f));
            File.WriteAllBytes(exe, Program("1.0.0.0"));
            // A listener on port 0 picks a free loopback port, released at once so HttpListener
            // can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Serve runs in the background for the life of this instance.
            Task.Run(Serve);
        }

        public void Dispose() {
            // Closing the listener makes GetContextAsync throw, which ends Serve.
            server.Close();
            Directory.Delete(temp, true);
        }

        [Fact]
        public void NewerReleaseIsStagedThenSwappedInAndStarted() {
            byte[] old = File.ReadAllBytes(exe), patch = Zip(Program("1.0.1.0"));
            // Only the patch for the running exe is served: the full package would be a 404.
            site[Downloads + "p.zip"] = patch;
            // The patch entry's from is the SHA-256 of old, matching the running exe.
            Publish(Feed("1.0.1", Sha(old), patch));
            int form;
            // A null notice means the form closed itself rather than finishing with a message.
            Assert.Null(Click(out form));
            // The first recorded start is the update code relaunching the exe with arguments;
            // Skip(1) drops the recorded pid.
            string[] update = Started(1)[0];
            // The arguments are the apply flag, the staging folder, the exe path and the pid of
            // the process that ran the form.
            Assert.Equal(new[] { "--apply-reader-update", update[2], exe, form.ToString() }, update.Skip(1));
            Assert.StartsWith(Path.Combine(home, "_reader-update-"), update[2]);
            // The patch is completed from the install.
            Assert.True(File.Exists(Path.Combine(update[2], Exe + ".config")));

            var shown = new List<string>();
            // The swap runs in-process with those arguments, returning 0 and showing nothing on
            // success.
            Assert.Equal(0, ReaderSwap.Run(update.Skip(1).ToArray(), shown.Add));
            Assert.Empty(shown);
            Assert.Equal(new Version(1, 0, 1, 0), ReaderRelease.FileVersionOf(exe));
            Assert.False(Directory.Exists(update[2]));
            // The second start is the restart; its second argument is a folder under home that
            // holds the old exe.
            string[] restart = Started(2)[1];
            Assert.Equal("--reader-updated", restart[1]);
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(home, restart[2], Exe)));
        }

        [Theory]
        [InlineData("size", Failed)]
        [InlineData("hash", Failed)]
        [InlineData("feed", "リーダーの更新を確認できませんでした。")]
        [InlineData("old", "リーダーは最新版です（1.0.0.0）。")]
        public void BadOrOldReleaseIsNeverApplied(string fault, string notice) {
            byte[] old = File.ReadAllBytes(exe), zip = Zip(Program("1.0.1.0"));
            string feed = Feed(fault == "old" ? "1.0" : "1.0.1", null, zip);
            // The feed declares one byte more than the zip has.
            if (fault == "size") feed = feed.Replace("\"size\":" + zip.Length, "\"size\":" + (zip.Length + 1));
            // One bit is flipped after the feed's hash was computed.
            if (fault == "hash") zip[zip.Length / 2] ^= 1;
            // 16384 trailing spaces make the check fail with the could-not-check notice.
            if (fault == "feed") feed += new string(' ', 16384);
            site[Downloads + "full.zip"] = zip;
            Publish(feed);
            int form;
            Assert.Equal(notice, Click(out form));
            // In every case the exe is unchanged, no staging folder remains and the program was
            // never restarted.
            Assert.Equal(old, File.ReadAllBytes(exe));
            Assert.Empty(Directory.GetDirectories(home));
            Assert.False(File.Exists(Path.Combine(home, "started.txt")));
        }

        [Fact]
        public void FailedSwapPutsTheOldVersionBack() {
            byte[] old = File.ReadAllBytes(exe);
            string staged = Path.Combine(home, "_reader-update-x");
            Directory.CreateDirectory(Path.Combine(staged, "lib"));
            File.WriteAllBytes(Path.Combine(staged, Exe), Program("1.0.1.0"));
            File.WriteAllText(Path.Combine(staged, "lib", "a"), "");
            File.WriteAllText(Path.Combine(home, "lib"), ""); // a file where the new version needs a folder
            var shown = new List<string>();
            // The staged lib folder cannot replace the lib file in home, so the swap must fail.
            Assert.Equal(1, ReaderSwap.Run(new[] { "--apply-reader-update", staged, exe, int.MaxValue.ToString() }, shown.Add));
            // The result is 1 with exactly one message, starting with the rollback notice.
            Assert.StartsWith("更新を適用できなかったため、元の版に戻しました。", Assert.Single(shown));
            Assert.Equal(old, File.ReadAllBytes(exe));
            // Both the staged folder and any partial state are gone from home.
            Assert.Empty(Directory.GetDirectories(home));
        }

        /// <summary>Runs the copy's program; the form's last notice, or null when it closed itself.</summary>
        string Click(out int pid) {
            string notice = Path.Combine(temp, "notice.txt");
            var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\"") { UseShellExecute = false };
            // READER is the built reader, READER_PROFILE the form's profile, READER_NOTICE where
            // the program writes its last notice, READER_PORT the server port that every request
            // is sent to.
            start.EnvironmentVariables["READER"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe);
            start.EnvironmentVariables["READER_PROFILE"] = Path.Combine(temp, "profile");
            start.EnvironmentVariables["READER_NOTICE"] = notice;
            start.EnvironmentVariables["READER_PORT"] = port.ToString();
            using (Process p = Process.Start(start)) {
                // A run past 20 seconds is killed and fails the test.
                if (!p.WaitForExit(20000)) { p.Kill(); throw new TimeoutException("the update did not finish"); }
                Assert.Equal(0, p.ExitCode);
                // The pid is kept so the form's pid can be compared with the update arguments.
                pid = p.Id;
            }
            return File.Exists(notice) ? File.ReadAllText(notice) : null;
        }

        /// <summary>The program's recorded starts (pid, then arguments), once there are <paramref name="count"/>.</summary>
        List<string[]> Started(int count) {
            string log = Path.Combine(home, "started.txt");
            // Polls every 50 ms for up to ten seconds, since the restarted program writes the log
            // on its own.
            for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until; Thread.Sleep(50)) {
                var lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
                if (lines.Length >= count) return lines.Select(l => l.Split('\t')).ToList();
            }
            throw new TimeoutException("the program was not started");
        }

        static string Feed(string version, string from, byte[] zip) {
            // The package and any patch share the same size and hash, those of the one zip.
            string entry = "\"size\":" + zip.Length + ",\"sha256\":\"" + Sha(zip) + "\"";
            // The package URL names another host, but the Loopback handler rewrites scheme, host
            // and port, so it reaches the test server at the same path; the patch's relative
            // "p.zip" lies in the same folder.
            return "{\"version\":\"" + version + "\",\"package\":\"https://updates.example" + Downloads + "full.zip\"," + entry
                + (from == null ? "}" : ",\"patches\":[{\"from\":\"" + from + "\",\"url\":\"p.zip\"," + entry + "}]}");
        }

        /// <summary>
        /// The feed is served at the stable channel's JSON path.
        /// </summary>
        void Publish(string feed) { site[Downloads + "CylaVik-Comment-Reader-stable.json"] = System.Text.Encoding.UTF8.GetBytes(feed); }

        // ZipFile by name: the test project does not reference System.IO.Compression.
        byte[] Zip(byte[] program) {
            string dir = Path.Combine(temp, "pack"), zip = dir + ".zip";
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Exe), program);
            // CreateFromDirectory packs the folder's contents, so the zip holds just the exe at
            // its root.
            Assembly.Load("System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089").GetType("System.IO.Compression.ZipFile")
                .GetMethod("CreateFromDirectory", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { dir, zip });
            try { return File.ReadAllBytes(zip); } finally { Directory.Delete(dir, true); File.Delete(zip); }
        }

        static string Sha(byte[] data) {
            // Lowercase hex without dashes, 64 characters.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static byte[] Program(string version) {
            lock (programs) {
                // A cached version is returned without compiling again.
                if (programs.ContainsKey(version)) return programs[version];
                string path = Path.Combine(Path.GetTempPath(), "cylavik-program-" + Guid.NewGuid().ToString("N") + ".exe");
                CompilerResults made = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                    new CompilerParameters(new[] { "System.dll", "System.Net.Http.dll", "System.Windows.Forms.dll" }, path) { GenerateExecutable = true },
                    ProgramSource.Replace("static class Program", "[assembly: AssemblyFileVersion(\"" + version + "\")] static class Program"));
                // Any compile error fails the test before bytes are cached.
                Assert.Empty(made.Errors);
                try { return programs[version] = File.ReadAllBytes(path); } finally { File.Delete(path); }
            }
        }

        /// <summary>
        /// With arguments the program appends its pid and arguments, tab-separated, to started.txt
        /// beside itself and exits; that is the log Started reads. Without arguments it loads
        /// ReaderForm by reflection, enables updates with a client whose requests all go to the
        /// test server with no redirects, clicks update once shown, and polls every 50 ms. When
        /// neither updating nor closing is set it writes the notice and closes. A form already
        /// closing for a restart never writes one, so Click returns null.
        /// </summary>
        const string ProgramSource = @"
using System; using System.IO; using System.Net.Http; using System.Reflection; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
static class Program {
    [STAThread] static void Main(string[] args) {
        if (args.Length > 0) {
            File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + ""started.txt"", System.Diagnostics.Process.GetCurrentProcess().Id + ""\t"" + string.Join(""\t"", args) + ""\n"");
            return;
        }
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        Type type = Assembly.LoadFrom(Environment.GetEnvironmentVariable(""READER"")).GetType(""CylaVik.Reader.ReaderForm"");
        var form = (Form)Activator.CreateInstance(type, any, null, new object[] { Environment.GetEnvironmentVariable(""READER_PROFILE""), null, null, null, null, null, null, null }, null);
        type.GetMethod(""EnableUpdates"", any).Invoke(form, new object[] { new HttpClient(new Loopback()) });
        Func<string, object> field = name => type.GetField(name, any).GetValue(form);
        var poll = new System.Windows.Forms.Timer { Interval = 50 };
        poll.Tick += delegate {
            if ((bool)field(""updating"") || (bool)field(""closing"")) return;
            File.WriteAllText(Environment.GetEnvironmentVariable(""READER_NOTICE""), ((Label)field(""updateNotice"")).Text);
            form.Close();
        };
        form.Shown += delegate { ((Button)field(""update"")).PerformClick(); poll.Start(); };
        Application.Run(form);
    }
}
sealed class Loopback : DelegatingHandler {
    internal Loopback() : base(new HttpClientHandler { AllowAutoRedirect = false }) { }
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) {
        request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = ""http"", Host = ""127.0.0.1"", Port = int.Parse(Environment.GetEnvironmentVariable(""READER_PORT"")) }.Uri;
        return base.SendAsync(request, token);
    }
}";

        async Task Serve() {
            while (server.IsListening) {
                HttpListenerContext c;
                // Once the listener is closed, GetContextAsync throws and the loop ends.
                try { c = await server.GetContextAsync(); } catch (Exception) { return; }
                byte[] body;
                // Each request is answered from site by absolute path, and anything unknown gets
                // 404.
                if (site.TryGetValue(c.Request.Url.AbsolutePath, out body)) {
                    c.Response.ContentLength64 = body.Length;
                    await c.Response.OutputStream.WriteAsync(body, 0, body.Length);
                } else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }
    }
}
