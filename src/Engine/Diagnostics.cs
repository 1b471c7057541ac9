/*
 * Collects authoring findings, formats them, and answers lookups about the game's content.
 * SourcePos holds a position, and on each Add DiagnosticList copies it into a Diagnostic while
 * counting errors and warnings. Diagnostic.ToString renders the finding as a build-error style
 * line. SimpleGameIndex keeps prefabs, skills, NPCs, places and areas in plain collections, can be
 * filled in code or from JSON, and answers IGameIndex queries. Its Available and Complete
 * properties report whether a section was supplied at all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuestMod.Quests.Engine
{
    // A source position: file name plus 1-based line and column, rendered "file(line,col)" in the
    // MSBuild build-error shape.

    internal struct SourcePos
    {
        internal string File;
        internal int Line;
        internal int Column;

        internal SourcePos(string file, int line, int column)
        {
            File = file;
            Line = line;
            Column = column;
        }

        internal bool IsKnown { get { return !string.IsNullOrEmpty(File); } }

        public override string ToString()
        {
            if (Line <= 0) return File ?? "";
            return $"{File}({Line},{Column})";
        }
    }

    // A reported finding: a severity, a source position, an optional quest id, a message, and a not-yet
    // flag for findings the game index cannot judge yet.

    internal sealed class Diagnostic
    {
        internal Severity Severity;
        internal string File;
        internal int Line;
        internal int Column;
        internal string QuestId;          // null for file-level findings
        internal string Message;
        internal bool NotYet;             // the index cannot judge this yet

        /// <summary>
        /// Produces lines such as "error: a.json(3,7): [q1] text". A severity other than Error or
        /// Warning prints as "info", an empty file drops the position part, and an empty quest id
        /// drops the brackets.
        /// </summary>
        public override string ToString()
        {
            var b = new StringBuilder();
            b.Append(Severity == Severity.Error ? "error" : Severity == Severity.Warning ? "warning" : "info");
            b.Append(": ");
            if (!string.IsNullOrEmpty(File))
            {
                b.Append(File);
                // A line of 0 or less keeps the file name but leaves out the position in
                // parentheses.
                if (Line > 0) b.Append('(').Append(Line.ToString(CultureInfo.InvariantCulture)).Append(',').Append(Column.ToString(CultureInfo.InvariantCulture)).Append(')');
                b.Append(": ");
            }
            if (!string.IsNullOrEmpty(QuestId)) b.Append('[').Append(QuestId).Append("] ");
            b.Append(Message);
            return b.ToString();
        }
    }

    // An accumulator that findings are pushed into, with running error and warning counts.

    internal sealed class DiagnosticList
    {
        internal IReadOnlyList<Diagnostic> Items { get { return _items; } }
        internal int Errors { get; private set; }
        internal int Warnings { get; private set; }

        /// <summary>
        /// Every finding goes through here, so the counters stay in step with the list. Info
        /// findings are stored but counted in neither total.
        /// </summary>
        internal void Add(Severity severity, SourcePos pos, string questId, string message)
        {
            _items.Add(new Diagnostic
            {
                Severity = severity,
                File = pos.File,
                Line = pos.Line,
                Column = pos.Column,
                QuestId = questId,
                Message = message
            });
            if (severity == Severity.Error) Errors++;
            else if (severity == Severity.Warning) Warnings++;
        }

        internal void Error(SourcePos pos, string questId, string message) { Add(Severity.Error, pos, questId, message); }
        internal void Warn(SourcePos pos, string questId, string message) { Add(Severity.Warning, pos, questId, message); }
        internal void Info(SourcePos pos, string questId, string message) { Add(Severity.Info, pos, questId, message); }

        /// <summary>
        /// Each entry is re-added through Add, so this list's counts grow by the other list's. Only
        /// severity, position, quest id and message are carried over.
        /// </summary>
        internal void AddRange(DiagnosticList other)
        {
            foreach (var d in other._items) Add(d.Severity, new SourcePos(d.File, d.Line, d.Column), d.QuestId, d.Message);
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive. Passing null returns the file-level findings,
        /// because string.Equals treats two nulls as equal.
        /// </summary>
        internal List<Diagnostic> For(string questId)
        {
            var list = new List<Diagnostic>();
            foreach (var d in _items)
            {
                if (string.Equals(d.QuestId, questId, StringComparison.Ordinal)) list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Returns at the first error for the quest; warnings and info never count.
        /// </summary>
        internal bool HasErrorFor(string questId)
        {
            foreach (var d in _items)
            {
                if (d.Severity == Severity.Error && string.Equals(d.QuestId, questId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The list is private, so findings enter only through Add and the counters stay accurate.
        /// </summary>
        private readonly List<Diagnostic> _items = new List<Diagnostic>();
    }

    // An IGameIndex backed by plain collections: prefabs with their kinds, skills, NPCs, places and
    // areas. Talk, Kill and Collect are the active objective kinds.

    internal sealed class SimpleGameIndex : IGameIndex
    {
        /// <summary>
        /// An index built in code claims prefabs and skills are known, while FromJson starts both
        /// as false. The NPC list starts as not complete in both cases.
        /// </summary>
        internal bool PrefabsKnown = true;
        internal bool SkillsKnown = true;
        internal bool NpcsComplete;

        /// <summary>
        /// Prefab names compare case-sensitively, while skills, places and areas ignore case.
        /// </summary>
        internal readonly Dictionary<string, PrefabKind> Prefabs = new Dictionary<string, PrefabKind>(StringComparer.Ordinal);
        internal readonly HashSet<string> Skills = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<NpcInfo> Npcs = new List<NpcInfo>();
        internal readonly HashSet<string> Places = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Areas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<ObjectiveKind> ActiveKinds = new HashSet<ObjectiveKind>
        {
            ObjectiveKind.Talk, ObjectiveKind.Kill, ObjectiveKind.Collect
        };

        public bool PrefabsAvailable { get { return PrefabsKnown; } }
        public bool SkillsAvailable { get { return SkillsKnown; } }

        public bool IsPrefab(string name, PrefabKind kind)
        {
            PrefabKind found;
            // Kinds are bit flags, and a name matches when its stored kinds share at least one bit
            // with kind. A query that combines several kinds therefore passes if any one of them
            // fits.
            return name != null && Prefabs.TryGetValue(name, out found) && (found & kind) != 0;
        }

        public bool IsSkill(string name) { return name != null && Skills.Contains(name); }

        /// <summary>
        /// A linear scan of the NPC list that ignores case when comparing ids.
        /// </summary>
        public bool HasNpc(string id)
        {
            foreach (var n in Npcs)
            {
                if (string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// The comparison for each NPC is left to RoleRef.Matches.
        /// </summary>
        public bool HasRole(string role, string town)
        {
            var r = new RoleRef { Role = role, Town = town };
            foreach (var n in Npcs)
            {
                if (r.Matches(n)) return true;
            }
            return false;
        }

        public bool NpcListIsComplete { get { return NpcsComplete; } }
        public bool HasPlace(string name) { return name != null && Places.Contains(name); }
        public bool HasArea(string name) { return name != null && Areas.Contains(name); }
        public bool IsKindActive(ObjectiveKind kind) { return ActiveKinds.Contains(kind); }

        // Parses an index from JSON. Absent prefab, skill or npc keys read as "not known".
        internal static SimpleGameIndex FromJson(string json)
        {
            // Sections missing from the JSON leave their flags false, so checks can tell "not
            // supplied" apart from "absent from the game". Errors thrown by JObject.Parse are not
            // caught here.
            var i = new SimpleGameIndex { PrefabsKnown = false, SkillsKnown = false };
            var root = Newtonsoft.Json.Linq.JObject.Parse(json);

            var prefabs = root["prefabs"] as Newtonsoft.Json.Linq.JObject;
            if (prefabs != null)
            {
                i.PrefabsKnown = true;
                foreach (var p in prefabs.Properties())
                {
                    PrefabKind kind = PrefabKind.None;
                    foreach (var tok in (Newtonsoft.Json.Linq.JArray)p.Value)
                    {
                        PrefabKind one;
                        // Kind names parse case-insensitively and are OR-ed together. Unrecognised
                        // names are skipped, so a prefab whose names all fail to parse keeps
                        // PrefabKind.None.
                        if (Enum.TryParse((string)tok, true, out one)) kind |= one;
                    }
                    i.Prefabs[p.Name] = kind;
                }
            }

            var skills = root["skills"] as Newtonsoft.Json.Linq.JArray;
            if (skills != null)
            {
                i.SkillsKnown = true;
                foreach (var tok in skills) i.Skills.Add((string)tok);
            }

            var npcs = root["npcs"] as Newtonsoft.Json.Linq.JArray;
            if (npcs != null)
            {
                // Any npcs array, even an empty one, marks the list as complete.
                i.NpcsComplete = true;
                foreach (var tok in npcs)
                {
                    // A missing id stays null; missing role, town and name become "".
                    i.Npcs.Add(new NpcInfo
                    {
                        Id = (string)tok["id"],
                        Role = (string)tok["role"] ?? "",
                        Town = (string)tok["town"] ?? "",
                        Name = (string)tok["name"] ?? ""
                    });
                }
            }

            // Places and areas have no known flag, so an absent section simply leaves the set
            // empty.
            var places = root["places"] as Newtonsoft.Json.Linq.JArray;
            if (places != null) foreach (var tok in places) i.Places.Add((string)tok);
            var areas = root["areas"] as Newtonsoft.Json.Linq.JArray;
            if (areas != null) foreach (var tok in areas) i.Areas.Add((string)tok);

            return i;
        }
    }
}
