/*
 * Turns a QuestStore into indented JSON and back. Write builds the JSON tree by hand and passes
 * every id-keyed map through SortedKeys, and WriteCharacter does the same for each character's
 * active quests, completions, flags, grants, chain offers and hand-in token. Read checks the
 * format number first, then rebuilds the store through ReadCharacter and ReadLines. Each field is
 * pulled through small helpers that turn missing or null tokens into defaults. Dates go through
 * Iso and ParseIso in both directions, and cast failures inside the main read are rewrapped as
 * StoreFormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    // JSON reading and writing for the whole store: one object per character, and an ordinal-sorted
    // property order on everything keyed by id so writes are byte-stable under a diff tool. Dates are
    // ISO-8601 UTC texts.

    internal static class StoreJson
    {
        /// <summary>
        /// Local times are converted to UTC. Utc and Unspecified values are formatted as they
        /// stand, so an Unspecified value is taken to be UTC already. Fractional seconds are
        /// dropped, so a value that is written and read back loses its sub-second part.
        /// </summary>
        internal static string Iso(DateTime utc)
        {
            var u = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
            // The invariant culture keeps the separators fixed whatever the machine's locale. For
            // example, a value at 14:07:09 UTC ends in "T14:07:09Z".
            return u.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        internal static DateTime ParseIso(string text)
        {
            DateTime d;
            // AssumeUniversal treats a text with no zone as UTC. AdjustToUniversal converts a text
            // that carries an offset, so a time of 12:00:00+02:00 reads back as 10:00 UTC.
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            {
                throw new StoreFormatException($"'{text}' is not a date");
            }
            // Marking the result Utc lets a later Iso call format it without converting it again.
            return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        // =============== writing ===============

        internal static string Write(QuestStore store)
        {
            // Read compares "format" against 1 and refuses anything higher as too new. A default
            // SavedUtc is replaced by the current time, so a fresh store still gets a date that
            // parses.
            var root = new JObject
            {
                ["format"] = 1,
                ["world"] = store.World ?? "",
                ["worldUid"] = store.WorldUid,
                ["savedUtc"] = Iso(store.SavedUtc == default ? DateTime.UtcNow : store.SavedUtc),
                ["catalogRev"] = store.CatalogRev ?? ""
            };

            var bound = new JObject();
            // JObject keeps insertion order, so sorting the keys here is what makes repeated saves
            // of equal data produce identical text.
            foreach (var id in SortedKeys(store.BoundGivers.Keys))
            {
                var g = store.BoundGivers[id];
                // The ZDO pair is packed into one "user:id" string; user 123 with id 45 becomes
                // "123:45". Read splits it again at the first colon.
                bound[id] = new JObject
                {
                    ["role"] = g.Role ?? "",
                    ["town"] = g.Town ?? "",
                    ["name"] = g.Name ?? "",
                    ["prefab"] = g.Prefab ?? "",
                    ["zdo"] = g.ZdoUser.ToString(CultureInfo.InvariantCulture) + ":"
                        + g.ZdoId.ToString(CultureInfo.InvariantCulture),
                    ["x"] = g.X,
                    ["y"] = g.Y,
                    ["z"] = g.Z
                };
            }
            root["boundGivers"] = bound;

            var chars = new JObject();
            foreach (var key in SortedKeys(store.Characters.Keys))
            {
                chars[key] = WriteCharacter(store.Characters[key]);
            }
            root["characters"] = chars;

            // The trailing newline ends the file with a line break; DumpCharacter leaves it off.
            return root.ToString(Formatting.Indented) + "\n";
        }

        /// <summary>
        /// Renders one character on its own, with the same field layout it has inside a full store.
        /// </summary>
        internal static string DumpCharacter(CharacterRecord c)
        {
            return WriteCharacter(c).ToString(Formatting.Indented);
        }

        private static JObject WriteCharacter(CharacterRecord c)
        {
            var o = new JObject
            {
                ["name"] = c.Name ?? "",
                ["firstSeenUtc"] = Iso(c.FirstSeenUtc),
                ["lastSeenUtc"] = Iso(c.LastSeenUtc),
                ["tracked"] = c.Tracked,
                ["grantSeq"] = c.GrantSeq
            };

            var active = new JObject();
            foreach (var id in SortedKeys(c.Active.Keys))
            {
                var q = c.Active[id];
                var objectives = new JObject();
                // Objective counters are sorted by key as well, so their order does not depend on
                // the order in which the dictionary was filled.
                foreach (var t in SortedKeys(q.Objectives.Keys))
                {
                    objectives[t] = q.Objectives[t];
                }
                // An absent expiry is written as an explicit JSON null, which NullableDate reads
                // back as null.
                var row = new JObject
                {
                    ["v"] = q.Version,
                    ["title"] = q.Title ?? "",
                    ["acceptedUtc"] = Iso(q.AcceptedUtc),
                    ["giver"] = q.GiverNpc ?? "",
                    ["objectives"] = objectives,
                    ["ready"] = q.Ready,
                    ["expiresUtc"] = q.ExpiresUtc == null ? (JToken)null : Iso(q.ExpiresUtc.Value)
                };
                // giverName is written only when it is non-empty. When the key is absent, Str
                // reads it back as "", so an empty name survives the round trip.
                if (!string.IsNullOrEmpty(q.GiverName))
                {
                    row["giverName"] = q.GiverName;
                }
                active[id] = row;
            }
            o["active"] = active;

            var done = new JObject();
            foreach (var id in SortedKeys(c.Done.Keys))
            {
                var d = c.Done[id];
                done[id] = new JObject
                {
                    ["count"] = d.Count,
                    ["firstUtc"] = Iso(d.FirstUtc),
                    ["lastUtc"] = Iso(d.LastUtc),
                    ["nextUtc"] = d.NextUtc == null ? (JToken)null : Iso(d.NextUtc.Value)
                };
            }
            o["done"] = done;

            // Flags carry no value, so they are stored as a sorted array rather than an object.
            var flags = new JArray();
            foreach (var f in SortedKeys(c.Flags)) flags.Add(f);
            o["flags"] = flags;

            var grants = new JObject();
            foreach (var gid in SortedKeys(c.Grants.Keys))
            {
                var g = c.Grants[gid];
                grants[gid] = new JObject
                {
                    ["quest"] = g.QuestId ?? "",
                    ["createdUtc"] = Iso(g.CreatedUtc),
                    ["lines"] = WriteLines(g.Lines)
                };
            }
            o["grants"] = grants;

            var offers = new JArray();
            // Chain offers are not sorted, so the order in which they were added is kept across
            // save and load.
            foreach (var off in c.ChainOffers)
            {
                offers.Add(new JObject { ["quest"] = off.QuestId, ["at"] = off.AtGiver ?? "" });
            }
            o["chainOffers"] = offers;

            if (c.TurnIn != null)
            {
                o["turnIn"] = new JObject
                {
                    ["token"] = c.TurnIn.Token,
                    ["quest"] = c.TurnIn.QuestId,
                    ["npc"] = c.TurnIn.NpcId ?? "",
                    ["issuedUtc"] = Iso(c.TurnIn.IssuedUtc),
                    ["choice"] = c.TurnIn.Choice,
                    ["takes"] = WriteLines(c.TurnIn.Takes)
                };
            }
            else
            {
                // A missing hand-in token is written as an explicit null, so the "turnIn" key is
                // always present. On reading, null and absent are treated the same.
                o["turnIn"] = null;
            }
            return o;
        }

        /// <summary>
        /// Every field is written whatever the line's kind, so the same shape serves both grant
        /// lines and hand-in takes.
        /// </summary>
        private static JArray WriteLines(List<GrantLine> lines)
        {
            var arr = new JArray();
            foreach (var l in lines)
            {
                arr.Add(new JObject
                {
                    ["kind"] = KindName(l.Kind),
                    ["name"] = l.Name ?? "",
                    ["count"] = l.Count,
                    ["quality"] = l.Quality,
                    ["amount"] = l.Amount,
                    ["keep"] = l.Keep,
                    ["exact"] = l.Exact
                });
            }
            return arr;
        }

        private static string KindName(GrantKind k)
        {
            switch (k)
            {
                case GrantKind.Item: return "item";
                case GrantKind.SkillXp: return "skill_xp";
                case GrantKind.KeyAdd: return "key_add";
                case GrantKind.KeyRemove: return "key_remove";
                // Any kind not named above, GrantKind.Message included, is written as "message".
                default: return "message";
            }
        }

        /// <summary>
        /// Unlike KindName, this parse is strict: unknown text throws instead of falling back. Read
        /// passes that StoreFormatException on unchanged.
        /// </summary>
        private static GrantKind ParseKind(string s)
        {
            switch (s)
            {
                case "item": return GrantKind.Item;
                case "skill_xp": return GrantKind.SkillXp;
                case "key_add": return GrantKind.KeyAdd;
                case "key_remove": return GrantKind.KeyRemove;
                case "message": return GrantKind.Message;
                default: throw new StoreFormatException($"a grant line has the unknown kind '{s}'");
            }
        }

        /// <summary>
        /// The keys are copied before sorting, so the source collection is untouched. Ordinal order
        /// compares character codes and ignores culture; for example, "Zeta" sorts before "alpha".
        /// </summary>
        private static List<string> SortedKeys(IEnumerable<string> keys)
        {
            var list = new List<string>(keys);
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        // =============== reading ===============

        // Tolerant of unknown and missing keys; a wrong-typed field fails the read with a
        // StoreFormatException.
        internal static QuestStore Read(string json)
        {
            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (JsonException e)
            {
                // Invalid JSON is rewrapped, so callers deal with StoreFormatException rather than
                // a Newtonsoft exception.
                throw new StoreFormatException($"the store is not valid JSON: {e.Message}", e);
            }

            // A missing or null "format" reads as 0 and is rejected. A number above 1 raises
            // StoreTooNewException, so a newer store is refused instead of being read in part.
            int format;
            try
            {
                format = Int(root, "format", 0);
            }
            catch (Exception e) when (e is InvalidCastException || e is ArgumentException
                || e is FormatException)
            {
                throw new StoreFormatException($"the store's 'format' is not a number: {e.Message}", e);
            }
            if (format > 1)
            {
                throw new StoreTooNewException(format);
            }
            if (format < 1)
            {
                throw new StoreFormatException("the store has no 'format'");
            }

            try
            {
                // A null or missing savedUtc leaves the default value, which Write later replaces
                // with the current time.
                var store = new QuestStore
                {
                    World = Str(root, "world"),
                    WorldUid = Long(root, "worldUid", 0),
                    CatalogRev = Str(root, "catalogRev"),
                    SavedUtc = root["savedUtc"] == null || root["savedUtc"].Type == JTokenType.Null
                        ? default : ParseIso(Str(root, "savedUtc"))
                };

                var bound = root["boundGivers"] as JObject;
                if (bound != null)
                {
                    foreach (var prop in bound.Properties())
                    {
                        // Each giver value must be an object; any other token throws
                        // InvalidCastException, which the handler below reports as a shape error.
                        var o = (JObject)prop.Value;
                        var g = new BoundGiver
                        {
                            NpcId = prop.Name,
                            Role = Str(o, "role"),
                            Town = Str(o, "town"),
                            Name = Str(o, "name"),
                            Prefab = Str(o, "prefab"),
                            X = (float)Dbl(o, "x"),
                            Y = (float)Dbl(o, "y"),
                            Z = (float)Dbl(o, "z")
                        };
                        string zdo = Str(o, "zdo");
                        int sep = zdo.IndexOf(':');
                        long user; uint id;
                        // The pair is taken only when a colon follows at least one character and
                        // both halves parse. "123:45" gives user 123 and id 45. Inputs such as "",
                        // ":45" or "123:-1" leave both fields as BoundGiver initialises them.
                        if (sep > 0
                            && long.TryParse(zdo.Substring(0, sep), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out user)
                            && uint.TryParse(zdo.Substring(sep + 1), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out id))
                        {
                            g.ZdoUser = user;
                            g.ZdoId = id;
                        }
                        store.BoundGivers[prop.Name] = g;
                    }
                }

                var chars = root["characters"] as JObject;
                if (chars != null)
                {
                    foreach (var prop in chars.Properties())
                    {
                        store.Characters[prop.Name] = ReadCharacter(prop.Name, (JObject)prop.Value);
                    }
                }
                return store;
            }
            catch (StoreFormatException) { throw; }
            catch (Exception e) when (e is InvalidCastException || e is ArgumentException
                || e is FormatException || e is NullReferenceException || e is JsonException)
            {
                // Format errors raised inside the block, such as a bad date or an unknown grant
                // kind, pass through the catch above unchanged. Only these runtime shape failures
                // are wrapped, with the original kept as the inner exception.
                throw new StoreFormatException($"the store is not shaped as expected: {e.Message}", e);
            }
        }

        private static CharacterRecord ReadCharacter(string key, JObject o)
        {
            // Missing numbers fall back to set defaults: grantSeq 0, quest version 1, completion
            // count 1 and hand-in choice 0. An empty tracked text reads as null.
            var c = new CharacterRecord(key)
            {
                Name = Str(o, "name"),
                FirstSeenUtc = Date(o, "firstSeenUtc"),
                LastSeenUtc = Date(o, "lastSeenUtc"),
                Tracked = NullableStr(o, "tracked"),
                GrantSeq = Int(o, "grantSeq", 0)
            };

            var active = o["active"] as JObject;
            if (active != null)
            {
                foreach (var prop in active.Properties())
                {
                    var v = (JObject)prop.Value;
                    var q = new ActiveQuest
                    {
                        Id = prop.Name,
                        Version = Int(v, "v", 1),
                        Title = Str(v, "title"),
                        AcceptedUtc = Date(v, "acceptedUtc"),
                        GiverNpc = Str(v, "giver"),
                        GiverName = Str(v, "giverName"),
                        Ready = Bool(v, "ready"),
                        ExpiresUtc = NullableDate(v, "expiresUtc")
                    };
                    var objectives = v["objectives"] as JObject;
                    if (objectives != null)
                    {
                        foreach (var t in objectives.Properties())
                        {
                            // Each objective value is cast to int, so a value that is not numeric
                            // throws and fails the whole read.
                            q.Objectives[t.Name] = (int)t.Value;
                        }
                    }
                    c.Active[prop.Name] = q;
                }
            }

            var done = o["done"] as JObject;
            if (done != null)
            {
                foreach (var prop in done.Properties())
                {
                    var v = (JObject)prop.Value;
                    c.Done[prop.Name] = new DoneRecord
                    {
                        Count = Int(v, "count", 1),
                        FirstUtc = Date(v, "firstUtc"),
                        LastUtc = Date(v, "lastUtc"),
                        NextUtc = NullableDate(v, "nextUtc")
                    };
                }
            }

            var flags = o["flags"] as JArray;
            if (flags != null)
            {
                // Flags are added in file order; the string cast turns a JSON null entry into
                // null.
                foreach (var f in flags) c.Flags.Add((string)f);
            }

            var grants = o["grants"] as JObject;
            if (grants != null)
            {
                foreach (var prop in grants.Properties())
                {
                    var v = (JObject)prop.Value;
                    c.Grants[prop.Name] = new Grant
                    {
                        Id = prop.Name,
                        QuestId = Str(v, "quest"),
                        CreatedUtc = Date(v, "createdUtc"),
                        Lines = ReadLines(v["lines"] as JArray)
                    };
                }
            }

            var offers = o["chainOffers"] as JArray;
            if (offers != null)
            {
                foreach (var x in offers)
                {
                    var v = (JObject)x;
                    // An empty or missing "at" reads as null, whereas Write stores a null AtGiver
                    // as "".
                    c.ChainOffers.Add(new ChainOffer { QuestId = Str(v, "quest"), AtGiver = NullableStr(v, "at") });
                }
            }

            var turnIn = o["turnIn"] as JObject;
            // A JSON null turnIn is a JValue, not a JObject, so the as-cast yields null and TurnIn
            // stays unset.
            if (turnIn != null && turnIn.Type != JTokenType.Null)
            {
                c.TurnIn = new TurnInToken
                {
                    Token = Str(turnIn, "token"),
                    QuestId = Str(turnIn, "quest"),
                    NpcId = Str(turnIn, "npc"),
                    IssuedUtc = Date(turnIn, "issuedUtc"),
                    Choice = Int(turnIn, "choice", 0),
                    Takes = ReadLines(turnIn["takes"] as JArray)
                };
            }
            return c;
        }

        private static List<GrantLine> ReadLines(JArray arr)
        {
            var list = new List<GrantLine>();
            // A missing "lines" or "takes" array yields an empty list instead of null.
            if (arr == null) return list;
            // The foreach casts each element to JObject, so an entry that is not an object throws
            // InvalidCastException and Read reports it as a shape error.
            foreach (JObject v in arr)
            {
                // count and quality default to 1, amount to 0, and keep and exact to false.
                list.Add(new GrantLine
                {
                    Kind = ParseKind(Str(v, "kind")),
                    Name = Str(v, "name"),
                    Count = Int(v, "count", 1),
                    Quality = Int(v, "quality", 1),
                    Amount = Dbl(v, "amount"),
                    Keep = Bool(v, "keep"),
                    Exact = Bool(v, "exact")
                });
            }
            return list;
        }

        /// <summary>
        /// Missing and null both read as "" and never as null, so callers can use the result
        /// without a null check.
        /// </summary>
        private static string Str(JObject o, string key)
        {
            var t = o[key];
            return t != null && t.Type != JTokenType.Null ? (string)t : "";
        }

        /// <summary>
        /// Missing, null and empty text all come back as null.
        /// </summary>
        private static string NullableStr(JObject o, string key)
        {
            var t = o[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            var s = (string)t;
            return s.Length == 0 ? null : s;
        }

        private static int Int(JObject o, string key, int fallback)
        {
            var t = o[key];
            // The explicit cast uses Newtonsoft's conversion, so a string holding a number is
            // accepted, while text that is not a number throws.
            return t != null && t.Type != JTokenType.Null ? (int)t : fallback;
        }

        private static long Long(JObject o, string key, long fallback)
        {
            var t = o[key];
            return t != null && t.Type != JTokenType.Null ? (long)t : fallback;
        }

        private static double Dbl(JObject o, string key)
        {
            var t = o[key];
            return t != null && t.Type != JTokenType.Null ? (double)t : 0;
        }

        private static bool Bool(JObject o, string key)
        {
            var t = o[key];
            return t != null && t.Type != JTokenType.Null && (bool)t;
        }

        private static DateTime Date(JObject o, string key)
        {
            var t = o[key];
            // A missing date reads as default(DateTime), the minimum value, which Iso writes back
            // as a real date in year one.
            return t != null && t.Type != JTokenType.Null ? ParseIso((string)t) : default;
        }

        private static DateTime? NullableDate(JObject o, string key)
        {
            var t = o[key];
            return t != null && t.Type != JTokenType.Null ? (DateTime?)ParseIso((string)t) : null;
        }
    }
}
