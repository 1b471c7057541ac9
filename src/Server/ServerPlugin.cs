/*
 * Hooks quest saving into the game's world save and shutdown, and holds the serving rules that
 * need no network. The two Harmony postfixes run after ZNet.Save and ZNet.Shutdown and call
 * QuestServer, catching every exception so a quest failure is logged and does not reach the game's
 * own save path. ServeRules builds folder and file paths, writes the bundled example and starter
 * files through a temporary file and a move, and builds cheap stamps and fingerprints for polling.
 * BoundGiverRules edits the store's BoundGivers map when a giver is bound or unbound, and builds
 * the message sent back.
 */
using System;
using HarmonyLib;
using QuestMod.Configuration;
using QuestMod.Quests.Engine;
using IO = System.IO;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// A postfix runs only after the game's own save has run, so the quest state is written along
    /// with each world save.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Save")]
    internal static class QuestSavePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // The catch keeps a quest error from propagating out of ZNet.Save into the game.
            try { QuestServer.OnWorldSave(); }
            catch (Exception e)
            {
                // The logger is checked because this can run when Plugin.Log has not been set.
                if (Plugin.Log != null) Plugin.Log.LogError("quests: saving with the world failed (the quest file is written again at the next save). Reason: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Shutdown runs after the final save, so the quest state is written once more here.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class QuestShutdownPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Caught like the save postfix, so a failing final quest save does not interrupt
            // shutdown.
            try { QuestServer.OnShutdown(); }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("quests: the final save failed. Reason: " + e.Message);
            }
        }
    }

    /// <summary>
    /// What serving lets through, as rules that need no network and so have tests.
    ///
    /// An objective kind that serving cannot compare yet is reported as not active, which is
    /// what <see cref="IsKindActive"/> is for.
    /// </summary>
    internal static class ServeRules
    {
        internal const QuestBookMode DefaultBook = QuestBookMode.Files;

        /// <summary>
        /// Kills are credited on the server.
        /// </summary>
        internal const bool KillsAreCredited = true;

        /// <summary>
        /// The test book when test quests are asked for, otherwise the configured setting.
        /// </summary>
        internal static QuestBookMode Choose(bool testQuests, QuestBookMode setting)
        {
            // The test flag overrides any setting: Choose(true, Files) gives Test, and
            // Choose(false, Files) gives Files.
            return testQuests ? QuestBookMode.Test : setting;
        }

        /// <summary>
        /// The quest folder sits inside the data folder under the BepInEx config path;
        /// quest-sets.json sits in the data folder itself, one level above it.
        /// </summary>
        internal const string QuestFolderName = "quests";
        internal const string SaveSuffix = ".questmod.json";

        internal static string QuestFolderOf(string bepInExConfigPath)
        {
            // For a config path of "C:\cfg" this gives "C:\cfg\QuestyMcTreasureface\quests".
            return IO.Path.Combine(IO.Path.Combine(bepInExConfigPath, "QuestyMcTreasureface"), QuestFolderName);
        }

        internal static string SavePath(string worldsRoot, string worldName)
        {
            // The save sits beside the world's own files: a world named "Home:2" gives
            // "Home_2.questmod.json" on a system where ':' is not allowed in file names.
            return IO.Path.Combine(worldsRoot, SafeFileName(worldName) + SaveSuffix);
        }

        internal static string SafeFileName(string name)
        {
            var sb = new System.Text.StringBuilder();
            // A null name is treated as empty; each character the platform forbids in file names
            // becomes '_'.
            foreach (char c in name ?? "")
                sb.Append(Array.IndexOf(IO.Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            string s = sb.ToString().Trim();
            // Only an empty or whitespace-only name gives "world"; a name made only of forbidden
            // characters becomes underscores, not "world".
            return s.Length == 0 ? "world" : s;
        }

        internal const string SetsFileName = "quest-sets.json";
        internal const string SetsExampleName = "quest-sets.example.json";
        internal const string SetsExampleResource = "QuestMod.Quests.quest-sets.example.json";

        /// <summary>
        /// quest-sets.json lives in the data folder itself, one level above the quest folder
        /// (see <see cref="QuestFolderName"/>).
        /// </summary>
        internal static string SetsPathOf(string questFolder)
        {
            return IO.Path.Combine(ParentOf(questFolder), SetsFileName);
        }

        internal static string SetsExamplePathOf(string questFolder)
        {
            return IO.Path.Combine(ParentOf(questFolder), SetsExampleName);
        }

        private static string ParentOf(string questFolder)
        {
            // Trailing separators are trimmed so GetDirectoryName returns the parent rather than
            // the folder itself: "C:\data\quests\" becomes "C:\data\quests" and then "C:\data". A
            // relative folder is resolved against the current directory first.
            string full = IO.Path.GetFullPath(questFolder ?? "").TrimEnd(IO.Path.DirectorySeparatorChar, IO.Path.AltDirectorySeparatorChar);
            // GetDirectoryName returns null at a root, and the root itself is used then.
            return IO.Path.GetDirectoryName(full) ?? full;
        }

        /// <summary>
        /// Length and last-write tick of a file, or "" when there is no such file: the cheap key the
        /// poll compares.
        /// </summary>
        internal static string StampOf(string path)
        {
            try
            {
                var info = new IO.FileInfo(path);
                // A 120-byte file gives "120|" plus its tick count. A missing file, or a path that
                // throws, gives "", so a file that appears or disappears changes the stamp.
                return info.Exists ? info.Length.ToString() + "|" + info.LastWriteTimeUtc.Ticks.ToString() : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// The example file's text, read from the assembly. null when the resource did not ship.
        /// </summary>
        internal static string SetsExampleText()
        {
            // The resource name has to match the embedded name exactly; the stream and reader are
            // disposed either way.
            using (var stream = typeof(ServeRules).Assembly.GetManifestResourceStream(SetsExampleResource))
            {
                if (stream == null) return null;
                using (var reader = new IO.StreamReader(stream, System.Text.Encoding.UTF8)) { return reader.ReadToEnd(); }
            }
        }

        /// <summary>
        /// Writes the example file next to quest-sets.json when it is not there already, through a
        /// temporary file and a move: anything reading the folder sees the file or nothing, never
        /// half of it. An existing file is left alone, so the user's copy wins. Returns whether it wrote.
        /// </summary>
        internal static bool EnsureSetsExample(string questFolder, string text, out string problem)
        {
            problem = null;
            // Nothing to write is not an error: false is returned with problem left null.
            if (string.IsNullOrEmpty(questFolder) || text == null) return false;
            string path = SetsExamplePathOf(questFolder);
            try
            {
                // Only the final name is checked. A stale .tmp from an earlier try is overwritten,
                // and a file that appears before the move makes Move throw, which is reported as a
                // problem.
                if (IO.File.Exists(path)) return false;
                string tmp = path + ".tmp";
                // Written as UTF-8 without a byte order mark.
                IO.File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
                IO.File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                problem = "the example of " + SetsFileName + " could not be written to " + path + ": " + e.Message;
                return false;
            }
        }

        internal const string StarterResource = "QuestMod.Quests.first-steps.json";
        internal const string StarterFileName = "first-steps.json";

        /// <summary>
        /// The starter file's text, read from the assembly. null when the resource did not ship.
        /// </summary>
        internal static string StarterText()
        {
            using (var stream = typeof(ServeRules).Assembly.GetManifestResourceStream(StarterResource))
            {
                if (stream == null) return null;
                using (var reader = new IO.StreamReader(stream, System.Text.Encoding.UTF8)) { return reader.ReadToEnd(); }
            }
        }

        /// <summary>
        /// Writes the starter quests into a world that has no quest folder yet. An existing
        /// folder is a world somebody already has quests in, and its book is never touched.
        /// Through a temporary file and a move, like the example file, so whatever reads the
        /// folder sees the file or nothing. Only first-steps.json is written, no quest-sets.json.
        /// Returns whether it wrote.
        /// </summary>
        internal static bool EnsureStarter(string folder, string text, out string problem)
        {
            problem = null;
            if (string.IsNullOrEmpty(folder) || text == null) return false;
            try
            {
                // Any existing folder blocks the write, even an empty one.
                if (IO.Directory.Exists(folder)) return false;
                // CreateDirectory also creates missing parent folders, such as the data folder on
                // first run.
                IO.Directory.CreateDirectory(folder);
                string path = IO.Path.Combine(folder, StarterFileName);
                string tmp = path + ".tmp";
                IO.File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
                IO.File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                // Only a folder this call left empty is removed; a folder with the half-written
                // .tmp in it stays.
                problem = "the starter quests could not be written to " + folder + ": " + e.Message;
                // Do not leave behind an empty folder.
                try { if (IO.Directory.Exists(folder) && IO.Directory.GetFileSystemEntries(folder).Length == 0) IO.Directory.Delete(folder); }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// Every *.json in a folder and its subfolders with its length and last-write tick, in a
        /// stable order: the cheap key the poll compares, rather than the bytes.
        /// </summary>
        internal static string Fingerprint(string folder)
        {
            // A missing folder gives "", so a folder that appears later changes the fingerprint.
            if (string.IsNullOrEmpty(folder) || !IO.Directory.Exists(folder)) return "";
            var parts = new System.Collections.Generic.List<string>();
            foreach (string p in IO.Directory.GetFiles(folder, "*.json", IO.SearchOption.AllDirectories))
            {
                // The extension is checked again on the full path, so only names that really end
                // in .json, in any case, are counted.
                if (!p.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                var info = new IO.FileInfo(p);
                // The full path is part of each entry, so a rename or a move between subfolders
                // also changes the fingerprint.
                parts.Add(p + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks);
            }
            // GetFiles does not promise an order, so the entries are sorted to make equal folders
            // give equal strings.
            parts.Sort(StringComparer.Ordinal);
            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// What serving acts on: talk, collect, kill and outside objectives.
        /// </summary>
        internal static bool IsKindActive(ObjectiveKind kind)
        {
            // Every other kind is reported as not active.
            return kind == ObjectiveKind.Talk || kind == ObjectiveKind.Collect
                || kind == ObjectiveKind.Kill || kind == ObjectiveKind.Outside;
        }
    }

    /// <summary>
    /// The pure parts of binding a quest giver to a world object on the server. Kept without
    /// Unity or ZNet, so the rules have a test of their own.
    /// </summary>
    internal static class BoundGiverRules
    {
        /// <summary>
        /// Caps the giver id, which is rejected above it, and each text field, which Cut shortens
        /// to it.
        /// </summary>
        internal const int MaxText = 60;

        /// <summary>Binds <paramref name="npcId"/> to the object under the crosshair.</summary>
        internal static bool Bind(QuestMod.Quests.Engine.QuestStore store, string npcId, string role, string town,
            string name, string prefab, long zdoUser, uint zdoId, float x, float y, float z, out string message)
        {
            // Trimmed first, so surrounding spaces count neither toward the length nor against the
            // id check.
            npcId = (npcId ?? "").Trim();
            if (store == null) { message = "the quest server is not running"; return false; }
            // An id longer than MaxText is refused rather than cut, since the id is the key the
            // binding is stored under.
            if (npcId.Length == 0 || npcId.Length > MaxText || !QuestMod.Quests.Engine.JsonText.IsValidId(npcId))
            { message = "'" + npcId + "' is not a usable giver id: lower case letters, digits, underscore, dot and minus."; return false; }

            // One object, one name: a second bind on the same object moves it instead of
            // leaving the old name pointing at it too.
            var existing = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, QuestMod.Quests.Engine.BoundGiver>>(store.BoundGivers);
            // The loop walks a copy because removing from BoundGivers while enumerating it would
            // throw.
            foreach (var pair in existing)
            {
                // An entry under the same id, compared ignoring case, is not removed here; it is
                // left for the assignment below.
                if (pair.Value.ZdoUser == zdoUser && pair.Value.ZdoId == zdoId
                    && !string.Equals(pair.Key, npcId, System.StringComparison.OrdinalIgnoreCase))
                    store.BoundGivers.Remove(pair.Key);
            }

            // Role, name and prefab are trimmed and cut to MaxText, and the town is lowered as
            // well. The position is stored as given.
            var record = new QuestMod.Quests.Engine.BoundGiver
            {
                NpcId = npcId, Role = Cut(role), Town = Cut(town).ToLowerInvariant(), Name = Cut(name), Prefab = Cut(prefab),
                ZdoUser = zdoUser, ZdoId = zdoId, X = x, Y = y, Z = z
            };
            // Assigning by id replaces any earlier binding under that id, so binding an id to a
            // new object moves it.
            store.BoundGivers[npcId] = record;
            // Binding prefab "chest" as "smith" with role "smith" and no town gives "Bound chest
            // as 'smith' (smith@any town)."; an empty role drops the part in parentheses.
            message = "Bound " + (record.Prefab.Length > 0 ? record.Prefab : "the object") + " as '" + npcId + "'"
                + (record.Role.Length > 0 ? " (" + record.Role + "@" + (record.Town.Length > 0 ? record.Town : "any town") + ")" : "") + ".";
            return true;
        }

        /// <summary>Clears the binding for <paramref name="npcId"/>.</summary>
        internal static bool Unbind(QuestMod.Quests.Engine.QuestStore store, string npcId, out string message)
        {
            npcId = (npcId ?? "").Trim();
            if (store == null) { message = "the quest server is not running"; return false; }
            // An empty id is refused before the store is touched, and an id that is not bound
            // gives the same message.
            if (npcId.Length == 0 || !store.BoundGivers.Remove(npcId)) { message = "No giver is bound as '" + npcId + "'."; return false; }
            message = "Unbound '" + npcId + "'.";
            return true;
        }

        private static string Cut(string s)
        {
            s = (s ?? "").Trim();
            // Trimming happens before the cut, so a 75-character name keeps its first 60
            // characters, and a space at the cut point remains.
            return s.Length <= MaxText ? s : s.Substring(0, MaxText);
        }
    }
}
