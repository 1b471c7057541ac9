/*
 * Declares the plain record kept for each registered quest giver; its string fields default to
 * empty, and a flag sits beside its coordinates.
 */
using System.Linq;

namespace QuestMod.Quests.Server;

// One person a quest may be accepted from: its place, who owns it, and the
// names it is grouped by.
internal sealed class RegisteredPerson
{
    internal string Id = "";
    internal string Role = "";
    internal string Town = "";
    internal string Name = "";
    internal string Owner = "";
    internal float X;
    internal float Y;
    internal float Z;
    internal bool HasPosition;
}
