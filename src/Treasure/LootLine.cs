/*
 * Holds one hoard-chest loot entry and gives it a short readable form.
 */
using UnityEngine;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// One hoard-chest line: the item, how many, and its quality.
    /// </summary>
    internal sealed class LootLine
    {
        internal string Item;
        internal int Amount;
        internal int Quality = 1;
        internal bool Idol;

        public override string ToString()
        {
            // An item "X" with Amount 5 prints "X x5", and Quality 3 adds " q3".
            return $"{Item} x{Amount}" + (Quality > 1 ? $" q{Quality}" : "");
        }
    }
}
