/*
 * Changes the pitch and speed of 16-bit PCM as it streams in. Pitch is a resampling by
 * p = 2^(semitones/12), which also shortens the sound by p, so the audio is first time-stretched
 * by p/speed with WSOLA (Hann-windowed frames at 50% overlap, each taken from within ±10 ms of its
 * nominal place where it best continues the previous frame) and then resampled with a windowed
 * sinc whose cutoff follows the step. Each stage is skipped when its factor is 1, so pitch 0 and
 * speed 100 pass the bytes through unchanged. Only whole frames are ever written; Finish pads the
 * end with silence to flush both stages and trims the result to the expected length.
 */
using System;
using System.IO;
using System.Threading;

namespace CylaVik.Reader {
    internal sealed class PlaybackTuning {
        private const int Fine = 512;
        private readonly int channels, align, hop, span, seek, radius;
        private readonly double stretch, step;
        private readonly Action<byte[]> write;
        private readonly float[] window, sum, natural, region, kernel;
        private readonly Frames input, source;
        private readonly byte[] partial;
        private readonly MemoryStream output = new MemoryStream();
        private int held;
        private double nominal;
        private long previous = -1, stretched, produced, inputTotal, sourceTotal;

        internal PlaybackTuning(int sampleRate, int channels, int pitchSemitones, int speedPercent, Action<byte[]> write) {
            if (sampleRate <= 0 || channels < 1) throw new ArgumentOutOfRangeException(sampleRate <= 0 ? "sampleRate" : "channels");
            if (write == null) throw new ArgumentNullException("write");
            this.channels = channels; this.write = write; align = channels * 2; partial = new byte[align];
            double p = Math.Pow(2, Math.Max(Prefs.MinPitch, Math.Min(Prefs.MaxPitch, pitchSemitones)) / 12.0);
            double s = Math.Max(Prefs.MinSpeed, Math.Min(Prefs.MaxSpeed, speedPercent)) / 100.0;
            stretch = Math.Abs(p / s - 1) < 1e-9 ? 1 : p / s;
            step = Math.Abs(p - 1) < 1e-9 ? 1 : p;
            // 10 ms hops of 20 ms frames, searched ±10 ms: 240, 480 and 240 frames at 24000 Hz.
            hop = Math.Max(32, sampleRate / 100); span = hop * 2; seek = hop;
            window = new float[span];
            // A periodic Hann window: w[n] + w[n + hop] == 1, so overlapped frames sum to unity.
            for (int n = 0; n < span; n++) window[n] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / span));
            sum = new float[span * channels]; natural = new float[hop]; region = new float[2 * seek + hop];
            input = new Frames(channels); source = new Frames(channels);
            // Going down in pitch the cutoff is 1/step of Nyquist; eight zero crossings each side.
            double cutoff = Math.Min(1.0, 1.0 / step); radius = (int)Math.Ceiling(8 / cutoff);
            // The kernel, cutoff·sinc(cutoff·d) under a Hann window of half-width radius, tabled
            // at 1/Fine steps of d and read with linear interpolation.
            kernel = new float[radius * Fine + 2];
            for (int j = 0; j < kernel.Length; j++) {
                double d = (double)j / Fine, x = Math.PI * cutoff * d;
                kernel[j] = d >= radius ? 0 : (float)(cutoff * (x == 0 ? 1 : Math.Sin(x) / x) * (0.5 + 0.5 * Math.Cos(Math.PI * d / radius)));
            }
        }

        /// <summary>
        /// Takes the next chunk of PCM and writes whatever tuned audio is ready. Bytes of an
        /// unfinished frame are held for the next chunk.
        /// </summary>
        internal void Push(byte[] pcm) {
            if (pcm == null || pcm.Length == 0) return;
            int at = 0;
            if (held > 0) {
                int take = Math.Min(align - held, pcm.Length);
                Buffer.BlockCopy(pcm, 0, partial, held, take); held += take; at = take;
                if (held < align) return;
                held = 0; Take(partial, 0, align);
            }
            int whole = (pcm.Length - at) / align * align;
            if (whole > 0) Take(pcm, at, whole);
            held = pcm.Length - at - whole;
            if (held > 0) Buffer.BlockCopy(pcm, at + whole, partial, 0, held);
            Flush();
        }

        /// <summary>
        /// Writes the rest of the audio once the stream has ended. A trailing partial frame is
        /// dropped.
        /// </summary>
        internal void Finish(CancellationToken token) {
            token.ThrowIfCancellationRequested();
            held = 0;
            if (stretch != 1) Stretch(true, token);
            if (step != 1) Resample(true, token);
            Flush();
        }

        private void Take(byte[] pcm, int offset, int count) {
            if (stretch == 1 && step == 1) { output.Write(pcm, offset, count); return; }
            var frames = new float[count / 2];
            for (int i = 0; i < frames.Length; i++) frames[i] = BitConverter.ToInt16(pcm, offset + i * 2);
            if (stretch != 1) { input.Add(frames, frames.Length / channels); inputTotal += frames.Length / channels; Stretch(false, CancellationToken.None); }
            else Resampled(frames, frames.Length / channels);
        }

        /// <summary>
        /// Adds WSOLA frames while the input reaches far enough; when final, pads silence until the
        /// output is round(input × stretch) frames long.
        /// </summary>
        private void Stretch(bool final, CancellationToken token) {
            long expected = (long)Math.Round(inputTotal * stretch);
            while (!final || stretched < expected) {
                token.ThrowIfCancellationRequested();
                long center = (long)Math.Round(nominal);
                long lo = previous < 0 ? 0 : Math.Max(0, center - seek), hi = previous < 0 ? 0 : center + seek;
                long need = previous < 0 ? span : Math.Max(hi + span, previous + 2 * hop);
                if (need > input.End) { if (!final) break; input.Add(null, (int)(need - input.End)); }
                long best = lo;
                if (previous >= 0) {
                    // The candidate that best matches how the previous frame would have gone on.
                    for (int n = 0; n < hop; n++) natural[n] = input.Mono(previous + hop + n);
                    for (int n = 0; n < hi - lo + hop; n++) region[n] = input.Mono(lo + n);
                    // Every second candidate on every second frame first, then the neighbours of
                    // the best one in full.
                    int width = (int)(hi - lo), found = 0;
                    double top = double.NegativeInfinity;
                    for (int c = 0; c <= width; c += 2) { double v = Score(c, 2); if (v > top) { top = v; found = c; } }
                    top = double.NegativeInfinity;
                    for (int c = Math.Max(0, found - 1), last = Math.Min(width, found + 1); c <= last; c++) { double v = Score(c, 1); if (v > top) { top = v; best = lo + c; } }
                }
                // The first frame has no predecessor, so its rising half is taken at full weight.
                for (int n = 0; n < span; n++) {
                    float w = previous < 0 && n < hop ? 1f : window[n];
                    for (int ch = 0; ch < channels; ch++) sum[n * channels + ch] += w * input.At(best + n, ch);
                }
                previous = best; nominal += hop / stretch;
                int ready = final ? (int)Math.Min(hop, expected - stretched) : hop;
                if (step != 1) Resampled(sum, ready); else Emit(sum, 0, ready);
                stretched += ready;
                Array.Copy(sum, hop * channels, sum, 0, hop * channels);
                Array.Clear(sum, hop * channels, hop * channels);
            }
            // The next frame reads nothing before its earliest candidate or its predecessor's
            // continuation.
            if (previous >= 0) input.Drop(Math.Min((long)Math.Round(nominal) - seek, previous + hop));
        }

        /// <summary>
        /// Correlation of the candidate at region[c] with the natural continuation, normalised by
        /// the candidate's energy, over every stride-th frame of the overlap.
        /// </summary>
        private double Score(int c, int stride) {
            double dot = 0, energy = 1e-9;
            for (int n = 0; n < hop; n += stride) { float a = region[c + n]; dot += a * natural[n]; energy += a * a; }
            return dot / Math.Sqrt(energy);
        }

        private void Resampled(float[] frames, int count) {
            source.Add(frames, count); sourceTotal += count;
            Resample(false, CancellationToken.None);
        }

        /// <summary>
        /// Output frame j is the source read at j × step through a Hann-windowed sinc low-pass;
        /// when final, silence is padded and output stops at the end of the source.
        /// </summary>
        private void Resample(bool final, CancellationToken token) {
            var frame = new float[channels];
            while (true) {
                double t = produced * step;
                long i = (long)Math.Floor(t);
                if (final && t >= sourceTotal) break;
                if (i + radius + 1 > source.End) { if (!final) break; token.ThrowIfCancellationRequested(); source.Add(null, (int)(i + radius + 1 - source.End)); }
                Array.Clear(frame, 0, channels);
                for (long k = i - radius + 1; k <= i + radius; k++) {
                    if (k < 0) continue;
                    double at = Math.Abs(t - k) * Fine; int j = (int)at;
                    double h = j + 1 < kernel.Length ? kernel[j] + (kernel[j + 1] - kernel[j]) * (at - j) : 0;
                    for (int ch = 0; ch < channels; ch++) frame[ch] += (float)(h * source.At(k, ch));
                }
                Emit(frame, 0, 1);
                produced++;
            }
            source.Drop((long)Math.Floor(produced * step) - radius + 1);
        }

        private void Emit(float[] frames, int offset, int count) {
            for (int i = offset * channels, end = (offset + count) * channels; i < end; i++) {
                int v = (int)Math.Round(frames[i]);
                v = v > short.MaxValue ? short.MaxValue : v < short.MinValue ? short.MinValue : v;
                output.WriteByte((byte)v); output.WriteByte((byte)(v >> 8));
            }
        }

        private void Flush() {
            if (output.Length == 0) return;
            byte[] data = output.ToArray(); output.SetLength(0);
            write(data);
        }

        /// <summary>
        /// Interleaved float frames addressed by their absolute index since the stream began;
        /// indexes before zero read as silence.
        /// </summary>
        private sealed class Frames {
            private readonly int channels;
            private float[] data = new float[8192];
            private long start;
            internal long End { get; private set; }
            internal Frames(int channels) { this.channels = channels; }
            /// <summary>
            /// Appends count frames from values, or silence when values is null.
            /// </summary>
            internal void Add(float[] values, int count) {
                int used = (int)(End - start) * channels, more = count * channels;
                if (used + more > data.Length) Array.Resize(ref data, Math.Max(data.Length * 2, used + more));
                if (values != null) Array.Copy(values, 0, data, used, more); else Array.Clear(data, used, more);
                End += count;
            }
            internal float At(long frame, int ch) { return frame < 0 ? 0 : data[(frame - start) * channels + ch]; }
            internal float Mono(long frame) {
                if (frame < 0) return 0;
                float v = 0; long at = (frame - start) * channels;
                for (int ch = 0; ch < channels; ch++) v += data[at + ch];
                return v;
            }
            /// <summary>
            /// Forgets the frames before the given index.
            /// </summary>
            internal void Drop(long before) {
                before = Math.Min(before, End);
                if (before <= start) return;
                int keep = (int)(End - before) * channels;
                Array.Copy(data, (before - start) * channels, data, 0, keep);
                start = before;
            }
        }
    }
}
