/*
 * Two filters decide whether a reported kill counts toward quests: a per-character cap over a
 * sliding time window, and a deduper that counts each creature's death once per keep window. A
 * flat-distance helper sits alongside them. The rate limiter keeps its timestamps in the
 * character's own RecentKills queue, so each character is limited separately. The deduper holds
 * one table shared by all characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuestMod.Quests.Engine
{
    /// <summary>Caps how many of one character's kills count within a sliding
    /// window; kills past the cap are not counted.</summary>
    internal sealed class KillRateLimiter
    {
        private readonly int _max;
        private readonly TimeSpan _window;

        internal KillRateLimiter(int maxKills, double windowSeconds)
        {
            _max = maxKills;
            _window = TimeSpan.FromSeconds(windowSeconds);
        }

        internal bool Allow(CharacterRecord c, DateTime now)
        {
            // Entries older than the window are dropped from the front, and one exactly the
            // window's age is kept. With a cap of 3 over 10 seconds, kills at 0, 1 and 2 pass, a
            // kill at 10 is refused, and a kill at 10.5 passes because the kill at 0 has aged out.
            var q = c.RecentKills;
            while (q.Count > 0 && now - q.Peek() > _window) q.Dequeue();
            // A refused kill is not enqueued, so refusals do not push the window back.
            if (q.Count >= _max) return false;
            q.Enqueue(now);
            return true;
        }
    }

    /// <summary>Counts each creature's death once: a creature is remembered for
    /// the keep window, so a second report of the same death is ignored.</summary>
    internal sealed class KillDeduper
    {
        private readonly TimeSpan _keep;
        private readonly Dictionary<string, DateTime> _seen = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private DateTime _lastSweep;

        internal KillDeduper(double keepSeconds) { _keep = TimeSpan.FromSeconds(keepSeconds); }

        /// <summary>True the first time this creature is seen; false inside the window.</summary>
        internal bool First(long zdoUser, uint zdoId, DateTime now)
        {
            // The full sweep runs at most once per keep interval; _lastSweep starts at the default
            // time, so the first call sweeps.
            if (now - _lastSweep > _keep)
            {
                _lastSweep = now;
                var dead = new List<string>();
                foreach (var kv in _seen) if (now - kv.Value > _keep) dead.Add(kv.Key);
                foreach (var k in dead) _seen.Remove(k);
            }
            string k2 = zdoUser.ToString(CultureInfo.InvariantCulture) + ":" + zdoId.ToString(CultureInfo.InvariantCulture);
            // A repeat inside the window does not refresh the stored time, so the window runs from
            // the first report. A report after the window counts again and restarts it.
            if (_seen.TryGetValue(k2, out var when) && now - when <= _keep) return false;
            _seen[k2] = now;
            return true;
        }

        internal int Count { get { return _seen.Count; } }
    }

    /// <summary>Flat-distance checks between two positions.</summary>
    internal static class Proximity
    {
        internal static bool Within(Position a, Position b, float meters)
        {
            // Inclusive: a distance equal to meters counts as within.
            return a.FlatDistanceTo(b) <= meters;
        }
    }
}
