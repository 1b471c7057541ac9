/*
 * Describes one quest objective: its kind, the fields that kind reads, how many units finish it,
 * and a default English description. Need turns Count or Level into a target of at least 1.
 * Describe builds its text from Need and the kind's fields unless a label is set. Kind names parse
 * after trimming and lower-casing.
 */
using System;
using System.Globalization;

namespace QuestMod.Quests.Engine
{
    internal sealed class ObjectiveDef
    {
        internal string Id;
        internal ObjectiveKind Kind;
        internal SourcePos Pos;
        internal string Label;

        internal TargetRef Target;   // talk
        internal string Parcel;      // deliver
        internal string Prefab;
        internal int MinStars;
        internal int Count = 1;
        internal double Chance = 100.0;
        internal string Area;
        internal double ChancePerStar;
        internal int? Quality;
        internal int? MinQuality;
        internal bool Keep;
        internal string Token;       // loot
        internal string Place;       // reach
        internal double? AtX, AtZ;
        internal double Radius;
        internal int StaySeconds;
        internal string Skill;       // skill
        internal int Level;          // skill
        internal string NpcTemplate;
        internal string ToArea;      // escort destination

        /// <summary>
        /// Counted kinds clamp to at least 1, so Kill with Count 0 needs 1 and with Count 5 needs
        /// 5, and Skill with Level 30 needs 30. Talk, Reach and Escort always need 1.
        /// </summary>
        internal int Need { get {
            switch (Kind)
            {
                case ObjectiveKind.Kill: case ObjectiveKind.Collect: case ObjectiveKind.Loot:
                case ObjectiveKind.Craft: case ObjectiveKind.Harvest: case ObjectiveKind.Build:
                case ObjectiveKind.Outside:
                    return Math.Max(1, Count);
                // A Deliver without Prefab is a single parcel, so it needs 1 whatever Count says.
                case ObjectiveKind.Deliver: return Prefab == null ? 1 : Math.Max(1, Count);
                case ObjectiveKind.Skill: return Math.Max(1, Level);
                default: return 1;
            }
        } }

        // Collect objectives are settled at turn-in.
        internal bool IsSettledAtTurnIn { get { return Kind == ObjectiveKind.Collect; } }

        /// <summary>
        /// Lower-cases the enum name; the twelve names TryParseKind accepts are the same single
        /// words, so they round-trip.
        /// </summary>
        internal static string KindName(ObjectiveKind kind) { return kind.ToString().ToLowerInvariant(); }
        internal static bool TryParseKind(string name, out ObjectiveKind kind)
        {
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "talk": kind = ObjectiveKind.Talk; return true;
                case "kill": kind = ObjectiveKind.Kill; return true;
                case "collect": kind = ObjectiveKind.Collect; return true;
                case "deliver": kind = ObjectiveKind.Deliver; return true;
                case "loot": kind = ObjectiveKind.Loot; return true;
                case "craft": kind = ObjectiveKind.Craft; return true;
                case "harvest": kind = ObjectiveKind.Harvest; return true;
                case "build": kind = ObjectiveKind.Build; return true;
                case "reach": kind = ObjectiveKind.Reach; return true;
                case "skill": kind = ObjectiveKind.Skill; return true;
                case "escort": kind = ObjectiveKind.Escort; return true;
                case "outside": kind = ObjectiveKind.Outside; return true;
                // On an unknown name the out value is still set to Talk, so callers must check the
                // return value.
                default: kind = ObjectiveKind.Talk; return false;
            }
        }

        internal string Describe()
        {
            // A set label replaces all generated text.
            if (!string.IsNullOrEmpty(Label)) return Label;
            // Invariant culture keeps the number's digits the same on every system locale.
            string n = Need.ToString(CultureInfo.InvariantCulture);
            switch (Kind)
            {
                case ObjectiveKind.Talk: return "Speak with " + (Target == null ? "someone" : Target.ToString());
                // Kill with Count 3 and Prefab "Troll" reads "Slay 3 Troll".
                case ObjectiveKind.Kill: return "Slay " + n + " " + Prefab;
                case ObjectiveKind.Collect: return "Bring " + n + " " + Prefab;
                case ObjectiveKind.Deliver: return Prefab == null ? ("Deliver " + (Parcel ?? "the parcel")) : ("Deliver " + n + " " + Prefab);
                case ObjectiveKind.Loot: return "Gather " + n + " " + (Token ?? "tokens");
                case ObjectiveKind.Craft: return "Craft " + n + " " + Prefab;
                case ObjectiveKind.Harvest: return "Pick " + n + " " + Prefab;
                case ObjectiveKind.Build: return "Build " + n + " " + Prefab;
                // Uses Place, then Area, then the fixed "the place".
                case ObjectiveKind.Reach: return "Reach " + (Place ?? (Area ?? "the place"));
                case ObjectiveKind.Skill: return "Raise " + Skill + " to " + n;
                case ObjectiveKind.Escort: return "Escort to " + (ToArea ?? "the destination");
                // Outside with Count 4 reads "4 done".
                case ObjectiveKind.Outside: return n + " done";
                default: return Kind.ToString();
            }
        }
    }
}
