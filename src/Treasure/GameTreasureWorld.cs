/*
 * Finds chest spots, raises chest objects in the world's networked object store (ZDOs), and
 * schedules, spawns, ages out and clears the guardian monsters tied to each chest. FindSpot
 * refreshes a cached scan of placed locations and of objects with a creator id at most once per
 * 300 seconds, then hands that scan to SpotChooser. RaiseChest writes the chest ZDO and queues a
 * Pending entry. TickGuardians later turns due entries into guardian ZDOs through SpawnGuardians,
 * and SweepGuardians destroys guardians past a lifetime. The chest and guardian tables live only
 * in memory and start empty, and Scan rebuilds them from the keys stored on the ZDOs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using QuestMod.Quests.Server;
using UnityEngine;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The game half of the treasure, for a world: reading it for spots, raising and removing chests, and spawning, sweeping and clearing their
    /// guardians.
    /// </summary>
    internal sealed class GameTreasureWorld : ITreasureWorld
    {
        /// <summary>
        /// A guardian spawn waiting for its time: when it is due, which chest it belongs to, that
        /// chest's level and position, and the peer that should own the spawned ZDOs.
        /// </summary>
        private sealed class Pending
        {
            /// <summary>
            /// Seconds on Time.realtimeSinceStartup, compared against the same clock in
            /// TickGuardians.
            /// </summary>
            internal float Due;
            internal string ChestId = "";
            internal int Level;
            internal Vector3 At;
            /// <summary>
            /// The digger's peer id at the moment the chest was raised; 0 when the digger was
            /// offline, which leaves ownership with the peer that creates the ZDOs.
            /// </summary>
            internal long Owner;
        }

        /// <summary>
        /// Seconds between world scans. A scan happens only when FindSpot is called, so the cache
        /// can be older than this when no spot is asked for.
        /// </summary>
        private const float ScanEvery = 300f;
        /// <summary>
        /// Buildings are thinned to one point per 16 m square cell: objects at x=3 and x=15 share
        /// cell 0, while x=17 falls into cell 1.
        /// </summary>
        private const float CellMetres = 16f;
        /// <summary>
        /// Called on each use, so changed settings take effect without building a new instance.
        /// </summary>
        private readonly Func<TreasureSettings> _settings;
        // The world's start, refreshed with the rest.
        private SpotPoint _start;

        internal GameTreasureWorld(Func<TreasureSettings> settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Passed to SpotChooser for spot choice and read for its WaterLevel when guardians are
        /// placed.
        /// </summary>
        private readonly GameTerrain _terrain = new GameTerrain();
        /// <summary>
        /// Unseeded. It picks the chest yaw and the guardian prefabs, positions and yaws, while
        /// spot choice uses the seed given to FindSpot.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        // Chest id -> chest ZDO.
        private readonly Dictionary<string, ZDOID> _chestZdo = new Dictionary<string, ZDOID>(StringComparer.Ordinal);

        // Chest id -> guardian ZDOs.
        private readonly Dictionary<string, List<ZDOID>> _guards = new Dictionary<string, List<ZDOID>>(StringComparer.Ordinal);
        /// <summary>
        /// TickGuardians walks this backwards so that it can remove due entries in place.
        /// </summary>
        private readonly List<Pending> _coming = new List<Pending>();

        // Prefabs the loot table named that this game does not have: logged once, not per chest.
        private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.Ordinal);

        private SpotPointIndex _buildings = new SpotPointIndex();
        private List<SpotCircle> _places = new List<SpotCircle>();
        /// <summary>
        /// Starts far in the past so that the first Refresh always scans, because now minus -1e9 is
        /// far above 300.
        /// </summary>
        private float _scannedAt = -1e9f;

        /// <summary>
        /// Counts the ids still listed, which can include guardians already gone until
        /// GuardiansAlive or SweepGuardians prunes them.
        /// </summary>
        internal int GuardianCount
        {
            get { var n = 0; foreach (var l in _guards.Values) n += l.Count; return n; }
        }

        internal int ComingCount { get { return _coming.Count; } }
        internal int ChestObjects { get { return _chestZdo.Count; } }

        private static bool Verbose(TreasureSettings s)
        {
            return s != null && s.Log;
        }

        // ---------------- reading the world ----------------

        private void Refresh()
        {
            var now = Time.realtimeSinceStartup;
            // Within 300 s of the last scan, the cached places, start and building points are kept
            // as they are.
            if (now - _scannedAt < ScanEvery) return;
            _scannedAt = now;

            // Fresh collections are built and then swapped in whole, so the fields never hold a
            // half-built scan.
            var places = new List<SpotCircle>();
            var start = new SpotPoint(0, 0);
            var sawStart = false;
            var zs = ZoneSystem.instance;
            if (zs != null)
            {
                foreach (var li in zs.m_locationInstances.Values)
                {
                    if (li.m_location == null) continue;
                    // The larger of the two radii, so the circle covers the location both outside
                    // and in.
                    var r = Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius);
                    places.Add(new SpotCircle(li.m_position.x, li.m_position.z, r));
                    // The start is the start temple; without one it stays the centre.
                    if (!sawStart && li.m_location.m_prefabName == "StartTemple") { start = new SpotPoint(li.m_position.x, li.m_position.z); sawStart = true; }
                }
            }
            _places = places;
            _start = start;

            // One building point per 16 m cell.
            var idx = new SpotPointIndex();
            var cells = new HashSet<long>();
            var zd = ZDOMan.instance;
            if (zd != null)
            {
                foreach (var z in zd.m_objectsByID.Values)
                {
                    // Only objects with a nonzero creator id count as buildings; every other
                    // object is passed over.
                    if (z.GetLong(ZDOVars.s_creator, 0L) == 0L) continue;
                    var pos = z.GetPosition();
                    // The cell x goes in the high 32 bits and the cell z in the low 32 bits. The
                    // uint cast stops a negative z from sign-extending over the x half: position
                    // (-5, 20) gives cells -1 and 1 and the key 0xFFFFFFFF00000001.
                    var key = ((long)Mathf.FloorToInt(pos.x / CellMetres) << 32) ^ (uint)Mathf.FloorToInt(pos.z / CellMetres);
                    // The first object found in a cell adds its own exact position, not the cell
                    // centre; later objects in that cell add nothing.
                    if (cells.Add(key)) idx.Add(pos.x, pos.z);
                }
            }
            _buildings = idx;
            var plugin = Plugin.Log;
            if (plugin != null) plugin.LogInfo("treasure: read the world for spots: " + places.Count + " places, " + idx.Count + " building points, start at " + start.X.ToString("0") + " " + start.Z.ToString("0") + (sawStart ? "" : " (no start temple: the centre)"));
        }

        public SpotResult FindSpot(int level, ulong seed, IList<SpotPoint> inUse)
        {
            // Without a generated world, the result carries only the seed and no scan is done.
            if (WorldGenerator.instance == null) return new SpotResult { Seed = seed };
            Refresh();
            var s = _settings();
            var limits = new SpotLimits { StartClear = s.Spot.StartClear, BuildingClear = s.Spot.BuildingClear, Tries = s.Spot.Tries };
            // The points already in use are passed through, so SpotChooser can keep a new spot
            // apart from them.
            return SpotChooser.Choose(_terrain, level, seed, _start, _buildings, _places, inUse, limits);
        }

        /// <summary>
        /// Searches the online players for an ordinal match on the key. Returns null for an empty
        /// key or a player who is not online.
        /// </summary>
        public Engine.Position? PlayerAt(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var p in ServerKillWorld.OnlinePlayers())
                if (string.Equals(p.Key, key, StringComparison.Ordinal)) return p.At;
            return null;
        }

        /// <summary>
        /// The same search, returning the whole player view; it is static, so it can be used
        /// without an instance.
        /// </summary>
        internal static PlayerView PlayerOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var p in ServerKillWorld.OnlinePlayers())
                if (string.Equals(p.Key, key, StringComparison.Ordinal)) return p;
            return null;
        }

        public bool ItemExists(string prefab)
        {
            var got = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null;
            // The warning is keyed on the prefab name through _missing, so each name warns only
            // once for the life of this instance.
            if (!got && _missing.Add(prefab))
                Plugin.Log?.LogWarning("treasure: the loot table names " + prefab + ", which this game does not have: it is passed over (logged once)");
            return got;
        }

        /// <summary>
        /// A prefab is given the tier of the biome at the site only when it is a Character that
        /// passes IsMonster. In every other case the tier is 0 and boss is false.
        /// </summary>
        public int TierOfUnknown(string prefab, Engine.Position site, out bool boss)
        {
            boss = false;
            var prefabGo = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var c = prefabGo != null ? prefabGo.GetComponent<Character>() : null;
            if (c == null || !IsMonster(c) || WorldGenerator.instance == null) return 0;
            boss = c.m_boss;
            return TreasureRules.TierOfBiome(WorldGenerator.instance.GetBiome(site.X, site.Z, 0.02f, false).ToString());
        }

        // A monster: at least 40 health, a MonsterAI, and a monster faction.
        private static bool IsMonster(Character c)
        {
            if (c.m_health < 40f) return false;
            if (c.GetComponent<MonsterAI>() == null) return false;
            // Any faction not listed falls to default and is not a monster.
            switch (c.m_faction)
            {
                case Character.Faction.Boss:
                case Character.Faction.ForestMonsters:
                case Character.Faction.Demon:
                case Character.Faction.Undead:
                case Character.Faction.Undefined:
                case Character.Faction.MountainMonsters:
                case Character.Faction.SeaMonsters:
                case Character.Faction.PlainsMonsters:
                case Character.Faction.MistlandsMonsters:
                    return true;
                default: return false;
            }
        }

        // The generated ground; without a world, the water level (or 30 m).
        private static float GroundY(float x, float z)
        {
            if (WorldGenerator.instance == null) return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return WorldGenerator.instance.GetHeight(x, z);
        }

        // ---------------- chests ----------------

        public bool RaiseChest(ChestRecord chest, int guardians)
        {
            // Returns false when the chest prefab is missing or the scene is not ready, or when
            // Author files nothing. Guardians are queued only after the chest exists.
            var prefab = TreasureItems.ChestPrefab(chest.Level);
            if (prefab == null || ZNetScene.instance == null || !ZNetScene.instance.HasPrefab(prefab.name.GetStableHashCode()))
            {
                Plugin.Log?.LogWarning("treasure: the level " + chest.Level + " chest prefab is not in this game: no chest can be raised");
                return false;
            }

            // The foot is the live ground where it can be read, else the generated one, sunk into it; the chest gets a random yaw and a fixed lean.
            var gy = GroundY(chest.X, chest.Z);
            var live = new LiveGround().TryHeightAt(chest.X, chest.Z);
            // Example: generated 31.2 m and live 30.8 m give 30.8, and the foot goes at 30.4 m
            // after the 0.4 m sink.
            var gyFoot = TreasureGround.Pick(gy, live);
            var pos = new Vector3(chest.X, TreasureGround.ChestFootHeight(gyFoot), chest.Z);
            // The chest is first tilted back by the lean about its x axis, and the tilted chest is
            // then turned about the up axis by a random yaw from 0 to 360 degrees.
            var rot = Quaternion.Euler(0, (float)(_rng.NextDouble() * 360.0), 0) * Quaternion.Euler(-TreasureGround.ChestLean(), 0, 0);
            Plugin.Log?.LogInfo("treasure: the chest of map " + chest.Id + " is set into the " + (live.HasValue ? "live" : "generated") + " ground, "
                + gyFoot.ToString("0.00") + " m (generated " + gy.ToString("0.00") + " m, live " + (live.HasValue ? live.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "not readable") + "), its foot at " + pos.y.ToString("0.00") + " m");

            // The id and level are copied into locals, so the key delegate captures these values
            // rather than the chest record.
            var id = chest.Id;
            var level = chest.Level;
            // If the delegate throws or returns false, Author destroys the new ZDO and returns
            // null.
            var z = Author(prefab.name, pos, rot, delegate(ZDO zz)
            {
                zz.Set("QuestMod_TcId", id);
                zz.Set("QuestMod_TcLevel", level);
                // The raise moment, stored as ticks of the network time.
                zz.Set("QuestMod_TcRaised", ZNet.instance.GetTime().Ticks);
                zz.Set(ZDOVars.s_addedDefaultItems, true);
                return true;
            });
            if (z == null) return false;
            chest.Y = pos.y;
            // Overwrites any earlier entry for the same chest id.
            _chestZdo[chest.Id] = z.m_uid;

            // This argument only decides whether guardians are queued. How many come is worked out
            // later in TickGuardians from the level and GuardianScale.
            if (guardians > 0)
            {
                // The guardians come later, owned by the digger's peer when the digger is online.
                var digger = PlayerOf(chest.Digger);
                // The digger is looked up now. If the digger has gone offline by the time the
                // guardians spawn, the peer id stored here is still used only when that peer is
                // connected.
                _coming.Add(new Pending
                {
                    Due = (float)TreasureRules.GuardianDueAt(Time.realtimeSinceStartup),
                    ChestId = chest.Id,
                    Level = chest.Level,
                    At = pos,
                    Owner = digger != null ? digger.Peer : 0L,
                });
            }
            return true;
        }

        // Drops the chest's pending guardians and removes its ZDO.
        public void RemoveChest(ChestRecord chest)
        {
            if (chest == null) return;
            // Pending entries are dropped first, so no guardian spawns later for a removed chest.
            // Guardians already spawned stay listed in _guards.
            _coming.RemoveAll(delegate (Pending p) { return p.ChestId == chest.Id; });
            ZDOID id;
            // With no recorded ZDO (never raised, or the tables not yet rebuilt by Scan), nothing
            // is destroyed.
            if (_chestZdo.TryGetValue(chest.Id, out id))
            {
                _chestZdo.Remove(chest.Id);
                Remove(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null);
            }
        }

        // ---------------- guardians ----------------

        // True while guardians are still due for the chest or any of its guardian ZDOs is still valid.
        public bool GuardiansAlive(string chestId)
        {
            // A chest whose guardians are still queued counts as guarded even before any guardian
            // exists.
            foreach (var p in _coming)
                if (p.ChestId == chestId) return true;
            List<ZDOID> list;
            if (!_guards.TryGetValue(chestId, out list)) return false;
            // Gone guardians are dropped from the list.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(list[i]) : null;
                if (z == null || !z.IsValid()) list.RemoveAt(i);
            }
            // Dropping the emptied entry lets later calls return false straight away.
            if (list.Count == 0) { _guards.Remove(chestId); return false; }
            return true;
        }

        // ---------------- ZDO plumbing ----------------

        // Creates a persistent ZDO for a registered prefab and writes its keys. Null when the prefab is not registered or the keys could not be
        // written -- nothing was filed.
        private static ZDO Author(string prefab, Vector3 pos, float yaw, Func<ZDO, bool> keys)
        {
            // The yaw is in degrees about the up axis only.
            return Author(prefab, pos, Quaternion.Euler(0, yaw, 0), keys);
        }

        // The same, with a whole rotation.
        private static ZDO Author(string prefab, Vector3 pos, Quaternion rotation, Func<ZDO, bool> keys)
        {
            var hash = prefab.GetStableHashCode();
            if (ZNetScene.instance == null || !ZNetScene.instance.HasPrefab(hash))
            {
                Plugin.Log?.LogWarning("treasure: prefab " + prefab + " is not registered: it is skipped");
                return null;
            }
            var z = ZDOMan.instance.CreateNewZDO(pos, hash);
            z.SetPrefab(hash);
            z.SetPosition(pos);
            z.SetRotation(rotation);
            z.Persistent = true;
            z.Distant = false;
            var go = ZNetScene.instance.GetPrefab(hash);
            var view = go != null ? go.GetComponent<ZNetView>() : null;
            // The object type comes from the prefab's ZNetView, or Default when the prefab has
            // none.
            z.Type = view != null ? view.m_type : ZDO.ObjectType.Default;
            var ok = false;
            try { ok = keys(z); }
            catch (Exception e) { Plugin.Log?.LogError("treasure: the keys of a " + prefab + " could not be written: " + e); }
            if (!ok)
            {
                // Not filed: it must not stay.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                return null;
            }
            ZDOMan.instance.SetDirtySector(z);
            return z;
        }

        // Takes ownership of the ZDO, then destroys it.
        private static void Remove(ZDO z)
        {
            // Null and invalid ZDOs are ignored, so removing the same chest or guardian twice does
            // nothing the second time.
            if (z == null || !z.IsValid()) return;
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // Spawns the guardians that are due, for chests the book still knows.
        internal void TickGuardians(TreasureBook book)
        {
            if (_coming.Count == 0) return;
            var now = Time.realtimeSinceStartup;
            for (var i = _coming.Count - 1; i >= 0; i--)
            {
                var p = _coming[i];
                if (now < p.Due) continue;
                // The entry is removed before spawning, so an entry that throws is lost and not
                // retried.
                _coming.RemoveAt(i);
                try
                {
                    // A chest no longer in the book gets no guardians.
                    if (book.FindChest(p.ChestId) == null) continue;
                    // The count comes from the chest level and the current GuardianScale, read at
                    // spawn time.
                    var n = SpawnGuardians(p.ChestId, p.Level, p.At, p.Owner, TreasureRules.GuardiansFor(p.Level, _settings().GuardianScale));
                    // Zero spawns are logged only when Log is on; any nonzero count is always
                    // logged.
                    if (n > 0 || Verbose(_settings())) Plugin.Log?.LogInfo("treasure: " + n + " guardian(s) came for the chest of map " + p.ChestId + " (level " + p.Level + ")");
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("treasure: the guardians could not come: " + e);
                }
            }
        }

        // Returns how many ZDOs were actually authored: a guardian that is not placed (no ground, no prefab) is not counted and not left behind.
        internal int SpawnGuardians(string chestId, int level, Vector3 chestAt, long owner, int count)
        {
            var pool = TreasureRules.GuardianPool(level);
            var n = 0;
            var ground = new LiveGround();
            // Each height is the live ground where it can be read, with the generated height as
            // the fallback.
            Func<float, float, float> gy = delegate (float gx0, float gz0) { return ground.HeightAt(gx0, gz0, GroundY(gx0, gz0)); };
            for (var i = 0; i < count; i++)
            {
                // Drawn with repetition, so one prefab can fill several slots.
                var prefab = pool[_rng.Next(pool.Count)];
                if (ZNetScene.instance == null || !ZNetScene.instance.HasPrefab(prefab.GetStableHashCode())) continue;
                float x, z;
                // For a level-2 chest the dry margin is at most the swamp's.
                var dry = level == 2 ? Mathf.Min(0.4f, new SpotLimits().SwampDryMargin) : 0.4f;
                // When no spot is found for this slot, the guardian is skipped, so the result can
                // fall below count.
                if (!SpotChooser.GuardianSpot(chestAt.x, chestAt.z, gy, _terrain.WaterLevel, dry, delegate { return _rng.NextDouble(); }, out x, out z)) continue;
                // The guardian stands 0.4 m above the ground at its spot.
                var pos = new Vector3(x, gy(x, z) + 0.4f, z);
                var id = chestId;
                var home = chestAt;
                var zdo = Author(prefab, pos, (float)(_rng.NextDouble() * 360.0), delegate (ZDO zz)
                {
                    // The chest it was spawned for, and the moment.
                    zz.Set("QuestMod_TgChest", id);
                    zz.Set("QuestMod_TcRaised", ZNet.instance.GetTime().Ticks);
                    // Home: the chest.
                    zz.Set("spawnpoint", home);
                    return true;
                });
                if (zdo == null) continue;
                // Owned by the digger when that peer is this one or connected.
                if (owner != 0L && (owner == ZNet.GetUID() || ZNet.instance.GetPeer(owner) != null)) zdo.SetOwner(owner);
                List<ZDOID> list;
                // A chest's list is created when its first guardian is filed.
                if (!_guards.TryGetValue(chestId, out list)) _guards[chestId] = list = new List<ZDOID>();
                list.Add(zdo.m_uid);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Destroys guardians whose age in network time has reached lifetimeSeconds. Example:
        /// raised 600 s ago with a lifetime of 300 means removal, while a lifetime of 900 keeps the
        /// guardian.
        /// </summary>
        internal void SweepGuardians(double lifetimeSeconds)
        {
            if (_guards.Count == 0 || ZNet.instance == null) return;
            // The age is read off each ZDO's raised time; one without it is past its lifetime.
            var now = ZNet.instance.GetTime();
            // The keys are copied, so entries can be removed from _guards during the loop.
            foreach (var key in new List<string>(_guards.Keys))
            {
                var list = _guards[key];
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    var zdo = ZDOMan.instance.GetZDO(list[i]);
                    if (zdo == null || !zdo.IsValid()) { list.RemoveAt(i); continue; }
                    var raised = zdo.GetLong("QuestMod_TcRaised", 0L);
                    // A missing raise time is given an age of lifetime + 1, which forces removal.
                    var age = raised == 0L ? lifetimeSeconds + 1.0 : (now - new DateTime(raised)).TotalSeconds;
                    if (age < lifetimeSeconds) continue;
                    Remove(zdo);
                    list.RemoveAt(i);
                }
                if (list.Count == 0) _guards.Remove(key);
            }
        }

        // Rebuilds the chest and guardian tables from the ZDOs, and removes chests the book does not know or has seen opened.
        internal void Scan(TreasureBook book, out int chests, out int guards, out int orphans)
        {
            chests = guards = orphans = 0;
            // Both tables are cleared before the null check, so with no ZDOMan they stay empty and
            // every count is 0.
            _chestZdo.Clear();
            _guards.Clear();
            if (ZDOMan.instance == null) return;
            var chestPrefabs = new HashSet<int>();
            // Chest prefabs are recognised for levels 0 to 6.
            for (var l = 0; l < 7; l++) chestPrefabs.Add(TreasureRules.ChestPrefab(l).GetStableHashCode());
            var guardPrefabs = new HashSet<int>();
            foreach (var n in TreasureRules.AllGuardianNames()) guardPrefabs.Add(n.GetStableHashCode());
            var stale = new List<ZDO>();
            foreach (var z in ZDOMan.instance.m_objectsByID.Values)
            {
                var prefab = z.GetPrefab();
                if (chestPrefabs.Contains(prefab))
                {
                    var id = z.GetString("QuestMod_TcId", "");
                    // A chest-prefab object without a treasure id is left alone.
                    if (id.Length == 0) continue;
                    ChestRecord c = book.FindChest(id);
                    // Stale chests are gathered here and destroyed only after the walk over the
                    // object table ends.
                    if (c == null || c.Opened) { stale.Add(z); continue; }
                    _chestZdo[id] = z.m_uid;
                    chests++;
                }
                else if (guardPrefabs.Contains(prefab))
                {
                    var id = z.GetString("QuestMod_TgChest", "");
                    if (id.Length == 0) continue;
                    List<ZDOID> list;
                    if (!_guards.TryGetValue(id, out list)) _guards[id] = list = new List<ZDOID>();
                    list.Add(z.m_uid);
                    guards++;
                }
            }
            // orphans counts only the chests destroyed here.
            foreach (var z in stale) { Remove(z); orphans++; }
        }

        /// <summary>
        /// Destroys every listed guardian that is still valid and returns how many were destroyed.
        /// It also empties the pending queue, so no more guardians spawn; chests are untouched.
        /// </summary>
        internal int ClearGuardians()
        {
            var n = 0;
            foreach (var list in _guards.Values)
                foreach (var id in list)
                {
                    var z = ZDOMan.instance.GetZDO(id);
                    if (z != null && z.IsValid()) { Remove(z); n++; }
                }
            _guards.Clear();
            _coming.Clear();
            return n;
        }
    }
}
