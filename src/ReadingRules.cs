/*
 * Checks a small reading dictionary, saves it as JSON and rewrites comment text so that dictionary
 * terms are replaced by their readings. The constructor trims and validates the entries, orders
 * them longest first and hashes the serialized policy into Scope. Load falls back to an empty
 * policy when the file is missing, too large or invalid. Prepare asks ICU's Japanese break
 * iterator where the word boundaries are and locks spans that look like URLs, mail addresses, @/#
 * handles or dotted numbers. It then scans left to right and replaces the first term that fits.
 * When ICU cannot be loaded, text is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CylaVik.Reader {
    internal sealed class ReadingRules {
        private static readonly Regex protect = new Regex(@"(?:https?://|www\.)[^\s。、！？]+|[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}|[@#][A-Za-z0-9_]+|\d+(?:[./:-]\d+)+",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
        internal readonly ReadingPolicy Policy;
        internal readonly string Scope;
        private readonly ReadingWord[] sorted;
        internal ReadingRules(ReadingPolicy p) {
            if (p == null || p.Words == null || p.Words.Length > 100) throw new InvalidDataException("読み辞書は100件までです。");
            var terms = new HashSet<string>(StringComparer.Ordinal); var clean = new List<ReadingWord>();
            foreach (var w in p.Words) {
                string term = (w == null ? "" : w.Term ?? "").Trim(), read = (w == null ? "" : w.Reading ?? "").Trim();
                // Lengths are checked after trimming, and a control or format character in either
                // field rejects the whole policy, not just this entry.
                if (term.Length == 0 || term.Length > 48 || read.Length == 0 || read.Length > 64 || Regex.IsMatch(term + read,@"[\p{Cc}\p{Cf}]")) throw new InvalidDataException("表記は1～48文字、読みは1～64文字で入力してください。");
                // Duplicates are found after trimming and compared ordinally, so terms that differ
                // only in case or width count as distinct.
                if (!terms.Add(term)) throw new InvalidDataException("同じ表記が複数あります。");
                clean.Add(new ReadingWord { Term = term, Reading = read });
            }
            // Policy keeps the trimmed copies, so Save and Scope see the normalized values.
            Policy = new ReadingPolicy { Enabled = p.Enabled, Words = clean.ToArray() };
            // Longest first means that where "ABC" and "AB" both match at one position, "ABC"
            // wins. OrderByDescending is stable, so terms of equal length keep their dictionary
            // order.
            sorted = clean.OrderByDescending(x => x.Term.Length).ToArray();
            // Scope is a Base64 SHA-256 of "2:" plus the serialized policy. Rule sets with the
            // same Enabled flag and the same entries in the same order therefore share a Scope.
            using (var sha = SHA256.Create()) Scope = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("2:" + Json.Codec().Serialize(Policy))));
        }
        internal static ReadingRules Load(string file) {
            try {
                // A file over 131072 bytes is treated like a missing file.
                if (File.Exists(file) && new FileInfo(file).Length <= 131072) return new ReadingRules(Json.Codec().Deserialize<ReadingPolicy>(File.ReadAllText(file)));
            } catch (IOException) {} catch (ArgumentException) {} catch (InvalidOperationException) {} catch (InvalidDataException) {}
            return new ReadingRules(new ReadingPolicy());
        }
        /// <summary>
        /// The JSON is written to a unique sibling file and then moved over the target. The finally
        /// block deletes that temp file, which is already gone after a successful Replace or Move.
        /// </summary>
        internal void Save(string file) { Directory.CreateDirectory(Path.GetDirectoryName(file)); string tmp = file + "." + Guid.NewGuid().ToString("N"); try { File.WriteAllText(tmp, Json.Codec().Serialize(Policy)); if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); } finally { File.Delete(tmp); } }

        private static bool Latin(char c) { return c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_'; }
        /// <summary>
        /// Returns 1 for CJK ideographs, 2 for katakana and 0 for anything else, hiragana included.
        /// </summary>
        private static int Script(char c) { return c >= '\u3400' && c <= '\u9fff' || c >= '\uf900' && c <= '\ufaff' ? 1 : c >= '\u30a1' && c <= '\u30ff' ? 2 : 0; }
        /// <summary>
        /// True when two adjacent characters belong to one run: both ASCII letters, digits or
        /// underscore, or both of the same nonzero Script.
        /// </summary>
        private static bool Inside(char a, char b) { return (Latin(a) && Latin(b)) || (Script(a) != 0 && Script(a) == Script(b)); }
        internal string Prepare(string text) {
            if (!Policy.Enabled || sorted.Length == 0 || string.IsNullOrEmpty(text)) return text;
            // The array holds text.Length + 1 entries, so edge[end] is valid even when a term ends
            // at the last character.
            bool[] edge = JapaneseBreaks.Edges(text);
            if (edge == null) return text;
            bool[] locked = new bool[text.Length];
            foreach (Match m in protect.Matches(text)) for (int i = m.Index; i < m.Index + m.Length; i++) locked[i] = true;
            var output = new StringBuilder();
            for (int at = 0; at < text.Length; ) {
                ReadingWord hit = null;
                // Matching is tried only where ICU reports a boundary and the character is not
                // inside a protected span.
                if (edge[at] && !locked[at]) foreach (var w in sorted) {
                    int end = at + w.Term.Length;
                    // A term is skipped if it runs past the text, ends off a boundary, differs
                    // ordinally or overlaps any locked character.
                    if (end > text.Length || !edge[end] || string.CompareOrdinal(text, at, w.Term, 0, w.Term.Length) != 0 || Array.IndexOf(locked, true, at, w.Term.Length) >= 0) continue;
                    // ICU boundaries alone can still split a run. For example, with term "AB" in
                    // "xAB", at=1 and 'x','A' are both Latin, so the term is skipped.
                    if (at > 0 && Inside(text[at - 1], text[at])) continue;
                    if (end < text.Length && Inside(text[end - 1], text[end])) continue;
                    hit = w; break;
                }
                if (hit == null) { output.Append(text[at++]); continue; }
                at += hit.Term.Length;
                // The reading is used only if the output so far, plus the reading, plus the rest
                // of the source stays within max(180, source length). Example: output 90, reading
                // 60, 40 source characters left gives 190 > 180, so the term is kept.
                output.Append(output.Length + hit.Reading.Length + text.Length - at <= Math.Max(180, text.Length) ? hit.Reading : hit.Term);
            }
            return output.ToString();
        }
        private static class JapaneseBreaks {
            private static readonly object Gate = new object();
            private static Iterator it;
            private static bool unavailable;
            [DllImport("icu.dll",CallingConvention = CallingConvention.Cdecl)] private static extern Iterator ubrk_open(int type,[MarshalAs(UnmanagedType.LPStr)] string locale,IntPtr str,int length,ref int error);
            [DllImport("icu.dll",CallingConvention = CallingConvention.Cdecl)] private static extern void ubrk_close(IntPtr it);
            [DllImport("icu.dll",CallingConvention = CallingConvention.Cdecl)] private static extern void ubrk_setText(Iterator it,IntPtr str,int length,ref int error);
            [DllImport("icu.dll",CallingConvention = CallingConvention.Cdecl)] private static extern int ubrk_next(Iterator it);
            internal static bool[] Edges(string s) {
                // One shared iterator is serialized by Gate. A missing DLL or entry point disables
                // ICU for the rest of the process.
                lock (Gate) { if (unavailable) return null; try {
                    int error = 0;
                    if (it == null) it = ubrk_open(1,"ja",IntPtr.Zero,0,ref error);
                    // A positive ICU error code means failure. A failed open is also permanent,
                    // while a failed setText only returns null for this call.
                    if (error > 0 || it.IsInvalid) { unavailable = true; return null; }
                    // The string is pinned because ICU reads the UTF-16 buffer by address. The
                    // finally block detaches the text before unpinning, so the iterator never
                    // keeps a stale pointer.
                    GCHandle pinned = GCHandle.Alloc(s,GCHandleType.Pinned);
                    try { ubrk_setText(it,pinned.AddrOfPinnedObject(),s.Length,ref error); if (error > 0) return null;
                        // ubrk_next yields UTF-16 offsets up to s.Length and a negative value when
                        // done.
                        var edges = new bool[s.Length + 1]; edges[0] = true; int position;
                        while ((position = ubrk_next(it)) >= 0) edges[position] = true; return edges;
                    } finally { error = 0; ubrk_setText(it,IntPtr.Zero,0,ref error); pinned.Free(); }
                } catch (DllNotFoundException) { unavailable = true; return null; } catch (EntryPointNotFoundException) { unavailable = true; return null; } }
            }
            /// <summary>
            /// Wraps the ICU iterator so that releasing the handle calls ubrk_close.
            /// </summary>
            private sealed class Iterator : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid {
                public Iterator() : base(true) {}
                protected override bool ReleaseHandle() { ubrk_close(handle); return true; }
            }
        }
    }
}
