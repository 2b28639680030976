// Stand-in for Windows' System.Speech, used on non-Windows builds. Installed voices are espeak-ng's
// Japanese voices plus its default voice; speaking runs espeak-ng and hands its WAV to the output.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace System.Speech.Synthesis
{
    public sealed class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture, string id) { Name = name; Culture = culture; Id = id; }
        public string Name { get; }
        public CultureInfo Culture { get; }
        internal string Id { get; } // espeak-ng's -v argument; null means its default voice
    }

    public sealed class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info, bool enabled) { VoiceInfo = info; Enabled = enabled; }
        public VoiceInfo VoiceInfo { get; }
        public bool Enabled { get; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        const string Engine = "espeak-ng";
        static readonly Lazy<ReadOnlyCollection<InstalledVoice>> voices = new Lazy<ReadOnlyCollection<InstalledVoice>>(ListVoices);
        readonly object gate = new object();
        Process running; bool canceled;
        VoiceInfo voice; Stream output; bool toDevice = true; int volume = 100;

        // espeak-ng's amplitude runs 0-200 with 100 as default, so Volume 100 keeps the default and 50 halves it.
        public int Volume { get => volume; set { if (value < 0 || value > 100) throw new ArgumentOutOfRangeException(nameof(value)); volume = value; } }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => voices.Value;

        public void SelectVoice(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            voice = voices.Value.FirstOrDefault(v => v.Enabled && v.VoiceInfo.Name == name)?.VoiceInfo
                ?? throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }

        public void SetOutputToWaveStream(Stream audioDestination) { output = audioDestination ?? throw new ArgumentNullException(nameof(audioDestination)); toDevice = false; }
        public void SetOutputToNull() { output = null; toDevice = false; }
        public void SetOutputToDefaultAudioDevice() { output = null; toDevice = true; }

        // Blocks until done. SpeakAsyncCancelAll from another thread ends it early with nothing written.
        public void Speak(string textToSpeak)
        {
            if (textToSpeak == null) throw new ArgumentNullException(nameof(textToSpeak));
            lock (gate) canceled = false;
            string args = "-b 1 -a " + volume + (voice?.Id == null ? "" : " -v \"" + voice.Id + "\"") + " --stdout";
            byte[] wave = Run(Engine, args, Encoding.UTF8.GetBytes(textToSpeak), true);
            if (wave == null) return;
            FixSizes(wave);
            if (output != null) output.Write(wave, 0, wave.Length);
            else if (toDevice && OnPath("aplay")) Run("aplay", "-q", wave, false); // no player: synthesised, then dropped
        }

        public void SpeakAsyncCancelAll() { lock (gate) { canceled = true; if (running != null) Kill(running); } }
        /// <summary>
        /// Disposing here only cancels the current speech, and the synthesizer stays usable
        /// afterwards; the System.Speech class releases its resources and rejects later calls.
        /// </summary>
        public void Dispose() => SpeakAsyncCancelAll();

        // Feeds input to the process and returns its stdout, or null when cancelled.
        byte[] Run(string file, string args, byte[] input, bool check)
        {
            var err = new StringBuilder();
            using (var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.AppendLine(e.Data); };
                p.Start(); p.BeginErrorReadLine();
                lock (gate) { if (canceled) { Kill(p); return null; } running = p; }
                var buffer = new MemoryStream();
                try
                {
                    Task copy = p.StandardOutput.BaseStream.CopyToAsync(buffer);
                    try { p.StandardInput.BaseStream.Write(input, 0, input.Length); p.StandardInput.Close(); } catch (IOException) { } // it died early
                    try { copy.Wait(); } catch (AggregateException) { }
                    p.WaitForExit();
                }
                finally { lock (gate) running = null; }
                lock (gate) if (canceled) return null;
                if (check && p.ExitCode != 0) lock (err) throw new InvalidOperationException(file + " failed (" + p.ExitCode + "): " + err.ToString().Trim());
                return buffer.ToArray();
            }
        }

        static void Kill(Process p) { try { p.Kill(); } catch (InvalidOperationException) { } catch (Win32Exception) { } }

        // espeak-ng streams its WAV, leaving placeholder sizes; set the real RIFF and data sizes.
        static void FixSizes(byte[] w)
        {
            if (w.Length < 12 || Encoding.ASCII.GetString(w, 0, 4) != "RIFF" || Encoding.ASCII.GetString(w, 8, 4) != "WAVE") return;
            Put(w, 4, w.Length - 8);
            for (int at = 12; at + 8 <= w.Length; at += 8 + ((BitConverter.ToInt32(w, at + 4) + 1) & ~1))
                if (Encoding.ASCII.GetString(w, at, 4) == "data") { Put(w, at + 4, w.Length - at - 8); return; }
        }
        static void Put(byte[] w, int at, int value) => Array.Copy(BitConverter.GetBytes(value), 0, w, at, 4);

        static bool OnPath(string name) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Any(d => d.Length > 0 && File.Exists(Path.Combine(d, name)));

        // Rows of `espeak-ng --voices=ja`: Pty Language Age/Gender VoiceName File [Other Languages].
        static ReadOnlyCollection<InstalledVoice> ListVoices()
        {
            var list = new List<InstalledVoice>();
            try
            {
                foreach (string line in Exec("--voices=ja", out _).Split('\n').Skip(1))
                {
                    string[] c = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    // Enabled is set by one trial run of espeak-ng with that voice (see Works)
                    // and, since the list is built once per process, never changes afterwards; in
                    // System.Speech it is the voice's own enabled state.
                    if (c.Length >= 5) list.Add(new InstalledVoice(new VoiceInfo(c[3], Culture(c[1]), c[4]), Works(c[4])));
                }
                list.Add(new InstalledVoice(new VoiceInfo("default", CultureInfo.GetCultureInfo("en"), null), Works(null)));
            }
            catch (Win32Exception) { } // espeak-ng is not installed
            return list.AsReadOnly();
        }

        // MBROLA voices are listed even when their data is missing, so each voice is tried once.
        static bool Works(string id) { Exec("-q " + (id == null ? "" : "-v \"" + id + "\" ") + "a", out int code); return code == 0; }

        static CultureInfo Culture(string lang)
        {
            if (lang == "ja") return CultureInfo.GetCultureInfo("ja-JP");
            try { return CultureInfo.GetCultureInfo(lang); } catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
        }

        static string Exec(string args, out int code)
        {
            using (var p = Process.Start(new ProcessStartInfo(Engine, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                p.ErrorDataReceived += delegate { }; p.BeginErrorReadLine();
                string text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); code = p.ExitCode; return text;
            }
        }
    }
}
