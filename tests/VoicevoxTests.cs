/*
 * Integration tests for the Voicevox client and for how the form uses it. One test runs the Python
 * server under stubs/ as a real engine process and drives the form through FormHost: it lists
 * voices, reads a comment through a play callback that records each call, and then stops the
 * engine. The other test serves malformed answers from an in-process HttpListener and records each
 * request path. Both tests pick a loopback port with FreePort first, and each stops its server in
 * a finally block, so a failed assertion does not leave the server running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class VoicevoxTests {
        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port, and the listener is stopped at once
        /// so that the server can bind that port.
        /// </summary>
        static int FreePort() {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        /// <summary>Starts the engine stand-in from stubs/ on a free loopback port and waits until it listens.</summary>
        static Process StartEngine(out Uri address) {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "voicevox-engine", "server.py"))) dir = dir.Parent;
            int port = FreePort();
            address = new Uri("http://127.0.0.1:" + port + "/");
            var engine = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir.FullName, "stubs", "voicevox-engine", "server.py") + "\" --port " + port) {
                UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true
            });
            // The stand-in writes one line to stderr once it listens.
            var ready = engine.StandardError.ReadLineAsync();
            // Waits up to 10 seconds for the first stderr line, which must name the chosen port.
            // For example, port 50123 needs ":50123/" in that line. A null line means stderr
            // closed before the server was listening.
            if (ready.Wait(10000) && ready.Result != null && ready.Result.Contains(":" + port + "/")) return engine;
            // The process is killed before the throw so that a half-started server does not
            // outlive the test.
            if (!engine.HasExited) engine.Kill();
            throw new Xunit.Sdk.XunitException("the engine stand-in did not start");
        }

        [Fact]
        public void VoicesAreListedAndACommentIsReadThroughTheEngine() {
            Uri address;
            var engine = StartEngine(out address);
            var profile = Path.Combine(Path.GetTempPath(), "reader-voicevox-" + Guid.NewGuid().ToString("N"));
            var played = new List<Tuple<byte[], int>>();
            try {
                // The play callback can run off the test thread, so every read and write of played
                // happens under its lock.
                using (var host = new FormHost(profile, (wave, volume, device, token) => { lock (played) played.Add(Tuple.Create(wave, volume)); })) {
                    var voices = (ComboBox)host.Get("voices");
                    host.Run(() => {
                        // The engine address is the constructor's vox, which FormHost leaves at its default.
                        ((Voicevox)host.Get("voicevox")).Dispose(); host.Set("voicevox", new Voicevox(address));
                        ((ComboBox)host.Get("engines")).SelectedIndex = 2;
                    });
                    // Waits until a voice whose name contains " / " is selected, which shows that
                    // the engine's list has loaded.
                    host.Until(() => voices.SelectedItem is Voice && ((Voice)voices.SelectedItem).Name.Contains(" / "));
                    var listed = host.Run(() => voices.Items.OfType<Voice>().ToList());
                    Assert.Equal("0", listed[0].Id);
                    // Splitting on " / " must give exactly two parts for each voice, so every name
                    // holds that separator exactly once.
                    Assert.True(listed.Count > 1 && listed.All(v => v.Name.Split(new[] { " / " }, StringSplitOptions.None).Length == 2));
                    host.Run(() => host.Call("Enqueue", "こんにちは"));
                    host.Until(() => { lock (played) return played.Count == 1; });
                    Assert.Equal("RIFF", Encoding.ASCII.GetString(played[0].Item1, 0, 4));
                    // More than 8000 bytes rules out a bare header, and the next check requires
                    // the playback volume to equal the volume slider.
                    Assert.True(played[0].Item1.Length > 8000);
                    Assert.Equal(host.Run(() => ((TrackBar)host.Get("volume")).Value), played[0].Item2);
                    // An id the engine does not know is refused with an HTTP error.
                    using (var vv = new Voicevox(address))
                        Assert.IsType<HttpRequestException>(Assert.ThrowsAny<AggregateException>(() => vv.Generate("あ", new Voice { Id = "99999" }, CancellationToken.None).Wait()).InnerException);
                    // With the engine stopped, 再取得 asks the user to start it.
                    engine.Kill(); engine.WaitForExit();
                    // The reload happens after the engine has exited, so it can only fail.
                    host.Run(() => ((Button)host.Get("reload")).PerformClick());
                    host.Until(() => ((Label)host.Get("activity")).Text == "VOICEVOXを起動して「再取得」を押してください。");
                    // After the failed reload, no voice is left selected.
                    Assert.False(host.Run(() => voices.SelectedItem is Voice));
                }
            } finally {
                if (!engine.HasExited) engine.Kill();
                engine.Dispose();
                // The profile folder is deleted recursively whether or not the test passed.
                if (Directory.Exists(profile)) Directory.Delete(profile, true);
            }
        }

        [Fact]
        public void MalformedEngineAnswersAndIdsAreRefused() {
            int port = FreePort();
            var requests = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var serving = Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext c;
                    // Closing the listener in the outer finally makes GetContext throw, which ends
                    // this loop.
                    try { c = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    lock (requests) requests.Add(c.Request.Url.AbsolutePath);
                    // speakers answers an object instead of an array; synthesis answers JSON instead of a WAV.
                    var body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath == "/speakers" ? "{\"speakers\":[]}" : "{\"detail\":\"busy\"}");
                    c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
                }
            });
            try {
                using (var vv = new Voicevox(new Uri("http://127.0.0.1:" + port + "/"))) {
                    // Wait() wraps the failure in an AggregateException, so the inner exception is
                    // checked. An object where an array is expected gives InvalidCastException.
                    Assert.IsType<InvalidCastException>(Assert.ThrowsAny<AggregateException>(() => vv.Voices(CancellationToken.None).Wait()).InnerException);
                    foreach (var id in new[] { "abc", "-1", "" })
                        Assert.Equal("話者が不正です。", Assert.ThrowsAny<AggregateException>(() => vv.Generate("あ", new Voice { Id = id }, CancellationToken.None).Wait()).InnerException.Message);
                    // Only /speakers was requested, so the ids "abc", "-1" and "" were refused
                    // before any HTTP call.
                    lock (requests) Assert.Equal(new[] { "/speakers" }, requests);
                    // A numeric id gets through even though synthesis answered with JSON. Those
                    // bytes are rejected only when Audio.Play checks them.
                    byte[] notWave = vv.Generate("あ", new Voice { Id = "3" }, CancellationToken.None).Result;
                    Assert.Equal("音声データが不正です。", Assert.Throws<InvalidDataException>(() => Audio.Play(notWave, 100, CancellationToken.None)).Message);
                    lock (requests) Assert.Equal(new[] { "/speakers", "/audio_query", "/synthesis" }, requests);
                }
            } finally {
                listener.Close();
                // The wait is bounded so that a stuck serving task cannot hang the test run.
                serving.Wait(5000);
            }
        }
    }
}
