/*
 * Accepts quest areas that other mods register on the server, checks each JSON document, and keeps
 * one combined list. Register validates the owner name and runs TryParse. It then drops the
 * owner's areas on an empty list, refuses a new owner past MaxOwners, skips an unchanged list by
 * comparing SignatureOf strings, or stores the list and rebuilds. Rebuild concatenates every
 * owner's areas in first-registration order into a new list and raises Version. Refusals reach Log
 * through Say, which prints each distinct key once, and QuestEvent is a small record of what
 * happened to a player's quest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Server
{
    /// <summary>One registered area: a quest set's place on the ground, with its name and size.</summary>
    internal sealed class RegisteredArea
    {
        internal string Owner = "";    // the registering mod
        internal string Set = "";      // the quest set's name
        internal string Name = ""; // the area's own name, or its set's name when it has none
        /// <summary>
        /// Ground position in metres; Num has checked it is finite and within 1e7 of zero.
        /// </summary>
        internal float X, Z;
        /// <summary>
        /// Above 0 and at most 40000.
        /// </summary>
        internal float Radius;
    }

    /// <summary>
    /// The areas as the server keeps them: everything every owner has registered, in one list.
    ///
    /// Every document is parsed and checked before any of it is believed: an area that is the wrong shape, has no
    /// usable set, position or size is turned away whole while what the owner registered before stands. The reasons
    /// land in the log once each.
    ///
    /// A re-register with what is already there changes nothing: the list is only rebuilt when something changed.
    /// </summary>
    internal sealed class AreaRegistry
    {
        /// <summary>
        /// Counts distinct owners, not areas; an owner already registered can always update.
        /// </summary>
        internal const int MaxOwners = 32;
        internal const int MaxAreasPerOwner = 2000;
        /// <summary>
        /// Checked on the raw text before any parsing.
        /// </summary>
        internal const int MaxJsonChars = 1000000;
        internal const int MaxOwnerChars = 64;
        /// <summary>
        /// Applies to the trimmed name.
        /// </summary>
        internal const int MaxNameChars = 60;

        internal static readonly AreaRegistry Instance = new AreaRegistry();
        /// <summary>
        /// May be null; Say then drops the line.
        /// </summary>
        internal Action<string> Log;

        /// <summary>
        /// Owners in first-registration order; this fixes the order of All().
        /// </summary>
        private readonly List<string> _order = new List<string>();
        private readonly Dictionary<string, List<RegisteredArea>> _by = new Dictionary<string, List<RegisteredArea>>(StringComparer.Ordinal);
        /// <summary>
        /// Signature of each owner's current list, for the no-change check.
        /// </summary>
        private readonly Dictionary<string, string> _signature = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced on each rebuild rather than edited, so a list a reader already got from All()
        /// keeps its contents.
        /// </summary>
        private List<RegisteredArea> _all = new List<RegisteredArea>();
        /// <summary>
        /// Keys already logged; it only grows.
        /// </summary>
        private readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Rises by one per rebuild; an unchanged re-register leaves it as it is.
        /// </summary>
        internal int Version { get; private set; }
        internal int OwnerCount => _order.Count;
        internal IReadOnlyList<RegisteredArea> All() => _all;

        /// <summary>
        /// Returns false when the caller is not the server, the owner name is unusable, the
        /// document fails, or the owner cap is hit. It returns true otherwise, including for a
        /// no-op re-register and for taking down areas that were never registered.
        /// </summary>
        internal bool Register(string owner, string areasJson, bool isServer)
        {
            if (!isServer) return false;
            // Trimmed before the 1-to-64 character check, so "  A  " and "A" are the same owner.
            owner = (owner ?? "").Trim();
            if (owner.Length == 0 || owner.Length > MaxOwnerChars) return false;
            foreach (var c in owner) if (char.IsControl(c)) return false;

            List<RegisteredArea> parsed;
            string problem;
            if (!TryParse(areasJson, owner, out parsed, out problem))
            {
                // The once-key carries both owner and problem, so a different problem from the
                // same owner is logged again.
                Say("bad:" + owner + ":" + problem, "areas: " + owner + "'s areas could not be used (" + problem + "); what it registered before stands (logged once).");
                return false;
            }

            var had = _by.ContainsKey(owner);
            // An empty list: the owner has taken its areas down.
            if (parsed.Count == 0)
            {
                if (!had) return true;
                _by.Remove(owner); _signature.Remove(owner); _order.Remove(owner);
                Rebuild();
                return true;
            }
            if (!had && _order.Count >= MaxOwners)
            {
                // This key names no owner, so only the first refusal of any owner for the cap is
                // logged.
                Say("owners", $"areas: {MaxOwners} mods have registered areas already, so {owner}'s were refused (logged once).");
                return false;
            }
            var signature = SignatureOf(parsed);
            if (had && _signature.TryGetValue(owner, out var prev) && prev == signature) return true; // the same again: no rebuild
            if (!had) _order.Add(owner);
            _by[owner] = parsed; _signature[owner] = signature;
            Rebuild();
            return true;
        }

        private void Rebuild()
        {
            var all = new List<RegisteredArea>();
            foreach (var o in _order) all.AddRange(_by[o]);
            _all = all;
            Version++;
        }

        private void Say(string once, string line)
        {
            if (_said.Add(once)) Log?.Invoke(line);
        }

        private static string SignatureOf(List<RegisteredArea> list)
        {
            // Each area becomes set|name|x|z|radius with floats in round-trip "R" form. An area in
            // set q at x 10.5, z -3, radius 50 gives "q|q|10.5|-3|50" plus a newline. Order is
            // part of the string, so the same areas in another order count as a change.
            var b = new StringBuilder(list.Count * 40);
            foreach (var a in list)
                b.Append(a.Set).Append('|').Append(a.Name).Append('|').Append(a.X.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(a.Z.ToString("R", CultureInfo.InvariantCulture)).Append('|').Append(a.Radius.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            return b.ToString();
        }

        internal static bool TryParse(string json, string owner, out List<RegisteredArea> areas, out string problem)
        {
            areas = new List<RegisteredArea>();
            problem = null;
            if (string.IsNullOrWhiteSpace(json)) { problem = "it gave no document"; return false; }
            if (json.Length > MaxJsonChars) { problem = "the document is " + json.Length + " characters, over the cap of " + MaxJsonChars; return false; }

            JToken root;
            try { root = JToken.Parse(json); }
            catch (Exception e) { problem = "not valid JSON: " + FirstLine(e.Message); return false; }

            JArray list;
            // A bare array is taken as the areas list; an object must carry "areas", and its
            // "format", when present, must be the integer 1.
            if (root is JArray a) list = a;
            else if (root is JObject o)
            {
                var fmt = o["format"];
                if (fmt != null && (fmt.Type != JTokenType.Integer || (long)fmt != 1)) { problem = "\"format\" must be 1"; return false; }
                list = o["areas"] as JArray;
                if (list == null) { problem = "there is no \"areas\" list"; return false; }
            }
            else { problem = "the document must be an object with an \"areas\" list"; return false; }

            if (list.Count > MaxAreasPerOwner) { problem = $"{list.Count} areas, over the cap of {MaxAreasPerOwner}"; return false; }

            var i = 0;
            // The first bad area rejects the whole document; i counts from 1 for the messages.
            foreach (var t in list)
            {
                i++;
                if (!(t is JObject p)) { problem = $"area {i} is not an object"; return false; }
                // A non-string set counts as missing; the trimmed name must also pass
                // SetFile.GoodName.
                var set = p["set"] != null && p["set"].Type == JTokenType.String ? ((string)p["set"]).Trim() : null;
                if (string.IsNullOrEmpty(set) || !SetFile.GoodName(set)) { problem = $"area {i} has no usable \"set\" (the name of a quest set, as text, with no @ sign and no spaces)"; return false; }
                var label = set; // its own name when one was given, its set's name when not
                // A null or absent name keeps the set's name as the label, and so does a name that
                // trims to empty.
                if (p["name"] is JToken nt && nt.Type != JTokenType.Null)
                {
                    // Plain text, capped.
                    var nm = nt.Type == JTokenType.String ? ((string)nt).Trim() : null;
                    if (nm == null || nm.Length > MaxNameChars || HasControl(nm)) { problem = $"area {i} (set '{set}') has a \"name\" that is not plain text of at most {MaxNameChars} characters"; return false; }
                    if (nm.Length > 0) label = nm;
                }
                if (!Num(p["x"], out var bx) || !Num(p["z"], out var bz))
                { problem = $"area {i} (set '{set}') needs a number for \"x\" and for \"z\" (metres on the ground)"; return false; }
                // Zero and negative radii are refused, as is anything over 40000 on the next
                // check. For example {"set":"q","x":10,"z":-5,"radius":50} passes with Name "q".
                if (!Num(p["radius"], out var r) || r <= 0f)
                { problem = $"area {i} (set '{set}') has no size: \"radius\" must be a number above 0 (metres)"; return false; }
                if (r > 40000f) { problem = $"area {i} (set '{set}') has a radius over {40000f.ToString("0", CultureInfo.InvariantCulture)}, more than the world could hold"; return false; }
                areas.Add(new RegisteredArea { Owner = owner ?? "", Set = set, Name = label, X = bx, Z = bz, Radius = r });
            }
            return true;
        }

        private static bool HasControl(string s) { foreach (var c in s) if (char.IsControl(c)) return true; return false; }

        /// <summary>
        /// Accepts only JSON integer and float tokens, so "12" written as text is refused. The
        /// value goes through double so NaN, infinity and anything beyond 1e7 are caught before it
        /// is narrowed to float.
        /// </summary>
        private static bool Num(JToken t, out float v)
        {
            v = 0f;
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return false;
            var d = Convert.ToDouble(((JValue)t).Value, CultureInfo.InvariantCulture);
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 1e7) return false; // past 10,000 km there is no ground
            v = (float)d;
            return true;
        }

        /// <summary>
        /// Keeps only the first line of a parser message, trimmed and without trailing periods:
        /// "bad token.\nmore" gives "bad token".
        /// </summary>
        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var n = s.IndexOf('\n');
            return (n < 0 ? s : s.Substring(0, n)).Trim().TrimEnd('.');
        }
    }

    /// <summary>One moment in a quest's life: what happened, to which player, for which quest.</summary>
    internal sealed class QuestEvent
    {
        /// <summary>
        /// The three kind names are plain strings; Kind, Player and QuestId start empty rather than
        /// null.
        /// </summary>
        internal const string Accepted = "accepted";
        internal const string Completed = "completed";
        internal const string Abandoned = "abandoned";
        internal string Kind = "";
        internal string Player = "";
        internal string QuestId = "";
    }
}
