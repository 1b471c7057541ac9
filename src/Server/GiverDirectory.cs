/*
 * Combines a giver registry, an area registry, a quest-set file and the quest catalog into a
 * SetMap and a list of resolved givers. Refresh rebuilds them lazily when the registry version,
 * the area version or the local input counter differs from what the last build saw. SetSets and
 * SetCatalog only store and count, so they cost nothing until something reads. Map, OpenSets,
 * Version, Resolved and the reporting methods refresh first, so each reads a current build. The
 * log methods remember what they have said in _told, and Report produces the admin listing of
 * mappings, filled jobs and registered areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    // The two inputs a set has, resolved into the one thing the checks ask:
    // a service declares where each giver is and what its jobs are called;
    // a quest set file declares which towns a quest set is declared for.
    internal sealed class GiverDirectory
    {
        internal readonly GiverRegistry Registry;
        internal readonly AreaRegistry Areas;
        /// <summary>
        /// Bumped by SetSets and SetCatalog; setting the same value again still forces a rebuild.
        /// </summary>
        private int _inputs;
        // The smallest sets file, suggested when no example file can be
        // pointed to.
        private const string Inline = "{ \"format\": 1, \"sets\": [ { \"set\": \"set01\", \"town\": \"harbourtown\" } ] }";

        private string Hint()
        {
            string example = null;
            // A throwing example source counts as no example, so the hint falls back to the inline
            // file.
            try { example = ExampleHint(); } catch (Exception) { }
            if (!string.IsNullOrEmpty(example))
                return " An example to copy is at " + example + ".";
            return " The smallest file that does something: " + Inline;
        }

        // Bumped whenever an input has changed and the directory is rebuilt.
        // The returning-marks patch compares one number against its cache
        // rather than diffing the giver list itself.
        internal int Version { get { Refresh(); return _version; } }
        private int _version;

        // What is known today
        private SetFile _file = SetFile.NotThere(null);
        private Catalog _catalog = Catalog.Empty;

        // Derived, refreshed on access when an input has changed
        private SetMap _map = SetMap.None;
        private List<NpcInfo> _resolved = new List<NpcInfo>();
        /// <summary>
        /// _builtInputs starts at -1 while _inputs starts at 0, so the first Refresh always builds.
        /// </summary>
        private int _builtRegistry = -1, _builtAreas = -1, _builtInputs = -1;
        /// <summary>
        /// Replaced, not mutated, on each rebuild; every resolved giver holds the instance current
        /// when it was built.
        /// </summary>
        private HashSet<string> _open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Injected rather than hard-wired, so the constructor is testable
        // without an installed-directory lookup; the real one is the only
        // place that knows about that lookup.
        internal Func<string> ExampleHint = () => null;

        // What has been said, so a boot says it once. The catalog changes and
        // the registry fills in the middle of some boots, and a line that
        // describes the first parse only would then be a line that lies.
        private readonly HashSet<string> _told = new HashSet<string>(StringComparer.Ordinal);

        internal GiverDirectory(GiverRegistry registry, AreaRegistry areas = null)
        {
            // Null registries become empty ones, so Refresh never has to check for null.
            Registry = registry ?? new GiverRegistry();
            Areas = areas ?? new AreaRegistry();
        }

        // The sets nothing maps: every giver of their jobs may offer them.
        internal HashSet<string> OpenSets { get { Refresh(); return _open; } }

        // The set a position falls in.
        internal string SetAt(float x, float z) { return Map.SetOf("", true, x, z); }

        // The file, if it exists, and the catalog whose sets need places.
        internal void SetSets(SetFile file) { _file = file ?? SetFile.NotThere(null); _inputs++; }
        internal void SetCatalog(Catalog catalog) { _catalog = catalog ?? Catalog.Empty; _inputs++; }

        internal SetMap Map { get { Refresh(); return _map; } }

        private void Refresh()
        {
            // People() already checks and pushes any service's changed list
            // into the registry, before the registry's version is compared.
            Registry.People();
            // When nothing has changed, the previous map, open sets and giver list stay as they
            // are.
            if (Registry.Version == _builtRegistry && Areas.Version == _builtAreas && _inputs == _builtInputs)
                return;
            // The versions are stamped before building, so an input changed during the build is
            // seen only by the next comparison.
            _builtRegistry = Registry.Version; _builtAreas = Areas.Version; _builtInputs = _inputs;

            var jobs = SetUse.JobsBySet(_catalog);
            // The map is built over the catalog's set names, the registry's towns and all
            // registered areas; the open sets are those among the catalog's sets that the map
            // leaves unmapped.
            _map = _file.Build(jobs.Keys, Registry.Towns(), Areas.All());
            _open = _map.OpenSets(jobs.Keys);
            var built = new List<NpcInfo>();
            foreach (var r in Registry.People())
            {
                // A giver whose town and position fall in no set gets an empty Town; a giver with
                // an empty name is shown by its id.
                var set = _map.SetOf(r.Town, r.HasPosition, r.X, r.Z);
                built.Add(new NpcInfo
                {
                    Id = r.Id, Role = r.Role, Town = set ?? "", OpenSets = _open,
                    Name = r.Name.Length > 0 ? r.Name : r.Id,
                    X = r.X, Y = r.Y, Z = r.Z, HasPosition = r.HasPosition
                });
            }
            // The list is swapped whole and Version rises once per rebuild, which is the number
            // callers compare.
            _resolved = built; _version++;
        }

        internal IEnumerable<NpcInfo> Resolved() { Refresh(); return _resolved; }
        /// <summary>
        /// Goes straight to the registry without a refresh.
        /// </summary>
        internal Position? Live(string id) { return Registry.Live(id); }

        // Lines worth logging once, now and later, because the registry and
        // the catalog are both allowed to arrive after the first parse.
        internal List<string> NewMessages()
        {
            Refresh();
            var lines = new List<string>();
            foreach (var m in _map.Messages)
                if (_told.Add(m))
                    lines.Add("WARNING: " + m);
            if (_map.FileMissing)
            {
                string line = "quest-sets.json is not there. That is fine: it is optional and only narrows. A quest set nothing maps is offered by every giver whose job a quest of that set names, wherever they stand (a mapping, in the file or registered by another mod, limits a set to its towns and areas)." + Hint();
                if (_told.Add(line)) lines.Add(line);
            }
            return lines;
        }

        // The line for the boot log: what the catalog uses and how much of
        // it the map covers. Said once, and again only when it has changed
        // (the catalog is not always there when the first parse runs).
        internal string LoadLine(QuestStore store)
        {
            Refresh();
            var uses = SetUse.JobsBySet(_catalog);
            // A catalog that uses no sets has nothing to report.
            if (uses.Count == 0) return null;
            // Mapped is counted as used minus open: 5 sets used with 2 open reads "5 set(s); 3
            // mapped" followed by the 2 open names.
            int mapped = uses.Count - _open.Count;
            string line = string.Format(
                "quest sets: the quests use {0} set(s); {1} mapped",
                uses.Count, mapped) + (_open.Count == 0
                    ? "."
                    : "; not mapped, so every giver whose job they name offers them, wherever it stands: " +
                      SetFile.List(_open, 10) + ". The admin command quest_sets lists them; a quest-sets.json (optional) narrows a set to towns and areas.");
            // An identical line is suppressed; only a changed one is returned.
            if (!_told.Add(line)) return null;
            return line;
        }

        private static int BoundIn(QuestStore store, string set)
        {
            // Counts bound givers whose Town equals the set, ignoring case; zero without a store.
            if (store == null) return 0;
            int n = 0;
            foreach (var b in store.BoundGivers.Values)
                if (string.Equals(b.Town, set, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        // What the admin command reports: every mapping, whether each set's
        // jobs are filled, and anything the registry says that nothing
        // should have to guess.
        internal List<string> Report(QuestStore store)
        {
            Refresh();
            var lines = new List<string>();
            var uses = SetUse.JobsBySet(_catalog);
            var services = Registry.People();
            var mods = new HashSet<string>(StringComparer.Ordinal);
            // Owners of registered people, named in the header up to 6 at a time.
            foreach (var r in services) mods.Add(r.Owner);
            var mapped = _map.MappedSets();
            var areas = Areas.All();
            // The header credits quest-sets.json with the active entries whose Index is above
            // zero, plus one when Elsewhere is set, and credits registered areas with the entries
            // at Index zero.
            lines.Add(string.Format(
                "quest sets: the quests use {0} set(s); {1} mapped ({2} by quest-sets.json, {3} by registered areas); {4} not mapped, so offered by every giver of their jobs wherever it stands; {5} registered people",
                uses.Count, mapped.Count,
                _map.Active.Count(e => e.Index > 0) + (_map.Elsewhere != null ? 1 : 0),
                _map.Active.Count(e => e.Index == 0), _open.Count, services.Count) +
                (mods.Count > 0 ? " from " + SetFile.List(mods, 6) : "") +
                string.Format("; {0} marked object(s).", store != null ? store.BoundGivers.Count : 0));
            // Sorted union of used and mapped sets, so a set that is mapped but used by no quest
            // still gets a line.
            var all = new SortedSet<string>(uses.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var s in mapped) all.Add(s);
            foreach (var name in all)
            {
                HashSet<string> jobs;
                uses.TryGetValue(name, out jobs);
                string where = _map.Describe(name);
                int boundCount = BoundIn(store, name);
                bool isOpen = _open.Contains(name);
                var prefix = where.Length > 0
                    ? "  " + name + ": mapped to " + where
                    : "  " + name + ": NOT MAPPED, so open: every giver of its jobs offers it, wherever it stands";
                // A mapped set no quest uses gets a line but no job count.
                if (jobs == null) { lines.Add(prefix + "; no quest uses it."); continue; }
                var missing = new List<string>();
                int filled = 0;
                foreach (var job in jobs)
                    if (Holds(store, name, job, isOpen)) filled++; else missing.Add(job);
                lines.Add(prefix + string.Format("; {0} of {1} job(s) have somebody", filled, jobs.Count) +
                    (boundCount > 0 ? string.Format(" ({0} marked object(s) carry this set)", boundCount) : "") +
                    (missing.Count > 0
                        ? ". It still lacks: " + SetFile.List(missing, 10) + (isOpen
                            ? ": nobody of those jobs is registered or marked anywhere."
                            : where.Length > 0
                                ? ": nobody of those jobs stands in its towns or areas."
                                : ".")
                        : "."));
            }
            lines.Add(areas.Count == 0
                ? "registered areas: none."
                : string.Format("registered areas: {0} from {1} mod(s), {2} in use, {3} left out because quest-sets.json maps the same set, {4} for a set no quest uses.",
                    areas.Count, Areas.OwnerCount, _map.RegisteredKept, _map.RegisteredOverridden, _map.RegisteredUnused));
            foreach (var area in areas)
                lines.Add("  " + area.Owner + ": set " + area.Set + ", '" + area.Name + "' at (" +
                    area.X.ToString("0.#", CultureInfo.InvariantCulture) + ", " +
                    area.Z.ToString("0.#", CultureInfo.InvariantCulture) + ") r " +
                    area.Radius.ToString("0.#", CultureInfo.InvariantCulture) +
                    (!uses.ContainsKey(area.Set) ? "; no quest uses this set" :
                     _map.Describe(area.Set).Contains("(registered by ") ? "" : "; left out: quest-sets.json maps this set"));
            foreach (var m in _map.Messages) lines.Add("  " + m);
            if (_map.FileMissing)
                lines.Add("  quest-sets.json is not there (optional)." + Hint());
            return lines;
        }

        /// <summary>
        /// An open set accepts a giver in any town; otherwise the town must equal the set. Resolved
        /// givers are checked before bound objects, and all comparisons ignore case. The giver list
        /// is the one the caller's Refresh just built.
        /// </summary>
        private bool Holds(QuestStore store, string set, string job, bool open)
        {
            foreach (var n in _resolved)
                if ((open || string.Equals(n.Town, set, StringComparison.OrdinalIgnoreCase))
                    && string.Equals(n.Role, job, StringComparison.OrdinalIgnoreCase))
                    return true;
            if (store != null)
                foreach (var b in store.BoundGivers.Values)
                    if ((open || string.Equals(b.Town, set, StringComparison.OrdinalIgnoreCase))
                        && string.Equals(b.Role, job, StringComparison.OrdinalIgnoreCase))
                        return true;
            return false;
        }
    }
}
