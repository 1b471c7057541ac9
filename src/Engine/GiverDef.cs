/*
 * Describes a giver group by NPC ids and role references and decides whether a given NPC belongs
 * to it. Matching tries the NPC ids first, ignoring case, then each role, and a group that is
 * flagged Unbound or has both lists empty matches nothing.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    // A giver group: which NPCs and roles belong to it. An unbound group matches nobody.
    internal sealed class GiverDef
    {
        internal string Id;
        internal SourcePos Pos;
        internal string Name;
        internal List<string> Npcs = new List<string>();
        internal List<RoleRef> Roles = new List<RoleRef>();
        internal List<string> Offers = new List<string>();
        internal string NothingText;
        internal OfferMode Offer;
        internal bool Unbound;

        /// <summary>
        /// A group with roles but Unbound set is not bound, and neither is one with both lists
        /// empty.
        /// </summary>
        internal bool IsBound { get { return !Unbound && (Npcs.Count > 0 || Roles.Count > 0); } }

        internal bool Matches(NpcInfo npc)
        {
            if (npc == null || !IsBound) return false;
            foreach (string n in Npcs)
                if (string.Equals(n, npc.Id, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (RoleRef r in Roles)
                if (r.Matches(npc)) return true;
            return false;
        }

        /// <summary>
        /// Falls back from Name to the first role as ROLE or ROLE@TOWN, then to the first NPC id,
        /// then to the group id.
        /// </summary>
        internal string DisplayName()
        {
            if (!string.IsNullOrEmpty(Name)) return Name;
            if (Roles.Count > 0) return Roles[0].ToString();
            if (Npcs.Count > 0) return Npcs[0];
            return Id;
        }
    }
}
