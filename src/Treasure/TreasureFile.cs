/*
 * Saves and restores the world's treasure maps and chests as one indented JSON document, and
 * decides at load time which copy on disk to trust. TreasureJson turns a TreasureSnapshot into
 * text and back. It throws TreasureTooNewException for a newer format and TreasureFormatException
 * for damage. TreasureFile.Open runs Load once, trying the main file, then .bak, then .rot1 to
 * .rot3, and keeps the first copy that parses and matches the world uid; when every existing copy
 * fails it sets ReadOnly, and Save refuses to write until AcceptEmpty clears it. Save writes a
 * .tmp file first, then rotates and swaps it in, so the previous copy stays until the new one is
 * complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// Converts between a TreasureSnapshot and the file's JSON; Write and Read use the same key
    /// names, so a key renamed in one must change in the other.
    /// </summary>
    internal static class TreasureJson
    {
        /// <summary>
        /// Written into every file; Read refuses anything above it and anything below 1.
        /// </summary>
        internal const int Format = 1;

        /// <summary>
        /// Builds the document in memory and returns it as indented text, touching no file. A null
        /// world is written as an empty string and savedUtc uses the round-trip "o" format. The
        /// seed is written as 16 lowercase hex digits, so 255 becomes "00000000000000ff", which
        /// Read parses back with a hex parser.
        /// </summary>
        internal static string Write(TreasureSnapshot s, string world, long worldUid, DateTime savedUtc)
        {
            var maps = new JArray();
            foreach (var r in s.Maps)
                maps.Add(new JObject { ["id"] = r.Id, ["level"] = r.Level, ["x"] = r.X, ["z"] = r.Z, ["holder"] = r.Holder,
                                        ["serial"] = r.Serial, ["read"] = r.Read, ["dug"] = r.Dug, ["dugBy"] = r.DugBy, ["issuedAt"] = r.IssuedAt });
            var chests = new JArray();
            foreach (var r in s.Chests)
                chests.Add(new JObject { ["id"] = r.Id, ["level"] = r.Level, ["x"] = r.X, ["y"] = r.Y, ["z"] = r.Z,
                                          ["digger"] = r.Digger, ["diggerName"] = r.DiggerName, ["raisedAt"] = r.RaisedAt,
                                          ["opened"] = r.Opened, ["openedAt"] = r.OpenedAt,
                                          ["seed"] = r.Seed.ToString("x16", CultureInfo.InvariantCulture) });
            return new JObject
            {
                ["format"] = Format,
                ["world"] = world ?? "",
                ["worldUid"] = worldUid,
                ["savedUtc"] = savedUtc.ToString("o", CultureInfo.InvariantCulture),
                ["serial"] = s.Serial,
                ["maps"] = maps,
                ["chests"] = chests,
            }.ToString(Formatting.Indented);
        }

        /// <summary>Parses the treasure file. A file from a newer build is refused; a damaged one throws and
        /// the caller falls back. The world name and uid are what the caller checks the file belongs to.</summary>
        internal static TreasureSnapshot Read(string text, out string world, out long worldUid)
        {
            JObject o;
            // Parse errors are rewrapped as TreasureFormatException so Load treats them like any
            // other damage and moves on to the next copy.
            try { o = JObject.Parse(text); }
            catch (Exception e) { throw new TreasureFormatException("not valid JSON: " + e.Message); }

            // Int falls back to 0 when the key is missing or is not a JSON integer, so "format":
            // "1" written as text lands in the below-1 branch and throws.
            var fmt = Int(o, "format", 0);
            // The newer-build check comes before the damage check so a newer file is never
            // reported as damaged; Load stops at this exception instead of trying backups.
            if (fmt > Format)
                throw new TreasureTooNewException("the treasure file is version " + fmt + " and this mod reads " + Format);
            if (fmt < 1) throw new TreasureFormatException("no format number");

            world = (string)o["world"] ?? "";
            // A missing worldUid reads as 0, which Load treats as unknown and does not compare.
            worldUid = o["worldUid"] != null ? (long)o["worldUid"] : 0L;

            var snap = new TreasureSnapshot { Serial = Int(o, "serial", 0) };
            // One set serves both lists; the m: and c: prefixes let a map and a chest share an id,
            // while two maps or two chests with the same id throw.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A missing or non-array "maps" key yields no maps rather than an error; the same
            // holds for "chests" below.
            if (o["maps"] is JArray maps)
            {
                foreach (var tok in maps)
                {
                    if (!(tok is JObject m)) throw new TreasureFormatException("a map entry is not an object");
                    // An id that is missing, empty, over 64 characters or already seen fails the
                    // whole file, not just this entry.
                    var id = (string)m["id"] ?? "";
                    if (id.Length == 0 || id.Length > 64 || !seen.Add("m:" + id)) // an id only ever appears once
                        throw new TreasureFormatException("a map has no usable id: '" + id + "'");
                    // Level goes through TreasureRules.ClampLevel; other missing fields fall back
                    // to 0, false or an empty string.
                    snap.Maps.Add(new MapRecord
                    {
                        Id = id, Level = TreasureRules.ClampLevel(Int(m, "level", 0)),
                        X = Float(m, "x"), Z = Float(m, "z"), Holder = (string)m["holder"] ?? "",
                        Serial = Int(m, "serial", 0), Read = Bool(m, "read"), Dug = Bool(m, "dug"),
                        DugBy = (string)m["dugBy"] ?? "", IssuedAt = Double(m, "issuedAt"),
                    });
                }
            }
            if (o["chests"] is JArray chests)
            {
                foreach (var tok in chests)
                {
                    if (!(tok is JObject c)) throw new TreasureFormatException("a chest entry is not an object");
                    var id = (string)c["id"] ?? "";
                    if (id.Length == 0 || id.Length > 64 || !seen.Add("c:" + id))
                        throw new TreasureFormatException("a chest has no usable id: '" + id + "'");
                    // A chest with no seed gets seed 0; any text that is not hex throws. For
                    // example "ff" parses to 255.
                    var seedS = (string)c["seed"] ?? "0";
                    if (!ulong.TryParse(seedS, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var seed))
                        throw new TreasureFormatException("a chest has a seed that is not hex: '" + seedS + "'");
                    snap.Chests.Add(new ChestRecord
                    {
                        Id = id, Level = TreasureRules.ClampLevel(Int(c, "level", 0)),
                        X = Float(c, "x"), Y = Float(c, "y"), Z = Float(c, "z"),
                        Digger = (string)c["digger"] ?? "", DiggerName = (string)c["diggerName"] ?? "",
                        RaisedAt = Double(c, "raisedAt"), Opened = Bool(c, "opened"), OpenedAt = Double(c, "openedAt"),
                        Seed = seed,
                    });
                }
            }
            return snap;
        }

        /// <summary>
        /// Int returns the fallback for a missing or non-integer key. The other helpers give 0 or
        /// false only when the key is missing and otherwise cast the token, so any exception from a
        /// cast leaves Read and Load counts it as damage.
        /// </summary>
        private static int Int(JObject o, string key, int fallback) =>
            o[key] != null && o[key].Type == JTokenType.Integer ? (int)o[key] : fallback;
        private static float Float(JObject o, string key) => o[key] != null ? (float)o[key] : 0f;
        private static double Double(JObject o, string key) => o[key] != null ? (double)o[key] : 0d;
        private static bool Bool(JObject o, string key) => o[key] != null && (bool)o[key];
    }

    /// <summary>
    /// The treasure file's life: where it lives, what it loads, and how it writes. Each save goes through a temporary
    /// file, keeps a backup of the previous copy and, at most every half hour, a ring of older copies.
    ///
    /// If no copy of the file can be read, everything goes read-only rather than fresh: a fresh load would overwrite
    /// what players solved for. An admin clears it (quest_treasure_unlock).
    /// </summary>
    internal sealed class TreasureFile
    {
        internal readonly string Path;
        internal bool ReadOnly { get; private set; }
        internal string ReadOnlyReason { get; private set; }
        /// <summary>
        /// Replaced by the snapshot from the first readable copy; it stays empty when nothing
        /// loads, when a world mismatch moves the file aside, or when Open catches a failure.
        /// </summary>
        internal TreasureSnapshot Loaded = new TreasureSnapshot();
        /// <summary>
        /// Load, GoReadOnly, AcceptEmpty and Quarantine append to it; the class never clears it.
        /// </summary>
        internal readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Counts successful saves only.
        /// </summary>
        internal int Saves;
        /// <summary>
        /// Number of rotated copies kept, named .rot1 to .rot3.
        /// </summary>
        private const int Rotations = 3;
        private static readonly TimeSpan RotateEvery = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Time of the last rotation in this session; it is default until the first rotation, so
        /// the first save after Open that finds a main file always rotates.
        /// </summary>
        private DateTime _rotated;

        private TreasureFile(string path) { Path = path; }

        internal static TreasureFile Open(string path, string world, long worldUid)
        {
            var f = new TreasureFile(path);
            // Any exception escaping Load, such as a failure to create the directory, leaves an
            // empty snapshot and turns saving off instead of failing Open.
            try { f.Load(world, worldUid); }
            catch (Exception e) { f.Loaded = new TreasureSnapshot(); f.GoReadOnly("the treasure file could not be opened: " + e.Message); }
            return f;
        }

        private void GoReadOnly(string reason)
        {
            ReadOnly = true; ReadOnlyReason = reason;
            Messages.Add("READ-ONLY: " + reason + ". Treasure maps work in memory and nothing is saved until an admin acts (quest_treasure_unlock).");
        }

        /// <summary>An admin has answered the file: the empty state it left behind is accepted, and the next save writes.</summary>
        internal void AcceptEmpty()
        {
            ReadOnly = false; ReadOnlyReason = null;
            Messages.Add("the empty treasure state was accepted; the next save writes it");
        }

        /// <summary>
        /// Order matters: Load keeps the first readable copy, so the main file wins over .bak, .bak
        /// over the rotations, and .rot1 over .rot3.
        /// </summary>
        private List<string> Candidates()
        {
            var c = new List<string> { Path, Path + ".bak" };
            for (var i = 1; i <= Rotations; i++) c.Add(Path + ".rot" + i.ToString(CultureInfo.InvariantCulture));
            return c;
        }

        private void Load(string world, long worldUid)
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var anyMissing = false;
            // The flag turns true as soon as any candidate exists; only when none exists at all
            // does Load start empty without going read-only.
            foreach (var f in Candidates()) if (File.Exists(f)) { anyMissing = true; break; }
            if (!anyMissing) { Messages.Add("no treasure file yet: starting an empty one at " + Path); return; }

            // why keeps only the first failure, for the restore and read-only messages.
            string why = null;
            var quarantined = false;
            foreach (var f in Candidates())
            {
                if (!File.Exists(f)) continue;
                var isMain = f == Path;
                TreasureSnapshot snap;
                string w; long wu;
                try { snap = TreasureJson.Read(File.ReadAllText(f, Encoding.UTF8), out w, out wu); }
                catch (TreasureTooNewException e) { GoReadOnly(e.Message + " (" + System.IO.Path.GetFileName(f) + ")"); return; }  // a newer build wrote it: never overwrite
                catch (Exception e)
                {
                    if (why == null) why = System.IO.Path.GetFileName(f) + ": " + e.Message;
                    // Only the main file is quarantined; a damaged backup or rotation stays where
                    // it is and the loop goes on.
                    if (isMain) quarantined = Quarantine(f);
                    continue;
                }
                // A uid of 0 on either side cannot be checked.
                if (wu != 0 && worldUid != 0 && wu != worldUid)
                {
                    // The copy from the other world is renamed to .world-<uid>, or with a timed
                    // name when an earlier file of that world has it; Loaded stays empty and saving
                    // stays on, so the next save starts this world's file.
                    var moved = Path + ".world-" + wu.ToString(CultureInfo.InvariantCulture);
                    try { if (File.Exists(moved)) moved += "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture); File.Move(f, moved); }
                    catch (Exception e) { GoReadOnly("the treasure file belongs to another world (uid " + wu + ") and could not be moved aside: " + e.Message); return; }
                    Messages.Add($"the treasure file was written for another world called '{w}' (uid {wu}); it was moved to {System.IO.Path.GetFileName(moved)} and an empty one starts");
                    return;
                }
                Loaded = snap;
                // A copy other than the main file is reported as a restore, with a warning that
                // later progress is lost.
                if (!isMain || why != null) Messages.Add($"the treasure file could not be read ({why}); it was restored from {System.IO.Path.GetFileName(f)} ({snap.Maps.Count} maps, {snap.Chests.Count} chests). What happened since that copy was written is lost.");
                else Messages.Add($"loaded the treasure file: {snap.Maps.Count} maps, {snap.Chests.Count} chests");
                return;
            }
            // Reached only when candidates exist but every one threw; a good read and a uid
            // mismatch both return earlier.
            GoReadOnly("no copy of the treasure file can be read (" + why + ")" + (quarantined ? "; the unreadable file was moved aside" : ""));
        }

        private bool Quarantine(string file)
        {
            // The timestamp suffix, to the second, keeps this file apart from earlier quarantined
            // ones.
            var to = file + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            try { File.Move(file, to); Messages.Add("the unreadable treasure file was moved to " + System.IO.Path.GetFileName(to)); return true; }
            catch (Exception e) { Messages.Add("the unreadable treasure file could not be moved aside: " + e.Message); return false; }
        }

        internal bool Save(TreasureSnapshot snapshot, string world, long worldUid, DateTime now, out string error)
        {
            error = null;
            // While read-only nothing on disk is touched, and the reason goes back to the caller.
            if (ReadOnly) { error = "the treasure file is read-only: " + ReadOnlyReason; return false; }
            var tmp = Path + ".tmp";
            try
            {
                var json = TreasureJson.Write(snapshot, world, worldUid, now);
                var dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // FileMode.Create truncates a .tmp left by an earlier failed save; Flush(true)
                // asks the OS to write it through to disk before the real file is touched.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bytes = Utf8.GetBytes(json);
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // With no existing file there is nothing to back up or rotate, so the temp file is
                // simply renamed into place.
                if (File.Exists(Path))
                {
                    // Keep the last few writes on disk: games crash at the worst moment.
                    RotateIfDue(now);
                    SwapIn(tmp);
                }
                else File.Move(tmp, Path);
                Saves++;
                return true;
            }
            catch (Exception e)
            {
                error = "the treasure file could not be saved: " + e.Message;
                // Cleanup failures are swallowed so the first error is the one reported.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { /* ignored */ }
                return false;
            }
        }

        /// <summary>Swaps the new copy in. Replace when it works; otherwise back up and rename.</summary>
        private void SwapIn(string tmp)
        {
            var backup = Path + ".bak";
            // File.Replace moves the current main file to .bak and the temp file into its place in
            // one call.
            try { File.Replace(tmp, Path, backup); }
            catch (Exception)
            {
                // The fallback copies the main file to .bak before deleting it, so a previous copy
                // is on disk when the temp file is moved in.
                File.Copy(Path, backup, true);
                File.Delete(Path);
                File.Move(tmp, Path);
            }
        }

        /// <summary>
        /// Rotates at most once per RotateEvery in a session, unless .rot1 is missing. Copies shift
        /// upward in descending order, .rot2 to .rot3 and then .rot1 to .rot2, so none is
        /// overwritten before it is copied; then the current main file, the previous save, goes to
        /// .rot1. For example, saves at 0, 10 and 35 minutes rotate at 0 and 35 only.
        /// </summary>
        private void RotateIfDue(DateTime now)
        {
            var oldest = Path + ".rot1";
            if (_rotated != default && now - _rotated < RotateEvery && File.Exists(oldest)) return;
            _rotated = now;
            for (var i = Rotations; i >= 2; i--)
            {
                var from = Path + ".rot" + (i - 1).ToString(CultureInfo.InvariantCulture);
                var to = Path + ".rot" + i.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(from)) File.Copy(from, to, true);
            }
            File.Copy(Path, oldest, true);
        }

        /// <summary>
        /// No byte-order mark is written.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    }
}
