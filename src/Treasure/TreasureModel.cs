/*
 * Holds the plain records of the treasure book and the results the treasure engine's calls return;
 * none of these types carries behavior. MapRecord and ChestRecord are the stored entries. Each
 * result class carries a status or flag together with the records it touched, so a caller reads
 * the outcome and the affected map or chest from one object. String fields start empty rather than
 * null, while record and list references start null.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Treasure
{
    /// <summary>One treasure map of the server's book.</summary>
    internal sealed class MapRecord
    {
        /// <summary>The map's id.</summary>
        internal string Id = "";

        /// <summary>The map's level.</summary>
        internal int Level;

        /// <summary>The spot's x, z position.</summary>
        internal float X, Z;

        /// <summary>The serial the map was dealt from.</summary>
        internal int Serial;

        /// <summary>The key of the player who holds the map (empty until read).</summary>
        internal string Holder = "";

        /// <summary>Whether the map has been read.</summary>
        internal bool Read;

        /// <summary>Whether the treasure has been dug up.</summary>
        internal bool Dug;

        /// <summary>The key of the player who dug it up (empty until dug).</summary>
        internal string DugBy = "";

        /// <summary>The clock when the map was issued.</summary>
        internal double IssuedAt;
    }

    /// <summary>One dug treasure of the server's book.</summary>
    internal sealed class ChestRecord
    {
        /// <summary>The chest's id.</summary>
        internal string Id = "";

        /// <summary>The level of the map it was raised from.</summary>
        internal int Level;

        /// <summary>The chest's position.</summary>
        internal float X, Y, Z;

        /// <summary>The key of the player who dug it up.</summary>
        internal string Digger = "";

        /// <summary>The digger's character name, for the log lines.</summary>
        internal string DiggerName = "";

        /// <summary>The clock when the treasure was dug up.</summary>
        internal double RaisedAt;

        /// <summary>Whether the chest has been opened.</summary>
        internal bool Opened;

        /// <summary>The clock when it was opened.</summary>
        internal double OpenedAt;

        /// <summary>The loot seed, drawn once at raising (0 when unset).</summary>
        internal ulong Seed;
    }

    /// <summary>How a map issue ended.</summary>
    internal enum IssueStatus { Ok, Off, NoHolder, Capped, NoSpot }

    /// <summary>What a blow at a map's spot did.</summary>
    internal enum BlowStatus { Refused, Ignored, Reset, Started, Progress, Done }

    /// <summary>How opening a chest ended.</summary>
    internal enum OpenStatus { Refused, NotDelivered, Ok }

    /// <summary>What <see cref="TreasureEngine.IssueMap"/> answered, and the map if one was issued.</summary>
    internal sealed class IssueResult
    {
        /// <summary>
        /// Read this first, since which of the other fields hold anything depends on it.
        /// </summary>
        internal IssueStatus Status;

        /// <summary>The level, on a success.</summary>
        internal int Level;

        /// <summary>The map that was issued (null on a failure).</summary>
        internal MapRecord Map;

        /// <summary>The spot search's own account when it refused, otherwise null.</summary>
        internal SpotResult Search;
    }

    /// <summary>What <see cref="TreasureEngine.ReadMap"/> found: the map (null when it is none of ours).</summary>
    internal sealed class ReadResult
    {
        /// <summary>
        /// Ok is false by default, so a result left unfilled reads as a failure. Map and Key carry
        /// the record that was found and its key.
        /// </summary>
        internal bool Ok;
        internal MapRecord Map;
        internal string Key = "";
    }

    /// <summary>What <see cref="TreasureEngine.StrikeMap"/> found.</summary>
    internal sealed class BlowResult
    {
        /// <summary>
        /// Status tells the strike's outcome. Map and Chest carry the records involved, and either
        /// may stay null. Count and Need are plain integers that start at 0.
        /// </summary>
        internal BlowStatus Status;
        internal MapRecord Map;
        internal ChestRecord Chest;
        internal int Count;
        internal int Need;
        internal string Key = "";
    }

    /// <summary>What <see cref="TreasureEngine.OpenTimerEnded"/> found.</summary>
    internal sealed class OpenResult
    {
        /// <summary>
        /// Status tells the outcome. Loot starts null rather than empty, so a reader checks it
        /// before iterating, and Key starts empty.
        /// </summary>
        internal OpenStatus Status;
        internal ChestRecord Chest;
        internal List<LootLine> Loot;

        /// <summary>The map to continue with (null otherwise).</summary>
        internal MapRecord Chain;
        internal string Key = "";
    }

    /// <summary>What <see cref="TreasureEngine.RollDrop"/> did about one kill.</summary>
    internal sealed class DropResult
    {
        /// <summary>True when a chance was rolled.</summary>
        internal bool Rolled;

        /// <summary>The map that dropped (null when the chance missed or nothing was issued).</summary>
        internal MapRecord Map;
        /// <summary>
        /// Issue keeps the full IssueResult behind the drop, including a refused spot search, while
        /// Winner starts empty until set.
        /// </summary>
        internal IssueResult Issue;
        internal string Winner = "";
    }
}
