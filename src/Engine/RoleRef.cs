/*
 * Parses and matches role references, where a reference without a town accepts an NPC from any
 * town.
 */
using System;

namespace QuestMod.Quests.Engine
{
    // ROLE or ROLE@TOWN, split at the first '@'.
    internal struct RoleRef
    {
        internal string Role;
        internal string Town;   // null = any settlement

        internal static bool TryParse(string text, out RoleRef role)
        {
            role = default(RoleRef);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // Only the first '@' splits, so " Guard @ Oak " gives Role "Guard" and Town "Oak",
            // while "a@b@c" gives Role "a" and Town "b@c".
            int at = t.IndexOf('@');
            string r = at < 0 ? t : t.Substring(0, at).Trim();
            string place = at < 0 ? null : t.Substring(at + 1).Trim();
            if (r.Length == 0 || (place != null && place.Length == 0)) return false;  // X@, @Y: never a role by accident
            role = new RoleRef { Role = r, Town = place };
            return true;
        }

        internal bool Matches(NpcInfo npc)
        {
            // Role names compare ignoring case; a null NPC role is treated as empty, which never
            // equals the non-empty Role that TryParse produces.
            if (npc == null || !string.Equals(npc.Role ?? "", Role, StringComparison.OrdinalIgnoreCase)) return false;
            // The town matches the NPC's own town or one of its open sets.
            return Town == null || TownAlias.Same(Town, npc.Town ?? "") || (npc.OpenSets != null && npc.OpenSets.Contains(Town));
        }

        public override string ToString() { return Town == null ? Role : Role + "@" + Town; }
    }
}
