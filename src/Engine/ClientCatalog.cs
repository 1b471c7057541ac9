/*
 * Packs a server Catalog into compact JSON and reads that JSON back on the client. Build writes
 * the enabled quests with their objectives and rewards, every giver, and the sorted skill, item
 * and key names that requirement trees mention. It hashes that text, then appends the hash as
 * "rev" and records it on the Catalog. Parse rebuilds ClientCatalog, ClientQuest, ClientGiver,
 * ClientObjective and ClientReward objects from it, filling each absent key with the default the
 * builder leaves out. Any version mismatch or malformed input yields an empty catalog.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    /// The quests a peer may read, in the same form on every machine. A
    /// revision - a hash of that same text - says whether a peer's copy is
    /// current.
    internal sealed partial class ClientCatalog
    {
        /// <summary>
        /// Parse gives up when the payload's "v" differs from this, so a change here makes older
        /// payloads read as empty catalogs.
        /// </summary>
        internal const int Version = 1;
        /// <summary>
        /// Empty until Build or Parse sets it; Parse stores "" when the payload has no "rev".
        /// </summary>
        internal string Revision = "";
        internal readonly List<ClientQuest> Quests = new List<ClientQuest>();
        internal readonly List<ClientGiver> Givers = new List<ClientGiver>();

        /// Everything the quests' requirements refer to, sorted and de-duplicated.
        internal readonly List<string> FactSkills = new List<string>();
        internal readonly List<string> FactItems = new List<string>();
        internal readonly List<string> FactKeys = new List<string>();

        /// <summary>
        /// Ordinal lookup filled only by Add, so quests put straight into Quests cannot be found
        /// through Find.
        /// </summary>
        readonly Dictionary<string, ClientQuest> _byId = new Dictionary<string, ClientQuest>(StringComparer.Ordinal);

        /// <summary>
        /// A shared catalog with no quests and an empty revision.
        /// </summary>
        internal static readonly ClientCatalog Empty = new ClientCatalog();

        /// <summary>
        /// A null id returns null instead of reaching the dictionary, which would throw on a null
        /// key.
        /// </summary>
        internal ClientQuest Find(string id) { ClientQuest q; return id != null && _byId.TryGetValue(id, out q) ? q : null; }

        internal void Add(ClientQuest q)
        {
            Quests.Add(q);
            // The indexer rather than Add lets a repeated id replace the lookup entry without
            // throwing; both quests stay in Quests, but Find returns the later one.
            _byId[q.Id] = q;
        }

        // ---- server side --------------------------------------------------

        internal static string Build(Catalog catalog)
        {
            // The hash covers the payload before "rev" exists, so the revision depends only on the
            // content and not on itself.
            JObject payload = BuildObject(catalog);
            string revision = Hash(payload.ToString(Formatting.None));
            payload["rev"] = revision;
            // The same revision goes into the returned text as the last property, after "facts".
            catalog.Revision = revision;
            return payload.ToString(Formatting.None);
        }

        static JObject BuildObject(Catalog catalog)
        {
            // Properties are added in a fixed order (v, quests, givers, facts), so the same
            // catalog lists in the same order give the same compact text and the same hash.
            JObject o = new JObject { ["v"] = Version };

            JArray quests = new JArray();
            // Ordinal sorted sets drop duplicates and fix the order, so the fact lists do not
            // depend on which quest mentioned a name first.
            SortedSet<string> skills = new SortedSet<string>(StringComparer.Ordinal);
            SortedSet<string> items = new SortedSet<string>(StringComparer.Ordinal);
            SortedSet<string> keys = new SortedSet<string>(StringComparer.Ordinal);
            foreach (QuestDef q in catalog.Quests)
            {
                // A disabled quest is left out entirely, and so are the facts only it refers to.
                if (!q.Enabled) continue;
                quests.Add(BuildQuest(catalog, q));
                if (q.Requires != null) CollectFacts(q.Requires, skills, items, keys);
            }
            o["quests"] = quests;

            JArray givers = new JArray();
            foreach (GiverDef g in catalog.Givers)
            {
                // Givers are not filtered: every giver is sent, whether or not an enabled quest
                // uses it.
                JObject jg = new JObject { ["id"] = g.Id, ["name"] = g.DisplayName() };
                JArray npcs = new JArray();
                foreach (string n in g.Npcs) npcs.Add(n);
                jg["npcs"] = npcs;
                JArray roles = new JArray();
                // Roles travel as their ToString text, and the client keeps them as plain strings.
                foreach (RoleRef r in g.Roles) roles.Add(r.ToString());
                jg["roles"] = roles;
                givers.Add(jg);
            }
            o["givers"] = givers;

            o["facts"] = new JObject
            {
                ["skills"] = new JArray(skills), ["items"] = new JArray(items), ["keys"] = new JArray(keys)
            };

            return o;
        }

        /// <summary>
        /// Walks a requirement tree depth-first: All and Any recurse into their children, and leaf
        /// kinds add the keys of Levels or the entries of Names; any other kind adds nothing. For
        /// All(Skill{Swords:20}, NoItem{Coins:1}), "Swords" goes to skills and "Coins" to items.
        /// </summary>
        static void CollectFacts(RequirementDef r, ISet<string> skills, ISet<string> items, ISet<string> keys)
        {
            switch (r.Kind)
            {
                case RequirementKind.All:
                case RequirementKind.Any:
                    foreach (RequirementDef child in r.Children) CollectFacts(child, skills, items, keys);
                    break;
                case RequirementKind.Skill:
                case RequirementKind.SkillBelow:
                case RequirementKind.Title:
                    foreach (KeyValuePair<string, int> kv in r.Levels) skills.Add(kv.Key);
                    break;
                case RequirementKind.HasItem:
                case RequirementKind.NoItem:
                    foreach (KeyValuePair<string, int> kv in r.Levels) items.Add(kv.Key);
                    break;
                case RequirementKind.PlayerKey:
                case RequirementKind.NoPlayerKey:
                    foreach (string k in r.Names) keys.Add(k);
                    break;
            }
        }

        static JObject BuildQuest(Catalog catalog, QuestDef q)
        {
            JObject jq = new JObject { ["id"] = q.Id, ["ver"] = q.Version, ["title"] = q.Title };
            // A secret quest still sends its id, version and title, but gets no "text" object at
            // all.
            if (q.Secret)
            {
                jq["secret"] = true;
            }
            else
            {
                JObject text = new JObject();
                // Empty texts are omitted; the client reads a missing one as "".
                if (!string.IsNullOrEmpty(q.Text.Offer)) text["offer"] = q.Text.Offer;
                if (!string.IsNullOrEmpty(q.Text.Refuse)) text["refuse"] = q.Text.Refuse;
                if (!string.IsNullOrEmpty(q.Text.Progress)) text["progress"] = q.Text.Progress;
                if (!string.IsNullOrEmpty(q.Text.Complete)) text["complete"] = q.Text.Complete;
                if (!string.IsNullOrEmpty(q.Text.Notice)) text["notice"] = q.Text.Notice;
                jq["text"] = text;
            }
            if (!string.IsNullOrEmpty(q.Town)) jq["town"] = q.Town;
            if (!string.IsNullOrEmpty(q.Credit)) jq["by"] = q.Credit;
            if (!string.IsNullOrEmpty(q.TurnInHint)) jq["hint"] = q.TurnInHint;
            string giverName = catalog.GiverNames(q.GiverIds);
            // An empty result means no giver name, and the key is omitted.
            if (giverName.Length > 0) jq["giver"] = giverName;
            string turnIn = catalog.GiverNames(q.EffectiveTurnIn());
            if (turnIn.Length > 0) jq["turnIn"] = turnIn;
            if (q.Mode == ObjectiveMode.Any) jq["any"] = true;
            if (q.TimeLimitSeconds > 0) jq["limit"] = q.TimeLimitSeconds;
            // A quest that has a collect objective is never sent as auto, even when AutoComplete
            // is set.
            if (q.AutoComplete && !q.HasCollectObjective()) jq["auto"] = true;
            int choices = RewardResolver.ChoiceCount(q);
            if (choices > 0) jq["choices"] = choices;

            JArray objs = new JArray();
            foreach (ObjectiveDef o in q.Objectives) objs.Add(BuildObjective(catalog, o));
            jq["objectives"] = objs;

            JArray rewards = new JArray();
            foreach (RewardDef r in q.Rewards)
            {
                JObject jr = BuildReward(r);
                // BuildReward returns null for flag, key and boost rewards outside a choice, and
                // they are dropped from the list.
                if (jr != null) rewards.Add(jr);
            }
            jq["rewards"] = rewards;
            return jq;
        }

        static JObject BuildObjective(Catalog catalog, ObjectiveDef obj)
        {
            JObject jo = new JObject
            {
                ["id"] = obj.Id,
                ["kind"] = ObjectiveDef.KindName(obj.Kind),
                ["need"] = obj.Need,
            };
            // The target is the first non-null of Prefab, Token, Skill, Place, Area and ToArea.
            string target = obj.Prefab ?? obj.Token ?? obj.Skill ?? obj.Place ?? obj.Area ?? obj.ToArea;
            // For Loot the token wins over the prefab: with Prefab "X" and Token "Y" the target is
            // "Y", while any other kind would send "X".
            if (obj.Kind == ObjectiveKind.Loot && obj.Token != null)
                target = obj.Token;
            if (!string.IsNullOrEmpty(target)) jo["target"] = target;
            if (!string.IsNullOrEmpty(obj.Label)) jo["label"] = obj.Label;
            if (obj.MinStars > 0) jo["stars"] = obj.MinStars;
            if (obj.Keep) jo["keep"] = true;
            // An exact quality sets both "quality" and "exact"; a minimum sends only "quality".
            // The client clamps either to at least 1.
            if (obj.Quality != null)
            {
                jo["quality"] = obj.Quality.Value;
                jo["exact"] = true;
            }
            else if (obj.MinQuality != null)
            {
                jo["quality"] = obj.MinQuality.Value;
            }
            if (obj.Target != null && !obj.Target.IsEmpty)
            {
                // A giver reference is resolved to its name; otherwise the NPC, then the role
                // text, is used. An empty result omits "who".
                string who = obj.Target.Giver != null
                    ? catalog.GiverName(obj.Target.Giver)
                    : (obj.Target.Npc ?? obj.Target.Role?.ToString() ?? "");
                if (who.Length > 0) jo["who"] = who;
            }
            return jo;
        }

        /// <summary>
        /// inChoice is true only for the options of a ChooseOne; RandomOne passes false, so flag,
        /// key and boost options inside a random reward are dropped.
        /// </summary>
        static JObject BuildReward(RewardDef r, bool inChoice = false)
        {
            JObject jr = new JObject();
            switch (r.Kind)
            {
                case RewardKind.Item:
                    jr["kind"] = "item"; jr["prefab"] = r.Prefab; jr["count"] = r.Count;
                    // Quality 1 is omitted, and the client reads a missing one as 1.
                    if (r.Quality > 1) jr["quality"] = r.Quality;
                    break;
                case RewardKind.SkillXp:
                    jr["kind"] = "skill_xp"; jr["skill"] = r.Skill; jr["amount"] = r.Amount;
                    break;
                case RewardKind.RandomOne:
                case RewardKind.ChooseOne:
                    jr["kind"] = r.Kind == RewardKind.RandomOne ? "random" : "choose";
                    JArray opts = new JArray();
                    foreach (RewardDef opt in r.Options)
                    {
                        JObject jo = BuildReward(opt, r.Kind == RewardKind.ChooseOne);
                        if (jo != null) opts.Add(jo);
                    }
                    jr["options"] = opts;
                    break;
                case RewardKind.Flag:
                case RewardKind.PlayerKey:
                    if (!inChoice) return null;   // nothing to show on its own
                    jr["kind"] = r.Kind == RewardKind.Flag ? "flag" : "key";
                    // Without a label the name is made readable, e.g. "iron_gate-key" becomes
                    // "Iron gate key".
                    jr["label"] = !string.IsNullOrEmpty(r.Label) ? r.Label : Humanize(r.Name);
                    break;
                default:
                    if (!inChoice) return null;
                    jr["kind"] = "boost";
                    jr["label"] = !string.IsNullOrEmpty(r.Label) ? r.Label : "A skill boost";
                    break;
            }
            // A chance of 100 or more is omitted, and the client reads a missing one as 100.
            if (r.Chance < 100) jr["chance"] = r.Chance;
            return jr;
        }

        /// <summary>
        /// Turns underscores and hyphens into spaces, trims, and capitalises only the first letter;
        /// null or an all-separator name gives "". "_old_mine" becomes "Old mine".
        /// </summary>
        internal static string Humanize(string name)
        {
            string s = (name ?? "").Replace('_', ' ').Replace('-', ' ').Trim();
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// SHA-1 of the UTF-8 text, of which only the first 6 bytes are kept as lowercase hex,
        /// giving a 12-character revision.
        /// </summary>
        static string Hash(string text)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 6; i++) sb.Append(h[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // ---- client side --------------------------------------------------

        internal static ClientCatalog Parse(string json)
        {
            ClientCatalog c = new ClientCatalog();
            // Null or empty input gives an empty catalog with revision "".
            if (string.IsNullOrEmpty(json)) return c;
            try
            {
                JObject o = JObject.Parse(json);
                // A missing or different "v" returns before anything is read, so the revision
                // stays "".
                if ((int?)o["v"] != Version) return c;
                c.Revision = (string)o["rev"] ?? "";
                if (o["quests"] is JArray quests)
                    foreach (JToken t in quests) c.Add(ParseQuest((JObject)t));
                if (o["givers"] is JArray givers)
                    foreach (JToken t in givers)
                    {
                        ClientGiver g = new ClientGiver { Id = (string)t["id"] ?? "", Name = (string)t["name"] ?? "" };
                        if (t["npcs"] is JArray npcs) foreach (JToken n in npcs) g.Npcs.Add((string)n);
                        if (t["roles"] is JArray roles) foreach (JToken r in roles) g.Roles.Add((string)r);
                        c.Givers.Add(g);
                    }
                if (o["facts"] is JObject facts)
                {
                    if (facts["skills"] is JArray sk) foreach (JToken t in sk) c.FactSkills.Add((string)t);
                    if (facts["items"] is JArray it) foreach (JToken t in it) c.FactItems.Add((string)t);
                    if (facts["keys"] is JArray keys) foreach (JToken t in keys) c.FactKeys.Add((string)t);
                }
            }
            catch (Exception)
            {
                // A fresh catalog is returned rather than c, so a failure partway through never
                // leaves half-filled lists.
                return new ClientCatalog();
            }
            return c;
        }

        static ClientQuest ParseQuest(JObject o)
        {
            // Defaults mirror what the builder omits: version 1, no limit, no choices, and false
            // for every flag that is only written when true.
            ClientQuest q = new ClientQuest { Id = (string)o["id"] ?? "", Version = (int?)o["ver"] ?? 1, Title = (string)o["title"] ?? "", Secret = (bool?)o["secret"] == true,
                Town = (string)o["town"] ?? "", Credit = (string)o["by"] ?? "", TurnInHint = (string)o["hint"] ?? "", GiverName = (string)o["giver"] ?? "", TurnInName = (string)o["turnIn"] ?? "",
                Any = (bool?)o["any"] == true, TimeLimitSeconds = (int?)o["limit"] ?? 0, AutoComplete = (bool?)o["auto"] == true, Choices = (int?)o["choices"] ?? 0 };
            if (o["text"] is JObject text)
            {
                q.Offer = (string)text["offer"] ?? "";
                q.Refuse = (string)text["refuse"] ?? "";
                q.Progress = (string)text["progress"] ?? "";
                q.Complete = (string)text["complete"] ?? "";
                q.Notice = (string)text["notice"] ?? "";
            }
            // Need defaults to 1, and quality is clamped to at least 1 whether it was exact or a
            // minimum.
            if (o["objectives"] is JArray objs)
                foreach (JToken t in objs)
                    q.Objectives.Add(new ClientObjective {
                        Id = (string)t["id"] ?? "", Kind = (string)t["kind"] ?? "" , Target = (string)t["target"] ?? "",
                        Need = (int?)t["need"] ?? 1, Label = (string)t["label"] ?? "", Who = (string)t["who"] ?? "",
                        Stars = (int?)t["stars"] ?? 0, Keep = (bool?)t["keep"] == true,
                        Quality = Math.Max(1, (int?)t["quality"] ?? 1), Exact = (bool?)t["exact"] == true });
            if (o["rewards"] is JArray rewards)
                foreach (JToken t in rewards) q.Rewards.Add(ParseReward((JObject)t));
            return q;
        }

        static ClientReward ParseReward(JObject o)
        {
            // Count and quality default to 1 and chance to 100, matching the values the builder
            // leaves out.
            ClientReward r = new ClientReward { Kind = (string)o["kind"] ?? "", Prefab = (string)o["prefab"] ?? "",
                Skill = (string)o["skill"] ?? "", Count = (int?)o["count"] ?? 1, Quality = (int?)o["quality"] ?? 1, Amount = (double?)o["amount"] ?? 0, Chance = (double?)o["chance"] ?? 100, Label = (string)o["label"] ?? "" };
            if (o["options"] is JArray opts)
                foreach (JToken t in opts) r.Options.Add(ParseReward((JObject)t));
            return r;
        }
    }

    /// One quest as a player may read it.
    internal sealed class ClientQuest
    {
        internal string Id = "";
        internal int Version = 1;
        internal string Title = "";
        internal bool Secret;
        internal bool Any;
        internal int TimeLimitSeconds;
        internal bool AutoComplete;
        internal int Choices;
        internal string Offer = ""; internal string Refuse = ""; internal string Progress = "";
        internal string Complete = ""; internal string Notice = "";
        internal string Town = ""; internal string Credit = ""; internal string TurnInHint = "";
        internal string TurnInName = "";
        internal string GiverName = "";
        internal readonly List<ClientObjective> Objectives = new List<ClientObjective>();
        internal readonly List<ClientReward> Rewards = new List<ClientReward>();

        /// <summary>
        /// A linear search that returns the first objective with an ordinally equal id, or null if
        /// none matches.
        /// </summary>
        internal ClientObjective FindObjective(string id)
        {
            foreach (ClientObjective o in Objectives) if (o.Id == id) return o;
            return null;
        }
    }

    /// <summary>
    /// A quest giver as sent by the server, with its NPCs and roles kept as the plain strings
    /// written there.
    /// </summary>
    internal sealed class ClientGiver
    {
        internal string Id = "";
        internal string Name = "";
        internal readonly List<string> Npcs = new List<string>();
        internal readonly List<string> Roles = new List<string>();
    }
}
