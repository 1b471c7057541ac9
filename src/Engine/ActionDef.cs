/*
 * Holds one parsed trigger effect and converts action kinds to and from their lower-case text
 * names. TryParseKind trims and lower-cases its input before matching, and KindName spells each of
 * the fifteen kinds that TryParseKind knows back so that it parses to the same kind. IsActive
 * sorts kinds into two groups, and the remaining fields are read only by the kinds that use them.
 */
using System;

namespace QuestMod.Quests.Engine
{
    // One effect of a quest trigger.
    internal sealed class ActionDef
    {
        internal ActionKind Kind;
        internal SourcePos Pos;

        internal string Text;
        internal bool Force;

        internal string Prefab;
        internal int Stars;
        internal string Place;
        internal double? AtX;
        internal double? AtZ;

        internal string Label;
        /// <summary>
        /// Count starts at 1, so an action that never sets it acts on a single unit.
        /// </summary>
        internal int Count = 1;

        /// <summary>
        /// True for ten kinds: Message, Notice, GiveQuest, SetFlag, ClearFlag, PlayerKeyAdd,
        /// PlayerKeyRemove, GiveItem, CompleteQuest and AbandonQuest. AddPin, Ping, TakeItem,
        /// Spawn, Teleport and any other kind give false.
        /// </summary>
        internal bool IsActive { get {
            switch (Kind)
            {
                case ActionKind.Message: case ActionKind.Notice: case ActionKind.GiveQuest:
                case ActionKind.SetFlag: case ActionKind.ClearFlag: case ActionKind.PlayerKeyAdd:
                case ActionKind.PlayerKeyRemove: case ActionKind.GiveItem: case ActionKind.CompleteQuest:
                case ActionKind.AbandonQuest:
                    return true;
                default: return false;
            }
        } }

        /// <summary>
        /// Multi-word kinds need explicit snake_case cases, because ToString alone would give
        /// "additem"-style names like "addpin" that TryParseKind does not accept.
        /// </summary>
        internal static string KindName(ActionKind kind)
        {
            switch (kind)
            {
                case ActionKind.AddPin: return "add_pin";
                case ActionKind.GiveQuest: return "give_quest";
                case ActionKind.SetFlag: return "set_flag";
                case ActionKind.ClearFlag: return "clear_flag";
                case ActionKind.PlayerKeyAdd: return "player_key_add";
                case ActionKind.PlayerKeyRemove: return "player_key_remove";
                case ActionKind.GiveItem: return "give_item";
                case ActionKind.TakeItem: return "take_item";
                case ActionKind.CompleteQuest: return "complete_quest";
                case ActionKind.AbandonQuest: return "abandon_quest";
                // Single-word kinds fall through to the lower-cased enum name, for example Message
                // gives "message" and Teleport gives "teleport".
                default: return kind.ToString().ToLowerInvariant();
            }
        }

        internal static bool TryParseKind(string name, out ActionKind kind)
        {
            // A null name is treated as empty, and case and surrounding spaces are ignored, so "
            // Give_Quest " parses as GiveQuest.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "message": kind = ActionKind.Message; return true;
                case "notice": kind = ActionKind.Notice; return true;
                case "add_pin": kind = ActionKind.AddPin; return true;
                case "ping": kind = ActionKind.Ping; return true;
                case "give_quest": kind = ActionKind.GiveQuest; return true;
                case "set_flag": kind = ActionKind.SetFlag; return true;
                case "clear_flag": kind = ActionKind.ClearFlag; return true;
                case "player_key_add": kind = ActionKind.PlayerKeyAdd; return true;
                case "player_key_remove": kind = ActionKind.PlayerKeyRemove; return true;
                case "give_item": kind = ActionKind.GiveItem; return true;
                case "take_item": kind = ActionKind.TakeItem; return true;
                case "complete_quest": kind = ActionKind.CompleteQuest; return true;
                case "abandon_quest": kind = ActionKind.AbandonQuest; return true;
                case "spawn": kind = ActionKind.Spawn; return true;
                case "teleport": kind = ActionKind.Teleport; return true;
                // On an unknown name the out value is still set to Message, so callers must check
                // the return value rather than the kind.
                default: kind = ActionKind.Message; return false;
            }
        }
    }
}
