/*
 * Plain records for kill reports with their attackers, NPC bind requests and map marker entries.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    internal sealed class KillAttacker
    {
        internal long CharacterUser;
        internal uint CharacterId;
        internal string Name = "";
    }

    internal sealed class KillReport
    {
        internal string Prefab = "";
        internal float X, Y, Z;
        internal long ZdoUser;
        internal uint ZdoId;
        internal int Level = 1;
        /// <summary>
        /// Stars are one less than Level, so Level 1 gives 0, Level 3 gives 2, and any Level below
        /// 1 gives 0.
        /// </summary>
        internal int Stars { get { return Level < 1 ? 0 : Level - 1; } }
        internal readonly List<KillAttacker> Attackers = new List<KillAttacker>();
    }

    internal sealed class BindRequest
    {
        internal long ZdoUser;
        internal uint ZdoId;
        internal float X, Y, Z;
        internal bool Remove;
        internal string NpcId = "";
        internal string Role = "";
        internal string Town = "";
        internal string Name = "";
        internal string Prefab = "";
    }

    internal sealed class MarkerEntry
    {
        internal string NpcId = "";
        internal string Marker = "";
    }
}
