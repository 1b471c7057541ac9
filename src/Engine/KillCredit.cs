/*
 * Picks which players are credited for a kill, measuring distances on the horizontal plane around
 * the kill site. Resolve walks the attackers in order, credits each one within attackerRadius,
 * then each of that attacker's party members within partyRadius, and keeps a seen set so that no
 * player is listed twice.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    // A world position, kept free of Unity types.
    internal struct Position
    {
        internal float X;
        internal float Y;
        internal float Z;

        internal Position(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal float DistanceTo(Position other)
        {
            float dx = X - other.X;
            float dy = Y - other.Y;
            float dz = Z - other.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Ignores height: from (0,0,0), a point at (3,100,4) is 5 away.
        /// </summary>
        internal float FlatDistanceTo(Position other)
        {
            float dx = X - other.X;
            float dz = Z - other.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    internal static class KillCredit
    {
        // Who gets credit for one creature's death: every attacker within
        // attackerRadius of the site, and each party member of theirs within
        // partyRadius. Every player is credited once.
        internal static List<long> Resolve(IEnumerable<long> attackers,
            Func<long, IEnumerable<long>> partyOf, Func<long, Position?> positionOf,
            Position site, float attackerRadius, float partyRadius)
        {
            List<long> credited = new List<long>();
            HashSet<long> seen = new HashSet<long>();
            foreach (long attacker in attackers)
            {
                Position? position = positionOf(attacker);
                // An attacker whose position is unknown or who is out of range is skipped together
                // with their party, so party members are credited only through an attacker who was
                // near.
                if (position == null || position.Value.FlatDistanceTo(site) > attackerRadius)
                {
                    continue;
                }
                if (seen.Add(attacker))
                {
                    credited.Add(attacker);
                }
                IEnumerable<long> party = null;
                // A missing, null or throwing party lookup counts as no party, so one failed
                // lookup does not stop crediting the remaining attackers.
                try { party = partyOf == null ? null : partyOf(attacker); } catch (Exception) { }
                if (party == null)
                {
                    continue;
                }
                foreach (long member in party)
                {
                    if (seen.Contains(member))
                    {
                        continue;
                    }
                    Position? memberPosition = positionOf(member);
                    // A member out of range is not marked seen, so they can still be credited
                    // later as an attacker or through another attacker's party.
                    if (memberPosition == null || memberPosition.Value.FlatDistanceTo(site) > partyRadius)
                    {
                        continue;
                    }
                    seen.Add(member);
                    credited.Add(member);
                }
            }
            return credited;
        }
    }
}
