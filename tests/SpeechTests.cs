/*
 * Tests reading aloud and the speech preferences. The form reads queued comments through the
 * Windows engine with 24 waiting. Audio.Play refuses WAV data that isn't whole 16-bit PCM, and
 * volume and the chosen device reach a capture directory. A saved device that is absent shows as
 * missing, and Prefs survive a save and load with out-of-range values set back. Wave builds a
 * minimal mono 16-bit PCM RIFF file so tests can feed exact bytes and corrupt chosen header
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CylaVik.Reader.Tests {
    public class SpeechTests {
        /// <summary>
        /// The header is 44 bytes: RIFF size 36 plus data, a 16-byte fmt chunk with format 1, one
        /// channel, the rate, byte rate rate*2, block align 2 and 16 bits, then the data chunk; 100
        /// samples give 200 data bytes and a 244-byte file.
        /// </summary>
        static byte[] Wave(short[] samples, int rate = 22050) {
            var data = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            using (var m = new MemoryStream()) using (var w = new BinaryWriter(m)) {
                w.Write("RIFF".ToCharArray()); w.Write(36 + data.Length); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
                return m.ToArray();
            }
        }

        [Fact]
        public void TypedTextIsReadWithTheWindowsEngineAndTheQueueHolds24() {
            var played = new List<byte[]>();
            var release = new ManualResetEventSlim();
            var profile = Path.Combine(Path.GetTempPath(), "reader-speech-" + Guid.NewGuid().ToString("N"));
            // Each wave is recorded, then playback blocks until release is set or the token is
            // cancelled, so the first comment stays playing and the rest stay queued; release is
            // never set.
            using (var host = new FormHost(profile, (wave, volume, device, token) => {
                lock (played) played.Add(wave);
                WaitHandle.WaitAny(new[] { release.WaitHandle, token.WaitHandle });
            })) {
                var voices = (ComboBox)host.Get("voices");
                // Voices load in the background, so the test waits until one is selected.
                host.Until(() => voices.SelectedItem is Voice);
                Assert.Equal(0, host.Run(() => ((ComboBox)host.Get("engines")).SelectedIndex));
                // All 26 are enqueued in one UI call.
                host.Run(() => { for (int i = 0; i < 26; i++) host.Call("Enqueue", "こんにちは " + i); });
                host.Until(() => { lock (played) return played.Count == 1; });
                // One comment is being read, 24 wait and the 26th is dropped.
                Assert.Equal("待機 24  /  上限超過 1", host.Run(() => ((Label)host.Get("count")).Text));
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(played[0], 0, 4));
                // The RIFF prefix and the length show the engine produced real audio for the first
                // comment.
                Assert.True(played[0].Length > 8000);
                // Halt cancels the token, which ends the blocked play call.
                host.Run(() => ((Button)host.Get("halt")).PerformClick());
                host.Until(() => !(bool)host.Get("playing"));
                Assert.StartsWith("待機 0", host.Run(() => ((Label)host.Get("count")).Text));
                // Only the first wave was ever played, so halting also dropped the 24 waiting
                // comments.
                Assert.Single(played);
            }
            // Runs only after the host is disposed.
            Directory.Delete(profile, true);
        }

        [Fact]
        public void PlayRefusesWhatIsNotWholeSixteenBitPcm() {
            // 64 zero bytes have no RIFF header.
            Assert.Equal("音声データが不正です。", Assert.Throws<InvalidDataException>(() => Audio.Play(new byte[64], 100, CancellationToken.None)).Message);
            // Offset 34 is the bits-per-sample field in Wave's layout, set to 8.
            var eightBit = Wave(new short[100]); eightBit[34] = 8;
            Assert.Equal("16ビットPCM音声が必要です。", Assert.Throws<InvalidDataException>(() => Audio.Play(eightBit, 100, CancellationToken.None)).Message);
            // Offsets 22 and 32 become 2 channels and a 4-byte block, and the data size at 40–43
            // becomes 10; 10 bytes is two and a half stereo frames, so the data counts as cut
            // short.
            var stereo = Wave(new short[100]); stereo[22] = 2; stereo[32] = 4; stereo[40] = 10; stereo[41] = 0; stereo[42] = 0;
            Assert.Equal("PCM音声が途中で切れています。", Assert.Throws<InvalidDataException>(() => Audio.Play(stereo, 100, CancellationToken.None)).Message);
        }

        [Fact]
        public void VolumeAndTheChosenDeviceReachTheCapture() {
            var dir = Path.Combine(Path.GetTempPath(), "winmm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The test expects each Play to write one file, named after the device, into this
            // directory.
            Environment.SetEnvironmentVariable("WINMM_CAPTURE_DIR", dir);
            try {
                // 4410 samples at 22050 Hz are 0.2 seconds of a sine with amplitude 20000.
                var samples = Enumerable.Range(0, 4410).Select(i => (short)(Math.Sin(i / 5.0) * 20000)).ToArray();
                var headphones = AudioOutput.List()[1];
                Audio.Play(Wave(samples), 100, CancellationToken.None, headphones.Id);
                Audio.Play(Wave(samples), 50, CancellationToken.None, headphones.Id);
                var files = Directory.GetFiles(dir).OrderBy(f => f).ToArray();
                Assert.Equal(2, files.Length);
                Assert.All(files, f => Assert.StartsWith(headphones.Name.Replace(' ', '-'), Path.GetFileName(f)));
                // Skips Wave's 44-byte header and returns the largest absolute 16-bit sample.
                Func<string, int> peak = f => { var b = File.ReadAllBytes(f); int max = 0; for (int i = 44; i + 1 < b.Length; i += 2) max = Math.Max(max, Math.Abs((int)BitConverter.ToInt16(b, i))); return max; };
                // At volume 100 the peak stays within 100 of 20000; at 50 it halves to 9950–10000.
                Assert.InRange(peak(files[0]), 19900, 20000);
                Assert.InRange(peak(files[1]), 9950, 10000);
            } finally {
                // Cleared in finally so later playback is not captured.
                Environment.SetEnvironmentVariable("WINMM_CAPTURE_DIR", null);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ASavedDeviceThatIsGoneShowsAsMissing() {
            var detected = AudioOutput.List();
            // The saved id is not among the detected devices.
            var choices = AudioOutput.BuildChoices(detected, "USB Headset", "USB Headset");
            Assert.True(choices[0].IsDefault);
            var gone = choices.Single(c => c.Missing);
            Assert.Equal("USB Headset", gone.Id);
            // The choices are the detected devices plus a default entry first and one missing
            // entry for the saved id.
            Assert.Equal(detected.Count + 2, choices.Count);
            // Resolving an id that isn't present throws instead of falling back.
            Assert.Throws<AudioOutputException>(() => AudioOutput.ResolveWaveOutId("USB Headset"));
        }

        [Fact]
        public void SettingsSurviveARestartAndOutOfRangeValuesFallBack() {
            var file = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid().ToString("N") + ".json");
            try {
                var prefs = new Prefs { Engine = 2, Volume = 50, PitchSemitones = -3, SpeedPercent = 150, NameFirst = true, Enabled = false, AudioOutputDeviceId = "Stand-in Headphones" };
                // Selected keeps a choice per engine index, here "3" for engine 2.
                prefs.Selected[2] = "3";
                prefs.Save(file);
                var back = Prefs.Load(file);
                Assert.Equal(new object[] { 2, 50, -3, 150, true, false, "Stand-in Headphones", "3" },
                    new object[] { back.Engine, back.Volume, back.PitchSemitones, back.SpeedPercent, back.NameFirst, back.Enabled, back.AudioOutputDeviceId, back.Selected[2] });
                // The edit relies on the compact JSON Save writes; a speed of 250 loads as 100.
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"SpeedPercent\":150", "\"SpeedPercent\":250"));
                Assert.Equal(100, Prefs.Load(file).SpeedPercent);
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"Volume\":50", "\"Volume\":101"));
                // A volume of 101 loads as 85.
                Assert.Equal(85, Prefs.Load(file).Volume);
            } finally { File.Delete(file); }
        }
    }
}
