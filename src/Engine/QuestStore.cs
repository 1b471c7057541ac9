/*
 * Holds the server's whole quest state and keeps it on disk. QuestStore is the in-memory model,
 * with characters by key and bound givers by NPC id, and StoreFile owns it. Open loads the main
 * file or falls back through .bak and .rot1 to .rot5, moving unreadable or foreign-world files
 * aside, and enters read-only mode when no usable copy exists. Save writes a temporary file,
 * flushes it, rotates the timed copies and swaps the new file in, keeping the previous one as
 * .bak. Messages collects what each step did, for an admin to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;

namespace QuestMod.Quests.Engine
{
    /// <summary>A bound quest giver: the row a real spawn is glued to.</summary>
    internal sealed class BoundGiver
    {
        internal string NpcId;
        internal string Role = "";
        internal string Town = "";
        internal string Name = "";
        internal string Prefab = "";
        internal long ZdoUser;
        internal uint ZdoId;
        /// <summary>
        /// World coordinates of the bound spawn; ToNpc always reports them as a known position.
        /// </summary>
        internal float X, Y, Z;

        internal NpcInfo ToNpc()
        {
            return new NpcInfo
            {
                Id = NpcId, Role = Role, Town = Town,
                Name = string.IsNullOrEmpty(Name) ? NpcId : Name,
                X = X, Y = Y, Z = Z, HasPosition = true
            };
        }
    }

    /// <summary>The whole server store.</summary>
    internal sealed class QuestStore
    {
        /// <summary>
        /// The format that StoreTooNewException quotes as the one this build reads.
        /// </summary>
        internal const int FormatVersion = 1;
        internal string World = "";
        /// <summary>Minted once, stored in the file.</summary>
        internal long WorldUid;
        internal string CatalogRev = "";
        internal DateTime SavedUtc;

        internal readonly Dictionary<string, CharacterRecord> Characters
            = new Dictionary<string, CharacterRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Giver ids are matched ignoring case, unlike character keys, which are ordinal.
        /// </summary>
        internal readonly Dictionary<string, BoundGiver> BoundGivers
            = new Dictionary<string, BoundGiver>(StringComparer.OrdinalIgnoreCase);

        internal CharacterRecord Find(string key)
        {
            // A null key returns null here instead of reaching the dictionary, which would throw.
            return key != null && Characters.TryGetValue(key, out var c) ? c : null;
        }

        internal CharacterRecord GetOrCreate(string key, string name, DateTime now)
        {
            // The key must not be null, because the dictionary throws on a null key.
            if (!Characters.TryGetValue(key, out var c))
            {
                c = new CharacterRecord(key) { FirstSeenUtc = now };
                Characters[key] = c;
            }
            // An empty name keeps the stored name, while the last-seen time moves forward on every
            // call.
            if (!string.IsNullOrEmpty(name)) c.Name = name;
            c.LastSeenUtc = now;
            return c;
        }

        /// <summary>Every record whose name matches, ignoring case.</summary>
        internal List<CharacterRecord> FindByName(string name)
        {
            var r = new List<CharacterRecord>();
            foreach (var c in Characters.Values)
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) r.Add(c);
            return r;
        }
    }

    /// <summary>Reads, validates and writes the single versioned store file.</summary>
    internal sealed class StoreFile
    {
        /// <summary>
        /// No byte-order mark is written; reading uses Encoding.UTF8, which accepts the file with
        /// or without one.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// The number of timed copies, .rot1 through .rot5.
        /// </summary>
        private const int Rotations = 5;
        private static readonly TimeSpan RotateEvery = TimeSpan.FromMinutes(30);

        internal readonly string Path;
        /// <summary>
        /// Always set once Open returns, even when every load path fails.
        /// </summary>
        internal QuestStore Store;

        /// <summary>True when the store on disk is not one this mod can safely
        /// own right now. A READ-ONLY store still serves its records; it never
        /// writes.</summary>
        internal bool ReadOnly { get; private set; }
        internal string ReadOnlyReason { get; private set; }
        internal readonly List<string> Messages = new List<string>();
        internal DateTime LastSavedUtc;
        /// <summary>
        /// Successful saves since the file was opened.
        /// </summary>
        internal int Saves;
        /// <summary>
        /// Time of the last rotation; the default value means none yet in this process, so the
        /// first save over an existing file rotates.
        /// </summary>
        private DateTime _rotated;

        private StoreFile(string path) { Path = path; }

        internal static StoreFile Open(string path, string world, long worldUid, DateTime now)
        {
            var f = new StoreFile(path);
            // Any exception that escapes Load lands here, including a failure to create the
            // directory.
            try { f.Load(world, worldUid, now); }
            catch (Exception e)
            {
                // Startup must not kill the host. A file we could not even examine
                // is treated like a corrupt one: start empty, say so, read-only.
                f.Store = NewStore(world, worldUid, now);
                f.GoReadOnly("the store could not be opened: " + e.Message);
            }
            return f;
        }

        private static QuestStore NewStore(string world, long worldUid, DateTime now)
        {
            return new QuestStore { World = world ?? "", WorldUid = worldUid, SavedUtc = now };
        }

        private void GoReadOnly(string reason)
        {
            ReadOnly = true;
            ReadOnlyReason = reason;
            // The same text also goes to Messages, so the read-only state is visible without
            // asking for the reason.
            Messages.Add("READ-ONLY: " + reason + ". Progress is kept in memory and is not saved until an admin acts (vq store accept-empty).");
        }

        /// <summary>Lifts read-only so the next save writes the store.</summary>
        internal void AcceptEmpty()
        {
            // Only the flag is cleared; whatever is in memory, empty or not, is what the next save
            // writes.
            ReadOnly = false;
            ReadOnlyReason = null;
            Messages.Add("the empty store was accepted; the next save writes it");
        }

        private List<string> Candidates()
        {
            // Order matters: Load tries the main file, then .bak, then .rot1 to .rot5, and takes
            // the first readable copy.
            var c = new List<string> { Path, Path + ".bak" };
            for (int i = 1; i <= Rotations; i++)
                c.Add(Path + ".rot" + i.ToString(CultureInfo.InvariantCulture));
            return c;
        }

        private void Load(string world, long worldUid, DateTime now)
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            // Created up front so that the first Save into a fresh location does not fail on a
            // missing folder.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            bool any = false;
            foreach (var f in Candidates()) if (File.Exists(f)) { any = true; break; }
            // Only when no copy exists at all does the store start empty and writable; if every
            // existing copy fails, read-only mode follows below.
            if (!any)
            {
                Store = NewStore(world, worldUid, now);
                Messages.Add("no store yet: starting an empty one at " + Path);
                return;
            }

            string lastError = null;
            bool moved = false;
            foreach (var f in Candidates())
            {
                if (!File.Exists(f)) continue;
                // Only the main file is quarantined on a read error; unreadable backups stay where
                // they are.
                bool primary = f == Path;
                QuestStore s;
                try { s = StoreJson.Read(File.ReadAllText(f, Encoding.UTF8)); }
                catch (StoreTooNewException e)
                {
                    // A newer format is refused outright; its backups are no better.
                    Store = NewStore(world, worldUid, now);
                    // The whole load stops here without trying the backups, and the empty store is
                    // read-only, so the newer file is never overwritten.
                    GoReadOnly(e.Message + " (" + System.IO.Path.GetFileName(f) + ")");
                    return;
                }
                catch (Exception e)
                {
                    // Only the first failure is kept for the messages.
                    if (lastError == null) lastError = System.IO.Path.GetFileName(f) + ": " + e.Message;
                    if (primary) moved = Quarantine(f, now);
                    continue;
                }

                // Checked only when both the file and the running world carry a uid; a zero on
                // either side lets the copy load and take the current uid.
                if (s.WorldUid != 0 && worldUid != 0 && s.WorldUid != worldUid)
                {
                    // A store written for another world is moved aside rather
                    // than served.
                    string aside = Path + ".world-" + s.WorldUid.ToString(CultureInfo.InvariantCulture);
                    try
                    {
                        // An earlier file of that world under the same name is kept, and this one gets a timed name.
                        if (File.Exists(aside)) aside += "-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        // This moves whichever candidate matched, main file or backup, and the
                        // loop ends without trying the others.
                        File.Move(f, aside);
                    }
                    catch (Exception e)
                    {
                        Store = NewStore(world, worldUid, now);
                        GoReadOnly("the store belongs to another world (uid " + s.WorldUid.ToString() + ") and could not be moved aside: " + e.Message);
                        return;
                    }
                    // The empty store is writable, so the next save creates a fresh main file for
                    // this world.
                    Store = NewStore(world, worldUid, now);
                    Messages.Add(string.Format(
                        "the store was written for another world called '{0}' (uid {1}); it was moved to {2} and an empty store starts",
                        s.World, s.WorldUid, System.IO.Path.GetFileName(aside)));
                    return;
                }

                // The first readable copy for this world wins, and later candidates are not read.
                Store = s;
                if (string.IsNullOrEmpty(Store.World)) Store.World = world ?? "";
                if (Store.WorldUid == 0) Store.WorldUid = worldUid;
                // The store was restored from a backup, or the main file failed first; the message
                // warns that recent progress is gone, and the store stays writable.
                if (!primary || lastError != null)
                {
                    Messages.Add(string.Format(
                        "the store file could not be read ({0}); it was restored from {1} ({2} characters). Progress since that copy was written is lost.",
                        lastError, System.IO.Path.GetFileName(f), Store.Characters.Count));
                    return;
                }
                Messages.Add(string.Format("loaded the store: {0} characters, {1} bound givers",
                    Store.Characters.Count, Store.BoundGivers.Count));
                return;
            }

            // Reached when every existing copy failed to read.
            Store = NewStore(world, worldUid, now);
            GoReadOnly("no copy of the store can be read (" + lastError + ")" + (moved ? "; the unreadable file was moved aside" : ""));
        }

        /// <summary>The unreadable file is kept, not deleted, under its own name,
        /// which is also what stops the next save from overwriting it.</summary>
        private bool Quarantine(string file, DateTime now)
        {
            // The suffix, accurate to the second, keeps successive quarantines apart; if the
            // target already exists, the move throws and the file stays in place.
            string dest = file + ".corrupt-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            try
            {
                File.Move(file, dest);
                Messages.Add("the unreadable store was moved to " + System.IO.Path.GetFileName(dest));
                return true;
            }
            catch (Exception e) { Messages.Add("the unreadable store could not be moved aside: " + e.Message); }
            return false;
        }

        /// <summary>Atomic write: a tmp file that is flushed to disk, then moved
        /// over the old one. A reader therefore sees the old complete store or the
        /// new complete store, never a half of one. Returns false, without touching
        /// the existing file, when it cannot.</summary>
        internal bool Save(DateTime now, out string error)
        {
            error = null;
            // A read-only store refuses every save until AcceptEmpty lifts the flag.
            if (ReadOnly) { error = "the store is read-only: " + ReadOnlyReason; return false; }
            // The temporary file sits next to the target, so the final move stays within one
            // directory.
            string tmp = Path + ".tmp";
            try
            {
                // Stamped before serializing so the written text carries this save's time; the
                // value stays set even if the write then fails.
                Store.SavedUtc = now;
                var text = StoreJson.Write(Store);
                var dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // FileMode.Create truncates any tmp file left over from an earlier failed save.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var bytes = Utf8.GetBytes(text);
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) asks the OS to write its buffers through to disk before the
                    // swap.
                    fs.Flush(true);
                }
                // Rotation copies the current file before it is replaced, so .rot1 holds the
                // previous save, not this one; with no existing file, there is nothing to rotate
                // or back up.
                if (File.Exists(Path)) { RotateIfDue(now); SwapIn(tmp); }
                else File.Move(tmp, Path);
                LastSavedUtc = now;
                Saves++;
                return true;
            }
            catch (Exception e)
            {
                error = "the store could not be saved: " + e.Message;
                // A failure during cleanup is swallowed, so the save's own error is the one
                // reported.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>Replaces <see cref="Path"/> with <paramref name="tmp"/> and
        /// keeps the old file as .bak. File.Replace is atomic where ReplaceFile
        /// is available; where it is not, a copy-then-move is the best this OS or
        /// mono build offers, and is still never half a store in Path itself.</summary>
        private void SwapIn(string tmp)
        {
            var bak = Path + ".bak";
            // File.Replace moves tmp into Path and keeps the replaced file as .bak in one call.
            try { File.Replace(tmp, Path, bak); }
            catch (Exception)
            {
                // In the fallback, the old file is copied to .bak before it is deleted, so a copy
                // of the previous store exists throughout.
                File.Copy(Path, bak, true);
                File.Delete(Path);
                File.Move(tmp, Path);
            }
        }

        /// <summary>.rot1 is the newest copy and is at most one interval old; the
        /// rest step back one interval each. Copying the bytes is the right unit:
        /// every one of them is a complete store that was valid when it was written.</summary>
        private void RotateIfDue(DateTime now)
        {
            string newest = Path + ".rot1";
            // If a save at minute 0 rotates, a save at minute 20 skips and one at minute 31
            // rotates again; a missing .rot1 forces a rotation regardless.
            if (_rotated != default(DateTime) && now - _rotated < RotateEvery && File.Exists(newest)) return;
            _rotated = now;
            // Walks from the oldest slot down, so .rot4 moves into .rot5 before .rot3 overwrites
            // .rot4, and no copy is lost mid-shift; only the old .rot5 is dropped.
            for (int i = Rotations; i >= 2; i--)
            {
                string from = Path + ".rot" + (i - 1).ToString(CultureInfo.InvariantCulture);
                string to = Path + ".rot" + i.ToString(CultureInfo.InvariantCulture);
                if (File.Exists(from)) File.Copy(from, to, true);
            }
            // Last, the current main file becomes the new .rot1.
            File.Copy(Path, newest, true);
        }
    }

    /// <summary>The store text is not in a valid format.</summary>
    internal sealed class StoreFormatException : Exception
    {
        /// <summary>
        /// Load does not single this type out: it falls under the general read failure, unlike
        /// StoreTooNewException.
        /// </summary>
        internal StoreFormatException(string message) : base(message) { }
        internal StoreFormatException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The store on disk is from a build this one cannot read; writing
    /// to it would downgrade it. Refused before anything else is decided.</summary>
    internal sealed class StoreTooNewException : Exception
    {
        /// <summary>
        /// The format number found in the file, kept alongside the message.
        /// </summary>
        internal int Format;
        internal StoreTooNewException(int format)
            : base(string.Format("the store is format {0}; this version of the mod reads format {1}",
                format, QuestStore.FormatVersion))
        {
            Format = format;
        }
    }
}
