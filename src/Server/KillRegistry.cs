/*
 * Checks reported creature deaths against the server's own view of the world before crediting any
 * kill. Report validates a report and files it under one case per creature, keyed by
 * KillRules.KeyOf. If the creature is already gone, the case is settled at once; if not, the case
 * is marked waiting with a deadline. Tick, called repeatedly, re-reads each waiting creature: it
 * settles the case when the creature is gone, or drops it when the creature vanished unseen or
 * outlived its deadline. Each case's Credited set keeps a player from being credited twice while
 * the case lives, and Prune forgets settled cases 60 s after their first report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// Turns reported creature deaths into credited kills.
    ///
    /// Several players may report the same death, so counting the reports
    /// would count one death several times.
    ///
    /// What this does instead: a report starts a short wait. While the wait
    /// lasts the server keeps asking about that one creature: is it still
    /// there, or was it gone, and when. A creature that was already gone when
    /// the report arrived is credited at once. All reports about the same
    /// creature share one case, so each player is credited at most once per
    /// creature, however many of them reported.
    /// </summary>
    internal sealed class KillRegistry
    {
        // Reporter key used for the server's own reports; it cannot collide
        // with a player's key.
        private const string ServerReporter = "\0server";

        /// <summary>
        /// Shared state for every report about one creature. It lives in _cases until Drop or Prune
        /// removes it, so its sets only remove duplicates within that lifetime.
        /// </summary>
        private sealed class Case
        {
            public string Id;
            public long User;
            public uint Zdo;
            /// <summary>
            /// Prune measures a case's age from here, not from when it settled.
            /// </summary>
            public double FirstAt;
            /// <summary>
            /// Meaningful only while Waiting; Tick drops the case once the clock reaches it.
            /// </summary>
            public double Deadline;
            public bool Settled;
            public bool Waiting;
            /// <summary>
            /// Keys already seen for this case; a second report from the same key is refused.
            /// </summary>
            public readonly HashSet<string> Reporters = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Reporters whose own report named them as an attacker; Settle adds them as candidates
            /// even if they are not otherwise listed.
            /// </summary>
            public readonly HashSet<string> SelfClaims = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> Credited = new HashSet<string>(StringComparer.Ordinal);
        }

        private readonly IKillWorld _world;
        private readonly Func<double> _now;
        private readonly Func<KillLimits> _limits;
        private readonly Dictionary<string, Case> _cases =
            new Dictionary<string, Case>(StringComparer.Ordinal);
        // How many cases are still waiting to be seen going. Only these cost a
        // Tick a world read.
        private int _waiting;

        /// <summary>Player key → the keys to be credited beside them; null alone.</summary>
        public Func<string, IEnumerable<string>> PartyOf;

        /// <summary>
        /// CountedKills rises each time a case is settled, RefusedKills on each Refuse, and
        /// DroppedKills on each Drop.
        /// </summary>
        public int CountedKills;
        public int RefusedKills;
        public int DroppedKills;
        public int WaitingCount { get { return _waiting; } }

        public KillRegistry(IKillWorld world, Func<double> now, Func<KillLimits> limits = null)
        {
            _world = world ?? throw new ArgumentNullException("world");
            _now = now ?? throw new ArgumentNullException("now");
            // Without a limits source, KillLimits.Default is used on every call.
            _limits = limits ?? delegate() { return KillLimits.Default; };
        }

        /// <summary>One report from one player. reporter is a connection key, or
        /// null for the server's own read of the world.</summary>
        public KillVerdict Report(string reporter, KillReport k)
        {
            // Limits are read and sanitised on every report, so a change takes effect at once.
            KillLimits lim = Sane(_limits());
            double now = _now();
            // Pruning first lets a report reach a fresh case once an old settled case for that
            // creature has aged out.
            Prune(now);

            if (k == null || string.IsNullOrEmpty(k.Prefab) || k.Prefab.Length > 240)
                return Refuse("an empty or oversized report");

            PlayerView player = null;
            // A null reporter is the server itself, so it skips the player lookup and the
            // ownership and distance test.
            if (reporter != null)
            {
                player = _world.Player(reporter);
                if (player == null) return Refuse("the reporter is not a connected player");
            }

            CreatureView now0 = _world.Look(k.ZdoUser, k.ZdoId);
            if (now0 == null) return Refuse("the server holds no such creature");
            if (!string.Equals(now0.Prefab, k.Prefab, StringComparison.Ordinal))
                return Refuse("that creature is not what the report says");

            // The reporter must either own the creature or be within 400 m of it.
            if (player != null)
            {
                // A player with no known position can pass only as the owner.
                bool near = player.At.HasValue
                    && player.At.Value.FlatDistanceTo(now0.Site) <= 400f;
                // An OwnerPeer of 0 never counts as ownership, even for a player whose Peer is 0.
                bool owner = now0.OwnerPeer != 0 && now0.OwnerPeer == player.Peer;
                if (!owner && !near)
                    return Refuse("the reporter neither owns the creature nor is near it");
            }

            // Too late to believe: it just can't have been this kill any more.
            if (now0.Gone && now - now0.GoneAt > 15)
                return Refuse("too late: the creature went long before the report");

            // Here a gone creature went at most 15 s ago: gone at 100, a report at 115 passes and
            // one at 116 is refused above.
            string key = KillRules.KeyOf(k.ZdoUser, k.ZdoId);
            Case c;
            if (!_cases.TryGetValue(key, out c))
            {
                // Cases are bounded, so a flood of reports cannot grow the table
                // without limit.
                if (_waiting >= 256)
                    return Refuse("too many creatures are waiting to be seen going");
                // Deadline is set below, and only if the creature is still there.
                c = new Case { Id = key, User = k.ZdoUser, Zdo = k.ZdoId, FirstAt = now };
                _cases[key] = c;
            }

            string rkey = reporter ?? ServerReporter;
            // The server's own reports all share one key, so it too counts once per case.
            if (!c.Reporters.Add(rkey)) return Refuse("this creature was already reported by this player");
            if (player != null && ClaimsSelf(player, k)) c.SelfClaims.Add(reporter);

            if (now0.Gone)
            {
                // Keeps _waiting equal to the number of cases with Waiting set.
                if (c.Waiting) { c.Waiting = false; _waiting--; } // no need to ask any more
                return Done(Settle(c, now0, lim));
            }

            // Later reports do not extend the wait: with WaitSeconds 8 and a first report at 100,
            // the deadline stays 108 even after a second report at 105.
            if (!c.Waiting)
            {
                c.Waiting = true;
                c.Deadline = now + lim.WaitSeconds;
                _waiting++;
            }
            return new KillVerdict { Status = KillStatus.Waiting,
                Why = "the creature is still there; waiting to see it go" };
        }

        /// <summary>
        /// Re-asks the world about every creature still waiting. Run this from
        /// the server's frame loop.
        /// </summary>
        public KillTick Tick()
        {
            KillTick t = new KillTick();

            // Nothing is waiting, so there is nothing to find out.
            if (_waiting == 0) { Prune(_now()); return t; }

            KillLimits lim = Sane(_limits());
            double now = _now();
            // The loop works on a copy because Drop removes cases from _cases while it runs.
            foreach (Case c in new List<Case>(_cases.Values))
            {
                if (!c.Waiting) continue;
                CreatureView v = _world.Look(c.User, c.Zdo);
                if (v != null && v.Gone)
                {
                    c.Waiting = false;
                    _waiting--;
                    t.Credits.AddRange(Settle(c, v, lim));
                    CountedKills++;
                }
                else if (v == null)
                {
                    // A null from Look ends the case with no credit.
                    Drop(c, "the creature vanished and the server never saw it die", t);
                }
                else if (now >= c.Deadline)
                {
                    // With a deadline of 108, a Tick at 108 or later drops the case.
                    Drop(c, "the creature was still there " + lim.WaitSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s after the report", t);
                }
            }
            Prune(now);
            return t;
        }

        /// <summary>
        /// The kill counters are left as they are.
        /// </summary>
        public void Clear() { _cases.Clear(); _waiting = 0; }

        /// <summary>Decide who counts, and return only news.</summary>
        private List<KillCreditEvent> Settle(Case c, CreatureView view, KillLimits lim)
        {
            c.Settled = true;

            // Every online player, every attacker and every self-claiming
            // reporter is a candidate; Resolve decides who is credited.
            List<string> nearby = new List<string>();
            // Candidates are gathered in this order: online players, attackers, then
            // self-claimers, with duplicates and already credited keys skipped.
            foreach (PlayerView p in _world.Online())
            {
                if (p == null || string.IsNullOrEmpty(p.Key)) continue;
                if (c.Credited.Contains(p.Key) || nearby.Contains(p.Key)) continue;
                nearby.Add(p.Key);
            }
            foreach (string a in view.Attackers)
            {
                if (c.Credited.Contains(a) || nearby.Contains(a)) continue;
                nearby.Add(a);
            }
            foreach (string x in c.SelfClaims)
            {
                if (c.Credited.Contains(x) || nearby.Contains(x)) continue;
                nearby.Add(x);
            }

            List<KillCreditEvent> news = new List<KillCreditEvent>();
            foreach (string who in Resolve(view, nearby, lim))
            {
                // Resolve may return party mates who were not candidates, so this Add is the final
                // guard against crediting a player twice.
                if (!c.Credited.Add(who)) continue;
                news.Add(new KillCreditEvent
                {
                    Player = who,
                    Prefab = view.Prefab,
                    Stars = view.Stars,
                    Creature = c.Id,
                    Site = view.Site,
                });
            }
            return news;
        }

        private List<string> Resolve(CreatureView view, List<string> candidates, KillLimits lim)
        {
            List<string> keys = new List<string>();
            Dictionary<string, long> index = new Dictionary<string, long>(StringComparer.Ordinal);
            // Gives each key a dense id in first-seen order, so keys[(int)id] maps it back; party
            // mates met later get new ids.
            Func<string, long> idOf = delegate(string k)
            {
                long id;
                if (!index.TryGetValue(k, out id)) { id = keys.Count; keys.Add(k); index[k] = id; }
                return id;
            };

            List<long> candIds = new List<long>();
            foreach (string k in candidates) candIds.Add(idOf(k));

            Func<long, IEnumerable<long>> party = null;
            // When PartyOf is null, the party delegate passed on stays null.
            if (PartyOf != null)
            {
                party = delegate(long id)
                {
                    List<long> ids = new List<long>();
                    IEnumerable<string> mates = PartyOf(keys[(int)id]);
                    if (mates != null)
                        foreach (string m in mates)
                            if (!string.IsNullOrEmpty(m)) ids.Add(idOf(m));
                    return ids;
                };
            }

            // A key with no connected player yields a null position.
            List<long> chosen = KillCredit.Resolve(candIds, party,
                delegate(long id) { PlayerView p = _world.Player(keys[(int)id]); return p == null ? (Position?)null : p.At; },
                view.Site, lim.Range, 100f);

            List<string> r = new List<string>(chosen.Count);
            foreach (long id in chosen) r.Add(keys[(int)id]);
            return r;
        }

        /// <summary>
        /// A character id match counts only when the player's CharId is nonzero; an exact name
        /// match counts on its own. Null attackers are skipped.
        /// </summary>
        private static bool ClaimsSelf(PlayerView who, KillReport k)
        {
            foreach (KillAttacker a in k.Attackers)
            {
                if (a == null) continue;
                if (who.CharId != 0 && a.CharacterId == who.CharId && a.CharacterUser == who.CharUser)
                    return true;
                if (!string.IsNullOrEmpty(a.Name) && string.Equals(a.Name, who.Name, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private KillVerdict Refuse(string why) { RefusedKills++; return new KillVerdict { Status = KillStatus.Refused, Why = why }; }

        /// <summary>
        /// Why stays empty when someone new is credited.
        /// </summary>
        private KillVerdict Done(List<KillCreditEvent> credits)
        {
            CountedKills++;
            KillVerdict v = new KillVerdict { Status = KillStatus.Counted };
            v.Why = credits.Count == 0
                ? "the creature was seen gone; nobody new is credited"
                : "";
            v.Credits.AddRange(credits);
            return v;
        }

        /// <summary>
        /// Called only for waiting cases. The whole case is removed, so a later report about the
        /// creature starts fresh with empty Reporters and Credited sets.
        /// </summary>
        private void Drop(Case c, string why, KillTick into)
        {
            c.Waiting = false;
            _waiting--;
            _cases.Remove(c.Id);
            DroppedKills++;
            into.Dropped.Add(why);
        }

        /// <summary>
        /// Waiting cases are never pruned here; they leave through Tick.
        /// </summary>
        private void Prune(double now)
        {
            if (_cases.Count == 0) return;
            List<string> drop = null;
            foreach (KeyValuePair<string, Case> kv in _cases)
            {
                // Cases no longer waiting are forgotten after a minute.
                if (!kv.Value.Waiting && now - kv.Value.FirstAt > 60)
                    (drop ?? (drop = new List<string>())).Add(kv.Key);
            }
            // Keys are collected first because a dictionary cannot be changed while it is
            // enumerated.
            if (drop != null) foreach (string d in drop) _cases.Remove(d);
        }

        /// <summary>
        /// The negated tests also replace NaN: a Range of 0.3 becomes 100, and a WaitSeconds of 0.2
        /// becomes 8.
        /// </summary>
        private static KillLimits Sane(KillLimits l)
        {
            if (!(l.Range >= 1)) l.Range = 100f;
            if (!(l.WaitSeconds >= 0.5)) l.WaitSeconds = 8;
            return l;
        }
    }
}
