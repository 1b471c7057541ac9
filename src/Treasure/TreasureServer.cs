/*
 * Runs the server side of treasure maps for the world being played. Attach opens the world's save
 * file, builds a TreasureBook over a GameTreasureWorld and loads the stored records into it;
 * Detach saves them and drops them again. In between, an outside loop calls Tick to look after
 * guardians, sweep expired chests and save changes. OnRequest and OnKills carry player requests
 * and kill credits into the book and answer the one player concerned through Send. _book, _file
 * and _world are set and cleared together, and every member checks _book before using them; the
 * console helpers at the end read the same state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using QuestMod.Quests.Engine;
using QuestMod.Quests.Server;
using UnityEngine;
using QuestMod.Configuration;
namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The server end of treasure maps: owns the book for the world being played, talks to the
    /// client, and is where the kill hook lands.
    /// </summary>
    internal static class TreasureServer
    {
        private static string _worldName = "";
        private static TreasureBook _book;
        private static TreasureFile _file;
        private static GameTreasureWorld _world;
        private static long _worldUid;
        /// <summary>
        /// The book's Revision at the last successful save; Flush compares against it to skip
        /// writing an unchanged book.
        /// </summary>
        private static long _savedRevision;
        /// <summary>
        /// Deadlines in Time.realtimeSinceStartup seconds; Attach sets the first sweep 10 s out and
        /// the first save 30 s out, and Tick moves each forward once it is reached.
        /// </summary>
        private static double _nextSweep;
        private static double _nextSave;

        /// <summary>
        /// Empty until the first Attach; Detach does not reset it, so it keeps the last world's
        /// path.
        /// </summary>
        internal static string SavePath { get; private set; } = "";

        /// <summary>True while the book is alive.</summary>
        internal static bool Active
        {
            // False before any Attach, after Detach, and after an Attach that threw, because each
            // of those leaves _book null.
            get { return _book != null; }
        }

        internal static TreasureBook Book
        {
            get { return _book; }
        }

        /// <summary>The file for one world.</summary>
        internal static string PathFor(string worldsRoot, string worldName)
        {
            // The world name goes through ServeRules.SafeFileName before the fixed suffix is
            // added, and the result is joined under worldsRoot.
            return Path.Combine(worldsRoot, ServeRules.SafeFileName(worldName) + ".questmod-treasure.json");
        }

        /// <summary>The live settings, refreshed from the configuration so an edit takes effect
        /// without a restart.</summary>
        private static readonly TreasureSettings Live = new TreasureSettings();

        /// <summary>
        /// A missing config entry falls back to a fixed default: for example, a null
        /// TreasureDropPercent gives 1 and a null TreasureBossDropPercent gives 25. Enabled and
        /// LootIdols default to true and Log to false. It returns Live itself, not a copy.
        /// </summary>
        internal static TreasureSettings SettingsNow()
        {
            TreasureSettings s = Live;
            s.Enabled = QuestConfig.TreasureOn == null || QuestConfig.TreasureOn.Value;
            s.DropPercent = QuestConfig.TreasureDropPercent != null ? QuestConfig.TreasureDropPercent.Value : 1;
            s.BossDropPercent = QuestConfig.TreasureBossDropPercent != null ? QuestConfig.TreasureBossDropPercent.Value : 25;
            s.DigDistance = QuestConfig.TreasureDigDistance != null ? QuestConfig.TreasureDigDistance.Value : 6f;
            s.DigBlows = QuestConfig.TreasureDigBlows != null ? QuestConfig.TreasureDigBlows.Value : 6;
            s.ChestMinutes = QuestConfig.TreasureChestMinutes != null ? QuestConfig.TreasureChestMinutes.Value : 180;
            s.GuardianScale = QuestConfig.TreasureGuardianScale != null ? QuestConfig.TreasureGuardianScale.Value : 1;
            s.LockToLevel = QuestConfig.TreasureLockToLevel != null ? QuestConfig.TreasureLockToLevel.Value : 6;
            s.LootScale = QuestConfig.TreasureLootScale != null ? QuestConfig.TreasureLootScale.Value : 1;
            s.LootIdols = QuestConfig.TreasureLootIdols == null || QuestConfig.TreasureLootIdols.Value;
            s.Log = QuestConfig.TreasureLog != null && QuestConfig.TreasureLog.Value;
            s.Spot.StartClear = QuestConfig.TreasureStartClear != null ? QuestConfig.TreasureStartClear.Value : 250f;
            s.Spot.BuildingClear = QuestConfig.TreasureBuildingClear != null ? QuestConfig.TreasureBuildingClear.Value : 150f;
            s.Spot.Tries = QuestConfig.TreasureTries != null ? QuestConfig.TreasureTries.Value : 1500;
            return s;
        }

        private static void Info(string text)
        {
            // Reads Live.Log as it was at the last SettingsNow call; it does not refresh it.
            if (Live.Log)
            {
                Plugin.Log?.LogInfo("treasure: " + text);
            }
        }

        internal static void Attach(World world, string worldsRoot, string worldName)
        {
            // Saves and drops any book from a previous world before the new one replaces it.
            Detach("restart");
            try
            {
                // Fills Live before it is handed to the new book, so the book starts with current
                // values.
                SettingsNow();
                _worldName = worldName ?? "";
                // With no world object, the uid here and the seed passed to the book are both 0.
                _worldUid = world != null ? world.m_uid : 0L;
                SavePath = PathFor(worldsRoot, _worldName);
                _file = TreasureFile.Open(SavePath, _worldName, _worldUid);
                foreach (string message in _file.Messages)
                {
                    // Messages from opening the file that begin with READ-ONLY are logged as
                    // errors; all other messages are logged as info.
                    if (message.StartsWith("READ-ONLY", StringComparison.Ordinal))
                    {
                        Plugin.Log?.LogError("treasure: " + message);
                    }
                    else
                    {
                        Plugin.Log?.LogInfo("treasure: " + message);
                    }
                }
                _world = new GameTreasureWorld(SettingsNow);
                // The book's clock is the network time in seconds, or 0 while ZNet has no
                // instance.
                _book = new TreasureBook(_world, delegate
                {
                    return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
                }, new SystemRandom(), Live, world != null ? world.m_seed : 0);
                _book.Load(_file.Loaded);
                // Taken right after Load, so the loaded state does not count as a change and is
                // not written back at the first save.
                _savedRevision = _book.Revision;
                int cleared, removed, unmatched;
                // Matches the book against the objects already in the world; the three counts only
                // feed the ready message below.
                _world.Scan(_book, out cleared, out removed, out unmatched);
                Plugin.Log?.LogInfo(string.Format(
                    "treasure: ready for world \"{0}\": {1} map(s) recorded, {2} chest record(s) " + "({3} chest object(s) and {4} guardian(s) already in the world, {5} chest object(s) " + "with no record removed), saved to {6}",
                    _worldName, _book.MapCount, _book.ChestCount, cleared, removed, unmatched, SavePath) + (_file.ReadOnly ? " (READ-ONLY: see above)" : "") + (Live.Enabled ? "" : "; Treasure Maps On is off, so nothing of it runs"));
                _nextSweep = Time.realtimeSinceStartup + 10f;
                _nextSave = Time.realtimeSinceStartup + 30f;
            }
            catch (Exception error)
            {
                // Any failure leaves the book, file and world null, so Active is false and every
                // other member returns early. _worldName and SavePath keep the values set above.
                _book = null;
                _file = null;
                _world = null;
                Plugin.Log?.LogError("treasure: treasure maps could not start for this world and are " + "off until the server restarts. Reason: " + error);
            }
        }

        internal static void Detach(string why)
        {
            // Calling Detach with nothing attached does nothing.
            if (_book == null)
            {
                return;
            }
            try
            {
                // A forced save; any exception is swallowed so that the fields below are still
                // cleared.
                Flush(true);
            }
            catch (Exception)
            {
            }
            _book = null;
            _file = null;
            _world = null;
            // Only the per-player warning times are reset; Logged and NoSpotLogged keep their
            // entries across worlds.
            LastWarn.Clear();
        }

        /* The tick: the guardians are looked after on every call, chests that have run out are
           swept every ten seconds, and the book is saved every thirty when it changed. */
        internal static void Tick()
        {
            // Reads _book once so a Detach during this call cannot null it between the check and
            // its use.
            TreasureBook book = _book;
            if (book == null)
            {
                return;
            }
            // Refreshed on every tick so a config edit applies at once. While Enabled is off,
            // nothing below runs, not even the periodic save.
            SettingsNow();
            if (!Live.Enabled)
            {
                return;
            }
            try
            {
                _world.TickGuardians(book);
                float now = Time.realtimeSinceStartup;
                if (now >= _nextSweep)
                {
                    // Rescheduled from the current time, not from the old deadline, so a long
                    // stall gives one sweep, not a burst of catch-up sweeps.
                    _nextSweep = now + 10f;
                    int gone = book.Sweep();
                    if (gone > 0)
                    {
                        Plugin.Log?.LogInfo(string.Format("treasure: {0} chest(s) crumbled after {1:0} minutes", gone, Live.ChestMinutes));
                    }
                    // ChestMinutes is turned into seconds with a floor of one minute: 180 gives
                    // 10800 s, and 0 gives 60 s.
                    _world.SweepGuardians(Math.Max(1, Live.ChestMinutes) * 60.0);
                }
                if (now >= _nextSave)
                {
                    _nextSave = now + 30f;
                    Flush(false);
                }
            }
            catch (Exception error)
            {
                // Logged.Add is true only the first time a key is added, and the set is never
                // cleared, so this warning appears once for as long as the process runs.
                if (Logged.Add("tick"))
                {
                    Plugin.Log?.LogWarning("treasure: the server's tick failed (non-fatal, logged once). Reason: " + error);
                }
            }
        }

        /* Saves the book when it changed since the last save, or always when forced. */
        internal static bool Flush(bool force)
        {
            // With nothing attached, there is nothing to save, so it reports success.
            if (_book == null || _file == null)
            {
                return true;
            }
            if (!force && _book.Revision == _savedRevision)
            {
                return true;
            }
            // The revision is read before the snapshot, so a successful save records the revision
            // that was written.
            long revision = _book.Revision;
            string error;
            if (_file.Save(_book.Snapshot(), _worldName, _worldUid, DateTime.UtcNow, out error))
            {
                // On failure _savedRevision is left unchanged, so the next Tick tries again.
                _savedRevision = revision;
                return true;
            }
            // The log key changes every 600 seconds of real time (for example, at 1250 s the key
            // is "save:2"), so a save that keeps failing is logged at most once per ten-minute
            // window.
            if (Logged.Add("save:" + ((int)(Time.realtimeSinceStartup / 600f)).ToString(CultureInfo.InvariantCulture)))
            {
                Plugin.Log?.LogError("treasure: " + error);
            }
            return false;
        }

        internal static void Forget(string player)
        {
            // Does nothing when no book is attached.
            _book?.Forget(player);
        }

        /* A request from one player. Every answer goes back to that player alone. */
        internal static void OnRequest(string player, TreasureRequest r)
        {
            try
            {
                TreasureBook book = _book;
                // When no book is attached or the feature is switched off, each request gets the
                // "qst_tr_off" note.
                if (book == null || !Live.Enabled)
                {
                    Send(player, new TreasureNote { Show = TreasureShow.Center, Key = "qst_tr_off" });
                    return;
                }
                switch (r.Op)
                {
                    case TreasureOp.Read:
                        {
                            // On success the player gets the map's own level and coordinates; on
                            // failure the note carries the requested level and the reason key.
                            ReadResult read = book.Read(player, r.Level);
                            if (read.Ok)
                            {
                                Send(player, new TreasureNote
                                {
                                    Show = TreasureShow.Spot,
                                    Level = read.Map.Level,
                                    X = read.Map.X,
                                    Z = read.Map.Z,
                                    Key = read.Key,
                                });
                            }
                            else
                            {
                                Send(player, new TreasureNote { Show = TreasureShow.Center, Level = r.Level, Key = read.Key });
                            }
                            // Logged only when treasure logging is on, with coordinates rounded to
                            // whole metres.
                            Info(player + " read a level " + r.Level + " map: " + (read.Ok
                                ? "its spot " + read.Map.X.ToString("0", CultureInfo.InvariantCulture) + " " +
                                  read.Map.Z.ToString("0", CultureInfo.InvariantCulture)
                                : read.Key));
                            break;
                        }

                    case TreasureOp.Blow:
                        OnBlow(book, player, r);
                        break;

                    case TreasureOp.Open:
                        OnOpen(book, player, r);
                        break;
                }
            }
            catch (Exception error)
            {
                if (Logged.Add("request"))
                {
                    Plugin.Log?.LogWarning("treasure: a request could not be handled (non-fatal, logged once). Reason: " + error);
                }
            }
        }

        /// <summary>
        /// Real time of the last throttled refusal sent to each player; Detach clears it.
        /// </summary>
        private static readonly Dictionary<string, double> LastWarn = new Dictionary<string, double>(StringComparer.Ordinal);

        private static void OnBlow(TreasureBook book, string player, TreasureRequest r)
        {
            // The player may not be found, in which case the book is given a null display name.
            PlayerView who = GameTreasureWorld.PlayerOf(player);
            BlowResult result = book.Blow(player, who != null ? who.Name : null, r.X, r.Z);
            switch (result.Status)
            {
                case BlowStatus.Started:
                    Send(player, new TreasureNote { Show = TreasureShow.Notice, Key = result.Key });
                    break;

                case BlowStatus.Reset:
                    Send(player, new TreasureNote { Show = TreasureShow.Notice, Key = result.Key });
                    break;

                case BlowStatus.Refused:
                    // Only these two refusals are throttled, to one every 4 seconds per player;
                    // any other refusal is sent on every blow.
                    if (result.Key == "qst_tr_too_far" || result.Key == "qst_tr_no_active")
                    {
                        /* A spot-on hit aimed wrong, or a miss into the ground, is told once
                           every few seconds, not once a swing. */
                        double now = Time.realtimeSinceStartup;
                        double last;
                        // A refusal that comes within 4 s of the last one is dropped without
                        // updating the time, so the 4 s count runs from the last note actually
                        // sent.
                        if (LastWarn.TryGetValue(player, out last) && now - last < 4.0)
                        {
                            break;
                        }
                        LastWarn[player] = now;
                    }
                    Send(player, new TreasureNote { Show = TreasureShow.Center, Key = result.Key });
                    break;

                case BlowStatus.Done:
                    Send(player, new TreasureNote
                    {
                        Show = TreasureShow.Spent,
                        Level = result.Map != null ? result.Map.Level : 0,
                        Key = result.Key,
                    });
                    {
                        // Logged whether or not treasure logging is on; the player key stands in
                        // for the name when no player view was found.
                        Plugin.Log?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                            "treasure: {0} dug up the level {1} treasure of map {2} at {3:0} {4:0}",
                            who != null ? who.Name : player, result.Chest.Level, result.Chest.Id, result.Chest.X,
                            result.Chest.Z));
                    }
                    break;
            }
            // Logs every outcome except a refusal, which keeps the debug log from filling up with
            // one line per stray swing.
            if (result.Status != BlowStatus.Refused)
            {
                Info(player + " struck for map " + (result.Map != null ? result.Map.Id : "-") + ": " +
                     result.Status + " " + result.Count + " of " + result.Need + " " + result.Key);
            }
        }

        private static void OnOpen(TreasureBook book, string player, TreasureRequest r)
        {
            // The book is given a callback that hands the loot to this player through the quest
            // book, tagged with the chest id.
            OpenResult result = book.Open(player, r.ChestId, loot => GrantLoot(player, r.ChestId, loot));
            if (result.Status == OpenStatus.Ok)
            {
                Send(player, new TreasureNote { Show = TreasureShow.Notice, Key = result.Key });
                // A non-null Chain means the open also produced a new map, which is announced as a
                // level 0 map.
                if (result.Chain != null)
                {
                    Send(player, new TreasureNote
                    {
                        Show = TreasureShow.Notice,
                        Level = 0,
                        Key = "qst_tr_got_map",
                        A1 = TreasureRules.NameKey(0),
                    });
                }
                Plugin.Log?.LogInfo("treasure: " + player + " opened the level " + result.Chest.Level + " chest " +
                                    result.Chest.Id + ": " + result.Loot.Count + " loot line(s)" +
                                    (result.Chain != null ? " and a new level 0 map" : ""));
            }
            else
            {
                Send(player, new TreasureNote { Show = TreasureShow.Center, Key = result.Key });
                Info(player + " could not open chest " + r.ChestId + ": " + result.Key);
            }
        }

        /* The map is put into the player's quest book. */
        private static bool GrantMap(string player, MapRecord map)
        {
            // The quest book is cast with as, so a book of any other type reaches GiveMap as null.
            return TreasureGrants.GiveMap(QuestServer.Book as EngineQuestBook, player, map);
        }

        /// <summary>
        /// Hands a chest's loot to the player through the quest book.
        /// </summary>
        private static bool GrantLoot(string player, string chestId, List<LootLine> loot)
        {
            return TreasureGrants.GiveLoot(QuestServer.Book as EngineQuestBook, player, chestId, loot, MaxStack);
        }

        /// <summary>How big a stack of one item is.</summary>
        private static int MaxStack(string prefab)
        {
            // The stack size falls back to 1 when ObjectDB, the prefab or its ItemDrop is missing,
            // and is never below 1.
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            return item != null ? Math.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
        }

        /* The kill hook. Credits are grouped by the creature that died, and the book decides
           whether a map drops and for whom. */
        internal static void OnKills(List<KillCreditEvent> credits)
        {
            TreasureBook book = _book;
            // Kill credits are ignored when nothing is attached, the feature is off, or the list
            // is null or empty.
            if (book == null || !Live.Enabled || credits == null || credits.Count == 0)
            {
                return;
            }
            try
            {
                Dictionary<string, List<KillCreditEvent>> batches =
                    new Dictionary<string, List<KillCreditEvent>>(StringComparer.Ordinal);
                foreach (KillCreditEvent credit in credits)
                {
                    // Credits are grouped by creature id. Without an id they fall back to player
                    // plus prefab: two players with credits for a "c1" creature form one batch,
                    // but two players each killing an unnamed "Troll" form two.
                    string key = string.IsNullOrEmpty(credit.Creature)
                        ? credit.Player + "/" + credit.Prefab
                        : credit.Creature;
                    List<KillCreditEvent> batch;
                    if (!batches.TryGetValue(key, out batch))
                    {
                        batches[key] = batch = new List<KillCreditEvent>();
                    }
                    batch.Add(credit);
                }
                foreach (List<KillCreditEvent> batch in batches.Values)
                {
                    // Each player is listed once, in the order of their first credit.
                    List<string> present = new List<string>();
                    foreach (KillCreditEvent credit in batch)
                    {
                        if (!present.Contains(credit.Player))
                        {
                            present.Add(credit.Player);
                        }
                    }
                    KillCreditEvent first = batch[0];
                    // Prefab, stars and site come from the batch's first credit, and the level
                    // passed is stars plus one, so a zero-star kill counts as 1.
                    DropResult result = book.OnKill(first.Prefab, first.Stars + 1, first.Site, present);
                    if (!result.Rolled || result.Issue == null)
                    {
                        continue;
                    }
                    if (result.Issue.Status == IssueStatus.NoSpot)
                    {
                        /* Why no spot could be found is logged at most once in ten minutes
                           per level. */
                        int level = result.Issue.Level;
                        double now = Time.realtimeSinceStartup;
                        double last;
                        // The first NoSpot for a level is always logged; after that, it is logged
                        // again only when more than 600 s have passed.
                        if (!NoSpotLogged.TryGetValue(level, out last) || now - last > 600.0)
                        {
                            NoSpotLogged[level] = now;
                            Plugin.Log?.LogWarning("treasure: " + (result.Issue.Search != null
                                ? result.Issue.Search.Describe(level)
                                : "no spot for a level " + level + " map") +
                                " (logged once in ten minutes per level)");
                        }
                        continue;
                    }
                    if (result.Map == null)
                    {
                        continue;
                    }
                    // If the map cannot be put into the winner's quest book, it is revoked so the
                    // book keeps no map that nobody holds.
                    if (!GrantMap(result.Winner, result.Map))
                    {
                        book.Revoke(result.Map.Id);
                        continue;
                    }
                    Send(result.Winner, new TreasureNote
                    {
                        Show = TreasureShow.Notice,
                        Level = result.Map.Level,
                        Key = "qst_tr_got_map",
                        A1 = TreasureRules.NameKey(result.Map.Level),
                    });
                    Plugin.Log?.LogInfo(string.Format(
                        "treasure: a {0} (star {1}) died near {2:0} {3:0}: a level {4} map for {5} " + "(spot {6:0} {7:0}, map {8})", first.Prefab, first.Stars, first.Site.X, first.Site.Z, result.Map.Level, result.Winner, result.Map.X, result.Map.Z, result.Map.Id));
                }
            }
            catch (Exception error)
            {
                if (Logged.Add("kills"))
                {
                    Plugin.Log?.LogWarning("treasure: a drop could not be decided (non-fatal, logged once). " + "Reason: " + error);
                }
            }
        }

        /// <summary>Sends a note to one player; an empty player name is ignored.</summary>
        private static void Send(string player, TreasureNote note)
        {
            // An empty name, such as an unknown winner, sends nothing.
            if (string.IsNullOrEmpty(player))
            {
                return;
            }
            // The note is written into a frame that is sent only to this player.
            QuestServer.SendFrameTo(player, delegate(IFrameWriter w)
            {
                TreasureFrames.WriteNote(w, note);
            });
        }

        /* The console talk. */
        internal static IEnumerable<string> StatusLines()
        {
            // An iterator, so these checks run only when the caller enumerates it.
            if (_book == null)
            {
                yield return "treasure maps are not running on this server " +
                             "(the quest book must be Files, and the world loaded)";
                yield break;
            }
            yield return "treasure maps " + (Live.Enabled ? "on" : "OFF (Treasure Maps On)") + "; world \"" +
                         _worldName + "\"" + (_file != null && _file.ReadOnly ? "; FILE READ-ONLY: " +
                         _file.ReadOnlyReason : "") + "; saved to " + SavePath;
            foreach (string line in _book.StatusLines())
            {
                yield return line;
            }
            // Live counts from the game world, shown after the book's own lines.
            yield return string.Format("{0} chest object(s), {1} guardian(s) " +
                                       "standing, {2} on their way", _world.ChestObjects, _world.GuardianCount,
                                       _world.ComingCount);
        }

        /// <summary>Accepts a damaged read-only file, so that the book starts empty and is
        /// saved again.</summary>
        internal static bool Unlock()
        {
            // Acts only on a file that was opened read-only; otherwise it returns false and
            // changes nothing.
            if (_file == null || !_file.ReadOnly)
            {
                return false;
            }
            _file.AcceptEmpty();
            _book?.Touch();
            // Forces a write of the now-empty book over the damaged file. The method returns true
            // even if this save fails.
            Flush(true);
            return true;
        }

        /* Test helpers for the console. */
        internal static string AdminGive(int level, string name)
        {
            if (_book == null)
            {
                return "treasure maps are not running on this server";
            }
            PlayerView owner = null;
            // The first connected player whose name matches, ignoring case, receives the map.
            foreach (PlayerView view in ServerKillWorld.OnlinePlayers())
            {
                if (string.Equals(view.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    owner = view;
                    break;
                }
            }
            if (owner == null)
            {
                return "no connected player is called '" + name + "'";
            }
            IssueResult issued = _book.IssueMap(owner.Key, level, true);
            if (issued.Status != IssueStatus.Ok)
            {
                return "no map made: " + issued.Status + (issued.Search != null
                           ? " (" + issued.Search.Describe(level) + ")"
                           : "");
            }
            if (!GrantMap(owner.Key, issued.Map))
            {
                // As in OnKills, a map that could not be granted is taken back out of the book.
                _book.Revoke(issued.Map.Id);
                return "the map could not be granted (the real quest book is not on)";
            }
            Send(owner.Key, new TreasureNote
            {
                Show = TreasureShow.Notice,
                Level = issued.Map.Level,
                Key = "qst_tr_got_map",
                A1 = TreasureRules.NameKey(issued.Map.Level),
            });
            return string.Format(
                "gave {0} a level {1} map {2}: spot {3:0} {4:0} ({5})",
                owner.Name, issued.Map.Level, issued.Map.Id, issued.Map.X, issued.Map.Z,
                issued.Search.Describe(level));
        }

        internal static string AdminChest(int level, float x, float z)
        {
            if (_book == null)
            {
                return "treasure maps are not running on this server";
            }
            // No player is given for the chest, so the chest is open to anyone, as the reply says.
            ChestRecord record = _book.TestChest(level, x, z, 0);
            return record != null
                ? string.Format(
                    "made a level {0} chest {1} at {2:0} {3:0} {4:0}: anyone may open it",
                    record.Level, record.Id, record.X, record.Y, record.Z)
                : "no chest made (the chest prefab is not in this game)";
        }

        internal static string AdminGuards(int level, Vector3 at)
        {
            if (_book == null)
            {
                return "treasure maps are not running on this server";
            }
            // The level is clamped first, so the guardian count and the spawn use the same valid
            // level.
            level = TreasureRules.ClampLevel(level);
            int count = TreasureRules.GuardiansFor(level, Live.GuardianScale);
            if (count == 0)
            {
                // A level that calls for no guardians still gets three, so the test always shows
                // some.
                count = 3;
            }
            // The test id is "test" plus eight hex digits of a new Guid. The owner uid is 0 on a
            // dedicated server and the local peer's uid otherwise.
            int made = _world.SpawnGuardians("test" + Guid.NewGuid().ToString("N").Substring(0, 8), level, at,
                ZNet.instance.IsDedicated() ? 0L : ZNet.GetUID(), count);
            return string.Format("brought {0} guardian(s) of level {1}", made, level);
        }

        internal static IEnumerable<string> AdminSpots()
        {
            if (_book == null)
            {
                yield return "treasure maps are not running on this server";
                yield break;
            }
            // Tries levels 0 to 6 with a seed made from the world seed and the level, and an empty
            // in-use list, so maps already issued do not affect the results.
            for (int level = 0; level < 7; level++)
            {
                System.Diagnostics.Stopwatch timer = Stopwatch.StartNew();
                SpotResult attempt = _world.FindSpot(level,
                    SeededRandom.Seed(_book.WorldSeed, 0L, level), new List<SpotPoint>());
                timer.Stop();
                yield return string.Format("level {0}: {1}, {2} ms", level,
                    attempt.Describe(level), timer.ElapsedMilliseconds);
            }
        }

        internal static string AdminClear()
        {
            if (_book == null)
            {
                return "treasure maps are not running on this server";
            }
            // Chest records go through the book and guardians through the world; the two counts
            // are reported separately.
            int chests = _book.ClearChests();
            int guardians = _world.ClearGuardians();
            return string.Format(
                "removed {0} chest(s) and {1} guardian(s)", chests, guardians);
        }

        /// <summary>
        /// Keys of warnings already logged; shared by Tick, Flush, OnRequest and OnKills, and never
        /// cleared.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Per level, the real time of the last NoSpot warning.
        /// </summary>
        private static readonly Dictionary<int, double> NoSpotLogged = new Dictionary<int, double>();
    }
}
