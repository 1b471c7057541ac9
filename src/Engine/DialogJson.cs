/*
 * Turns a catalog and a dialog state into the compact dialog JSON. DialogJson.Build writes the NPC
 * header, then one row per entry shaped by that entry's state. ApiJson supplies the shared
 * objective and reward arrays, naming targets through an ILabeler. PlainLabeler is the identity
 * labeler that returns each raw prefab or name.
 */
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine;

/// <summary>Labels every target with its own prefab or name.</summary>
internal sealed class PlainLabeler : ILabeler
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    internal static readonly PlainLabeler Instance = new PlainLabeler();
    public string Creature(string prefab) => prefab;
    public string Item(string prefab) => prefab;
    public string Pickable(string prefab) => prefab;
    public string Piece(string prefab) => prefab;
    public string Skill(string name) => name;
    public string Place(string name) => name;
}

/// <summary>The JSON shapes shared by the dialog and journal payloads. Version goes first so a client can compare before it parses the rest.</summary>
internal static class ApiJson
{
    internal const int Version = 1;

    internal static string Label(ClientObjective o, ILabeler lab)
    {
        // A non-empty authored label is returned before any kind-based naming.
        if (!string.IsNullOrEmpty(o.Label)) return o.Label;   // authored prose always wins
        switch (o.Kind)
        {
            case "kill":
            // A loot objective with a target shows the raw target. Kill, or loot without a target,
            // goes through lab.Creature; with PlainLabeler, kill "Boar" gives "Boar".
            case "loot": return o.Kind == "loot" && !string.IsNullOrEmpty(o.Target) ? o.Target : lab.Creature(o.Target);
            case "collect":
            case "craft": return lab.Item(o.Target);
            // A non-empty Who is shown in place of the item name.
            case "deliver": return string.IsNullOrEmpty(o.Who) ? lab.Item(o.Target) : o.Who;
            case "harvest": return lab.Pickable(o.Target);
            case "build": return lab.Piece(o.Target);
            case "talk": return string.IsNullOrEmpty(o.Who) ? o.Target : o.Who;
            case "reach":
            case "escort": return lab.Place(o.Target);
            case "skill": return lab.Skill(o.Target);
            // Unknown kinds fall back to the raw target.
            default: return o.Target;
        }
    }

    /// <summary>One row per objective: have is clamped to need. A collect counts the player's items of its target; every other kind
    /// reads its counter from have.</summary>
    internal static JArray Objectives(ClientQuest q, System.Collections.Generic.IDictionary<string, int> have, ILabeler lab, System.Func<string, int> itemCount, bool counts)
    {
        var arr = new JArray();
        foreach (var o in q.Objectives)
        {
            var count = 0;
            // With counts false, every row shows have 0 and done false whatever the player holds.
            if (counts)
            {
                // Collect counts come from the itemCount callback, and a null callback counts 0.
                // Other kinds look up their objective id in the have map.
                if (o.Kind == "collect") count = itemCount != null ? System.Math.Min(itemCount(o.Target), int.MaxValue) : 0;
                else if (have != null && have.TryGetValue(o.Id, out var h)) count = h;
            }
            arr.Add(new JObject {
                ["id"] = o.Id, ["kind"] = o.Kind, ["label"] = Label(o, lab),
                ["have"] = counts ? System.Math.Min(count, o.Need) : 0, ["need"] = o.Need, ["done"] = counts && count >= o.Need});
            // Collect rows with a target gain item and quality fields. A quality below 1 is
            // written as 1, and exact is written only when true.
            if (o.Kind == "collect" && !string.IsNullOrEmpty(o.Target))
            {
                var row = (JObject)arr[arr.Count - 1];
                row["item"] = o.Target;
                row["quality"] = System.Math.Max(1, o.Quality);
                if (o.Exact) row["exact"] = true;
            }
        }
        return arr;
    }

    /// <summary>Rewards carry the machine fields the client words itself from. chance is included only when below 100.</summary>
    internal static JArray Rewards(System.Collections.Generic.IEnumerable<ClientReward> rewards, ILabeler lab)
    {
        var arr = new JArray();
        foreach (var r in rewards)
        {
            var o = new JObject { ["kind"] = r.Kind };
            switch (r.Kind)
            {
                case "item":
                    o["prefab"] = r.Prefab;
                    o["label"] = lab.Item(r.Prefab);
                    o["count"] = r.Count;
                    break;
                case "skill_xp":
                    o["skill"] = r.Skill;
                    o["label"] = lab.Skill(r.Skill);
                    o["amount"] = r.Amount;
                    break;
                case "random":
                case "choose":
                    // Random and choose rewards recurse, so nested options get the same fields and
                    // labels.
                    o["options"] = Rewards(r.Options, lab);
                    break;
                case "flag":
                case "key":
                case "boost":
                    o["label"] = r.Label;
                    break;
                default:
                    break;
            }
            // A chance of 100 or more is left out, so a missing chance means the reward is
            // certain.
            if (r.Chance < 100) o["chance"] = r.Chance;
            arr.Add(o);
        }
        return arr;
    }

    /// <summary>Compact, unindented JSON.</summary>
    internal static string Compact(JObject o) => o.ToString(Newtonsoft.Json.Formatting.None);
}

/// <summary>Composes the dialog payload: who answers, and for each of their quests a state with the page's text, objectives and rewards.</summary>
internal static class DialogJson
{
    internal static string Build(ClientCatalog cat, DialogState d, ILabeler lab, System.Func<string, int> itemCount, string playerTitle,
        System.Func<string, System.Collections.Generic.IDictionary<string, int>> haveOf)
    {
        var o = new JObject {
            ["v"] = ApiJson.Version,
            ["npc"] = new JObject { ["id"] = d.NpcId, ["name"] = d.NpcName, ["role"] = d.NpcRole, ["town"] = d.NpcTown },
            ["playerTitle"] = string.IsNullOrEmpty(playerTitle) ? null : playerTitle,
            ["nothingText"] = string.IsNullOrEmpty(d.NothingText) ? null : d.NothingText};
        var entries = new JArray();
        foreach (var e in d.Entries)
        {
            var q = cat.Find(e.QuestId);
            // The title falls back from the entry title to the catalog title to the bare quest id.
            var title = !string.IsNullOrEmpty(e.Title) ? e.Title : q != null ? q.Title : e.QuestId;
            var row = new JObject { ["quest"] = e.QuestId, ["state"] = e.State, ["title"] = title};
            switch (e.State)
            {
                case "locked":
                    // A null reason is written as an empty string.
                    row["reason"] = e.Reason ?? "";
                    break;
                case "cooldown":
                    row["timeLeftS"] = e.SecondsLeft;
                    break;
                default:
                    // An explicit entry text wins. Otherwise an offer shows Offer, a report shows
                    // Complete when it is non-empty, and other states show Progress.
                    row["text"] = !string.IsNullOrEmpty(e.Text) ? e.Text
                        : q != null ? (e.State == "offer" ? q.Offer : e.State == "report" && q.Complete.Length > 0 ? q.Complete : q.Progress) : "";
                    if (e.State == "offer" && q != null && !string.IsNullOrEmpty(q.Refuse)) row["refuse"] = q.Refuse;
                    // A quest missing from the catalog still gets empty objective and reward
                    // arrays, so every full row has both keys.
                    if (q != null)
                    {
                        // When haveOf is null, the have map is null and non-collect objectives
                        // count 0.
                        row["objectives"] = ApiJson.Objectives(q, haveOf?.Invoke(e.QuestId), lab, itemCount, true);
                        row["rewards"] = ApiJson.Rewards(q.Rewards, lab);
                        if (!string.IsNullOrEmpty(q.Credit)) row["credit"] = q.Credit;
                    }
                    else
                    {
                        row["objectives"] = new JArray();
                        row["rewards"] = new JArray();
                    }
                    row["choice"] = e.Choices > 0;
                    if (e.Choices > 0) row["choices"] = e.Choices;
                    break;
            }
            entries.Add(row);
        }
        o["entries"] = entries;
        return ApiJson.Compact(o);
    }
}
