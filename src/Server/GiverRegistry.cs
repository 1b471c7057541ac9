/*
 * Keeps the people that other mods register as quest givers, reading each mod's JSON list only
 * when asked and merging all lists into one ordered set with no repeated ids. Register,
 * Unregister, Changed and AskAgain only mark owners dirty or the set stale through Touch, which
 * also raises Version; no mod is called until People runs. People reads each dirty owner through
 * Refresh and TryParsePeople, then Rebuild merges the owners' caches into _all and into the id
 * index _byId, which Live and Towns read. Faults from a mod's functions are counted per owner, and
 * each distinct log line is written at most once through Say.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// The people who may be given a quest. A mod that adds people registers them here with a
    /// function that answers its list of people as JSON, and optionally one that answers where a
    /// person currently is.
    /// </summary>
    internal sealed class GiverRegistry
    {
        internal static readonly GiverRegistry Instance = new GiverRegistry();
        public GiverRegistry() { }

        /// <summary>
        /// One registering mod: its functions, its fault counts and the last list of people it
        /// answered, which is what Rebuild reads.
        /// </summary>
        private sealed class Owner
        {
            internal string Name;
            internal Func<string> People;
            /// <summary>
            /// Optional; when null, Live answers null for every person of this owner, so each post
            /// is used.
            /// </summary>
            internal Func<string, float[]> PositionOf;
            /// <summary>
            /// Counts lists that threw or could not be read; once it reaches MaxFaults, Refresh
            /// stops calling People and leaves the cache empty until Register resets it.
            /// </summary>
            internal int PeopleFaults;
            /// <summary>
            /// Counts only position functions that threw; short, non-finite or far-off answers
            /// return null without adding to it.
            /// </summary>
            internal int PositionFaults;

            /// <summary>What <c>People</c> last answered about, or has not answered about at all.</summary>
            internal bool Dirty = true;

            /// <summary>The people that answer was read as; what stands in for it while a fresh one is read.</summary>
            internal List<RegisteredPerson> Cache = new List<RegisteredPerson>();
        }

        /// <summary>Registered owners, in the order they registered, which is what id collisions resolve by.</summary>
        private readonly List<Owner> _owners = new List<Owner>();

        /// <summary>Which owner a registered id belongs to; built when the people are rebuilt.</summary>
        private readonly Dictionary<string, KeyValuePair<Owner, RegisteredPerson>> _byId =
            new Dictionary<string, KeyValuePair<Owner, RegisteredPerson>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The merged list People hands out; Rebuild assigns a new list rather than changing this
        /// one, so a list handed out earlier keeps its contents.
        /// </summary>
        private List<RegisteredPerson> _all = new List<RegisteredPerson>();
        /// <summary>
        /// Set by Touch, so People rebuilds even when no owner's list is read again, as after
        /// Unregister drops an owner whose people are still in _all.
        /// </summary>
        private bool _stale = true;
        /// <summary>
        /// Keys of log lines already written; never cleared, so re-registering an owner resets its
        /// fault counts but not which of its lines were already said.
        /// </summary>
        private readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Where a line this registry writes goes. Optional.</summary>
        internal Action<string> Log;

        /// <summary>
        /// Rises on each Touch: every accepted Register, every Unregister of a known owner, every
        /// Changed for a known owner, and every AskAgain; a rebuild does not change it.
        /// </summary>
        internal int Version { get; private set; }

        internal int OwnerCount => _owners.Count;

        /// <summary>
        /// Registers the people owner says it may give a quest to. Registering the same owner
        /// again replaces what it said before. A fresh list is not read here - it is read the next
        /// time the people are asked for.
        /// </summary>
        internal bool Register(string owner, Func<string> peopleJson, Func<string, float[]> positionOf)
        {
            // The people function is required, the position function is not; an owner name past
            // MaxOwnerChars is refused rather than cut.
            if (string.IsNullOrWhiteSpace(owner) || owner.Length > MaxOwnerChars
                || peopleJson == null)
            {
                return false;
            }
            // An owner registering again keeps its first place in _owners, so which of two
            // colliding ids wins in Rebuild does not change.
            Owner who = Find(owner);
            if (who == null)
            {
                who = new Owner { Name = owner };
                _owners.Add(who);
            }
            who.People = peopleJson;
            who.PositionOf = positionOf;
            // A mod that registers again has fixed whatever made its answer unreadable, and what
            // was out for good is back unless it says otherwise.
            who.PeopleFaults = 0;
            who.PositionFaults = 0;
            // Marks the list for reading on the next People call; Register itself never calls the
            // mod.
            who.Dirty = true;
            Touch();
            return true;
        }

        internal bool Unregister(string owner)
        {
            Owner who = Find(owner);
            if (who == null)
            {
                return false;
            }
            // Only the owner leaves here; its people stay in _all and _byId until the stale flag
            // set by Touch makes the next People call rebuild.
            _owners.Remove(who);
            Touch();
            return true;
        }

        /// <summary>
        /// Says that owner's list of people has changed: it is read again the next time the people
        /// are asked for.
        /// </summary>
        internal void Changed(string owner)
        {
            // An unknown owner is ignored and Version does not move.
            Owner who = Find(owner);
            if (who == null)
            {
                return;
            }
            who.Dirty = true;
            Touch();
        }

        /// <summary>
        /// Says the set was wrong: every owner's list of people is read again the next time the
        /// people are asked for.
        /// </summary>
        internal void AskAgain()
        {
            foreach (Owner o in _owners)
            {
                o.Dirty = true;
            }
            Touch();
        }

        /// <summary>
        /// Owner names match exactly, case included, unlike person ids, which the registry compares
        /// ignoring case.
        /// </summary>
        private Owner Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            foreach (Owner o in _owners)
            {
                if (string.Equals(o.Name, name, StringComparison.Ordinal))
                {
                    return o;
                }
            }
            return null;
        }

        private void Touch()
        {
            _stale = true;
            Version++;
        }

        /// <summary>
        /// Every registered person, in one order: owners in the order they registered, and each
        /// owner's people in the order its list arrived in. Collision resolution lives here and
        /// nowhere else, because every request is answered from this one list.
        /// </summary>
        internal IReadOnlyList<RegisteredPerson> People()
        {
            // When no owner is dirty and nothing was touched since the last rebuild, the cached
            // list is returned without reading any mod.
            bool dirty = false;
            for (int i = 0; i < _owners.Count; i++)
            {
                if (_owners[i].Dirty)
                {
                    dirty = true;
                    break;
                }
            }
            if (!dirty && !_stale)
            {
                return _all;
            }
            bool changed = false;
            // Loops over a copy because Refresh calls the mod's own function, which may register
            // or unregister owners; changing _owners while enumerating it directly would throw.
            foreach (Owner o in new List<Owner>(_owners))
            {
                if (o.Dirty)
                {
                    // Cleared before the read, so an owner whose read fails is not read again
                    // until something marks it dirty once more.
                    o.Dirty = false;
                    changed = true;
                    Refresh(o);
                }
            }
            if (changed || _stale)
            {
                Rebuild();
            }
            return _all;
        }

        /// <summary>
        /// Reads one owner's list again. A list that throws, returns nothing, or is not a list is
        /// thrown away whole - never half of it; <see cref="MaxFaults"/> faults leave that owner's
        /// people out for the session.
        /// </summary>
        private void Refresh(Owner o)
        {
            // An owner at MaxFaults is not called at all; its people stay out until Register
            // resets the count.
            if (o.PeopleFaults >= MaxFaults)
            {
                o.Cache = new List<RegisteredPerson>();
                return;
            }
            string answer;
            List<RegisteredPerson> people;
            int skipped;
            string problem;
            try
            {
                answer = o.People();
            }
            catch (Exception e)
            {
                // A throw and an unreadable answer both add to the same count toward MaxFaults.
                o.PeopleFaults++;
                o.Cache = new List<RegisteredPerson>();
                Say($"people-fault:{o.Name}",
                    $"givers: {o.Name}'s list of people failed ({e.GetType().Name}: {e.Message}); its people are left out until it answers again (logged once).");
                // Compared for equality, so the session-long notice is written on the fault that
                // reaches the cap; later calls stop at the check at the top.
                if (o.PeopleFaults == MaxFaults)
                {
                    Say($"people-out:{o.Name}",
                        $"givers: {o.Name}'s list of people failed {MaxFaults} times; its people are left out for the rest of the session.");
                }
                return;
            }
            // On failure nothing from the parse is kept: the cache becomes empty and the whole
            // answer is refused.
            if (!TryParsePeople(answer, o.Name, out people, out skipped, out problem))
            {
                o.PeopleFaults++;
                o.Cache = new List<RegisteredPerson>();
                Say($"people-bad:{o.Name}",
                    $"givers: {o.Name}'s list of people could not be read ({problem}); its people are left out until it answers again (logged once).");
                return;
            }
            // A good read replaces the cache whole; the fault count is left as it was.
            o.Cache = people;
            if (skipped > 0)
            {
                Say($"people-skipped:{o.Name}",
                    $"givers: {skipped} of {o.Name}'s people were left out (no usable id, a repeated id, or a number that is not a number) (logged once).");
            }
        }

        /// <summary>
        /// Puts the owners' lists together: owners in the order they registered, each owner's
        /// people in the order its list arrived in, and an id that arrives twice left out at its
        /// later place - the later registration loses - with one line about it.
        /// </summary>
        private void Rebuild()
        {
            // A rebuild reads only the owners' caches, never the mods.
            _stale = false;
            _byId.Clear();
            List<RegisteredPerson> all = new List<RegisteredPerson>();
            int clashes = 0;
            foreach (Owner o in _owners)
            {
                foreach (RegisteredPerson person in o.Cache)
                {
                    // _byId ignores case, so "Guard" from a later owner clashes with "guard" from
                    // an earlier one and is dropped; each owner's list was already de-duplicated
                    // with the same comparer, so clashes here are only between owners.
                    if (_byId.ContainsKey(person.Id))
                    {
                        clashes++;
                        continue;
                    }
                    _byId[person.Id] = new KeyValuePair<Owner, RegisteredPerson>(o, person);
                    all.Add(person);
                }
            }
            if (clashes > 0)
            {
                Say("people-dup",
                    $"givers: {clashes} person(s) were left out because another owner already registered the same id (logged once).");
            }
            // Assigned after _byId is filled, so the list and the index describe the same people.
            _all = all;
        }

        /// <summary>The towns the registered people live in.</summary>
        internal HashSet<string> Towns()
        {
            // A person whose town is empty adds nothing; towns were already lower-cased when
            // parsed.
            HashSet<string> towns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RegisteredPerson person in People())
            {
                if (person.Town.Length > 0)
                {
                    towns.Add(person.Town);
                }
            }
            return towns;
        }

        /// <summary>
        /// Where the person is now, asked of their owner. A source that throws, reports a place
        /// that is not one, or reports a place too far from the person's post answers with null,
        /// so the person's post is used.
        /// </summary>
        internal Position? Live(string id)
        {
            // Called for its effect: it reads any dirty owner and brings _byId up to date before
            // the lookup.
            People();
            if (id == null || !_byId.TryGetValue(id, out KeyValuePair<Owner, RegisteredPerson> hit))
            {
                return null;
            }
            Owner o = hit.Key;
            RegisteredPerson p = hit.Value;
            // No function, a function out for the session, or a person with no post to measure
            // drift against: each answers null without calling the mod.
            if (o.PositionOf == null || o.PositionFaults >= MaxFaults || !p.HasPosition)
            {
                return null;
            }
            float[] answer;
            try
            {
                answer = o.PositionOf(p.Id);
            }
            catch (Exception e)
            {
                o.PositionFaults++;
                Say($"position-fault:{o.Name}",
                    $"givers: {o.Name}'s position source failed ({e.GetType().Name}: {e.Message}); the person's post is used (logged once).");
                if (o.PositionFaults == MaxFaults)
                {
                    Say($"position-out:{o.Name}",
                        $"givers: {o.Name}'s position source failed {MaxFaults} times; it is not asked again this session and every post stands.");
                }
                return null;
            }
            // A missing, short, non-finite or out-of-range answer returns null but does not count
            // as a fault.
            if (answer == null || answer.Length < 3 || !Finite(answer[0]) || !Finite(answer[1]) || !Finite(answer[2]))
            {
                return null;
            }
            // Drift is measured on the ground plane only; height is not checked. With a post at x
            // 0, z 0, an answer at x 30, z 40 gives 900 + 1600 = 2500, exactly 50 squared, so it
            // is used; z 41 gives 2581 and null.
            float dx = answer[0] - p.X;
            float dz = answer[2] - p.Z;
            if ((dx * dx) + (dz * dz) > LiveDriftMetres * LiveDriftMetres)
            {
                return null;
            }
            return new Position(answer[0], answer[1], answer[2]);
        }

        private void Say(string once, string line)
        {
            // The key is recorded even when Log is null, so a line dropped for want of a log is
            // not written later either.
            if (_said.Add(once))
            {
                Log?.Invoke(line);
            }
        }

        /// <summary>How many faults a mod's word may make before its people are left out for the rest of the session.</summary>
        internal const int MaxFaults = 5;

        /// <summary>A list of people parsed out of one mod is capped here: past that it is a mistake or a flood, not a list of people.</summary>
        internal const int MaxPeople = 20000;

        /// <summary>Longest answer read as JSON; past it the whole list is refused, never half of it.</summary>
        internal const int MaxJsonChars = 4000000;

        /// <summary>
        /// Owner names past this are refused by Register, whereas ids and texts past their caps are
        /// cut to length by TextOf.
        /// </summary>
        internal const int MaxOwnerChars = 64;
        internal const int MaxIdChars = 120;
        internal const int MaxTextChars = 60;

        /// <summary>A live position farther than this from the person's post is not used.</summary>
        internal const float LiveDriftMetres = 50f;

        /// <summary>
        /// Reads a mod's list of people out of the JSON array it answered. Entries without a
        /// usable id, with a repeated id, or with half a position are skipped and counted.
        /// </summary>
        internal static bool TryParsePeople(string json, string owner, out List<RegisteredPerson> people,
            out int skipped, out string problem)
        {
            // The out values are set first so every return leaves them defined; a false return
            // always comes with problem set.
            people = new List<RegisteredPerson>();
            skipped = 0;
            problem = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                problem = "it answered nothing";
                return false;
            }
            if (json.Length > MaxJsonChars)
            {
                problem = "the answer is " + json.Length + " characters, over the cap of " + MaxJsonChars;
                return false;
            }
            JArray list;
            try
            {
                list = JToken.Parse(json) as JArray;
            }
            catch (Exception e)
            {
                problem = "not valid JSON: " + e.Message;
                return false;
            }
            if (list == null)
            {
                problem = "the answer is not a JSON array";
                return false;
            }
            // Ids are unique within one list ignoring case; the first spelling wins.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JToken t in list)
            {
                // Entries past MaxPeople are counted as skipped, not refused; the list still
                // succeeds with its first MaxPeople people.
                if (people.Count >= MaxPeople)
                {
                    skipped++;
                    continue;
                }
                JObject entry = t as JObject;
                // Ids are cut before the repeat check, so two ids of 130 characters that share
                // their first 120 become the same id and the second is skipped.
                string id = entry != null ? TextOf(entry["id"], MaxIdChars) : null;
                if (entry == null || string.IsNullOrEmpty(id) || !seen.Add(id))
                {
                    skipped++;
                    continue;
                }
                RegisteredPerson person = new RegisteredPerson
                {
                    Id = id,
                    Role = TextOf(entry["role"], MaxTextChars) ?? "",
                    Town = (TextOf(entry["town"], MaxTextChars) ?? "").ToLowerInvariant(),
                    Name = TextOf(entry["name"], MaxTextChars) ?? "",
                    Owner = owner ?? "",
                };
                // A post needs both x and z as usable numbers; y is optional and, when missing or
                // unusable, is left as the new person already had it.
                if (TryNumber(entry["x"], out float x) && TryNumber(entry["z"], out float z))
                {
                    person.X = x;
                    person.Z = z;
                    person.HasPosition = true;
                    if (TryNumber(entry["y"], out float y))
                    {
                        person.Y = y;
                    }
                }
                else if (entry["x"] != null || entry["z"] != null)
                {
                    // Half a position names a place by coincidence - one number, and the other a
                    // mistake - so the person is left out rather than handed somewhere the mod
                    // did not say.
                    skipped++;
                    continue;
                }
                people.Add(person);
            }
            return true;
        }

        /// <summary>A string out of a person's entry: trimmed, no control characters, capped.</summary>
        private static string TextOf(JToken t, int max)
        {
            // Numbers, booleans and other tokens are not read as text, so an id given as 42 rather
            // than "42" counts as missing.
            if (t == null || t.Type != JTokenType.String)
            {
                return null;
            }
            string s = ((string)t).Trim();
            if (s.Length == 0)
            {
                return null;
            }
            foreach (char c in s)
            {
                // Any control character, such as a newline, rejects the whole value rather than
                // being removed.
                if (char.IsControl(c))
                {
                    return null;
                }
            }
            // The cut comes after trimming, so a cut value can end in a space that fell at the
            // cut.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// A number out of a position: a JSON number only, finite and within bounds.
        /// </summary>
        private static bool TryNumber(JToken t, out float value)
        {
            value = 0f;
            // A number written as a string, such as "12.5", is refused.
            if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer))
            {
                return false;
            }
            double d = Convert.ToDouble(((JValue)t).Value, System.Globalization.CultureInfo.InvariantCulture);
            // The same bound of ten million as Finite, so a parsed post and a live answer are held
            // to one range.
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 10000000d)
            {
                return false;
            }
            value = (float)d;
            return true;
        }

        private static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) <= 10000000f;
        }
    }
}
