/*
 * Plays 16-bit PCM through WinMM using twelve fixed buffers that are queued in turn as a ring. The
 * device is opened lazily by the first Write and held paused until four blocks are queued, then
 * restarted, and paused again to refill after the queue drains. A slot is reused only after the
 * driver has marked its buffer finished, so Write polls and sleeps while the ring is full. Finish
 * drains whatever is queued, and Dispose resets, unprepares and frees every buffer and closes the
 * device.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CylaVik.Reader
{
    // Plays PCM streamed from the worker through a ring of WinMM buffers.
    // Writes block the calling thread until a slot is free.
    internal sealed class WaveRing : IDisposable
    {
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format
        {
            internal ushort tag, channels; internal uint rate, bytes;
            internal ushort align, bits, extra;
        }
        private struct Header
        {
            internal IntPtr data; internal uint length, recorded; internal UIntPtr user;
            internal uint flags, loops; internal IntPtr next; internal UIntPtr reserved;
        }
        [StructLayout(LayoutKind.Explicit, Size = 12)]
        private struct Position
        {
            [FieldOffset(0)] internal uint type;
            [FieldOffset(4)] internal uint value;
        }
        private const int Slots = 12;
        /// <summary>
        /// Offsets within the unmanaged header, computed once so Write can patch a buffer's length
        /// and read its flags in place.
        /// </summary>
        private static readonly int LengthOffset;
        private static readonly int FlagsOffset;
        private static readonly uint Size;
        private readonly IntPtr[] headers = new IntPtr[Slots], buffers = new IntPtr[Slots];
        private readonly bool[] used = new bool[Slots], prepared = new bool[Slots];
        private readonly int volume;
        private Action onStart;
        private readonly int sampleRate, channels, align, blockSize, reserve;
        private readonly string outputDeviceId;
        private IntPtr device = IntPtr.Zero;
        private readonly byte[] scratch;
        private int slot, buffered;
        private bool paused;

        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr h, uint id, ref Format f, IntPtr cb, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr h, IntPtr p, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr h, IntPtr p, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr h, IntPtr p, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutPause(IntPtr h);
        [DllImport("winmm.dll")] private static extern uint waveOutRestart(IntPtr h);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr h);
        [DllImport("winmm.dll")] private static extern uint waveOutGetPosition(
            IntPtr h, ref Position pos, uint size);
        static WaveRing()
        {
            LengthOffset = Marshal.OffsetOf(typeof(Header), "length").ToInt32();
            FlagsOffset = Marshal.OffsetOf(typeof(Header), "flags").ToInt32();
            Size = (uint)Marshal.SizeOf(typeof(Header));
        }

        internal WaveRing(int volume, Action onStart = null,
            int sampleRate = 24000, int channels = 1,
            string outputDeviceId = null)
        {
            if (sampleRate < 4000 || sampleRate > 192000 || channels < 1 || channels > 8)
                throw new InvalidDataException("対応していないPCM音声形式です。");
            this.volume = volume; this.onStart = onStart;
            this.sampleRate = sampleRate; this.channels = channels;
            this.outputDeviceId = outputDeviceId;
            // align is bytes per sample frame: two bytes per channel.
            align = channels * 2;
            // About 40 ms of audio per block, rounded down to whole frames and kept between 256
            // frames and 16384 bytes; 48000 Hz stereo gives 48000*4/25 = 7680 bytes.
            int target = Math.Max(align * 256, Math.Min(16384, sampleRate * align / 25 / align * align));
            // The default 24000 Hz mono case is fixed at 1920 bytes, which is also 40 ms.
            blockSize = sampleRate == 24000 && channels == 1 ? 1920 : target;
            reserve = Slots / 3 * blockSize; // four blocks buffered before playback starts
            scratch = new byte[blockSize];
        }

        // Fires onStart once, as soon as the device reports played samples.
        private void Notify()
        {
            // The callback is cleared before it runs, so it fires at most once per instance.
            if (onStart != null && PlayedSamples() > 0) { Action first = onStart; onStart = null; first(); }
        }

        private static void Check(uint err)
        {
            // Any nonzero WinMM result becomes an AudioOutputException carrying that code.
            if (err != 0) throw new AudioOutputException("音声出力を使用できません (" + err + ")");
        }

        private void Open()
        {
            uint id = AudioOutput.ResolveWaveOutId(outputDeviceId);
            Format f = new Format { tag = 1, channels = (ushort)channels,
                rate = (uint)sampleRate, bytes = (uint)(sampleRate * align),
                align = (ushort)align, bits = 16 };
            // Opened with no callback; completion is detected by polling each header's flags in
            // Busy.
            Check(waveOutOpen(out device, id, ref f, IntPtr.Zero, IntPtr.Zero, 0));
            for (int i = 0; i < Slots; i++)
            {
                buffers[i] = Marshal.AllocHGlobal(blockSize);
                headers[i] = Marshal.AllocHGlobal((int)Size);
                // Each header permanently points at its own buffer; only the length field changes
                // per write.
                Marshal.StructureToPtr(new Header { data = buffers[i], length = (uint)blockSize },
                    headers[i], false);
                Check(waveOutPrepareHeader(device, headers[i], Size));
                // Tracked per slot so Dispose unprepares only the headers that were prepared if
                // Open failed partway.
                prepared[i] = true;
            }
            // The device starts paused so queued blocks are held until Write has buffered the
            // reserve.
            Pause();
        }

        private void Pause()
        {
            Check(waveOutPause(device));
            paused = true;
            // Counts bytes queued since this pause, toward the reserve that triggers Resume.
            buffered = 0;
        }

        private void Resume()
        {
            // A restart with nothing queued is skipped, so the device stays paused until data
            // arrives.
            if (paused && buffered > 0) { Check(waveOutRestart(device)); paused = false; }
        }

        private bool Busy(int i)
        {
            // Busy means queued and the lowest flag bit not yet set by the driver; a never-used
            // slot is free.
            return used[i] && (Marshal.ReadInt32(headers[i], FlagsOffset) & 1) == 0;
        }

        private bool HasAudio()
        {
            for (int i = 0; i < Slots; i++) if (Busy(i)) return true;
            return false;
        }

        // Samples played so far (TIME_SAMPLES == 2); zero if the device is
        // closed or the query fails.
        internal uint PlayedSamples()
        {
            if (device == IntPtr.Zero) return 0;
            var pos = new Position { type = 2 };
            if (waveOutGetPosition(device, ref pos, (uint)Marshal.SizeOf(typeof(Position))) != 0
                || pos.type != 2) return 0;
            return pos.value;
        }

        internal void Write(byte[] pcm, CancellationToken token)
        {
            Write(pcm, 0, pcm.Length, token);
        }

        internal void Write(byte[] pcm, int offset, int count, CancellationToken token)
        {
            // count must hold whole frames, so a partial sample never reaches the device.
            if (pcm == null || offset < 0 || count <= 0 || offset > pcm.Length - count
                || count % align != 0)
                throw new InvalidDataException();
            token.ThrowIfCancellationRequested();
            if (device == IntPtr.Zero) Open();
            // When all queued audio has played, playback pauses again so the next burst is
            // rebuffered up to the reserve instead of starting block by block.
            if (!paused && !HasAudio()) Pause(); // backlog finished: arm a refill
            int end = offset + count;
            for (int at = offset; at < end; )
            {
                // The ring is full when the next slot in turn is still playing; the 3 ms poll also
                // gives Notify a chance to fire onStart.
                while (Busy(slot))
                {
                    token.ThrowIfCancellationRequested();
                    Notify();
                    Thread.Sleep(3);
                }
                token.ThrowIfCancellationRequested();
                int length = Math.Min(blockSize, end - at);
                if (volume != 100)
                {
                    for (int i = 0; i < length; i += 2)
                    {
                        // Volume is a percentage applied per little-endian 16-bit sample; at 50, a
                        // sample of 1000 becomes 500. The scratch copy leaves the caller's array
                        // unchanged.
                        short v = (short)(BitConverter.ToInt16(pcm, at + i) * volume / 100);
                        scratch[i] = (byte)v; scratch[i + 1] = (byte)(v >> 8);
                    }
                    Marshal.Copy(scratch, 0, buffers[slot], length);
                }
                else Marshal.Copy(pcm, at, buffers[slot], length);
                Marshal.WriteInt32(headers[slot], LengthOffset, length);
                Check(waveOutWrite(device, headers[slot], Size));
                used[slot] = true;
                slot = (slot + 1) % Slots;
                at += length;
                // With the default 1920-byte blocks, the reserve is 7680 bytes (160 ms) before
                // playback restarts.
                if (paused) { buffered += length; if (buffered >= reserve) Resume(); }
                Notify();
            }
        }

        internal void Finish(CancellationToken token)
        {
            if (device == IntPtr.Zero) return;
            // Forces playback even when less than the reserve was buffered, so a short clip is
            // still heard.
            Resume();
            while (HasAudio()) { token.ThrowIfCancellationRequested(); Notify(); Thread.Sleep(3); }
            Notify();
        }

        public void Dispose()
        {
            if (device == IntPtr.Zero) return;
            // Reset returns all queued buffers, so they can be unprepared and freed without
            // waiting for playback.
            waveOutReset(device);
            for (int i = 0; i < Slots; i++)
            {
                if (prepared[i]) waveOutUnprepareHeader(device, headers[i], Size);
                if (headers[i] != IntPtr.Zero) Marshal.FreeHGlobal(headers[i]);
                if (buffers[i] != IntPtr.Zero) Marshal.FreeHGlobal(buffers[i]);
            }
            waveOutClose(device);
            // Clearing the handle makes a second Dispose a no-op, and PlayedSamples then returns
            // zero.
            device = IntPtr.Zero;
        }
    }
}
