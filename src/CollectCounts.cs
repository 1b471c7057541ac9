/*
 * Rewrites a quest JSON document so that each collect objective's have and done match a count
 * supplied by the caller. Fill walks the objectives of every quest in the top-level "active" and
 * "entries" arrays and hands each one to FillOne, which asks the Counter delegate and rewrites the
 * two fields only when they differ. A quest left short of any collect objective has its state
 * moved from the hand-in state back to the showing state. Str and Int read fields leniently, so a
 * missing or mistyped field falls back to a default instead of throwing. The input string comes
 * back unchanged when nothing changes or the text does not parse.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests;

/// <summary>
/// FB-253: a "collect" objective reads what the player is carrying, and the server never knows
/// what a player carries, so the client fills the count in from its own count. Only the have
/// and done of collect objectives, and the state of a quest that is still short, change -
/// nothing else in the document.
/// </summary>
internal static class CollectCounts
{
    /// <summary>Counts what the player carries of one prefab at a quality, either exactly that quality or not.</summary>
    internal delegate int Counter(string prefab, int quality, bool exact);

    /// <summary>
    /// The document with every collect objective's have and done filled in, or the same document
    /// back when there is nothing to fill (no collect objective in it, or it was not JSON).
    /// </summary>
    internal static string Fill(string json, Counter count)
    {
        if (string.IsNullOrEmpty(json) || count == null)
        {
            return json;
        }
        // A quick look before parsing the document: no collect objective, nothing to change.
        if (json.IndexOf("\"collect\"", StringComparison.Ordinal) < 0)
        {
            return json;
        }
        try
        {
            // A document whose root is an array or a plain value is returned as is.
            if (!(JToken.Parse(json) is JObject book))
            {
                return json;
            }
            bool changed = false;
            foreach (string list in new[] { "active", "entries" })
            {
                if (!(book[list] is JArray entries))
                {
                    continue;
                }
                // In "active", a short quest sitting on "ready" goes back to "active". In
                // "entries", one sitting on "report" goes back to "progress".
                string sitsOn = list == "active" ? "ready" : "report";
                string shows = list == "active" ? "active" : "progress";
                foreach (JToken row in entries)
                {
                    if (!(row is JObject quest) || !(quest["objectives"] is JArray objectives))
                    {
                        continue;
                    }
                    // anyShort is kept per quest: a single short collect objective pulls the
                    // quest's state back. Objectives of other kinds never count as short.
                    bool anyShort = false;
                    foreach (JToken item in objectives)
                    {
                        if (!(item is JObject obj))
                        {
                            continue;
                        }
                        if (FillOne(obj, count, out bool short_))
                        {
                            changed = true;
                        }
                        if (short_)
                        {
                            anyShort = true;
                        }
                    }
                    if (!anyShort)
                    {
                        continue;
                    }
                    // Only a quest in the hand-in state is moved. A quest in any other state keeps
                    // its state even when it is short.
                    if (!string.Equals(Str(quest, "state"), sitsOn, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // A quest the player is still short for is not ready to hand in.
                    quest["state"] = shows;
                    changed = true;
                }
            }
            // When anything changed, the document is written out compact. Otherwise the same
            // string instance that came in is returned, with its formatting untouched.
            return changed ? book.ToString(Newtonsoft.Json.Formatting.None) : json;
        }
        catch (Exception)
        {
            return json; // a document that will not parse is simply shown as read
        }
    }

    // Fills one collect objective's have and done from what is carried. Reports whether the objective
    // changed, and whether the player is still short of it.
    private static bool FillOne(JObject objective, Counter count, out bool isShort)
    {
        // Set first, so every early return below reports the objective as not short.
        isShort = false;
        if (!string.Equals(Str(objective, "kind"), "collect", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string prefab = Str(objective, "item");
        if (prefab.Length == 0)
        {
            return false;
        }
        // A negative need reads as 0 and a quality below 1 reads as 1, before the counter is
        // asked.
        int need = Math.Max(0, Int(objective, "need", 0));
        int quality = Math.Max(1, Int(objective, "quality", 1));
        bool exact =
            objective["exact"] is JValue exactValue
            && exactValue.Type == JTokenType.Boolean
            && (bool)exactValue;
        int carried = Math.Max(0, count(prefab, quality, exact));
        // For example, with need 10: carrying 14 gives have 10 and done true, and carrying 4 gives
        // have 4 and done false. With need 0 the objective is never done, so it stays short.
        int have = Math.Min(carried, need);
        bool done = need > 0 && carried >= need;
        isShort = !done;
        // A done field that is missing or is not a boolean counts as different, so it gets
        // written.
        bool differs =
            Int(objective, "have", 0) != have
            || !(objective["done"] is JValue doneValue)
            || doneValue.Type != JTokenType.Boolean
            || (bool)doneValue != done;
        if (differs)
        {
            objective["have"] = have;
            objective["done"] = done;
        }
        return differs;
    }

    // A string value, or "" for anything else.
    private static string Str(JObject o, string key)
    {
        if (!(o[key] is JValue value) || value.Type != JTokenType.String)
        {
            return "";
        }
        return (string)value;
    }

    // An integer value clamped to int, or the fallback for anything else.
    private static int Int(JObject o, string key, int fallback)
    {
        if (!(o[key] is JValue value) || value.Type != JTokenType.Integer)
        {
            return fallback;
        }
        // Reads the value as long, then clamps it to the int range: 3000000000 becomes 2147483647.
        return (int)Math.Min(Math.Max((long)value, int.MinValue), int.MaxValue);
    }
}
