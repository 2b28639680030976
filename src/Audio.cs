/*
 * Lists voices from a speech-synthesis HTTP service on the local machine or from enabled
 * System.Speech voices, turns text into WAV bytes with one of them, and plays those bytes. Both
 * voice sources yield Voice objects: the HTTP path parses Id back into a speaker number, while
 * WindowsWave takes the voice name. Play walks the RIFF chunks, requires an accepted 16-bit PCM
 * fmt chunk before the data chunk, and passes the sample bytes to WaveRing with the volume and
 * output device. Each Voicevox instance owns one HttpClient until Dispose.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Linq;
using System.Speech.Synthesis;

namespace CylaVik.Reader
{
    // 読み上げに使う話者を保持します。
    internal sealed class Voice
    {
        /// <summary>
        /// Holds the style id as text for HTTP voices and the installed voice name for Windows
        /// voices.
        /// </summary>
        public string Id;
        public string Name;
        public string Reference;
        public string Transcript;
        public string Hash;
        public int Pitch;
        public string DesktopMode;
        public override string ToString() { return this.DesktopMode == null ? this.Name : this.Name + "（本体）"; }
        public double Speed = 1.0;
    }
    // VOICEVOXのローカルHTTP APIで話者一覧と合成を行います。
    internal sealed class Voicevox : IDisposable
    {
        private readonly HttpClient client;
        // 指定した自端末APIから呼び出しを扱う器を準備します。
        internal Voicevox(Uri endpoint)
        {
            // Only plain http on a loopback host is accepted, and the check runs before any client
            // is created.
            if (endpoint.Scheme != "http" || !endpoint.IsLoopback) { throw new ArgumentException(); }
            HttpClientHandler h = new HttpClientHandler();
            // With proxy and redirects off, requests go only to the given endpoint and cannot be
            // redirected elsewhere.
            h.UseProxy = false; h.AllowAutoRedirect = false;
            // Relative paths such as "speakers" resolve against BaseAddress. Responses over
            // 16,000,000 bytes or slower than 75 seconds fail.
            this.client = new HttpClient(h) {
                BaseAddress = endpoint,
                Timeout = TimeSpan.FromSeconds(75),
                MaxResponseContentBufferSize = 16000000
            };
        }
        /// <summary>
        /// Flattens the service's speaker list so that each allowed style of each speaker becomes
        /// one Voice named "speaker / style".
        /// </summary>
        internal async Task<List<Voice>> Voices(CancellationToken token)
        {
            using (HttpResponseMessage r = await this.client.GetAsync("speakers", token).ConfigureAwait(false))
            {
                r.EnsureSuccessStatusCode();
                List<Voice> result = new List<Voice>();
                // The cast requires a top-level JSON array; any other shape throws
                // InvalidCastException.
                object[] speakers = (object[])Json.Codec().DeserializeObject(await r.Content.ReadAsStringAsync().ConfigureAwait(false));
                foreach (object item in speakers)
                {
                    Dictionary<string, object> speaker = Json.Map(item);
                    foreach (object styleItem in (object[])Json.Get(speaker, "styles"))
                    {
                        Dictionary<string, object> style = Json.Map(styleItem);
                        string type = Json.Text(Json.Get(style, "type"));
                        // A style is kept when its type reads as empty or as "talk"; every other
                        // type is skipped.
                        if (type != "" && type != "talk") { continue; }
                        result.Add(new Voice { Id = Json.Text(Json.Get(style, "id")), Name = Json.Text(Json.Get(speaker, "name")) + " / " + Json.Text(Json.Get(style, "name")) });
                    }
                }
                return result;
            }
        }
        internal async Task<byte[]> Generate(string text, Voice voice, CancellationToken token)
        {
            int speaker;
            // Id must parse as a non-negative int, so "3" passes and "-1" or "abc" throw. The
            // parsed number, not the raw Id, goes into the URLs.
            if (!int.TryParse(voice.Id, out speaker) || speaker < 0) { throw new InvalidDataException("話者が不正です。"); }
            string query;
            // Two steps: audio_query returns a JSON query for the escaped text, and that query is
            // posted unchanged to synthesis.
            using (HttpResponseMessage q = await this.client.PostAsync("audio_query?speaker=" + speaker + "&text=" + Uri.EscapeDataString(text), null, token).ConfigureAwait(false))
            {
                q.EnsureSuccessStatusCode(); query = await q.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            using (StringContent c = new StringContent(query, Encoding.UTF8, "application/json"))
            using (HttpResponseMessage r = await this.client.PostAsync("synthesis?speaker=" + speaker, c, token).ConfigureAwait(false))
            {
                r.EnsureSuccessStatusCode();
                // The body is returned unchecked; Play validates it as WAV later.
                return await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }
        public void Dispose() { this.client.Dispose(); }
    }
    // WAVの生成と再生を担当します。
    internal static class Audio
    {
        /// <summary>
        /// Only enabled voices are listed, with Japanese cultures first. The ordering is stable, so
        /// installed order holds within each group.
        /// </summary>
        internal static List<Voice> WindowsVoices()
        {
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
                return synth.GetInstalledVoices().Where(v => v.Enabled)
                    .OrderByDescending(v => v.VoiceInfo.Culture.TwoLetterISOLanguageName == "ja")
                    .Select(v => new Voice { Id = v.VoiceInfo.Name, Name = v.VoiceInfo.Name }).ToList();
        }
        internal static byte[] WindowsWave(string text, string voice, CancellationToken token)
        {
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
            using (MemoryStream output = new MemoryStream())
            {
                token.ThrowIfCancellationRequested(); synth.SelectVoice(voice);
                synth.SetOutputToWaveStream(output);
                // Cancelling the token stops speech in progress, and the check after Speak then
                // throws instead of returning cut-short audio.
                using (CancellationTokenRegistration stop = token.Register(delegate { synth.SpeakAsyncCancelAll(); }))
                { synth.Speak(text); token.ThrowIfCancellationRequested(); }
                // The synthesizer is detached from the stream before its bytes are copied out.
                synth.SetOutputToNull();
                return output.ToArray();
            }
        }
        // 生成済みの音声データを再生します。
        internal static void Play(byte[] wave, int volume, CancellationToken token)
        { Play(wave, volume, token, null); }

        internal static void Play(byte[] wave, int volume, CancellationToken token, string outputDeviceId)
        {
            // 44 bytes is the smallest canonical header, with "RIFF" at offset 0 and "WAVE" at
            // offset 8.
            if (wave.Length < 44 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE") { throw new InvalidDataException("音声データが不正です。"); }
            bool pcm = false; int rate = 0; int channels = 0;
            // Each chunk is an 8-byte header (id, then size) plus its body. The loop runs while a
            // whole header still fits.
            for (int offset = 12; offset <= wave.Length - 8; )
            {
                int size = BitConverter.ToInt32(wave, offset + 4); int body = offset + 8;
                // A chunk whose stated size runs past the end of the array throws, so later reads
                // stay in bounds.
                if (size < 0 || size > wave.Length - body) { throw new InvalidDataException(); }
                string id = Encoding.ASCII.GetString(wave, offset, 4);
                if (id == "fmt " && size >= 16)
                {
                    ushort format = BitConverter.ToUInt16(wave, body);
                    ushort fileChannels = BitConverter.ToUInt16(wave, body + 2);
                    ushort block = BitConverter.ToUInt16(wave, body + 12);
                    ushort bits = BitConverter.ToUInt16(wave, body + 14);
                    int fileRate = BitConverter.ToInt32(wave, body + 4);
                    // Block alignment must equal channels × 2; stereo needs 4. A later fmt chunk
                    // overwrites these values.
                    pcm = format == 1 && bits == 16 && fileChannels >= 1 && fileChannels <= 8 && fileRate >= 4000 && fileRate <= 192000
                        && block == fileChannels * 2;
                    rate = fileRate; channels = fileChannels;
                }
                if (id == "data")
                {
                    if (!pcm) { throw new InvalidDataException("16ビットPCM音声が必要です。"); }
                    // An empty data chunk plays nothing.
                    if (size == 0) { return; }
                    // Data must hold whole frames. With stereo (4-byte frames), a size of 10
                    // throws.
                    if (size % (channels * 2) != 0) { throw new InvalidDataException("PCM音声が途中で切れています。"); }
                    using (WaveRing ring = new WaveRing(volume, null, rate, channels, outputDeviceId)) { ring.Write(wave, body, size, token); ring.Finish(token); }
                    return;
                }
                // Odd-sized chunks carry one pad byte, so a size of 5 moves the offset to body +
                // 6.
                offset = body + size + (size & 1);
            }
            // Reached only when no data chunk was found.
            throw new InvalidDataException("音声が空です。");
        }
    }
}
