/*
 * Holds the fixed ranges, waits and caps that kill reports are judged by, the KeyOf function that
 * names a creature's copy, and the plain data types passed between the game side and the judging
 * code. ServerKillWorld keys its destroyed-creature copies with KeyOf and prunes them by
 * DeathStaysAnswerableSeconds. CreatureView and PlayerView describe what the game side sees, while
 * KillVerdict and KillTick carry outcomes and the KillCreditEvent credits they settle.
 * KillLimits.Default builds a new value from DefaultRange and DefaultWait each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// The numbers kill reports are judged by, and the key a creature's copy is kept under.
    /// </summary>
    internal static class KillRules
    {
        /// <summary>Range, in metres, within which a reporter counts as near a death.</summary>
        public const float ReporterNearMeters = 400f;

        /// <summary>How long, in seconds, a destroyed creature's copy stays answerable.</summary>
        public const double DeathStaysAnswerableSeconds = 15d;

        /// <summary>
        /// Longest a dead creature's copy is remembered, in seconds.
        /// </summary>
        public const double RememberSeconds = 60d;

        /// <summary>
        /// Most reports waiting at once.
        /// </summary>
        public const int MaxWaiting = 256;

        /// <summary>
        /// The range used when none is given.
        /// </summary>
        public const float DefaultRange = 100f;

        /// <summary>The wait, in seconds, used when none is given.</summary>
        public const double DefaultWait = 8d;

        /// <summary>
        /// Range, in metres, within which another player who also hurt the creature may be
        /// credited with the kill.
        /// </summary>
        public const float PartyRangeMeters = 100f;

        /// <summary>One creature's place among the copies kept here: its ZDOID as "user:id".</summary>
        public static string KeyOf(long zdoUser, uint zdoId)
        {
            // Invariant formatting keeps the key the same on every locale, so the key Look builds
            // from a report's numbers matches the one built when the creature was destroyed. A
            // creature with user 12345 and id 67 is kept under "12345:67".
            return zdoUser.ToString(CultureInfo.InvariantCulture) + ":"
                + zdoId.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The range and the longest wait a kill report is judged with.
    /// </summary>
    internal struct KillLimits
    {
        /// <summary>The default range and wait.</summary>
        public static KillLimits Default => new KillLimits
        {
            Range = KillRules.DefaultRange,
            WaitSeconds = KillRules.DefaultWait,
        };

        /// <summary>Range, in metres.</summary>
        public float Range;

        /// <summary>Longest a report may be waited on, in seconds, before one is refused.</summary>
        public double WaitSeconds;
    }

    /// <summary>What the game's side knows of one creature's body: either the object itself, still standing, or a copy of it taken at the moment the game destroyed it.</summary>
    internal sealed class CreatureView
    {
        /// <summary>True for the copy of a destroyed creature.</summary>
        public bool Gone;

        /// <summary>Seconds since startup when the copy was taken.</summary>
        public double GoneAt;

        /// <summary>How many stars the creature carries.</summary>
        public int Stars;

        /// <summary>Where the creature's ZDO records it.</summary>
        public Position Site;

        /// <summary>What the body was built from: its prefab's name.</summary>
        public string Prefab = "";

        /// <summary>The keys of online players the game recorded as attackers of this creature.</summary>
        public List<string> Attackers = new List<string>();

        /// <summary>The peer the object is owned by.</summary>
        public long OwnerPeer;
    }

    /// <summary>One online player as this machine sees them right now: the identity, and where the character stands.</summary>
    internal sealed class PlayerView
    {
        /// <summary>The player's identity key.</summary>
        public string Key = "";

        /// <summary>The player's name as the game keeps it - what names the attack the creature's ZDO records.</summary>
        public string Name = "";

        /// <summary>The player's peer id.</summary>
        public long Peer;

        /// <summary>The user half of the character's ZDOID.</summary>
        public long CharUser;

        /// <summary>The character's ZDOID's other half, beside CharUser.</summary>
        public uint CharId;

        /// <summary>Where the character is standing, or null when that is not known.</summary>
        public Position? At;
    }

    /// <summary>One credited creature.</summary>
    internal sealed class KillCreditEvent
    {
        /// <summary>The player credited.</summary>
        public string Player = "";

        /// <summary>The creature credited.</summary>
        public string Creature = "";

        /// <summary>The creature's prefab name.</summary>
        public string Prefab = "";

        /// <summary>Stars the creature carried.</summary>
        public int Stars;

        /// <summary>Where the creature died.</summary>
        public Position Site;
    }

    /// <summary>The outcome of judging one death report.</summary>
    internal sealed class KillVerdict
    {
        /// <summary>The outcome a report is answered with.</summary>
        public KillStatus Status;

        /// <summary>Why a report was refused (for the log); empty when it was not.</summary>
        public string Why = "";

        /// <summary>What the report credits.</summary>
        public readonly List<KillCreditEvent> Credits = new List<KillCreditEvent>();
    }

    /// <summary>One pass over waiting reports: the credits it settled, and the reports it gave up on.</summary>
    internal sealed class KillTick
    {
        /// <summary>The reports given up on.</summary>
        public readonly List<string> Dropped = new List<string>();

        /// <summary>The credits settled in this pass.</summary>
        public readonly List<KillCreditEvent> Credits = new List<KillCreditEvent>();
    }
}
