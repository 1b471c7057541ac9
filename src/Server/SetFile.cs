/*
 * Turns the text of the quest-set settings file into a SetFile, collecting a readable message for
 * each problem instead of throwing, and then turns that into a SetMap with Build. Parse runs
 * first: it checks only the shape and values of the file and records each entry with its line
 * number. Build then checks those entries against the set names the catalog uses and against the
 * known towns, and appends the areas that other mods register. Messages from Parse come first in
 * the map's list, followed by those from Build, and a missing or broken file still lets registered
 * areas through. SetMap.SetOf looks up a body by its town, then by the smallest circle holding its
 * position, then by the elsewhere set, and SetUse gathers which jobs name each set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// <c>quest-sets.json</c> read from the disk, whatever is wrong with it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The file maps each quest set to towns and to areas of the world. The format, version 1:
    /// </para>
    /// <code>
    /// {
    ///   "format": 1,
    ///   "sets": [
    ///     { "set": "set01", "town": "harbourtown" },
    ///     { "set": "set02", "towns": ["vale", "hollow vale"], "area": { "x": 1200, "z": -340, "radius": 250 } },
    ///     { "set": "set03", "area": { "x": -90, "z": 4010, "radius": 600 } }
    ///   ],
    ///   "elsewhere": "set04"
    /// }
    /// </code>
    /// <para>
    /// A <strong>town</strong> is a name a position is said from; a town name no registered person stands in switches
    /// its entry off. An <strong>area</strong> is a circle on the ground (metres); where circles overlap, the one with
    /// the least radius decides. <c>areas</c> (a list) is accepted too.
    /// </para>
    /// <para>
    /// <c>elsewhere</c> names the set everything gets that no town or area maps.
    /// </para>
    /// <para>
    /// <c>format</c> is optional, and 1 is what this reader speaks: any other value stops the file being used. Unknown
    /// fields are ignored and reported. A file that is not valid JSON is reported with its line and column, and no set
    /// is mapped until it is mended. Entries naming a set no quest uses, a town no registered person stands in, or a
    /// town already claimed by an earlier entry are reported and switched off.
    /// </para>
    /// </remarks>
    internal sealed class SetFile
    {
        /// <summary>
        /// A text longer than this is refused whole, before any JSON is read.
        /// </summary>
        internal const int MaxFileChars = 1000000;
        /// <summary>
        /// Counted over every item in "sets", including items that get switched off, so position
        /// 501 and later are never read.
        /// </summary>
        internal const int MaxEntries = 500;
        /// <summary>
        /// An area radius may equal this value; only a larger one switches its entry off.
        /// </summary>
        internal const float MaxRadius = 40000f;

        /// <summary>
        /// One human-readable line per problem, in the order found; Build copies these to the front
        /// of the map's own list.
        /// </summary>
        internal readonly List<string> Messages = new List<string>();
        internal readonly List<SetEntry> Entries = new List<SetEntry>();

        /// <summary>
        /// Only used to start each message; null names fall back to this default in both factories.
        /// </summary>
        internal string Name = "quest-sets.json";

        /// <summary>
        /// Missing means there was no text at all; Broken means the file as a whole is unusable.
        /// Either one stops Build from mapping any file entry.
        /// </summary>
        internal bool Missing;
        internal bool Broken;
        internal string Elsewhere;
        /// <summary>
        /// Zero when the token had no line information, and then messages leave the line out.
        /// </summary>
        internal int ElsewhereLine;

        internal static SetFile NotThere(string name)
        {
            return new SetFile { Missing = true, Name = name ?? "quest-sets.json" };
        }

        /// <summary>
        /// A null text means the file is absent, not broken. Each fatal problem sets Broken, adds
        /// one message and returns at once. Entry-level problems only add messages and drop that
        /// entry, so one bad entry never costs the others.
        /// </summary>
        internal static SetFile Parse(string text, string name)
        {
            SetFile f = new SetFile { Name = name ?? "quest-sets.json" };
            if (text == null)
            {
                f.Missing = true;
                return f;
            }
            if (text.Length > MaxFileChars)
            {
                f.Broken = true;
                f.Messages.Add(string.Format(
                    "{0} is {1} characters long, over the cap of {2}: no set is mapped until it is made smaller, so every set is offered by every giver of its jobs, wherever they stand.",
                    f.Name, text.Length, MaxFileChars));
                return f;
            }

            JToken root;
            try
            {
                // Dates are kept as plain strings and every non-integer number is read as a
                // double, so a value such as 1e400 becomes infinity and is later refused by Num
                // rather than failing the parse.
                JsonTextReader jr = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                using (jr)
                {
                    JsonLoadSettings opts = new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Ignore,
                        LineInfoHandling = LineInfoHandling.Load,
                    };
                    // Leading comments are skipped here so that a file holding only whitespace and
                    // comments counts as empty, not as invalid JSON.
                    bool any = jr.Read();
                    while (any && jr.TokenType == JsonToken.Comment) any = jr.Read();
                    if (!any)
                    {
                        f.Broken = true;
                        f.Messages.Add(f.Name + " is empty. No set is mapped until it holds one JSON object with a \"sets\" list, so every set is offered by every giver of its jobs, wherever they stand.");
                        return f;
                    }
                    // Loading with line info lets every later message name the line of the token
                    // it is about.
                    root = JToken.Load(jr, opts);
                    // Anything other than a comment after the first value is raised as a reader
                    // error, so it reaches the same catch below and is reported with a line and
                    // column like any other syntax fault.
                    while (jr.Read())
                    {
                        if (jr.TokenType == JsonToken.Comment) continue;
                        throw new JsonReaderException("there is more after the end of the first value: a file holds one", "", jr.LineNumber, jr.LinePosition, null);
                    }
                }
            }
            catch (JsonReaderException ex)
            {
                f.Broken = true;
                f.Messages.Add(string.Format(
                    "{0} is not valid JSON (line {1}, column {2}): {3}. No set is mapped until it is mended, so every set is offered by every giver of its jobs, wherever they stand.",
                    f.Name, ex.LineNumber, ex.LinePosition, FirstLine(ex.Message)));
                return f;
            }
            catch (Exception ex)
            {
                f.Broken = true;
                f.Messages.Add(f.Name + " could not be read: " + FirstLine(ex.Message) + ". No set is mapped until it is mended, so every set is offered by every giver of its jobs, wherever they stand.");
                return f;
            }

            if (!(root is JObject))
            {
                f.Broken = true;
                f.Messages.Add(f.Name + ": the file must be one JSON object with a \"sets\" list, but it holds " + Describe(root) + ". No set is mapped until it is mended, so every set is offered by every giver of its jobs, wherever they stand.");
                return f;
            }
            JToken format = root["format"];
            // Only the integer 1 passes: "1.0", "1" as text, or 2 all stop the file. A missing
            // "format" is accepted. This check returns before unknown fields are reported, so a
            // wrong format yields that single message.
            if (format != null && (format.Type != JTokenType.Integer || (long)format != 1L))
            {
                f.Broken = true;
                f.Messages.Add(f.Name + At(format) + ": \"format\" is " + format.ToString(Formatting.None) + ", and this version reads format 1 only. No set is mapped until it is changed, so every set is offered by every giver of its jobs, wherever they stand.");
                return f;
            }
            // Unknown top-level fields are reported but are not fatal.
            foreach (JProperty p in ((JObject)root).Properties())
            {
                if (p.Name != "format" && p.Name != "sets" && p.Name != "elsewhere")
                    f.Messages.Add(f.Name + At(p) + ": the field \"" + p.Name + "\" is not one this version knows and is ignored.");
            }

            JArray sets = root["sets"] as JArray;
            // A missing or non-list "sets" is reported but does not mark the file broken, so an
            // "elsewhere" on its own still works.
            if (sets == null)
            {
                f.Messages.Add(f.Name + ": there is no \"sets\" list (a list of entries like { \"set\": \"set01\", \"town\": \"harbourtown\" }), so no set is mapped to a town or an area.");
            }
            else
            {
                int n = 0;
                foreach (JToken item in sets)
                {
                    n++;
                    if (n > MaxEntries)
                    {
                        // With 520 items, the 501st stops the loop and the message reads "the 20
                        // after them".
                        f.Messages.Add(string.Format("{0}: only the first {1} entries are read; the {2} after them are ignored.", f.Name, MaxEntries, sets.Count - MaxEntries));
                        break;
                    }
                    // n is the 1-based position in the list, counting switched-off items, so entry
                    // numbers in messages match what a reader counts in the file.
                    ReadEntry(f, item, n);
                }
            }

            JToken open = root["elsewhere"];
            if (open != null)
            {
                // A non-text value becomes null and is reported, as is text that GoodName refuses
                // after trimming.
                string who = open.Type == JTokenType.String ? ((string)open).Trim() : null;
                if (string.IsNullOrEmpty(who) || !GoodName(who))
                    f.Messages.Add(f.Name + At(open) + ": \"elsewhere\" must be the name of one set, as text; it is ignored.");
                else
                {
                    f.Elsewhere = who;
                    f.ElsewhereLine = Line(open);
                }
            }
            return f;
        }

        /// <summary>
        /// Builds one SetEntry and adds it to f.Entries only if every town and area in it is usable
        /// and it names at least one of them. Any single fault switches off the whole entry.
        /// </summary>
        private static void ReadEntry(SetFile f, JToken item, int index)
        {
            string where = string.Format("{0}{1}: entry {2}", f.Name, At(item), index);
            JObject entry = item as JObject;
            if (entry == null)
            {
                f.Messages.Add(where + " is " + Describe(item) + ", not an object like { \"set\": \"set01\", \"town\": \"harbourtown\" }; it is switched off.");
                return;
            }
            JToken sTok = entry["set"];
            string set = sTok != null && sTok.Type == JTokenType.String ? ((string)sTok).Trim() : null;
            // GoodName refuses inner spaces, so "set 01" is switched off while " set01 " is
            // trimmed and kept.
            if (string.IsNullOrEmpty(set) || !GoodName(set))
            {
                f.Messages.Add(where + " has no usable \"set\" (the name of a quest set, as text, with no @ sign); it is switched off.");
                return;
            }
            where = where + " (set '" + set + "')";

            // Unknown fields inside an entry are only reported; the entry is still read.
            foreach (JProperty p in entry.Properties())
            {
                if (p.Name != "set" && p.Name != "town" && p.Name != "towns" && p.Name != "area" && p.Name != "areas")
                    f.Messages.Add(where + ": the field \"" + p.Name + "\" is not one this version knows and is ignored.");
            }

            SetEntry e = new SetEntry { Index = index, Line = Line(item), Set = set };
            bool bad = false;
            // "town" and "towns" may both appear, and their names are merged into one list.
            if (entry["town"] != null) bad |= !AddTown(f, e, entry["town"], where);
            if (entry["towns"] != null)
            {
                JArray many = entry["towns"] as JArray;
                if (many != null)
                    foreach (JToken t in many) bad |= !AddTown(f, e, t, where);
                else
                {
                    f.Messages.Add(where + ": \"towns\" must be a list of town names, but it is " + Describe(entry["towns"]) + "; the entry is switched off.");
                    bad = true;
                }
            }
            if (entry["area"] != null) bad |= !AddArea(f, e, entry["area"], where);
            if (entry["areas"] != null)
            {
                JArray many = entry["areas"] as JArray;
                if (many != null)
                    foreach (JToken t in many) bad |= !AddArea(f, e, t, where);
                else
                {
                    f.Messages.Add(where + ": \"areas\" must be a list of circles, but it is " + Describe(entry["areas"]) + "; the entry is switched off.");
                    bad = true;
                }
            }
            if (bad) return;
            // Reached only when nothing was bad, so an entry with just a "set" field is dropped
            // here.
            if (e.Towns.Count == 0 && e.Areas.Count == 0)
            {
                f.Messages.Add(where + " names no town and no area (give it a \"town\", a list of \"towns\" or an \"area\"); it is switched off.");
                return;
            }
            f.Entries.Add(e);
        }

        /// <summary>
        /// A town a body is said from. False (switching the entry off) when the value is not a usable town name.
        /// </summary>
        private static bool AddTown(SetFile f, SetEntry entry, JToken t, string where)
        {
            // Towns are trimmed and lowercased but do not go through GoodName, so names with
            // spaces such as "hollow vale" are allowed.
            string town = t != null && t.Type == JTokenType.String ? ((string)t).Trim().ToLowerInvariant() : null;
            if (string.IsNullOrEmpty(town) || town.Length > 60)
            {
                f.Messages.Add(where + At(t) + ": a town must be the name of a town, as text; the entry is switched off.");
                return false;
            }
            // A town repeated within one entry is stored once; repeats across entries are handled
            // in BuildFile.
            if (!entry.Towns.Contains(town)) entry.Towns.Add(town);
            return true;
        }

        /// <summary>
        /// A circle on the ground. False (switching the entry off) when there is no usable circle to measure from.
        /// </summary>
        private static bool AddArea(SetFile f, SetEntry entry, JToken t, string where)
        {
            JObject o = t as JObject;
            if (o == null)
            {
                f.Messages.Add(where + At(t) + ": an area must be an object like { \"x\": 1200, \"z\": -340, \"radius\": 250 }, but it is " + Describe(t) + "; the entry is switched off.");
                return false;
            }
            float x, z, radius;
            // All three reads happen before any check, so a missing x and a missing radius produce
            // only the x/z message.
            bool bx = Num(o["x"], out x), bz = Num(o["z"], out z), br = Num(o["radius"], out radius);
            if (!bx || !bz)
            {
                f.Messages.Add(where + At(o) + ": an area needs a number for \"x\" and for \"z\" (metres on the ground); the entry is switched off.");
                return false;
            }
            // A radius of 0 or below, or one that is absent or not a number, switches the entry
            // off.
            if (!br || radius <= 0)
            {
                f.Messages.Add(where + At(o) + ": the area has no size: \"radius\" must be a number above 0 (metres); the entry is switched off.");
                return false;
            }
            if (radius > MaxRadius)
            {
                f.Messages.Add(where + At(o) + ": the area's radius " + radius.ToString(CultureInfo.InvariantCulture) + " is more than the world could hold (the most is " + MaxRadius.ToString("0", CultureInfo.InvariantCulture) + "); the entry is switched off.");
                return false;
            }
            entry.Areas.Add(new SetArea { X = x, Z = z, Radius = radius });
            return true;
        }

        /// <summary>
        /// Accepts only JSON integers and floats, so a quoted number such as "250" is refused.
        /// Values that are not finite or that exceed 10,000,000 in magnitude are refused before
        /// narrowing to float.
        /// </summary>
        private static bool Num(JToken t, out float v)
        {
            v = 0;
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return false;
            double d = Convert.ToDouble(((JValue)t).Value, CultureInfo.InvariantCulture);
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 1e7) return false;
            v = (float)d;
            return true;
        }

        /// <summary>
        /// Used for both set names and the elsewhere name; at most 60 characters, with no
        /// whitespace or control characters anywhere.
        /// </summary>
        internal static bool GoodName(string s)
        {
            if (string.IsNullOrWhiteSpace(s) || s.Length > 60) return false;
            foreach (char ch in s)
            {
                // "@" is how a giver's job names a set, so a set named with one could never be found again.
                if (char.IsControl(ch) || char.IsWhiteSpace(ch) || ch == '@') return false;
            }
            return true;
        }

        /// <summary>
        /// Gives an empty string when the token has no line, so messages read the same without a
        /// position.
        /// </summary>
        private static string At(JToken t)
        {
            int line = Line(t);
            return line > 0 ? string.Format(" (line {0})", line) : "";
        }

        /// <summary>
        /// Returns 0 for a null token or one with no line info; 0 stands for an unknown line
        /// throughout this class and for registered entries.
        /// </summary>
        private static int Line(JToken t)
        {
            IJsonLineInfo li = t;
            return li != null && li.HasLineInfo() ? li.LineNumber : 0;
        }

        private static string Describe(JToken t)
        {
            // A JSON null, and any type not listed, reads as "nothing", the same word used for an
            // absent token.
            return t == null ? "nothing" : t.Type == JTokenType.Array ? "a list" : t.Type == JTokenType.Object ? "an object" : t.Type == JTokenType.String ? "text" : t.Type == JTokenType.Integer || t.Type == JTokenType.Float ? "a number" : t.Type == JTokenType.Boolean ? "true or false" : "nothing";
        }

        /// <summary>
        /// Keeps only the first line of an exception message, trimmed and without trailing periods,
        /// because the caller adds its own sentence punctuation.
        /// </summary>
        private static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int cut = s.IndexOf('\n');
            return (cut < 0 ? s : s.Substring(0, cut)).Trim().TrimEnd('.');
        }

        /// <summary>Cross-checks the parsed entries against what the catalog uses, and adds the areas other mods register.</summary>
        /// <param name="usedSets">The sets the catalog's jobs name, without the <c>@</c>.</param>
        internal SetMap Build(ICollection<string> usedSets, ICollection<string> knownTowns, IEnumerable<RegisteredArea> registered = null)
        {
            // The map records how many entries parsed, before any are switched off in BuildFile.
            SetMap map = new SetMap { FileMissing = Missing, FileBroken = Broken, EntriesInFile = Entries.Count };
            map.Messages.AddRange(Messages);
            // Keys compare without case and values keep the catalog's spelling, so an entry
            // written "SET01" maps to "set01" as the catalog writes it; with two spellings of one
            // set, the later one in usedSets wins.
            Dictionary<string, string> used = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (usedSets != null)
                foreach (string s in usedSets) used[s] = s;
            if (!Missing && !Broken) BuildFile(map, used, knownTowns);
            // Runs after the file entries so that any set the file maps wins over registered
            // areas.
            AddRegistered(map, used, registered);
            return map;
        }

        /// <summary>Another mod's areas: one naming a set nothing uses is counted and ignored, one naming a set the file already maps is counted as overridden, and the rest are added as areas of their set.</summary>
        private static void AddRegistered(SetMap map, Dictionary<string, string> used, IEnumerable<RegisteredArea> registered)
        {
            if (registered == null) return;
            // Taken once before the loop, so areas added here never block later registrations for
            // the same set; they are gathered into one shared entry per set instead.
            HashSet<string> decided = map.MappedSets();
            Dictionary<string, SetEntry> added = new Dictionary<string, SetEntry>(StringComparer.OrdinalIgnoreCase);
            List<string> overridden = new List<string>();
            foreach (RegisteredArea r in registered)
            {
                if (r == null) continue;
                string set;
                // A name the catalog does not use is counted and skipped, and nothing is added for
                // it.
                if (!used.TryGetValue(r.Set, out set)) { map.RegisteredUnused++; continue; }
                if (decided.Contains(set))
                {
                    string says = r.Owner + "'s area for set '" + set + "'";
                    // Each owner and set pair is listed once in the note, however many of its
                    // areas were passed by.
                    if (!overridden.Contains(says)) overridden.Add(says);
                    map.RegisteredOverridden++;
                    continue;
                }
                SetEntry e;
                if (!added.TryGetValue(set, out e)) { added[set] = e = new SetEntry { Index = 0, Line = 0, Set = set }; map.Active.Add(e); }
                e.Areas.Add(new SetArea { X = r.X, Z = r.Z, Radius = r.Radius, Owner = r.Owner, Label = r.Name });
                map.RegisteredKept++;
            }
            map.RegisteredOverriddenNote = overridden;
        }

        /// <summary>
        /// Checks entries in file order, so for a town the earliest entry that passes the set and
        /// town checks keeps it. An entry dropped for any reason claims nothing.
        /// </summary>
        private void BuildFile(SetMap map, Dictionary<string, string> used, ICollection<string> knownTowns)
        {
            // With no known towns given, town names are not checked at all, though claims between
            // entries are still enforced.
            bool checkTowns = knownTowns != null && knownTowns.Count > 0;
            HashSet<string> known = new HashSet<string>(knownTowns ?? new string[0], StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SetEntry> taken = new Dictionary<string, SetEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (SetEntry e in Entries)
            {
                string place = string.Format("{0}{1}: entry {2} (set '{3}')", Name, e.Line > 0 ? string.Format(" (line {0})", e.Line) : "", e.Index, e.Set);
                string actual;
                if (!used.TryGetValue(e.Set, out actual))
                {
                    map.Messages.Add(place + ": no quest uses the set '" + e.Set + "', so this entry is switched off. " + Nearest(e.Set, used.Values));
                    continue;
                }
                string bad = null;
                // The first unknown town switches off the whole entry, even if its other towns and
                // areas are fine.
                if (checkTowns) foreach (string town in e.Towns) if (!known.Contains(town)) { bad = town; break; }
                if (bad != null)
                {
                    map.Messages.Add(place + ": the town '" + bad + "' is not one the registered people stand in, so this entry is switched off. The towns they stand in: " + List(known, 12) + ".");
                    continue;
                }
                string conflict = null;
                SetEntry owner = null;
                // When entry 1 claims "vale" and entry 3 lists "vale" and "ridge", entry 3 is
                // dropped entirely and "ridge" stays unclaimed.
                foreach (string town in e.Towns) if (taken.TryGetValue(town, out owner)) { conflict = town; break; }
                if (conflict != null)
                {
                    map.Messages.Add(string.Format("{0}: the town '{1}' is already claimed by entry {2} (set '{3}'), so this entry is switched off. A town belongs to one set.", place, conflict, owner.Index, owner.Set));
                    continue;
                }
                // Claims are made only after every check has passed.
                foreach (string town in e.Towns) taken[town] = e;
                // A copy carrying the catalog's spelling of the set; the parsed entry itself stays
                // as written.
                SetEntry active = new SetEntry { Index = e.Index, Line = e.Line, Set = actual };
                active.Towns.AddRange(e.Towns);
                active.Areas.AddRange(e.Areas);
                map.Active.Add(active);
            }
            if (Elsewhere != null)
            {
                string actual;
                if (used.TryGetValue(Elsewhere, out actual)) map.Elsewhere = actual;
                else map.Messages.Add(Name + (ElsewhereLine > 0 ? string.Format(" (line {0})", ElsewhereLine) : "") + ": \"elsewhere\" names the set '" + Elsewhere + "', which no quest uses, so it is ignored. " + Nearest(Elsewhere, used.Values));
            }
        }

        /// <summary>
        /// Suggests up to three used names within edit distance max(2, length/3), nearest first
        /// with ties sorted by ordinal order. For example, "set1" allows distance 2 and finds
        /// "set01" at distance 1. When nothing is that close, it lists the used names instead.
        /// </summary>
        private static string Nearest(string name, ICollection<string> names)
        {
            if (names.Count == 0) return "No quest uses any set yet (a quest names a set in its giver: Baker@set01).";
            List<KeyValuePair<int, string>> close = new List<KeyValuePair<int, string>>();
            foreach (string n in names) close.Add(new KeyValuePair<int, string>(Distance(name.ToLowerInvariant(), n.ToLowerInvariant()), n));
            close.Sort((a, b) => a.Key == b.Key ? string.CompareOrdinal(a.Value, b.Value) : a.Key.CompareTo(b.Key));
            List<string> near = new List<string>();
            foreach (KeyValuePair<int, string> c in close)
                if (c.Key <= Math.Max(2, name.Length / 3) && near.Count < 3) near.Add(c.Value);
            if (near.Count > 0) return "The nearest set names that quests use: " + string.Join(", ", near) + ".";
            List<string> all = new List<string>(names);
            all.Sort(StringComparer.Ordinal);
            return "The sets quests use: " + List(all, 8) + ".";
        }

        /// <summary>
        /// With 10 items and max 8, it gives the first 8 in case-insensitive order followed by "and
        /// 2 more". With no items it gives "none".
        /// </summary>
        internal static string List(IEnumerable<string> items, int max)
        {
            // Sorted, so the same items are always reported in the same order.
            List<string> flat = new List<string>(items);
            flat.Sort(StringComparer.OrdinalIgnoreCase);
            if (flat.Count == 0) return "none";
            if (flat.Count > max) return string.Join(", ", flat.GetRange(0, max)) + string.Format(" and {0} more", flat.Count - max);
            return string.Join(", ", flat);
        }

        /// <summary>
        /// Edit distance with single-character inserts, deletes and substitutions, each costing 1,
        /// kept in two rows that swap after each character of a. "set1" against "set01" is 1.
        /// </summary>
        private static int Distance(string a, string b)
        {
            int[] prev = new int[b.Length + 1], cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                int[] t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }
    }

    /// <summary>What <c>quest-sets.json</c> mapped, after the towns are known and checked.</summary>
    internal sealed class SetMap
    {
        internal bool FileMissing;
        internal bool FileBroken;
        internal int EntriesInFile;
        internal string Elsewhere;

        // A mod's own registrations, counted for the same report: how many were kept, how many were passed by because
        // their set is already mapped, and how many named a set nothing uses.
        internal int RegisteredKept;
        internal int RegisteredOverridden;
        internal int RegisteredUnused;
        internal List<string> RegisteredOverriddenNote = new List<string>();

        internal readonly List<SetEntry> Active = new List<SetEntry>();
        internal readonly List<string> Messages = new List<string>();

        /// <summary>
        /// One shared instance with no entries and FileMissing set, so every lookup on it falls to
        /// Elsewhere, which is null.
        /// </summary>
        internal static readonly SetMap None = new SetMap { FileMissing = true };

        /// <summary>
        /// The set of a body, from the <b>town</b> it is said from, else from its <b>position</b> (the smallest circle
        /// holding it decides), else <c>elsewhere</c>, which may be null.
        /// </summary>
        internal string SetOf(string town, bool hasPosition, float x, float z)
        {
            // A town match wins before any position is looked at, and the comparison ignores case.
            // Only file entries carry towns, and each town is held by one of them, so at most one
            // entry can match.
            if (!string.IsNullOrEmpty(town))
                foreach (SetEntry e in Active)
                    foreach (string t in e.Towns)
                        if (string.Equals(t, town, StringComparison.OrdinalIgnoreCase)) return e.Set;
            if (hasPosition)
            {
                string best = null;
                float bestR = float.MaxValue;
                foreach (SetEntry e in Active)
                    foreach (SetArea a in e.Areas)
                    {
                        float dx = x - a.X, dz = z - a.Z;
                        // Squared distances avoid a square root, and a point on the rim counts as
                        // inside: an area at (1200, -340) with r 250 holds (1400, -190), since
                        // 200² + 150² = 62500 = 250². Because the test is strict <, a circle of
                        // equal radius found later does not replace an earlier one.
                        if (dx * dx + dz * dz <= a.Radius * a.Radius && a.Radius < bestR) { best = e.Set; bestR = a.Radius; }
                    }
                if (best != null) return best;
            }
            return Elsewhere;
        }

        /// <summary>The set names mapped to any part of the world: every active entry's, and <c>elsewhere</c>'s.</summary>
        internal HashSet<string> MappedSets()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SetEntry e in Active) set.Add(e.Set);
            if (Elsewhere != null) set.Add(Elsewhere);
            return set;
        }

        /// <summary>The used sets that nothing maps, in the catalog's own spelling.</summary>
        internal HashSet<string> OpenSets(IEnumerable<string> usedSets)
        {
            // Result is empty for a null input. When two used spellings differ only in case, the
            // first one seen is kept.
            HashSet<string> mapped = MappedSets();
            HashSet<string> open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (usedSets == null) return open;
            foreach (string s in usedSets) if (!mapped.Contains(s)) open.Add(s);
            return open;
        }

        /// <summary>What one mapped set covers, in words: its towns and its areas, each with its circle rounded to what a page or a log line can use.</summary>
        internal string Describe(string set)
        {
            List<string> parts = new List<string>();
            List<string> towns = new List<string>(), areas = new List<string>();
            foreach (SetEntry e in Active)
            {
                if (!string.Equals(e.Set, set, StringComparison.OrdinalIgnoreCase)) continue;
                towns.AddRange(e.Towns);
                // Each number is shown with at most one decimal, so an area at (1200, -340) with
                // radius 250 reads "(1200, -340) r 250"; registered areas add their owner and
                // label.
                foreach (SetArea a in e.Areas) areas.Add("(" + a.X.ToString("0.#", CultureInfo.InvariantCulture) + ", " + a.Z.ToString("0.#", CultureInfo.InvariantCulture) + ") r " + a.Radius.ToString("0.#", CultureInfo.InvariantCulture) + (a.Owner != null ? " (registered by " + a.Owner + ": " + a.Label + ")" : ""));
            }
            if (towns.Count > 0) parts.Add("towns " + string.Join(", ", towns));
            if (areas.Count > 0) parts.Add("areas " + string.Join(", ", areas));
            if (Elsewhere != null && string.Equals(Elsewhere, set, StringComparison.OrdinalIgnoreCase)) parts.Add("everybody else (elsewhere)");
            // A set with no towns or areas that is not the elsewhere set gives an empty string.
            return parts.Count > 0 ? string.Join("; ", parts) : "";
        }
    }

    /// <summary>Which jobs name each set.</summary>
    internal static class SetUse
    {
        /// <summary>Set name, as it is written in the catalog, to the names of the jobs that name it: giver roles first, then the roles quest objectives target.</summary>
        internal static Dictionary<string, HashSet<string>> JobsBySet(Catalog catalog)
        {
            // The dictionary keys ignore case, and the first spelling met becomes the key; job
            // names within a set also ignore case and are stored once each.
            Dictionary<string, HashSet<string>> sets = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            if (catalog == null) return sets;
            // Each reference is keyed by its Town value, taken as the set name. References lacking
            // either that value or a role are skipped.
            Action<RoleRef> add = (RoleRef r) =>
            {
                if (string.IsNullOrEmpty(r.Town) || string.IsNullOrEmpty(r.Role)) return;
                HashSet<string> jobs;
                if (!sets.TryGetValue(r.Town, out jobs)) sets[r.Town] = jobs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                jobs.Add(r.Role);
            };
            // Givers are read before objectives, which decides which spelling of a set becomes the
            // key.
            foreach (GiverDef g in catalog.Givers)
                foreach (RoleRef r in g.Roles) add(r);
            // Only objectives whose target carries a role contribute.
            foreach (QuestDef q in catalog.Quests)
                foreach (ObjectiveDef o in q.Objectives)
                    if (o.Target != null && o.Target.Role.HasValue) add(o.Target.Role.Value);
            return sets;
        }
    }
}
