/*
 * Lists the WinMM wave output devices for the output picker and maps a saved choice back to a
 * device number. A device's Id is built from its product name, with "#2", "#3" … added for later
 * devices of the same name, so it stays the same from run to run while the set of devices does.
 * The system default has an empty Id and Name and opens through WAVE_MAPPER. BuildChoices puts the
 * default first, then the devices found, and keeps a saved device that is not connected as a
 * Missing entry so the choice survives until it comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace CylaVik.Reader {
    internal static class AudioOutput {
        private const uint WaveMapper = 0xFFFFFFFF;
        /// <summary>
        /// WAVEOUTCAPSW; the product name is at most 31 characters plus the terminator.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Caps {
            internal ushort mid, pid; internal uint driver;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string name;
            internal uint formats; internal ushort channels, reserved; internal uint support;
        }
        [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveOutGetDevCapsW(UIntPtr id, ref Caps caps, uint size);

        /// <summary>
        /// Pairs each device number with its entry, in device order. A device whose caps cannot be
        /// read is left out but does not shift the numbers of the others.
        /// </summary>
        private static IEnumerable<KeyValuePair<uint, AudioOutputDevice>> Scan() {
            uint count = waveOutGetNumDevs();
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (uint i = 0; i < count; i++) {
                var caps = new Caps();
                if (waveOutGetDevCapsW(new UIntPtr(i), ref caps, (uint)Marshal.SizeOf(typeof(Caps))) != 0) continue;
                string name = Normalize(caps.name);
                if (name == "") name = "名前のない出力先";
                int n; seen.TryGetValue(name, out n); seen[name] = ++n;
                // The first device of a name keeps the bare name as its Id; the second gets "#2".
                yield return new KeyValuePair<uint, AudioOutputDevice>(i, new AudioOutputDevice(
                    n == 1 ? name : name + "#" + n, name, n == 1 ? name : name + " (" + n + ")", false, false));
            }
        }

        /// <summary>
        /// The connected output devices, without the system default entry.
        /// </summary>
        internal static List<AudioOutputDevice> List() { return Scan().Select(p => p.Value).ToList(); }

        /// <summary>
        /// The picker's entries: the system default, then the saved device as Missing when it is
        /// set but not among those detected, then the detected devices.
        /// </summary>
        internal static List<AudioOutputDevice> BuildChoices(List<AudioOutputDevice> detected, string savedId, string savedName) {
            savedId = Normalize(savedId); savedName = Normalize(savedName);
            var values = new List<AudioOutputDevice> { new AudioOutputDevice("", "", "既定の出力先（システム設定）", true, false) };
            var found = (detected ?? new List<AudioOutputDevice>()).Where(d => d != null && !d.IsDefault && d.Id != "").ToList();
            if (savedId != "" && !found.Any(d => string.Equals(d.Id, savedId, StringComparison.OrdinalIgnoreCase)))
                values.Add(new AudioOutputDevice(savedId, savedName, (savedName != "" ? savedName : savedId) + "（未接続）", false, true));
            values.AddRange(found);
            return values;
        }

        /// <summary>
        /// The waveOutOpen device number for a saved Id; an empty Id is the system default
        /// (WAVE_MAPPER). A saved device that is no longer connected throws AudioOutputException.
        /// </summary>
        internal static uint ResolveWaveOutId(string id) {
            id = Normalize(id);
            if (id == "") return WaveMapper;
            foreach (var p in Scan()) if (string.Equals(p.Value.Id, id, StringComparison.OrdinalIgnoreCase)) return p.Key;
            throw new AudioOutputException("選択中の音声出力先が見つかりません。接続を確認するか、出力先を選び直してください。");
        }

        /// <summary>
        /// Cleans a device id or name: null becomes "", control characters are dropped and the
        /// ends trimmed; anything longer than 256 characters cannot be a device and becomes "".
        /// </summary>
        internal static string Normalize(string value) {
            if (value == null) return "";
            var b = new StringBuilder(value.Length);
            foreach (char c in value) if (!char.IsControl(c)) b.Append(c);
            string s = b.ToString().Trim();
            return s.Length > 256 ? "" : s;
        }
    }

    /// <summary>
    /// One entry of the output picker. The combo box shows Label.
    /// </summary>
    internal sealed class AudioOutputDevice {
        internal string Id { get; }
        internal string Name { get; }
        internal string Label { get; }
        internal bool IsDefault { get; }
        /// <summary>
        /// A saved device that is not connected now.
        /// </summary>
        internal bool Missing { get; }
        internal AudioOutputDevice(string id, string name, string label, bool isDefault, bool missing) {
            Id = id ?? ""; Name = name ?? ""; Label = label ?? ""; IsDefault = isDefault; Missing = missing;
        }
        public override string ToString() { return Label; }
    }

    /// <summary>
    /// The output device cannot be used; Message is shown to the user as is.
    /// </summary>
    internal sealed class AudioOutputException : Exception {
        internal AudioOutputException(string message) : base(message) { }
    }
}
