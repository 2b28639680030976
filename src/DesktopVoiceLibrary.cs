/*
 * Loads voice packs, each a JSON metadata file paired with a WAV sample in a per-account folder,
 * and accepts a pack only if every check passes. It also stores the pack chosen for a linked
 * account. The constructor fixes the folder paths once, and they are rechecked before each read.
 * Listing loads each candidate pack and drops the ones that fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CylaVik.Reader
{
    // Bridge to the Mini's approved voice-lab packs (account/voices/<pack>.json + .wav).
    // This class tolerates a missing or unreadable Mini folder (just no named voices),
    // but treats a pack with missing or corrupt audio as invalid instead of using it.
    internal sealed class DesktopVoiceLibrary
    {
        /// <summary>
        /// Exactly 64 lowercase hex characters; checks both the account folder name and the sample
        /// hash.
        /// </summary>
        private static readonly Regex Account = new Regex(@"\A[a-f0-9]{64}\z");
        /// <summary>
        /// Lowercase version-4 UUID text only, so ids carry no separators or dots.
        /// </summary>
        private static readonly Regex Pack = new Regex(
            @"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z");

        private readonly string root, voices;
        private readonly string choiceFile;

        /// <summary>
        /// Fields stay null unless the path is absolute and names a hex account folder directly
        /// inside voice-lab; Available and Remember then report nothing.
        /// </summary>
        internal DesktopVoiceLibrary(string accountPath, string profile)
        {
            if (string.IsNullOrEmpty(accountPath) || !Path.IsPathRooted(accountPath)) return;
            var acc = new DirectoryInfo(accountPath);
            if (acc.Parent == null || acc.Parent.Name != "voice-lab" ||
                !Account.IsMatch(acc.Name)) return;
            root = acc.FullName; voices = Path.Combine(root, "voices");
            choiceFile = Path.Combine(profile, "linked-" + acc.Name + ".txt");
        }

        private static bool Plain(string f)
        {
            return (File.GetAttributes(f) & FileAttributes.ReparsePoint) == 0;
        }
        /// <summary>
        /// Exceptions meaning bad or unreadable data; callers rethrow anything else.
        /// </summary>
        private static bool Invalid(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException ||
                   e is InvalidDataException || e is ArgumentException ||
                   e is FormatException || e is InvalidOperationException ||
                   e is OverflowException || e is InvalidCastException;
        }
        private bool Available()
        {
            return root != null && Directory.Exists(voices) &&
                   Plain(Path.GetDirectoryName(root)) && Plain(root) && Plain(voices);
        }
        /// <summary>
        /// Rejects oversized files before reading; the strict decoder throws on invalid UTF-8
        /// instead of substituting characters.
        /// </summary>
        private static string SmallFile(string path, int limit)
        {
            if (!Plain(path)) throw new InvalidDataException();
            using (var fs = File.OpenRead(path))
            {
                if (fs.Length > limit) throw new InvalidDataException();
                using (var r = new BinaryReader(fs))
                    return new UTF8Encoding(false, true).GetString(r.ReadBytes((int)fs.Length));
            }
        }

        private static string Digest(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        internal Voice Get(string key)
        {
            // Keys are desktop: plus the pack id; the prefix is eight characters, hence
            // Substring(8).
            if (key == null || !key.StartsWith("desktop:", StringComparison.Ordinal))
                throw new InvalidDataException();
            string id = key.Substring(8);
            if (!Pack.IsMatch(id) || !Available()) throw new InvalidDataException();
            var m = Json.Map(Json.Codec().DeserializeObject(SmallFile(Path.Combine(voices, id + ".json"), 32768)));
            string wav = Path.Combine(voices, id + ".wav");
            var wi = new FileInfo(wav);
            string name = Json.Get(m, "name") as string;
            string transcript = Json.Get(m, "transcript") as string;
            string hash = Json.Get(m, "sampleSha256") as string;
            // The JSON id must equal the file name and consent must be boolean true; the WAV must
            // exist, be a plain file, hold 44 to 3,000,000 bytes and match the declared hash.
            if (!(Json.Get(m, "id") as string == id) || Json.Get(m, "consent")?.Equals(true) != true ||
                string.IsNullOrWhiteSpace(name) || name.Length > 60 ||
                string.IsNullOrWhiteSpace(transcript) || transcript.Length > 1000 ||
                hash == null || !Account.IsMatch(hash) || !wi.Exists || !Plain(wav) ||
                wi.Length < 44 || wi.Length > 3000000 || Digest(wav) != hash) throw new InvalidDataException();
            var p = Json.Map(Json.Get(m, "playback"));
            // Missing values default to pitch 0 and speed 1.0; non-numeric strings throw
            // FormatException.
            double pitch = Convert.ToDouble(Json.Get(p, "pitch") ?? 0),
                   speed = Convert.ToDouble(Json.Get(p, "speed") ?? 1.0);
            // Pitch must be a whole number from -12 to 12, so 3.5 or 13 fail; the negated speed
            // tests also reject NaN.
            if (pitch != Math.Truncate(pitch) || Math.Abs(pitch) > 12 ||
                !(speed >= 0.5) || !(speed <= 2.0)) throw new InvalidDataException();
            string mode = Json.Get(m, "readingMode") as string;
            // Known modes pass through, reference is stored as icl, and a missing or unknown mode
            // becomes legacy.
            switch (mode)
            {
                case "icl": case "xvector": case "priority": break;
                case "reference": mode = "icl"; break;
                default: mode = "legacy"; break;
            }
            return new Voice {
                Id = key, Name = name, Reference = wav,
                Transcript = transcript, Hash = hash,
                Pitch = (int)pitch, Speed = speed, DesktopMode = mode
            };
        }

        internal List<Voice> List()
        {
            var result = new List<Voice>();
            try
            {
                if (Available())
                    foreach (var f in Directory.EnumerateFiles(voices, "*.json"))
                    {
                        string id = Path.GetFileNameWithoutExtension(f);
                        if (!Pack.IsMatch(id)) continue;
                        // A bad pack is skipped without stopping the listing; the outer catch
                        // covers enumeration failures.
                        try { result.Add(Get("desktop:" + id)); }
                        catch (Exception exn) { if (!Invalid(exn)) throw; }
                    }
            }
            catch (Exception exn) { if (!Invalid(exn)) throw; }
            return result.OrderBy(v => v.Name).ToList();
        }

        // The Reader's memory of this linkage wins, then the given choice, then
        // the Mini's own desktop choice for the same account, then null.
        internal string Preferred(string miniChoice)
        {
            try
            {
                // A readable remembered choice is returned as stored; a read failure falls through
                // to the next source.
                if (choiceFile != null && File.Exists(choiceFile))
                {
                    return SmallFile(choiceFile, 128);
                }
            }
            catch (Exception exn) { if (!Invalid(exn)) throw; }
            if (!String.IsNullOrEmpty(miniChoice)) return miniChoice;
            try
            {
                if (Available())
                {
                    // The selection file is capped at 512 bytes, and its id is used only if it
                    // matches the pack pattern.
                    var m = Json.Map(Json.Codec().DeserializeObject(SmallFile(Path.Combine(root, "selected.json"), 512)));
                    string id = Json.Get(m, "id") as string;
                    if (id != null && Pack.IsMatch(id)) return "desktop:" + id;
                }
            }
            catch (Exception exn) { if (!Invalid(exn)) throw; }
            return null;
        }

        internal bool Remember(string key)
        {
            // Returns false without writing when the constructor rejected the account path; write
            // errors propagate to the caller.
            if (choiceFile == null) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(choiceFile));
            // Writing a uniquely named temporary file first means a failed write leaves the
            // existing choice untouched.
            string temp = choiceFile + "." + Guid.NewGuid().ToString("N");
            try
            {
                System.IO.File.WriteAllText(temp, key, new UTF8Encoding(false));
                if (File.Exists(choiceFile))
                {
                    File.Replace(temp, choiceFile, null);
                }
                else File.Move(temp, choiceFile);
            }
            finally
            {
                // After a successful swap Delete finds nothing; after a failure it removes the
                // leftover.
                File.Delete(temp);
            }
            return true;
        }
    }
}
