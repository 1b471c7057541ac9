/*
 * Builds one Catalog from layered quest sources. Sources are sorted by layer, then name, and each
 * is parsed on its own into a ParsedFile. Its givers and then its quests are merged in that order:
 * an id seen again in a later layer replaces the earlier one with an info note, while a repeat
 * within the same layer is an error and the first one stays. Once every file is merged,
 * ResolveOffers links each giver's offered ids to quests, so an offer may name a quest from any
 * file. A file holds a bare quest array or an object with defaults, givers, quests, chains or a
 * single chain. Chains expand into step quests linked by completion requirements. Problems go into
 * the DiagnosticList rather than being thrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    /// <summary>Turns the files on disk into a compiled <see cref="Catalog"/>.</summary>
    internal static class CatalogCompiler
    {
        // The keys a chain hands down to its steps: the defaultable ones, less its requirements,
        // its rewards and its event hooks, which stay the step's own.
        private static readonly HashSet<string> ChainStepKeys = MakeStepKeys();

        /// <summary>
        /// For example, a chain's 'requires' gates only its first step, and each step keeps its own
        /// rewards and hooks instead of inheriting the chain's.
        /// </summary>
        private static HashSet<string> MakeStepKeys()
        {
            var keys = new HashSet<string>(QuestParser.DefaultableKeys, StringComparer.Ordinal);
            keys.Remove("requires"); keys.Remove("rewards");
            keys.Remove("on_accept"); keys.Remove("on_complete"); keys.Remove("on_abandon");
            keys.Remove("on_fail"); keys.Remove("on_death");
            return keys;
        }

        // The keys that belong to the chain itself, not to any one step.
        private static readonly string[] ChainOnlyKeys =
            { "chain", "steps", "format", "defaults", "givers", "quests", "chains" };

        /// <summary>One file once it has been read. Compiled with the rest, never alone.</summary>
        private sealed class ParsedFile
        {
            internal string Name;
            internal int Layer;
            /// <summary>
            /// Set only when the text fails to load or throws while loading. A failure later in
            /// ReadDocument is reported but does not mark the file broken.
            /// </summary>
            internal bool Broken;
            internal readonly List<QuestDef> Quests = new List<QuestDef>();
            internal readonly List<GiverDef> Givers = new List<GiverDef>();
        }

        /// <summary>Compile ordered sources into one catalog, recording diagnostics.</summary>
        internal static Catalog Compile(IEnumerable<QuestSource> sources, DiagnosticList diagnostics)
        {
            // The catalog and the caller share the same diagnostics list.
            var catalog = new Catalog { Diagnostics = diagnostics };

            var ordered = new List<QuestSource>();
            // Null sources are dropped before sorting.
            foreach (QuestSource s in sources)
                if (s != null) ordered.Add(s);
            // Lower layers come first, and ties are ordered by name, with a null name taken as "".
            // For example, layer 0 "b" comes before layer 1 "a", and layer 0 "a" before layer 0
            // "b". Later entries then override earlier ones in MergeQuest and MergeGiver.
            ordered.Sort((a, b) =>
            {
                int c = a.Layer.CompareTo(b.Layer);
                return c != 0 ? c : string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
            });

            // For each id, the layer whose definition currently holds it in the catalog.
            var questLayer = new Dictionary<string, int>(StringComparer.Ordinal);
            var giverLayer = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (QuestSource src in ordered)
            {
                ParsedFile f = ParseSource(src, diagnostics);
                if (f.Broken) catalog.SyntaxErrors++;
                foreach (GiverDef g in f.Givers) MergeGiver(catalog, g, f, giverLayer, diagnostics);
                foreach (QuestDef q in f.Quests) MergeQuest(catalog, q, f, questLayer, diagnostics);
            }

            // This runs after every file, so a giver can offer a quest defined in a later file or
            // layer, and it links the replacing definition, not the replaced one.
            ResolveOffers(catalog, diagnostics);
            return catalog;
        }

        /// <summary>
        /// Because sources arrive sorted, a differing layer here can only be a later one, and it
        /// wins. For example, two layer-0 files defining "wolves" give an error on the second,
        /// while a layer-1 "wolves" replaces it with an info note.
        /// </summary>
        private static void MergeQuest(Catalog catalog, QuestDef q, ParsedFile file,
                                       Dictionary<string, int> layers, DiagnosticList diags)
        {
            QuestDef existing = catalog.Find(q.Id);
            if (existing == null)
            {
                catalog.AddQuest(q);
                layers[q.Id] = file.Layer;
                return;
            }
            if (layers[q.Id] == file.Layer)
            {
                diags.Error(q.Pos, q.Id, "the quest '" + q.Id + "' is already defined at " + existing.Pos + "; this one is ignored");
                return;
            }
            diags.Info(q.Pos, q.Id, "replaces the quest '" + q.Id + "' defined at " + existing.Pos);
            catalog.ReplaceQuest(q);
            layers[q.Id] = file.Layer;
        }

        /// <summary>
        /// Follows the same layering rules as MergeQuest. The diagnostics carry no quest id.
        /// </summary>
        private static void MergeGiver(Catalog catalog, GiverDef g, ParsedFile file,
                                       Dictionary<string, int> layers, DiagnosticList diags)
        {
            GiverDef existing = catalog.FindGiver(g.Id);
            if (existing == null)
            {
                catalog.AddGiver(g);
                layers[g.Id] = file.Layer;
                return;
            }
            if (layers[g.Id] == file.Layer)
            {
                diags.Error(g.Pos, null, "the giver '" + g.Id + "' is already defined at " + existing.Pos + "; this one is ignored");
                return;
            }
            diags.Info(g.Pos, null, "replaces the giver '" + g.Id + "' defined at " + existing.Pos);
            catalog.ReplaceGiver(g);
            layers[g.Id] = file.Layer;
        }

        /// <summary>
        /// An offer that names no known quest is an error at the giver. Otherwise the giver's id is
        /// added to the quest's GiverIds once, even if several offers repeat it.
        /// </summary>
        private static void ResolveOffers(Catalog catalog, DiagnosticList diags)
        {
            foreach (GiverDef g in catalog.Givers)
            {
                foreach (string qid in g.Offers)
                {
                    QuestDef q = catalog.Find(qid);
                    if (q == null) { diags.Error(g.Pos, null, "the giver '" + g.Id + "' offers the quest '" + qid + "', which does not exist"); continue; }
                    if (!q.GiverIds.Contains(g.Id)) q.GiverIds.Add(g.Id);
                }
            }
        }

        // -- reading one file -------------------------------------------

        private static ParsedFile ParseSource(QuestSource source, DiagnosticList diags)
        {
            // Unnamed sources are reported as "(quests)", and null text reads as empty.
            var file = new ParsedFile { Name = source.Name ?? "(quests)", Layer = source.Layer };
            // Leading byte order marks are removed before the text reaches the JSON reader.
            string text = (source.Text ?? "").TrimStart('\uFEFF');
            var ctx = new JsonContext(file.Name, diags);

            JToken root;
            try { if (!ctx.Load(text, out root)) { file.Broken = true; return file; } }
            catch (Exception e)
            { diags.Error(new SourcePos(file.Name, 0, 0), null, "the file could not be read: " + e.Message); file.Broken = true; return file; }
            // A load that succeeds with no root gives an empty file that is not counted as broken.
            if (root == null) return file;

            // An unexpected exception becomes one diagnostic naming the quest being read. Quests
            // and givers read before it are kept. QuestId is cleared so the next file's messages
            // do not carry it.
            try { ReadDocument(root, ctx, file); }
            catch (Exception e)
            { diags.Error(new SourcePos(file.Name, 0, 0), ctx.QuestId, "internal error while reading the file: " + e.GetType().Name + ": " + e.Message); }
            finally { ctx.QuestId = null; }
            return file;
        }

        private static void ReadDocument(JToken root, JsonContext ctx, ParsedFile file)
        {
            // A bare array of quests.
            var array = root as JArray;
            // A bare array has no format, defaults or givers, and each item is read without
            // defaults.
            if (array != null)
            {
                foreach (JToken item in array) ReadQuestOrChain(item, ctx, file, null);
                return;
            }

            var map = JsonMap.Of(root, ctx, "the file");
            if (map == null) return;

            // A missing format is accepted. Any value other than 1 is reported, and nothing else
            // in the file is read.
            int? format = map.TakeInt("format", 0, 1000);
            if (format.HasValue && format.Value != 1)
            {
                ctx.Error(map.KeyNode("format"), "this file is format " + format.Value + "; this version of the mod reads format 1");
                return;
            }

            // Defaults are read before quests and chains, so every item in this file can fall back
            // to them.
            JsonMap defaults = null;
            JToken defaultsNode = map.Take("defaults");
            if (defaultsNode != null) defaults = ReadDefaults(defaultsNode, ctx);

            JToken givers = map.Take("givers");
            if (givers != null) ReadGivers(givers, ctx, file);

            JToken quests = map.Take("quests");
            if (quests != null)
            {
                var list = quests as JArray;
                if (list == null) ctx.Error(quests, "'quests' must be a list, not " + JsonMap.Describe(quests));
                else foreach (JToken item in list) ReadQuestOrChain(item, ctx, file, defaults);
            }

            JToken chains = map.Take("chains");
            if (chains != null)
            {
                var list = chains as JArray;
                if (list == null) ctx.Error(chains, "'chains' must be a list, not " + JsonMap.Describe(chains));
                else foreach (JToken item in list) ReadQuestOrChain(item, ctx, file, defaults, true);
            }

            // A top-level 'chain' key makes the rest of this object a chain. ReadChain calls
            // Finish itself, hence the early return.
            if (map.HasOwn("chain"))
            {
                ReadChain(map, ctx, file, defaults);
                return;
            }

            // Keys not taken above are left for Finish to handle, with the label "a quest file".
            map.Finish("a quest file");
        }

        /// <summary>
        /// Each key that is not defaultable is reported. The closest defaultable key within an edit
        /// distance of 1 or 2 is suggested, and on a tie the first one found wins. With no near
        /// key, the message lists them all. The map is returned with its bad keys still in it.
        /// </summary>
        private static JsonMap ReadDefaults(JToken node, JsonContext ctx)
        {
            var map = JsonMap.Of(node, ctx, "'defaults'");
            if (map == null) return null;
            foreach (string k in map.Keys)
            {
                if (QuestParser.DefaultableKeys.Contains(k)) continue;
                string near = null;
                int best = 3;
                foreach (string c in QuestParser.DefaultableKeys)
                {
                    int d = JsonText.Distance(k, c);
                    if (d < best) { best = d; near = c; }
                }
                ctx.Error(map.KeyNode(k), "'" + k + "' cannot be a default" + (near != null ? " (did you mean '" + near + "'?)" : ": a default can only fill in " + string.Join(", ", Sorted(QuestParser.DefaultableKeys))));
            }
            return map;
        }

        /// <summary>
        /// Ordinal sorting keeps the listed key names in the same order from run to run.
        /// </summary>
        private static List<string> Sorted(IEnumerable<string> words)
        {
            var list = new List<string>(words);
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        /// <summary>
        /// Non-objects are reported by JsonMap.Of and skipped. A quest falls back only to
        /// defaultable keys. QuestId is cleared after each item so later messages do not name it.
        /// </summary>
        private static void ReadQuestOrChain(JToken item, JsonContext ctx, ParsedFile file, JsonMap defaults, bool chainOnly = false)
        {
            JsonMap map = JsonMap.Of(item, ctx, chainOnly ? "a chain" : "a quest");
            if (map == null) return;
            if (map.HasOwn("chain") || chainOnly) { ReadChain(map, ctx, file, defaults); return; }

            map.SetFallback(defaults, QuestParser.DefaultableKeys);
            QuestDef q = QuestParser.ReadQuest(map, ctx, file.Name);
            map.Finish("a quest");
            ctx.QuestId = null;
            if (q != null) file.Quests.Add(q);
        }

        /// <summary>
        /// A step looks up missing keys in the chain through ChainStepKeys, while the chain itself
        /// looks them up in the file defaults. Without an id, or with a 'steps' list that is
        /// missing or empty, the chain yields no quests and returns before Finish.
        /// </summary>
        private static void ReadChain(JsonMap chain, JsonContext ctx, ParsedFile file, JsonMap defaults)
        {
            string cid = chain.TakeString("chain");
            if (string.IsNullOrWhiteSpace(cid) || !JsonText.IsValidId(cid.Trim()))
                { ctx.Error(chain.KeyNode("chain") ?? chain.Node, "a chain needs an id: lower case letters, digits, underscore, dot and minus"); return; }
            cid = cid.Trim();

            // The chain's own 'requires' is checked by its first step only; every later step
            // requires the step before it, and any step can still carry its own 'requires'.
            chain.SetFallback(defaults, QuestParser.DefaultableKeys);
            JToken requires = chain.Take("requires");
            RequirementDef gate = requires != null ? QuestParser.ReadRequires(requires, ctx, "the chain's 'requires'") : null;

            // What a finished step does.
            Handoff handoff = Handoff.Offer;
            // A missing value keeps Offer. A value that is not understood is reported and also
            // leaves Offer.
            string ho = chain.TakeString("handoff");
            if (ho != null)
            {
                switch (ho.Trim().ToLowerInvariant())
                {
                    case "offer": handoff = Handoff.Offer; break;
                    case "auto": handoff = Handoff.Auto; break;
                    case "none": case "false": handoff = Handoff.None; break;
                    default: ctx.Error(chain.KeyNode("handoff"), "'handoff' must be offer, auto or none, not '" + ho + "'"); break;
                }
            }

            JToken steps = chain.Take("steps");
            var array = steps as JArray;
            if (array == null || array.Count == 0)
                { ctx.Error(steps ?? chain.Node, "the chain '" + cid + "' needs a 'steps' list"); return; }

            QuestDef prev = null;
            int index = 0;
            // index counts every array item, including ones that fail to read, so ChainIndex
            // matches the step's position in the list. prev moves only past steps that were read,
            // so a failed step is skipped in the links: step 3 then requires step 1.
            foreach (JToken item in array)
            {
                var map = JsonMap.Of(item, ctx, "a chain step");
                if (map == null) { index++; continue; }
                map.SetFallback(chain, ChainStepKeys);
                QuestDef q = QuestParser.ReadQuest(map, ctx, file.Name);
                map.Finish("a chain step");
                if (q != null)
                {
                    q.ChainId = cid;
                    q.ChainIndex = index;
                    // For example, a first step with its own requirement R and a chain gate G ends
                    // up requiring All(G, R).
                    if (prev == null) q.Requires = AllOf(gate, q.Requires, q.Pos);
                    if (prev != null)
                    {
                        var need = new RequirementDef { Kind = RequirementKind.Completed, Names = new List<string> { prev.Id }, Pos = q.Pos };
                        q.Requires = AllOf(need, q.Requires, q.Pos);
                        // A NextId the previous step already carries is kept; the chain's handoff
                        // is set only together with the link it makes.
                        if (prev.NextId == null) { prev.NextId = q.Id; prev.Handoff = handoff; }
                    }
                    file.Quests.Add(q);
                    prev = q;
                }
                ctx.QuestId = null;
                index++;
            }

            // Keys the chain itself holds or hands down are not reported as unknown.
            foreach (string key in ChainOnlyKeys) chain.MarkUsed(key);
            foreach (string key in QuestParser.DefaultableKeys) chain.MarkUsed(key);
            chain.Finish("a chain");
        }

        /// <summary>
        /// A null side drops out. Two real ones become an All node holding a, then b.
        /// </summary>
        private static RequirementDef AllOf(RequirementDef a, RequirementDef b, SourcePos pos)
        {
            if (a == null) return b;
            if (b == null) return a;
            var all = new RequirementDef { Kind = RequirementKind.All, Pos = pos };
            all.Children.Add(a);
            all.Children.Add(b);
            return all;
        }

        /// <summary>
        /// 'givers' maps each id to its body. An id with bad characters is reported and that giver
        /// is skipped.
        /// </summary>
        private static void ReadGivers(JToken node, JsonContext ctx, ParsedFile file)
        {
            var map = JsonMap.Of(node, ctx, "'givers'");
            if (map == null) return;
            foreach (string id in map.Keys)
            {
                JToken body = map.Take(id);
                JToken keyNode = map.KeyNode(id);
                if (!JsonText.IsValidId(id))
                    { ctx.Error(keyNode, "the giver id '" + id + "' is not allowed: use lower case letters, digits, underscore, dot and minus"); continue; }
                GiverDef g = ReadGiver(id, body, keyNode, ctx);
                if (g != null) file.Givers.Add(g);
            }
        }

        /// <summary>
        /// A giver with no body is still returned, marked unbound. A body that is not an object
        /// returns null and is not added.
        /// </summary>
        private static GiverDef ReadGiver(string id, JToken body, JToken keyNode, JsonContext ctx)
        {
            var g = new GiverDef { Id = id, Pos = ctx.Pos(keyNode) };
            if (body == null)
            {
                ctx.Warn(keyNode, "the giver '" + id + "' has no npc or role, so it offers nothing anywhere");
                g.Unbound = true;
                return g;
            }
            var map = JsonMap.Of(body, ctx, "the giver '" + id + "'");
            if (map == null) return null;

            bool todo = false;
            foreach (string raw in Words(map.TakeStringList("npc"), map.TakeStringList("npcs")))
            {
                if (string.Equals(raw, "TODO", StringComparison.OrdinalIgnoreCase)) { todo = true; continue; }
                if (!g.Npcs.Contains(raw)) g.Npcs.Add(raw);
            }
            foreach (string raw in Words(map.TakeStringList("role"), map.TakeStringList("roles")))
            {
                if (string.Equals(raw, "TODO", StringComparison.OrdinalIgnoreCase)) { todo = true; continue; }
                RoleRef r;
                // Roles that cannot be parsed are reported against 'role', then 'roles', then the
                // body, whichever exists. Repeated roles are not removed.
                if (RoleRef.TryParse(raw, out r)) g.Roles.Add(r);
                else ctx.Error(map.KeyNode("role") ?? map.KeyNode("roles") ?? body, "the role '" + raw + "' is not understood: write Role@town (for example Herald@meadowstead) or just Role");
            }

            g.Name = map.TakeString("name");
            g.NothingText = map.TakeString("nothing_text");
            string offer = map.TakeString("offer");
            if (offer != null)
            {
                switch (offer.Trim().ToLowerInvariant())
                {
                    case "list": g.Offer = OfferMode.List; break;
                    case "random": g.Offer = OfferMode.Random; break;
                    // A value that is not understood is reported and leaves the giver's offer mode
                    // as it was.
                    default: ctx.Error(map.KeyNode("offer"), "'offer' must be list or random, not '" + offer + "'"); break;
                }
            }
            var offers = map.TakeStringList("offers");
            if (offers != null)
                foreach (string q in offers)
                {
                    // Offered ids are trimmed, and empty or repeated ones are dropped.
                    string qid = (q ?? "").Trim();
                    if (qid.Length > 0 && !g.Offers.Contains(qid)) g.Offers.Add(qid);
                }
            map.Finish("a giver");

            if (g.Npcs.Count == 0 && g.Roles.Count == 0)
            {
                g.Unbound = true;
                ctx.Warn(keyNode, todo ? "the giver '" + id + "' is not bound to an NPC yet (TODO): it offers nothing until it is" : "the giver '" + id + "' has no npc or role, so it offers nothing anywhere");
            }
            else if (todo)
            {
                g.Unbound = false;   // one real NPC alongside the TODO is enough to make this giver real
            }
            return g;
        }

        /// <summary>
        /// Null lists and blank entries are skipped, and the rest are trimmed. For example, npc "a"
        /// with npcs [" b ", ""] gives "a", "b".
        /// </summary>
        private static IEnumerable<string> Words(List<string> a, List<string> b)
        {
            var all = new List<string>();
            if (a != null) foreach (string s in a) if (!string.IsNullOrWhiteSpace(s)) all.Add(s.Trim());
            if (b != null) foreach (string s in b) if (!string.IsNullOrWhiteSpace(s)) all.Add(s.Trim());
            return all;
        }
    }
}
