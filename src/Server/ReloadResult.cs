/*
 * Holds one quest-folder reread's outcome for AfterReload: whether it applied or kept the old
 * book, its diagnostics, summary and log lines.
 */
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>What one reread of the quest folder did.</summary>
    internal sealed class ReloadResult
    {
        public bool Applied;
        public bool KeptOld;
        public LoadResult Load;
        public string Summary = "";
        public List<string> Messages = new List<string>();
    }
}
