/*
 * Keeps one PinSet of pinned quest ids for the current local character, loaded from and written
 * back to that character's m_customData under DataKey. Sync must run whenever the character may
 * have changed. Toggle and Prune change the set and save straight away, and Reset clears it so
 * that the next Sync reloads.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QuestMod.Quests
{
    // Which journal rows a player has pinned, kept in that player's character
    // save (Player.m_customData). Kept apart from the journal, which is the
    // server's; pins are only ever checked back against it (see Prune).
    // A save is skipped unless the local character is the one the pins were
    // loaded for.
    internal static class QuestPins
    {
        public const string DataKey = "questmod.quest.pins";

        private static PinSet _set = new PinSet();
        private static long _loadedFor;

        public static bool IsPinned(string questId) { return _set.Contains(questId); }
        public static int Count { get { return _set.Count; } }

        // Reload when the local character changes; returns whether the pins
        // were reloaded.
        public static bool Sync(Player me)
        {
            if (me == null) return false;

            long id = me.GetPlayerID();
            // Id 0 is treated as no character yet; the same id means the pins are already loaded,
            // so nothing is reread.
            if (id == 0 || id == _loadedFor) return false;

            string raw;
            // A missing key leaves raw null, and it goes to PinSet.Parse as is.
            me.m_customData.TryGetValue(DataKey, out raw);
            _set = PinSet.Parse(raw);
            _loadedFor = id;
            return true;
        }

        public static bool Toggle(string questId)
        {
            // The set changes in memory even when Save skips writing.
            bool pinned = _set.Toggle(questId);
            Save();
            return pinned;
        }

        // Drop pins for quests this character no longer holds.
        public static void Prune(QuestJournal journal)
        {
            if (journal == null) return;

            System.Collections.Generic.List<string> held = new System.Collections.Generic.List<string>(journal.Active.Count);
            foreach (JournalQuest q in journal.Active) held.Add(q.Id);

            // Writes only when at least one pin was removed.
            if (_set.Prune(held) > 0) Save();
        }

        public static void Reset()
        {
            _set = new PinSet();
            // With _loadedFor at 0, Save writes nothing until Sync loads a character again.
            _loadedFor = 0;
        }

        private static void Save()
        {
            Player me = Player.m_localPlayer;
            if (me == null || _loadedFor == 0 || me.GetPlayerID() != _loadedFor) return;

            try
            {
                // An empty set removes the key instead of storing an empty value.
                if (_set.Count == 0) me.m_customData.Remove(DataKey);
                else me.m_customData[DataKey] = _set.Serialize();
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning("quests: could not save the pinned quests (non-fatal, they stay pinned "
                    + "until you leave). Reason: " + e.Message);
            }
        }
    }

    // The ids a player has pinned: at most MaxPins, each a non-empty id of at most MaxIdLength
    // characters, written as a sorted JSON array; anything else read back counts as nothing pinned.
    internal sealed class PinSet
    {
        public const int MaxPins = 64;
        public const int MaxIdLength = Server.QuestRules.MaxIdLength;

        private readonly HashSet<string> _ids = new HashSet<string>(System.StringComparer.Ordinal);

        public int Count { get { return _ids.Count; } }

        public bool Contains(string questId) { return questId != null && _ids.Contains(questId); }

        // Pins or unpins; returns whether the id is pinned now. A bad id or a full set changes nothing.
        public bool Toggle(string questId)
        {
            if (string.IsNullOrEmpty(questId) || questId.Length > MaxIdLength) return false;
            if (_ids.Remove(questId)) return false;
            if (_ids.Count >= MaxPins) return false;
            _ids.Add(questId);
            return true;
        }

        // Keeps only the ids in held; returns how many were dropped.
        public int Prune(IEnumerable<string> held)
        {
            var keep = new HashSet<string>(held ?? Enumerable.Empty<string>(), System.StringComparer.Ordinal);
            return _ids.RemoveWhere(id => !keep.Contains(id));
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(_ids.OrderBy(id => id, System.StringComparer.Ordinal).ToList());
        }

        public static PinSet Parse(string raw)
        {
            var set = new PinSet();
            JArray list;
            try { list = JToken.Parse(raw ?? "") as JArray; }
            catch (JsonException) { return set; }
            if (list == null) return set;
            foreach (JToken t in list)
                if (t.Type == JTokenType.String && !set.Contains((string)t)) set.Toggle((string)t);
            return set;
        }
    }
}
