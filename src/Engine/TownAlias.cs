/*
 * Compares a quest's town with an NPC's town ordinally, ignoring case; RoleRef uses it when a role
 * names a town.
 */
using System;

namespace QuestMod.Quests.Engine
{
    internal static class TownAlias
    {
        internal static bool Same(string questTown, string npcTown)
        {
            return string.Equals(questTown, npcTown, StringComparison.OrdinalIgnoreCase);
        }
    }
}
