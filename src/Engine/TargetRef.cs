/*
 * Names a talk target by giver group, NPC id or role, and IsEmpty is true when none of the three
 * is set. ToString checks the giver first, while Catalog.TargetMatches checks the NPC id first.
 */
namespace QuestMod.Quests.Engine
{
    // talk objective target and giver binding.
    internal sealed class TargetRef
    {
        internal string Giver;
        internal string Npc;
        internal RoleRef? Role;

        internal bool IsEmpty { get { return Giver == null && Npc == null && Role == null; } }

        public override string ToString()
        {
            if (Giver != null) return "giver " + Giver;
            if (Npc != null) return "npc " + Npc;
            if (Role != null) return "role " + Role.Value;
            return "(nobody)";
        }
    }
}
