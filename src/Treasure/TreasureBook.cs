/*
 * Tracks the whole treasure-map lifecycle in dictionaries keyed by ordinal string ids. A kill goes
 * through OnKill, which rolls a drop and calls IssueMap. Read puts one undug map of a level into a
 * player's focus. Blow counts swings at that map's spot and, on the last one, asks the world to
 * raise a chest that shares the map's id. Open rolls seeded loot and passes it to the caller's
 * deliver callback, and Sweep expires chests and stale digs. Maps, chests and the serial pass
 * through Load and Snapshot, while digs, focus, issue windows and blow times live only in memory;
 * TreasureChest is the Unity component on a raised container that reads its id and raise time from
 * the networked ZDO and plays spawn effects when it first appears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The treasure-map state: issued maps, raised chests, dig progress and issue limits.
    /// This class holds no Unity object. Everything done to the world goes through
    /// ITreasureWorld, and the clock is a Func.
    /// </summary>
    internal sealed class TreasureBook
    {
        /// <summary>
        /// Largest horizontal distance Blow accepts between the player and the point they hit.
        /// </summary>
        internal const float PlayerReach = 10f;
        internal const float DigPause = 6f;        // a longer pause between swings starts the dig over
        internal const float MinBlowGap = 0.5f;    // the shortest gap between counted swings
        internal const float DigStay = 3f;         // how far the digger may move from where the dig began
        /// <summary>
        /// Measured from the player's position, not from the hit point, so a player standing within
        /// 1.5 of the spot always misses.
        /// </summary>
        internal const float OnTop = 1.5f;         // a blow ON the X is a miss, not a hit
        internal const float ChestClear = 3f;      // no blow lands under a chest that is up
        /// <summary>
        /// Horizontal distance Open allows between the player and the chest.
        /// </summary>
        internal const float OpenReach = 8f;

        /// <summary>
        /// Counts undug maps of any level, dug ones excluded, and admin issues ignore it.
        /// </summary>
        internal const int MaxUndugPerHolder = 20;
        /// <summary>
        /// With the 600-second window, an 11th issue inside ten minutes is refused until the oldest
        /// timestamp is more than 600 seconds old.
        /// </summary>
        internal const int MapsPerWindow = 10;
        internal const double MapWindowSeconds = 600d;
        /// <summary>
        /// Prune removes only dug maps, so with more than 5000 undug maps the count stays above
        /// this.
        /// </summary>
        internal const int MaxRecords = 5000;
        internal const double OpenedKeepSeconds = 600d; // an opened chest's record lingers this long
        /// <summary>
        /// Chest ids longer than this are refused in Open before any lookup.
        /// </summary>
        internal const int MaxIdLength = 64;

        private readonly ITreasureWorld _world;
        private readonly Func<double> _now;
        private readonly IRandom _random;
        /// <summary>
        /// Never null after construction; the constructor falls back to default settings.
        /// </summary>
        internal readonly TreasureSettings Settings;
        /// <summary>
        /// Every map, chest and test-chest seed mixes this value; it is not part of
        /// TreasureSnapshot.
        /// </summary>
        internal long WorldSeed;

        // Advanced on every issued map and test chest, and saved with the snapshot.
        internal int Serial;

        // Returns the party members of a digger. Null means "no party", in which case
        // only the digger opens their chest.
        internal Func<string, IEnumerable<string>> PartyOf;

        /// <summary>
        /// Incremented as maps and chests change, giving callers a change counter to compare
        /// between saves.
        /// </summary>
        internal long Revision { get; private set; }

        internal int MapCount => _maps.Count;
        internal int ChestCount => _chests.Count;
        internal IEnumerable<MapRecord> Maps => _maps.Values;
        internal IEnumerable<ChestRecord> Chests => _chests.Values;

        /// <summary>
        /// Map ids are the 16-digit lowercase hex form of the issue seed.
        /// </summary>
        private readonly Dictionary<string, MapRecord> _maps =
            new Dictionary<string, MapRecord>(StringComparer.Ordinal);
        /// <summary>
        /// A dug chest reuses its map's id; a test chest's id starts with "t".
        /// </summary>
        private readonly Dictionary<string, ChestRecord> _chests =
            new Dictionary<string, ChestRecord>(StringComparer.Ordinal);

        // Dig state is transient and never saved: a half-dug cache does not survive a restart.
        private readonly Dictionary<string, Dig> _digs = new Dictionary<string, Dig>(StringComparer.Ordinal);
        // Which map each player read last and is digging for.
        private readonly Dictionary<string, string> _active =
            new Dictionary<string, string>(StringComparer.Ordinal);
        // The issue window, per holder: timestamps of recent issues.
        private readonly Dictionary<string, Queue<double>> _issued =
            new Dictionary<string, Queue<double>>(StringComparer.Ordinal);
        // The last blow per player; blows closer together than 0.2 seconds are ignored.
        private readonly Dictionary<string, double> _lastBlow =
            new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>
        /// Keyed by map id, not by player, so the count belongs to the spot being dug.
        /// </summary>
        sealed class Dig
        {
            /// <summary>
            /// Counted swings since the dig began or was last reset.
            /// </summary>
            internal int Count;
            /// <summary>
            /// Clock time of the last counted swing, compared against DigPause and MinBlowGap.
            /// </summary>
            internal double Last;
            /// <summary>
            /// Player position at the first swing, compared against DigStay.
            /// </summary>
            internal float FromX, FromZ;
        }

        /// <summary>
        /// The world and clock are required; a missing random source or settings get defaults.
        /// </summary>
        internal TreasureBook(ITreasureWorld world, Func<double> now, IRandom random,
                              TreasureSettings settings, long worldSeed)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _now = now ?? throw new ArgumentNullException(nameof(now));
            _random = random ?? new SystemRandom();
            Settings = settings ?? new TreasureSettings();
            WorldSeed = worldSeed;
        }

        /// <summary>
        /// Null-safe lookup, since Dictionary throws on a null key.
        /// </summary>
        internal MapRecord FindMap(string id) =>
            id != null && _maps.TryGetValue(id, out var m) ? m : null;

        internal ChestRecord FindChest(string id) =>
            id != null && _chests.TryGetValue(id, out var c) ? c : null;

        internal void Touch() => Revision++;

        /// <summary>
        /// Horizontal distance on the X/Z plane that ignores height: (0,0) to (3,4) gives 5.
        /// </summary>
        static float Flat(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // ---- issue the map ------------------------------------------------------

        /// <summary>
        /// Issue a map to a holder. Unless admin, a holder may have at most 20 undug maps
        /// and at most 10 issues per rolling 10 minutes. The spot is asked of the world,
        /// avoiding the spots of undug maps, and a map is only issued when a spot is found.
        /// </summary>
        internal IssueResult IssueMap(string holder, int level, bool admin = false)
        {
            var r = new IssueResult();
            if (!Settings.Enabled) { r.Status = IssueStatus.Off; return r; }
            if (string.IsNullOrEmpty(holder)) { r.Status = IssueStatus.NoHolder; return r; }
            // The clamped level is what seeds the map and is reported back.
            level = TreasureRules.ClampLevel(level);
            r.Level = level;
            double now = _now();

            if (!admin)
            {
                // A linear scan over every map, kept only when this holder has not dug the map.
                int undug = 0;
                foreach (var m in _maps.Values)
                    if (!m.Dug && string.Equals(m.Holder, holder, StringComparison.Ordinal)) undug++;
                if (undug >= MaxUndugPerHolder) { r.Status = IssueStatus.Capped; return r; }

                if (!_issued.TryGetValue(holder, out var window))
                    _issued[holder] = window = new Queue<double>();
                while (window.Count > 0 && now - window.Peek() > MapWindowSeconds) window.Dequeue();
                if (window.Count >= MapsPerWindow) { r.Status = IssueStatus.Capped; return r; }
            }

            // The serial advances per ISSUE, including ones that end up yielding no spot, so
            // the same (world seed, serial, level) always gives the same map.
            int serial = ++Serial;
            // The serial changed, so Revision moves even if no spot is found below.
            Revision++;

            // The seed is derived from world seed, serial and level, and becomes both the map id
            // and the FindSpot seed.
            ulong seed = SeededRandom.Seed(WorldSeed, serial, level);
            // Spots of every holder's undug maps are passed in so the world can keep new spots
            // apart from them.
            var avoid = new List<SpotPoint>();
            foreach (var m in _maps.Values)
                if (!m.Dug) avoid.Add(new SpotPoint(m.X, m.Z));

            SpotResult found = _world.FindSpot(level, seed, avoid);
            r.Search = found;
            // Null-safe: a missing result and a not-found result both end as NoSpot.
            if (found == null || !found.Found) { r.Status = IssueStatus.NoSpot; return r; }

            var map = new MapRecord
            {
                Id = seed.ToString("x16", CultureInfo.InvariantCulture),
                Level = level,
                X = found.X,
                Z = found.Z,
                Holder = holder,
                Serial = serial,
                IssuedAt = now
            };
            // If two serials yield the same seed, the existing map is kept and this issue reports
            // NoSpot.
            if (_maps.ContainsKey(map.Id)) { r.Status = IssueStatus.NoSpot; return r; }
            _maps[map.Id] = map;
            // The timestamp is queued only after a map is stored, so a NoSpot issue does not use
            // up the window.
            if (!admin)
            {
                if (!_issued.TryGetValue(holder, out var window))
                    _issued[holder] = window = new Queue<double>();
                window.Enqueue(now);
            }
            // Runs only after an insert, because only inserts can push the count past MaxRecords.
            Prune();

            r.Status = IssueStatus.Ok;
            r.Map = map;
            return r;
        }

        /// <summary>
        /// Remove a map that is neither dug nor read. Dug or read maps are never revoked.
        /// </summary>
        internal bool Revoke(string mapId)
        {
            // Open relies on this to undo a chain map; a map issued moments earlier is neither
            // read nor dug, so the removal succeeds.
            var m = FindMap(mapId);
            if (m == null || m.Dug || m.Read) return false;
            _maps.Remove(mapId);
            Revision++;
            return true;
        }

        /// <summary>
        /// Evicts dug maps, oldest IssuedAt first, until at most MaxRecords remain or no dug map is
        /// left.
        /// </summary>
        void Prune()
        {
            if (_maps.Count <= MaxRecords) return;
            var dug = new List<MapRecord>();
            foreach (var m in _maps.Values) if (m.Dug) dug.Add(m);
            dug.Sort((a, b) => a.IssuedAt.CompareTo(b.IssuedAt));
            for (int i = 0; i < dug.Count && _maps.Count > MaxRecords; i++) _maps.Remove(dug[i].Id);
        }

        // ---- roll on a kill ------------------------------------------------------

        /// <summary>
        /// A creature was killed. The book decides the tier from the prefab (asking the world
        /// for unknown ones), rolls the drop chance, picks one of the credited players at
        /// random and issues a map to them.
        /// </summary>
        internal DropResult OnKill(string prefab, int level, Position site, IList<string> credited)
        {
            var r = new DropResult();
            // With no credited players there is no one to receive a map, so nothing is rolled.
            if (!Settings.Enabled || credited == null || credited.Count == 0) return r;

            // Per the branches below, 0 means not a creature and a negative tier means the static
            // tables do not know the prefab.
            int tier = TreasureRules.CreatureTier(prefab);
            bool boss = TreasureRules.IsBossPrefab(prefab);
            if (tier == 0) return r;                 // not a creature
            if (tier < 0)                            // unknown to the static tables
            {
                // The world's answer replaces both the tier and the boss flag.
                tier = _world.TierOfUnknown(prefab, site, out boss);
                if (tier <= 0) return r;             // detection failure rolls nothing
            }

            // The chance depends on the settings percentages, the boss flag, the creature level
            // and a fixed 0.4.
            double p = TreasureRules.DropChance(Settings.DropPercent, Settings.BossDropPercent,
                                                boss, level, 0.4);
            if (p <= 0) return r;
            // Rolled marks that a roll happened even when no map drops.
            r.Rolled = true;
            // NextDouble lies in [0,1), so p = 0.05 drops on rolls below 0.05, and any p of 1 or
            // more always drops.
            if (_random.NextDouble() >= p) return r;

            // Each credited player has equal odds, and a name listed twice gets twice the odds.
            string winner = credited[_random.Next(credited.Count)];
            r.Winner = winner;
            // The winner is held to the normal caps, so a won drop can still end Capped or NoSpot
            // with a null Map.
            var issue = IssueMap(winner, TreasureRules.LevelForKill(tier, boss), false);
            r.Issue = issue;
            r.Map = issue.Map;
            return r;
        }

        // ---- read the map in your hand -------------------------------------------

        /// <summary>
        /// Read the player's undug map of this level: the one already in focus, else the
        /// oldest. Reading marks it read and makes it the map the player digs for. With no
        /// undug map, the key says "found" if one of this level was dug, else blank.
        /// </summary>
        internal ReadResult Read(string player, int level)
        {
            var r = new ReadResult();
            if (!Settings.Enabled) { r.Key = "qst_tr_off"; return r; }
            // Levels outside 0 to 6 are answered like a player with no map at all.
            if (string.IsNullOrEmpty(player) || level < 0 || level > TreasureRules.MaxLevel)
            {
                r.Key = "qst_tr_blank";
                return r;
            }

            MapRecord pick = null;
            bool dugAny = false;
            // With no focus, active is null, and no stored map id equals null.
            _active.TryGetValue(player, out string active);
            foreach (var m in _maps.Values)
            {
                if (m.Level != level || !string.Equals(m.Holder, player, StringComparison.Ordinal)) continue;
                if (m.Dug) { dugAny = true; continue; }
                // The map already in focus stays in focus. Otherwise, the oldest wins.
                if (string.Equals(m.Id, active, StringComparison.Ordinal)) { pick = m; break; }
                // A lower serial means an earlier issue, so this picks the oldest undug map.
                if (pick == null || m.Serial < pick.Serial) pick = m;
            }

            if (pick == null)
            {
                r.Key = dugAny ? "qst_tr_found" : "qst_tr_blank";
                return r;
            }
            // Revision moves only on the first read, because Read is saved and makes the map
            // exempt from Revoke.
            if (!pick.Read) { pick.Read = true; Revision++; }
            // A player has one focus across all levels, so reading another level moves the dig
            // target there.
            _active[player] = pick.Id;
            r.Ok = true;
            r.Map = pick;
            r.Key = "qst_tr_read_shown";
            return r;
        }

        // ---- the dig --------------------------------------------------------------

        /// <summary>
        /// A swing at the spot of the player's active map. The player and the hit point must
        /// be near the spot, but the player not on top of it, and no unopened chest may stand
        /// there. Each counted swing adds one; DigBlows swings raise the chest. If the world
        /// cannot raise the chest, the blow is refused and the map stays undug.
        /// </summary>
        internal BlowResult Blow(string player, string playerName, float hitX, float hitZ)
        {
            // Need is at least 1, so a DigBlows of 0 or less still takes one swing.
            var r = new BlowResult { Status = BlowStatus.Refused, Need = Math.Max(1, Settings.DigBlows) };
            if (!Settings.Enabled) { r.Key = "qst_tr_off"; return r; }
            if (string.IsNullOrEmpty(player) || !IsFinite(hitX) || !IsFinite(hitZ))
            { r.Status = BlowStatus.Ignored; return r; }

            double now = _now();
            // The blow time is stored before any further check, so a refused swing still blocks
            // the next 0.2 seconds.
            if (_lastBlow.TryGetValue(player, out var last) && now - last < 0.2)
            { r.Status = BlowStatus.Ignored; return r; }
            _lastBlow[player] = now;

            // The focused map may have been revoked, pruned or replaced by a Load, and then there
            // is nothing to dig.
            if (!_active.TryGetValue(player, out var id) || !_maps.TryGetValue(id, out var map) ||
                !string.Equals(map.Holder, player, StringComparison.Ordinal))
            { r.Key = "qst_tr_no_active"; return r; }
            r.Map = map;
            if (map.Dug) { r.Key = "qst_tr_found"; return r; }

            var at = _world.PlayerAt(player);
            // Without a known position the swing counts for nothing and the dig is left untouched.
            if (!at.HasValue) { r.Status = BlowStatus.Ignored; return r; }
            var p = at.Value;

            float reach = Settings.DigDistance;
            // With DigDistance 5, the player must stand within 5 of the spot, hit within 7 of it,
            // and hit within 10 of themselves.
            if (Flat(p.X, p.Z, map.X, map.Z) > reach || Flat(hitX, hitZ, map.X, map.Z) > reach + 2f ||
                Flat(hitX, hitZ, p.X, p.Z) > PlayerReach)
            { r.Key = "qst_tr_too_far"; return r; }
            // A swing while standing ON the X is a miss, and the dig so far is dropped.
            if (Flat(p.X, p.Z, map.X, map.Z) < OnTop) { _digs.Remove(map.Id); r.Key = "qst_tr_on_top"; return r; }
            // Any unopened chest within 3 of the spot blocks the dig, even one raised from a
            // different map.
            foreach (var c in _chests.Values)
                if (!c.Opened && Flat(c.X, c.Z, map.X, map.Z) < ChestClear)
                { r.Key = "qst_tr_blocked"; return r; }

            // Pausing longer than DigPause starts the dig over; moving more than DigStay
            // from where the dig began resets the count.
            Dig dig = null;
            // Example: swings at 0, 1 and 2 seconds count 1, 2 and 3; a swing at 9 seconds (gap 7
            // > 6) starts a new dig at count 1.
            if (!_digs.TryGetValue(map.Id, out dig) || now - dig.Last > DigPause)
            {
                dig = new Dig { Count = 0, FromX = p.X, FromZ = p.Z };
                _digs[map.Id] = dig;
            }
            else if (now - dig.Last < MinBlowGap) { r.Status = BlowStatus.Ignored; return r; }
            else if (Flat(dig.FromX, dig.FromZ, p.X, p.Z) > DigStay)
            {
                // Count is set to 0 and incremented below, so the moving swing counts as 1.
                dig.Count = 0; dig.FromX = p.X; dig.FromZ = p.Z;
                r.Status = BlowStatus.Reset;
                r.Key = "qst_tr_moved"; // this swing is the first of a new count
            }
            dig.Count++;
            dig.Last = now;
            r.Count = dig.Count;

            // With Need 5 and count 3 this returns Progress with an empty key; a Reset swing keeps
            // its own status and key.
            if (dig.Count < r.Need)
            {
                if (r.Status != BlowStatus.Reset)
                {
                    r.Status = dig.Count == 1 ? BlowStatus.Started : BlowStatus.Progress;
                    r.Key = dig.Count == 1 ? "qst_tr_dig_begin" : "";
                }
                return r;
            }

            // --- revealed: the chest at the map's spot, with a deterministic seed -----
            _digs.Remove(map.Id);
            // The chest takes the map's id, which ties the two records together and keeps the
            // chest reachable by that id.
            var chest = new ChestRecord
            {
                Id = map.Id,
                Level = map.Level,
                X = map.X,
                Z = map.Z,
                Digger = player,
                DiggerName = playerName ?? "",
                RaisedAt = now,
                Seed = SeededRandom.Seed(WorldSeed, map.Serial, 100 + map.Level)
            };
            int guardians = TreasureRules.GuardiansFor(map.Level, Settings.GuardianScale);
            bool manifested;
            // An exception from the world counts as a refusal, so the map stays undug and focused.
            try { manifested = _world.RaiseChest(chest, guardians); }
            catch (Exception) { manifested = false; }
            if (!manifested)
            {
                r.Status = BlowStatus.Refused;
                r.Key = "qst_tr_blocked";
                return r;
            }
            map.Dug = true;
            map.DugBy = player;
            _chests[chest.Id] = chest;
            // Clearing focus means further swings get "no active" until the player reads another
            // map.
            _active.Remove(player);
            Revision++;

            r.Status = BlowStatus.Done;
            r.Key = "qst_tr_chest_up";
            r.Chest = chest;
            return r;
        }

        /// <summary>
        /// Also rejects coordinates of 100000 or more in magnitude.
        /// </summary>
        static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 100000f;

        // ---- open the chest -------------------------------------------------------

        /// <summary>
        /// Who may open. A chest with a digger belongs to that digger and their
        /// party; one without a digger (a test chest) opens for anyone near it.
        /// </summary>
        internal bool MayOpen(ChestRecord chest, string player)
        {
            // The party list is asked for the digger, not the opener, and an exception from it is
            // treated as no party.
            if (chest == null || string.IsNullOrEmpty(player)) return false;
            if (string.IsNullOrEmpty(chest.Digger)) return true;            // an ownerless chest opens for anyone
            if (string.Equals(chest.Digger, player, StringComparison.Ordinal)) return true;
            if (PartyOf == null) return false;
            IEnumerable<string> party = null;
            try { party = PartyOf(chest.Digger); } catch (Exception) { }
            if (party == null) return false;
            foreach (var m in party)
                if (string.Equals(m, player, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Roll the loot from the chest's seed, possibly add a chain map, and hand the lines
        /// to the deliver callback. The chest is opened and removed only if deliver succeeds;
        /// otherwise the chest stays shut and any chain map is revoked.
        /// </summary>
        internal OpenResult Open(string player, string chestId, Func<List<LootLine>, bool> deliver)
        {
            var r = new OpenResult { Status = OpenStatus.Refused };
            if (!Settings.Enabled) { r.Key = "qst_tr_off"; return r; }
            // A missing deliver callback is answered as if the chest were gone.
            if (string.IsNullOrEmpty(player) || string.IsNullOrEmpty(chestId) ||
                chestId.Length > MaxIdLength || deliver == null)
            { r.Key = "qst_tr_gone"; return r; }

            var chest = FindChest(chestId);
            // An opened chest keeps its record until Sweep drops it, and is reported gone in the
            // meantime.
            if (chest == null || chest.Opened) { r.Key = "qst_tr_gone"; return r; }
            r.Chest = chest;
            double now = _now();

            var at = _world.PlayerAt(player);
            if (!at.HasValue || Flat(at.Value.X, at.Value.Z, chest.X, chest.Z) > OpenReach)
            { r.Key = "qst_tr_chest_far"; return r; }
            // Distance is checked before ownership, so a far player gets "too far" even for a
            // chest that is not theirs.
            if (!MayOpen(chest, player)) { r.Key = "qst_tr_not_yours"; return r; }
            if (TreasureRules.GuardiansLock(chest.Level, Settings.LockToLevel) &&
                _world.GuardiansAlive(chest.Id))
            { r.Key = "qst_tr_guarded"; return r; }

            // A fresh generator from the stored seed means a retry after a failed delivery rolls
            // the same items and the same chain-chance draw.
            var rng = new SeededRandom(chest.Seed);
            var items = TreasureRules.RollLoot(chest.Level, rng, Settings.LootScale,
                                               Settings.LootIdols, _world.ItemExists);

            MapRecord chain = null;
            double chance = TreasureRules.ChainChance(chest.Level);
            if (chance > 0 && rng.NextDouble() < chance)
            {
                chain = IssueMap(player, 0, false).Map;
                // The map is issued before the item check, so a missing item prefab has to undo
                // the issue.
                if (chain != null && _world.ItemExists(TreasureRules.MapPrefab(0)))
                {
                    items.Add(new LootLine { Item = TreasureRules.MapPrefab(0), Amount = 1 });
                }
                else if (chain != null)  // the map item does not exist; do not issue the map
                {
                    if (Revoke(chain.Id)) Unqueue(chain);
                    chain = null;
                }
            }

            bool delivered;
            // An exception from deliver counts as not delivered, so the chest stays shut for
            // another try.
            try { delivered = deliver(items); }
            catch (Exception) { delivered = false; }
            if (!delivered)
            {
                // Revoking the chain map means a refused delivery leaves no stray map behind.
                if (chain != null && Revoke(chain.Id)) Unqueue(chain);
                r.Status = OpenStatus.NotDelivered;
                r.Key = "qst_tr_busy";
                return r;
            }

            // The record stays, marked opened, for OpenedKeepSeconds; a failure to remove the
            // world object is ignored.
            chest.Opened = true;
            chest.OpenedAt = now;
            Revision++;
            try { _world.RemoveChest(chest); } catch (Exception) { }

            r.Status = OpenStatus.Ok;
            r.Key = "qst_tr_opened";
            r.Loot = items;
            r.Chain = chain;
            return r;
        }

        // Takes one issue timestamp of this map back out of its holder's issue window.
        private void Unqueue(MapRecord map)
        {
            if (map.Holder == null || !_issued.TryGetValue(map.Holder, out var window)) return;
            var keep = new Queue<double>();
            bool dropped = false;
            foreach (var t in window)
            {
                if (!dropped && t == map.IssuedAt) { dropped = true; continue; }
                keep.Enqueue(t);
            }
            _issued[map.Holder] = keep;
        }

        // ---- lifetimes ---------------------------------------------------------------

        /// <summary>
        /// Remove unopened chests older than the chest window with no reward, forget opened
        /// chest records after OpenedKeepSeconds, and drop stale digs; the maps persist.
        /// Returns the number of unopened chests removed.
        /// </summary>
        internal int Sweep()
        {
            double now = _now();
            // ChestMinutes is held to at least 1; for example, 30 gives an 1800-second window.
            double window = Math.Max(1d, Settings.ChestMinutes) * 60d;
            int removed = 0;
            // Iterates over a copy, because records are removed from the dictionary inside the
            // loop.
            foreach (var c in new List<ChestRecord>(_chests.Values))
            {
                if (c.Opened)
                {
                    // Opened chests are already out of the world, so only the record is dropped
                    // and the removed count is not raised.
                    if (now - c.OpenedAt > OpenedKeepSeconds) { _chests.Remove(c.Id); Revision++; }
                    continue;
                }
                if (now - c.RaisedAt < window) continue;
                try { _world.RemoveChest(c); } catch (Exception) { }
                _chests.Remove(c.Id);
                Revision++;
                removed++;
            }
            // Digs idle over 120 seconds go; Blow would already restart them after DigPause.
            foreach (var id in new List<string>(_digs.Keys))
                if (now - _digs[id].Last > 120d) _digs.Remove(id);
            return removed;
        }

        /// <summary>Drop a player's in-memory focus and last blow (on disconnect).</summary>
        internal void Forget(string player)
        {
            // Dig counts and issue windows are kept, so a reconnecting player keeps their caps.
            if (player == null) return;
            _active.Remove(player);
            _lastBlow.Remove(player);
        }

        // ---- the admin helpers ------------------------------------------------------

        /// <summary>A test chest with no digger at the given spot, expiring normally.</summary>
        internal ChestRecord TestChest(int level, float x, float z, int guardians)
        {
            level = TreasureRules.ClampLevel(level);
            // Shares the serial with map issues, so each test chest shifts the serial of later
            // maps.
            ulong seed = SeededRandom.Seed(WorldSeed, ++Serial, 200 + level);
            var chest = new ChestRecord
            {
                Id = "t" + seed.ToString("x15", CultureInfo.InvariantCulture),
                Level = level,
                X = x,
                Z = z,
                RaisedAt = _now(),
                Seed = seed
            };
            // Returns null when the world will not raise the chest, and nothing is recorded.
            if (!_world.RaiseChest(chest, guardians)) return null;
            _chests[chest.Id] = chest;
            Revision++;
            return chest;
        }

        /// <summary>Remove every chest the book knows of (admin).</summary>
        internal int ClearChests()
        {
            int removed = 0;
            // Only unopened chests are counted and removed from the world, though every record is
            // cleared below.
            foreach (var c in new List<ChestRecord>(_chests.Values))
            {
                if (c.Opened) continue;      // an opened chest is already gone from the world
                try { _world.RemoveChest(c); } catch (Exception) { }
                removed++;
            }
            if (_chests.Count > 0) Revision++;
            _chests.Clear();
            // Digs are dropped too, since the chests they might be blocked by are gone.
            _digs.Clear();
            return removed;
        }

        // ---- save / load ------------------------------------------------------------

        internal void Load(TreasureSnapshot snapshot)
        {
            // Issue windows and last-blow times are not cleared here.
            _maps.Clear();
            _chests.Clear();
            _digs.Clear();
            _active.Clear();
            Serial = snapshot.Serial;
            // Records with an empty id are skipped, and a later duplicate id replaces an earlier
            // one.
            foreach (var m in snapshot.Maps) if (!string.IsNullOrEmpty(m.Id)) _maps[m.Id] = m;
            foreach (var c in snapshot.Chests) if (!string.IsNullOrEmpty(c.Id)) _chests[c.Id] = c;
        }

        internal TreasureSnapshot Snapshot()
        {
            var s = new TreasureSnapshot { Serial = Serial };
            // The snapshot holds the same record objects, not copies, so later changes to the book
            // show in it.
            s.Maps.AddRange(_maps.Values);
            s.Chests.AddRange(_chests.Values);
            return s;
        }

        // Lines for a status report.
        internal IEnumerable<string> StatusLines()
        {
            // The lines are built lazily, at enumeration time, from the state as it is then.
            int dug = 0, unread = 0;
            foreach (var m in _maps.Values)
            {
                if (m.Dug) dug++;
                else if (!m.Read) unread++;
            }
            yield return string.Format(
                "{0} map(s) recorded, {1} dug, {2} still to dig ({3} never read); {4} chest record(s); serial {5}",
                _maps.Count, dug, _maps.Count - dug, unread, _chests.Count, Serial);
            // One line per level 0 to 6, the same range Read accepts.
            for (int l = 0; l <= TreasureRules.MaxLevel; l++)
            {
                int made = 0, digd = 0;
                foreach (var m in _maps.Values)
                    if (m.Level == l) { made++; if (m.Dug) digd++; }
                yield return string.Format(
                    "  level {0}: {1} made, {2} dug", l, made, digd);
            }
            foreach (var c in _chests.Values)
                yield return string.Format(
                    "  chest {0} level {1} at {2:0} {3:0}{4}{5}", c.Id, c.Level, c.X, c.Z,
                    c.Opened ? " (opened)" : "", string.IsNullOrEmpty(c.Digger) ? " (anyone may open)" : "");
        }
    }

    /// <summary>
    /// The saved state of the book: the serial, the maps and the chests.
    /// </summary>
    internal sealed class TreasureSnapshot
    {
        internal int Serial;
        internal readonly List<MapRecord> Maps = new List<MapRecord>();
        internal readonly List<ChestRecord> Chests = new List<ChestRecord>();
    }

    /// <summary>
    /// Marks a container as a treasure chest; its id and raise time live on its ZDO.
    /// A chest raised less than JustAppearedSeconds ago plays the loot-spawn effects once.
    /// </summary>
    internal sealed class TreasureChest : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys under which the chest's id, level, raise time and guardian link are stored.
        /// </summary>
        internal const string KeyId = "QuestMod_TcId";
        internal const string KeyLevel = "QuestMod_TcLevel";
        internal const string KeyRaised = "QuestMod_TcRaised";
        internal const string KeyGuardian = "QuestMod_TgChest";
        /// <summary>
        /// Chests older than this at Awake are treated as already seen and play nothing.
        /// </summary>
        internal const float JustAppearedSeconds = 3f;

        /// <summary>
        /// Prefab names looked up in ZNetScene; any that are missing are skipped.
        /// </summary>
        static readonly string[] LootSpawnEffects = { "vfx_lootspawn", "sfx_lootspawn", "sfx_secretfound" };

        private ZNetView _nview;
        /// <summary>
        /// Set when Awake played the effects for this instance.
        /// </summary>
        internal bool Played;

        /// <summary>
        /// Null-safe: returns null both for no container and for a container without this
        /// component.
        /// </summary>
        internal static TreasureChest Of(Container c) =>
            c == null ? null : c.GetComponent<TreasureChest>();

        /// <summary>
        /// Runs per instantiation, so a chest loaded again after 3 seconds stays quiet.
        /// </summary>
        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview == null || !_nview.IsValid()) return;
            if (Age() < JustAppearedSeconds)
            {
                Played = true;
                PlayEffects();
            }
        }

        internal float Age()
        {
            // 9999 stands in for an unknown age, which is always old enough to skip the effects.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return 9999f;
            // The raise time is read as DateTime ticks; 0 means it was never set.
            long raised = _nview.GetZDO().GetLong(KeyRaised, 0L);
            if (raised == 0) return 9999f;
            // Example: a chest raised 2 seconds before the network time gives 2.0 and plays its
            // effects.
            double dt = (ZNet.instance.GetTime() - new DateTime(raised)).TotalSeconds;
            return (float)dt;
        }

        void PlayEffects()
        {
            var zns = ZNetScene.instance;
            if (zns == null) return;
            // Effects spawn 0.4 units above the chest's position.
            Vector3 at = transform.position + Vector3.up * 0.4f;
            foreach (string eff in LootSpawnEffects)
            {
                var prefab = zns.GetPrefab(eff);
                if (prefab != null) Instantiate(prefab, at, Quaternion.identity);
            }
        }

        /// <summary>
        /// Empty when the network view is missing or invalid, as for a chest not yet synced.
        /// </summary>
        internal string ChestId =>
            _nview != null && _nview.IsValid() ? _nview.GetZDO().GetString(KeyId, "") : "";
    }
}
