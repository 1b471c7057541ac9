/*
 * Runs the server side of quests from repeated Tick calls. Each call compares the mode ServeRules
 * picks from the Test Quests and Quest Book settings with the current mode. It then keeps the
 * running book going, or closes the old session and starts the files book, the test book or
 * nothing. While a files session is open for the current world, Tick polls the quest folder,
 * autosaves, pulses givers, checks waiting kill reports, ticks treasure and pumps owed frames.
 * Requests arrive through OnRequest, registered per connection, or through HandleLocal and
 * HandleLocalFrame for the host's own client. All of this shares static state (book, session,
 * mode, kill registry, channel, once-only warning keys), which Reset clears.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using QuestMod.Configuration;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// The server half of the quest system. It chooses which quest book the world serves (the quest files,
    /// the test quests, or none), keeps the open world's quest session and its save, answers the players'
    /// quest requests over the quest channel, counts kills for the open kill quests, and sends each player
    /// their quest state. Everything here runs on the main thread and is wrapped so a failure stays
    /// non-fatal.
    /// </summary>
    internal static class QuestServer
    {
        private const float PumpEvery = 1f;   // taking requests is immediate; this is what is *sent* unasked
        private const float WatchEvery = 5f;  // how often the quest folder is read to see whether any file changed

        /// <summary>
        /// The book currently served, or null when nothing is served. In Files mode it is the open
        /// session's book; in Test mode it is a TestQuestBook with no session behind it.
        /// </summary>
        private static IQuestBook _book;

        // Connection -> player key, captured while the peer still knows its uid, so the Disconnect
        // prefix can find the key of the player who left.
        private static readonly Dictionary<long, string> KeyOfPeer = new Dictionary<long, string>();

        private static QuestBookMode _mode = QuestBookMode.Off;        // which book is in there; Off covers "nothing to serve"
        /// <summary>
        /// Real-time seconds before which Pump or the folder watch will not run. Zero means the
        /// next check runs at once.
        /// </summary>
        private static float _nextPump, _nextWatch;

        /// <summary>
        /// One channel holds the per-player request state for every player, keyed by player key,
        /// and reads real time since startup as its clock.
        /// </summary>
        private static readonly QuestChannelServer Channel =
            new QuestChannelServer(() => UnityEngine.Time.realtimeSinceStartup, 60, 10.0);
        /// <summary>
        /// Keys of messages already logged. A true result from Add is the "first time" test used
        /// everywhere, so each key logs once until Reset clears the set.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>the open document for this world, the world it belongs to, and the world whose load already failed (so Tick does not retry it every frame).</summary>
        private static QuestSession _session;
        private static World _sessionWorld, _failedWorld;
        private static ZNet _stoppedFor; // the world a shutdown has been handled for; the next world starts fresh

        static QuestServer()
        {
            // Every channel warning shares the one key "long", so only the first channel warning
            // of any kind is logged until Reset.
            Channel.Warn = why =>
            {
                if (Warned.Add("long")) Plugin.Log?.LogWarning("quests: " + why + " (logged once).");
            };
        }

        /// <summary>
        /// True only while a ZNet exists and is the server; the public entry points check this
        /// before touching quest state.
        /// </summary>
        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        public static IQuestBook Book => _book;
        internal static QuestSession Session => _session;
        internal static IReadOnlyDictionary<long, string> PeerKeys => KeyOfPeer;
        internal static string LocalPlayerKey() { return LocalKey(); }
        /// <summary>
        /// Player keys are per character only while the files book is served; otherwise LocalKey
        /// hands out the single key "local".
        /// </summary>
        private static bool PerCharacter => _mode == QuestBookMode.Files;

        /// <summary>What this server is doing about quests right now, for the chat command.</summary>
        public static string Describe()
        {
            if (!IsServer) return "not a server";
            // The "could not start" text is chosen only when the config asks for Files and a
            // world's start has failed; any other empty state reports the configured mode, or
            // "unset" when the setting is missing.
            if (_book == null)
                return (QuestConfig.QuestBook != null && QuestConfig.QuestBook.Value == QuestBookMode.Files && _failedWorld != null
                        ? "serving nothing (the real book could not start for this world: see the log)"
                        : "serving nothing (Quest Book is " + (QuestConfig.QuestBook != null ? QuestConfig.QuestBook.Value.ToString() : "unset") + ", Test Quests is off)");
            if (_session == null)
                return "serving " + _book;
            // Kill counters appear only while a registry is attached, which happens only in Files
            // mode.
            var kills = _kills == null ? "" :
                "; kills: " + _kills.CountedKills + " counted, " + _kills.RefusedKills + " refused, " +
                _kills.DroppedKills + " dropped, " + _kills.WaitingCount + " waiting";
            return "serving " + _book + " (" + _book.QuestCount + " quests on; saves to " + _session.SavePath +
                   (_session.Disk.ReadOnly ? ", READ-ONLY: " + _session.Disk.ReadOnlyReason : "") +
                   "; " + _session.Disk.Store.Characters.Count + " characters, " +
                   _session.Disk.Store.BoundGivers.Count + " bound givers" + kills + ")";
        }

        public static void Tick()
        {
            // Once this process is no longer a server, any leftover book or session is closed and
            // all state is cleared; otherwise it just returns.
            if (!IsServer)
            {
                if (_book != null || _session != null) Reset();
                return;
            }

            // Do not start a new book for a world that is already over.
            if (ReferenceEquals(ZNet.instance, _stoppedFor)) return;

            // A missing config entry counts as off for Test Quests and as Off for Quest Book;
            // ServeRules decides how the two combine.
            var desired = ServeRules.Choose(QuestConfig.TestQuests != null && QuestConfig.TestQuests.Value,
                                            QuestConfig.QuestBook != null ? QuestConfig.QuestBook.Value : QuestBookMode.Off);

            // Files mode is bound to one world, so it is checked first: the same world with an
            // open session keeps running, anything else closes and restarts.
            if (desired == QuestBookMode.Files)
            {
                // Worlds are compared by reference, so a new World object counts as a different
                // world even under the same name.
                if (_mode == QuestBookMode.Files && _session != null && ReferenceEquals(_sessionWorld, ZNet.World))
                {
                    TickSession();
                    TickKills();
                    Quests.Treasure.TreasureServer.Tick();
                    Pump();
                }
                else
                {
                    // StartFiles can return without opening anything (world not ready, or already
                    // failed). This branch is then taken again on later Ticks.
                    if (_session != null) CloseSession("the world changed");
                    StartFiles();
                }
                return;
            }

            // The desired mode is Test or Off and is already in place, so there is nothing to
            // switch; a test book only needs pumping.
            if (desired == _mode)
            {
                if (_book != null) Pump();
                return;
            }

            // Switching away from Files or between Test and Off. CloseSession writes and drops a
            // files session, and does nothing when none is open.
            CloseSession("the quest book was switched");
            if (desired == QuestBookMode.Test)
            {
                // A new TestQuestBook is built on every switch into Test mode.
                _book = new TestQuestBook(() => UnityEngine.Time.realtimeSinceStartup);
                _mode = QuestBookMode.Test;
                Plugin.Log?.LogInfo("quests: server ready, " + _book.Name + " is on (" + _book.QuestCount +
                             " test quests, nothing is paid and nothing is saved).");
            }
            else
            {
                _book = null;
                _mode = QuestBookMode.Off;
                Plugin.Log?.LogInfo("quests: the quest book is off; this server now serves no quests.");
            }
            TellEveryone(); // what this client believes may be about a different book
        }

        /// <summary>the real, per-world book, for the world that is actually open now. Never throws into
        ///         the game loop: any failure leaves this world without quests.</summary>
        private static void StartFiles()
        {
            // Returns quietly while the world is not ready; the next Tick tries again.
            if (!ServerGame.WorldReady()) return;
            var world = ZNet.World;
            // A world whose start already threw is not retried until Reset clears the marker, so
            // its error is logged once instead of on every Tick.
            if (ReferenceEquals(_failedWorld, world)) return;

            try
            {
                var folder = ServeRules.QuestFolderOf(Paths.ConfigPath);
                var save = ServeRules.SavePath(ServerGame.WorldsRoot(), ServerGame.WorldName(world));
                // The name passed falls back to ServerGame's world name when m_name is null.
                // Loaded NPCs are indexed through GameIndex.
                var session = QuestSession.Open(
                    folder, save, world.m_name ?? ServerGame.WorldName(world), world.m_uid,
                    npcs => new GameIndex(npcs),
                    SystemClock.Instance, new SystemRandom(), new EngineOptions(),
                    GiverHub.Instance, GiverGame.LimitsNow);

                session.Book.Facts = ServerFacts.Instance;
                GiverGame.Attach(session);
                // Open's own messages are logged before the book's diagnostics, each sorted by
                // LogSession into error, warning or info.
                foreach (var line in session.Messages) LogSession(line);
                LogDiagnostics(session.Last);

                // Setting these together makes the next Tick take the running branch, because
                // _mode, _session and _sessionWorld now all match.
                _session = session;
                _sessionWorld = world;
                _book = session.Book;
                _mode = QuestBookMode.Files;
                AttachKills();
                Quests.Treasure.TreasureServer.Attach(world, ServerGame.WorldsRoot(), ServerGame.WorldName(world));
                // The first folder poll waits a full WatchEvery after the session opens.
                _nextWatch = UnityEngine.Time.realtimeSinceStartup + WatchEvery;

                Plugin.Log?.LogInfo("quests: server ready, the quest files are on (" + _book.QuestCount +
                             " quests on, saved to " + save + ").");
                // Clients may still hold state from an earlier book, so everyone gets a fresh
                // copy.
                TellEveryone();
            }
            catch (Exception e)
            {
                // Remembering the world stops StartFiles retrying it and lets Describe explain why
                // nothing is served.
                _failedWorld = world;
                _session = null;
                _book = null;
                _mode = QuestBookMode.Off;
                Plugin.Log?.LogError("quests: the real quest book could not start; this world has no quests until the server restarts. Reason: " + e);
            }
        }

        private static void TickSession()
        {
            // Real time is read once so the watch and giver checks below compare against the same
            // instant.
            var session = _session;
            var now = UnityEngine.Time.realtimeSinceStartup;

            try
            {
                // Watch the quest folder.
                if (now >= _nextWatch)
                {
                    // The next watch time is set before polling, so a poll that throws still waits
                    // WatchEvery before the next try.
                    _nextWatch = now + WatchEvery;
                    var reload = session.PollFolder();
                    // A null result means nothing on disk changed.
                    if (reload != null) AfterReload(reload, "the quest files changed");
                }

                // Givers are pulsed at most once per GiverPulseEvery second.
                if (now >= _nextGivers) { _nextGivers = now + GiverPulseEvery; GiverGame.Tick(session); }

                // Autosave runs on every TickSession; a false result is reported through the
                // ten-minute throttle in WarnSaveFailed.
                if (!session.Autosave()) WarnSaveFailed(session);
            }
            catch (Exception e)
            {
                // Any throw in watching, givers or saving shares the one "session" key, so only
                // the first is logged until Reset.
                if (Warned.Add("session"))
                    Plugin.Log?.LogWarning("quests: watching the quest files or saving failed (non-fatal, logged once). Reason: " + e.Message);
            }
        }

        /// <summary>Rereads the folder now, whether or not anything on disk changed.</summary>
        internal static string ReloadFiles(string why)
        {
            // Only a files session can be reread; the summary is returned as text to the caller.
            if (_session == null) return "the real quest book is not running";
            var r = _session.Reload();
            AfterReload(r, why);
            return r.Summary;
        }

        private static void AfterReload(ReloadResult r, string why)
        {
            // KeptOld means the reread failed and the previous book is still the one served.
            if (r.KeptOld) Plugin.Log?.LogError("quests: the reload (" + why + ") failed: " + r.Summary);
            else Plugin.Log?.LogInfo("quests: " + r.Summary + " [" + why + "]");

            LogDiagnostics(r.Load);
            foreach (var line in r.Messages)
            {
                // "WARNING: " is nine characters long, so Substring(9) logs the rest as a warning;
                // every other line is logged as info.
                if (line.StartsWith("WARNING: ", StringComparison.Ordinal)) Plugin.Log?.LogWarning("quests: " + line.Substring(9));
                else Plugin.Log?.LogInfo("quests: " + line);
            }

            // Only an applied reload changes what players see, so only then is everyone's state
            // resent.
            if (r.Applied) TellEveryone();
        }

        private static void LogDiagnostics(LoadResult r)
        {
            if (r == null) return;
            var warnings = 0;
            foreach (var d in r.Diagnostics.Items)
            {
                // All errors are logged, with NotYet errors downgraded to warnings. Warnings are
                // capped at 25 lines: for example, 30 warnings log 25 lines and then "... and 5
                // more warnings".
                if (d.Severity == Severity.Error && d.NotYet) Plugin.Log?.LogWarning("quests: " + d + " (switched off until this version can run it)");
                else if (d.Severity == Severity.Error) Plugin.Log?.LogError("quests: " + d);
                else if (d.Severity == Severity.Warning && ++warnings <= 25) Plugin.Log?.LogWarning("quests: " + d);
            }
            if (warnings > 25) Plugin.Log?.LogWarning("quests: ... and " + (warnings - 25) + " more warnings");
        }

        private static void LogSession(string line)
        {
            // "ERROR: " is seven characters and is stripped. Lines with a WARNING prefix, or
            // containing either phrase, become warnings; everything else is info.
            if (line.StartsWith("ERROR: ", StringComparison.Ordinal)) Plugin.Log?.LogError("quests: " + line.Substring(7));
            else if (line.StartsWith("WARNING: ", StringComparison.Ordinal) ||
                     line.Contains("could not be") || line.Contains("another world"))
                Plugin.Log?.LogWarning("quests: " + line);
            else Plugin.Log?.LogInfo("quests: " + line);
        }

        private static void WarnSaveFailed(QuestSession session)
        {
            // Throttled by a ten-minute bucket so a save that keeps failing is said about, but not every time.
            var bucket = ((int)(UnityEngine.Time.realtimeSinceStartup / 600f)).ToString();
            // Example: at 1250 s of real time the bucket is "2" (1250 / 600 = 2.08, truncated), so
            // a failure logged then silences further ones until 1800 s, when bucket "3" starts.
            if (Warned.Add("save:" + bucket)) Plugin.Log?.LogError("quests: " + session.LastError);
        }

        /// <summary>Valheim just wrote its own save. Write the quest file too, when there is one.</summary>
        internal static void OnWorldSave()
        {
            var session = _session;
            // Nothing is written without an open session or when this process is not the server.
            if (session == null || !IsServer) return;
            // A failed flush is reported through the same ten-minute throttle as autosave.
            // Treasure is flushed whether or not the quest flush succeeded.
            if (!session.Flush(true)) WarnSaveFailed(session);
            Quests.Treasure.TreasureServer.Flush(true);
        }

        /// <summary>The world is shutting down. Close this world's document now, after one last write.</summary>
        internal static void OnShutdown()
        {
            // Recording this ZNet makes Tick refuse to start any book until a different ZNet
            // instance is current or Reset clears the marker.
            _stoppedFor = ZNet.instance;
            CloseSession("the world is shutting down");
        }

        /// <summary>Close the open document: one last synchronous write, then shed it.</summary>
        private static void CloseSession(string why)
        {
            var session = _session;
            if (session == null) return;
            // The statics are cleared before the final write, so the session is dropped whether or
            // not Close succeeds.
            _session = null;
            _sessionWorld = null;
            // Kill watching and treasure are detached before the write, while the session object
            // is still in hand.
            DetachKills();
            Quests.Treasure.TreasureServer.Detach(why);
            // Close does the final write; its result only decides whether an info or an error line
            // is logged.
            if (session.Close()) Plugin.Log?.LogInfo("quests: the quest file was saved (" + why + "): " + session.SavePath);
            else Plugin.Log?.LogError("quests: the quest file could not be saved (" + why + "): " + session.LastError);
            // _book is cleared only if it is still this session's book, and the mode only if it is
            // Files.
            if (ReferenceEquals(_book, session.Book)) _book = null;
            if (_mode == QuestBookMode.Files) _mode = QuestBookMode.Off;
        }

        public static void Reset()
        {
            // Reset also clears the failure marker, the shutdown marker, the warning keys and the
            // peer map, so the next world starts fresh and every warning can be logged again.
            if (_session != null) CloseSession("the world ended");
            _book = null;
            _mode = QuestBookMode.Off;
            _failedWorld = null;
            _stoppedFor = null;
            DetachKills();
            Channel.Clear();
            Warned.Clear();
            KeyOfPeer.Clear();
            _nextPump = 0f;
            _nextWatch = 0f;
            _nextKills = 0f;
            _nextGivers = 0f;
        }

        /// <summary>
        /// Handler for the "QuestMod_C2S" RPC, which NewConnectionPatch registers on each
        /// connection when this side is the server.
        /// </summary>
        public static void OnRequest(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                var zn = ZNet.instance;
                if (zn == null || !zn.IsServer() || rpc == null || pkg == null) return;
                var peer = zn.GetPeer(rpc);
                if (peer == null || !peer.IsReady()) return; // before IsReady() the uid/name are still empty

                string playerName;
                // Key resolution follows the mode: per character in Files, otherwise whatever
                // ServerGame.KeyOf returns without per-character keys.
                var kr = KeyOf(peer, out playerName);
                // NotReady is logged once and left unanswered. Any other status that is not Ready
                // is dropped silently.
                if (kr.Status == KeyStatus.NotReady)
                {
                    if (Warned.Add("notready")) Plugin.Log?.LogInfo("quests: a quest request arrived before that player's character was known; it was not answered and the client asks again (logged once).");
                    return;
                }
                if (kr.Status != KeyStatus.Ready) return;
                var key = kr.Key;
                // The mapping is written on every request that gets this far, so it also picks up
                // a key that changes for the same uid.
                KeyOfPeer[peer.m_uid] = key; // so the Disconnect prefix can find its way back to `key` after the peer is gone
                (_book as EngineQuestBook)?.Know(key, playerName);

                // The request is decoded and answered by the channel against the current book,
                // which may be null.
                var reply = Channel.Handle(_book, key, new ZPackageWire(pkg), pkg.Size(), counted: true);
                switch (reply.Status)
                {
                    case RequestStatus.OverBudget:
                        // The warning key is the player key itself, so this is logged once per
                        // player until Reset.
                        if (Warned.Add(key)) Plugin.Log?.LogWarning("quests: a player is sending quest requests faster than any window can; the extra ones are dropped (logged once per player).");
                        return;
                    case RequestStatus.WrongProtocol:
                        if (Warned.Add("protocol:" + key)) Plugin.Log?.LogWarning("quests: a player's quest frame speaks protocol " + reply.FoundProtocol + ", this server speaks 2; it was dropped and that player gets no quests (logged once per player).");
                        return;
                    case RequestStatus.Unreadable:
                        if (Warned.Add("unreadable")) Plugin.Log?.LogWarning("quests: an unreadable quest request was dropped (logged once). Reason: " + reply.Why);
                        return;
                    case RequestStatus.Handled:
                        // A kill in the reply goes to the kill registry before the reply frames
                        // are sent.
                        if (reply.Kill != null) OnKillReport(key, reply.Kill);     // a kill the server already finished
                        if (reply.Treasure != null && _book is EngineQuestBook)    // the treasure chain runs on a real book only
                            Quests.Treasure.TreasureServer.OnRequest(key, reply.Treasure);
                        // Frames are sent only for Handled; every other status returns without any
                        // reply.
                        SendAll(peer, reply.Frames);
                        break;
                }
            }
            catch (Exception e)
            {
                // Shares the "unreadable" key with the case above, so a bad frame and a throw
                // together log only once.
                if (Warned.Add("unreadable")) Plugin.Log?.LogWarning("quests: an unreadable quest request was dropped (logged once). Reason: " + e.Message);
            }
        }

        /// <summary>The host's Player records no peer of its own, so the host's own client gets its replies
        ///         here. Everything else runs exactly as it would when the same request arrives over the wire.</summary>
        public static void HandleLocal(QuestRequest kind, string id, int arg)
        {
            if (!IsServer) return;
            // Returns when no local key exists yet, meaning no character is known.
            var key = LocalKey();
            if (key == null) return; // no character yet
            // The request is applied directly through QuestRules instead of being decoded from a
            // frame.
            QuestRules.Apply(_book, key, kind, id, arg);
            // A Hello clears the channel's record for this key before it is marked known again.
            if (kind == QuestRequest.Hello) Channel.Forget(key);
            Channel.MarkKnown(key);
            var state = Channel.State(_book, key);
            // The state goes straight to the local client handler, then anything else the channel
            // owes follows as frames.
            QuestSources.Server.OnState(state.Available, state.Journal, state.Dialog);
            DeliverLocal(Channel.Due(_book, key));
        }

        /// <summary>the account a local, in-process player belongs to: the game's id in <b>Files</b>
        ///         (only once a player actually exists there), <c>local</c> in <b>Test Quests</b>.</summary>
        private static string LocalKey()
        {
            // Outside Files, every local request uses the single key "local".
            if (!PerCharacter) return "local";
            string name;
            var kr = ServerGame.LocalKeyOf(out name);
            // Returns null until ServerGame reports the local key as Ready; callers treat null as
            // "do nothing".
            if (kr.Status != KeyStatus.Ready) return null;
            (_book as EngineQuestBook)?.Know(kr.Key, name);
            return kr.Key;
        }

        private static KeyResult KeyOf(ZNetPeer peer, out string characterName)
        {
            return ServerGame.KeyOf(peer, PerCharacter, out characterName);
        }

        /// <summary>A quest frame from the host's own client, handled without a peer.</summary>
        public static void HandleLocalFrame(ZPackage pkg)
        {
            if (!IsServer || pkg == null) return;
            var key = LocalKey();
            if (key == null) return;
            // This is the same channel decoding that peer requests use, but with counted false (not charged to the budget),
            // and no reply goes over the network.
            var reply = Channel.Handle(_book, key, new ZPackageWire(pkg), pkg.Size(), counted: false);
            // Only Handled replies produce anything for the host's client; everything else is
            // dropped without a log line.
            if (reply.Status != RequestStatus.Handled) return;
            if (reply.Treasure != null && _book is EngineQuestBook) // the chain on the host's own world
                Quests.Treasure.TreasureServer.OnRequest(key, reply.Treasure);
            DeliverLocal(reply.Frames);
        }

        private static void DeliverLocal(List<FrameWriter> frames)
        {
            foreach (var w in frames)
            {
                // Each frame gets its own package, rewound to position 0 so the reader starts at
                // the beginning, and is passed to the client handler with a null rpc.
                var frame = new ZPackage();
                w(new ZPackageWire(frame));
                frame.SetPos(0);
                QuestSources.Server.OnMessage(null, frame);
            }
        }

        /// <summary>
        /// The registry and the watcher exist only between AttachKills and DetachKills, that is,
        /// while a files session is open.
        /// </summary>
        private static KillRegistry _kills;
        private static ServerKillWorld _killWorld;
        private const float KillEvery = 0.2f; // how often waiting kill reports are checked
        private static float _nextKills;
        /// <summary>
        /// The next real-time second at which TickSession may pulse givers.
        /// </summary>
        private static float _nextGivers;
        private const float GiverPulseEvery = 1f;

        /// <summary>a world came up: start watching for kills. Any earlier watcher is detached first.</summary>
        private static void AttachKills()
        {
            // Detaching first means a second attach never leaves two watchers hooked in.
            DetachKills();
            _killWorld = new ServerKillWorld(); _killWorld.Attach();
            // Limits are passed as a function rather than a value.
            _kills = new KillRegistry(_killWorld, () => UnityEngine.Time.realtimeSinceStartup, KillLimitsNow);
        }

        /// <summary>
        /// Both null checks let this run when nothing is attached; Reset and CloseSession each call
        /// it.
        /// </summary>
        private static void DetachKills() { _killWorld?.Detach(); _killWorld = null; _kills?.Clear(); _kills = null; }

        /// <summary>the kill limits from the config; a missing config leaves the defaults.</summary>
        private static KillLimits KillLimitsNow()
        {
            // Missing config entries fall back to a range of 100 and a wait of 8 seconds.
            return new KillLimits { Range = QuestConfig.KillRange != null ? QuestConfig.KillRange.Value : 100f,
                                    WaitSeconds = QuestConfig.KillWait != null ? QuestConfig.KillWait.Value : 8.0 };
        }

        /// <summary>a player says they killed this; the host checks.</summary>
        private static void OnKillReport(string player, KillReport report)
        {
            // Reports are ignored unless a registry exists and the book is an EngineQuestBook.
            if (_kills == null || !(_book is EngineQuestBook)) return;
            HandleVerdict(_kills.Report(player, report));
        }

        /// <summary>the host's own client reports a kill the same way a peer's would, without a player key.</summary>
        public static void ReportKillLocal(KillReport report)
        {
            if (!IsServer || _kills == null || !(_book is EngineQuestBook)) return;
            // The host's report carries a null player key into the registry.
            HandleVerdict(_kills.Report(null, report));
        }

        private static void HandleVerdict(KillVerdict v)
        {
            // A refusal is logged once per distinct reason, and counted credits are applied at
            // once. Any other verdict does nothing here; TickKills applies the credits the
            // registry settles later.
            if (v.Status == KillStatus.Refused)
            {
                if (Warned.Add("kill:" + v.Why)) Plugin.Log?.LogWarning("quests: a kill report was refused: " + v.Why + " (logged once per reason; `quest_check` counts them).");
            }
            else if (v.Status == KillStatus.Counted) ApplyKills(v.Credits);
        }

        /// <summary>check the kill reports still waiting, and apply those that were verified.</summary>
        private static void TickKills()
        {
            var reg = _kills;
            // Nothing is scheduled while no report waits, so the first check after a new report
            // runs at once.
            if (reg == null || reg.WaitingCount == 0) return; // the whole of the watcher's cost when none is waiting
            if (UnityEngine.Time.realtimeSinceStartup < _nextKills) return;
            // Waiting reports are checked at most once per KillEvery, that is, five times a
            // second.
            _nextKills = UnityEngine.Time.realtimeSinceStartup + KillEvery;
            var tick = reg.Tick();
            foreach (var why in tick.Dropped)
            {
                // Each distinct drop reason is logged once until Reset.
                if (Warned.Add("kill:dropped:" + why)) Plugin.Log?.LogWarning("quests: a kill report was dropped: " + why + " (logged once per reason).");
            }
            ApplyKills(tick.Credits);
        }

        /// <summary>credit verified kills to the open kill quests and push the new state to the players whose quests moved</summary>
        private static void ApplyKills(List<KillCreditEvent> credits)
        {
            // Credits apply only to an EngineQuestBook; a null or empty list does nothing,
            // including for treasure.
            var book = _book as EngineQuestBook;
            if (book == null || credits == null || credits.Count == 0) return;
            // Treasure sees every credit, including ones that move no quest.
            Quests.Treasure.TreasureServer.OnKills(credits);
            // Example: three credits, two for player A that move quests and one for B that moves
            // nothing. A gets exactly one push, and B gets none.
            var moved = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cr in credits)
            {
                if (book.CreditKill(cr.Player, cr.Prefab, cr.Stars))
                {
                    moved.Add(cr.Player);
                    // Example: a credit with Stars 2 logs "(2 stars)", Stars 1 logs "(1 star)",
                    // and Stars 0 adds nothing.
                    Plugin.Log?.LogInfo("quests: a " + cr.Prefab + (cr.Stars > 0 ? " (" + cr.Stars + " star" + (cr.Stars > 1 ? "s" : "") + ")" : "") + " kill moved a quest on for " + cr.Player + ".");
                }
            }
            if (moved.Count > 0) PushState(moved);
        }

        /// <summary>push to those players, and to the host's own client when it is living under one of
        ///         those names</summary>
        internal static void PushState(HashSet<string> players)
        {
            var zn = ZNet.instance;
            if (zn == null || _book == null) return;
            foreach (var peer in zn.GetPeers())
            {
                try
                {
                    // Peers need readiness, a socket and an rpc, because SendAll invokes through
                    // m_rpc.
                    if (peer == null || !peer.IsReady() || peer.m_socket == null || peer.m_rpc == null) continue;
                    string playerName;
                    var kr = KeyOf(peer, out playerName);
                    // Each peer's key is worked out again rather than read from KeyOfPeer.
                    if (kr.Status != KeyStatus.Ready || !players.Contains(kr.Key)) continue;
                    // Only the state frame is sent, not everything the channel owes.
                    SendAll(peer, new List<FrameWriter> { QuestChannelServer.StateFrame(Channel.State(_book, kr.Key)) });
                }
                catch (Exception e)
                {
                    // A failure for one peer does not stop the others; only the first failure is
                    // logged.
                    if (Warned.Add("push")) Plugin.Log?.LogWarning("quests: a player could not be sent their new quest state (non-fatal, logged once). Reason: " + e.Message);
                }
            }
            // A dedicated server has no local client; a listen host refreshes its own client
            // through HandleLocal when its key is in the set.
            if (!zn.IsDedicated())
            {
                var key = LocalKey();
                if (key != null && players.Contains(key)) HandleLocal(QuestRequest.Refresh, "", 0);
            }
        }

        /// <summary>a frame for one specific player, to whichever client runs that character:
        ///         a peer, or this host's own client when the character is its. This host's client has
        ///         no peer, so it gets here and nowhere else.</summary>
        internal static void SendFrameTo(string player, FrameWriter frame)
        {
            var zn = ZNet.instance;
            // An empty player key, a null frame or a missing ZNet sends nothing.
            if (zn == null || string.IsNullOrEmpty(player) || frame == null) return;
            foreach (var peer in zn.GetPeers())
            {
                try
                {
                    if (peer == null || !peer.IsReady() || peer.m_socket == null || peer.m_rpc == null) continue;
                    string playerName;
                    var kr = KeyOf(peer, out playerName);
                    if (kr.Status != KeyStatus.Ready || !string.Equals(kr.Key, player, StringComparison.Ordinal)) continue;
                    SendAll(peer, new List<FrameWriter> { frame });
                    // The loop stops at the first matching peer, so the host's own client is
                    // considered only when no peer matched.
                    return;
                }
                catch (Exception e)
                {
                    if (Warned.Add("sendto")) Plugin.Log?.LogWarning("quests: a frame could not be sent to a player (non-fatal, logged once). Reason: " + e.Message);
                }
            }
            if (!zn.IsDedicated())
            {
                var key = LocalKey();
                if (key != null && string.Equals(key, player, StringComparison.Ordinal)) DeliverLocal(new List<FrameWriter> { frame });
            }
        }

        private static void Pump()
        {
            if (UnityEngine.Time.realtimeSinceStartup < _nextPump) return;
            // The next pump time is set before the ZNet and book checks, so a pump with nothing to
            // serve still waits PumpEvery.
            _nextPump = UnityEngine.Time.realtimeSinceStartup + PumpEvery;
            var zn = ZNet.instance;
            if (zn == null || _book == null) return;
            foreach (var peer in zn.GetPeers())
            {
                try
                {
                    // The same readiness test as PushState; peers that fail it are skipped until a
                    // later pump.
                    if (peer == null || !peer.IsReady() || peer.m_socket == null || peer.m_rpc == null) continue;

                    string playerName;
                    var kr = KeyOf(peer, out playerName);
                    if (kr.Status != KeyStatus.Ready) continue;
                    // Whatever the channel owes this player is sent; an empty list sends nothing.
                    SendAll(peer, Channel.Due(_book, kr.Key));
                }
                catch (Exception e)
                {
                    // Only the first pump failure is logged; the remaining peers are still served.
                    if (Warned.Add("pump")) Plugin.Log?.LogWarning("quests: what is owed to a player could not be sent (non-fatal, logged once). Reason: " + e.Message);
                }
            }

            // The host's own client: the host's Player exists here but records no peer of its own,
            // so what is owed to it is delivered straight back.
            if (!zn.IsDedicated() && Player.m_localPlayer != null)
            {
                // LocalKey can still be null here, before the local character's key is Ready.
                var key = LocalKey();
                if (key != null) DeliverLocal(Channel.Due(_book, key));
            }
        }

        /// <summary>Each response frame goes to the peer as one ZPackage RPC.</summary>
        private static void SendAll(ZNetPeer peer, List<FrameWriter> frames)
        {
            foreach (var writer in frames)
            {
                var pkg = new ZPackage();
                writer(new ZPackageWire(pkg));
                // Each frame is one "QuestMod_S2C" RPC on that peer.
                peer.m_rpc.Invoke("QuestMod_S2C", pkg);
            }
        }

        /// <summary>Send every known player their current quest state again.</summary>
        private static void TellEveryone()
        {
            // Works with a null book too, so players are told when quests switch off.
            var zn = ZNet.instance;
            if (zn == null) return;
            foreach (var peer in zn.GetPeers())
            {
                try
                {
                    // Unlike Pump and PushState, m_rpc is not checked here, and a peer that throws
                    // is skipped without logging.
                    if (peer == null || !peer.IsReady() || peer.m_socket == null) continue;
                    string playerName;
                    var kr = KeyOf(peer, out playerName);
                    if (kr.Status != KeyStatus.Ready) continue;
                    SendAll(peer, new List<FrameWriter> { QuestChannelServer.StateFrame(Channel.State(_book, kr.Key)) });
                }
                catch (Exception) { }
            }
            // The host's own client holds its own copy; nothing else would ever tell it the book changed.
            if (!zn.IsDedicated()) HandleLocal(QuestRequest.Refresh, "", 0);
        }

        /// <summary>Forgets a player who leaves: their key, their book state, their channel state and their treasure.</summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect", new Type[] { typeof(ZNetPeer) })]
        internal static class DisconnectPatch
        {
            // Runs before ZNet.Disconnect, while the peer still carries its uid. The key comes
            // from KeyOfPeer, which only OnRequest fills, so a player who never sent a request has
            // nothing forgotten here.
            [HarmonyPrefix]
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    if (peer == null || __instance == null || !__instance.IsServer()) return;
                    string key;
                    if (!QuestServer.KeyOfPeer.TryGetValue(peer.m_uid, out key)) return;
                    // The mapping is removed first, and then the key is forgotten by the book, the
                    // channel and treasure, in that order.
                    QuestServer.KeyOfPeer.Remove(peer.m_uid);
                    QuestServer.Book?.Forget(key);
                    QuestServer.Channel.Forget(key);
                    Quests.Treasure.TreasureServer.Forget(key);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning("quests: could not forget a player who left (non-fatal). Reason: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Opens the quest channel on a new connection: the server listens for requests, a client for the
        /// server's frames.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        internal static class NewConnectionPatch
        {
            /// <summary>
            /// Runs after ZNet has set up the connection. The server side registers the request
            /// handler; a client registers the frame handler.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                try
                {
                    if (peer == null || peer.m_rpc == null) return;
                    if (__instance.IsServer())
                    {
                        peer.m_rpc.Register<ZPackage>("QuestMod_C2S", QuestServer.OnRequest);
                    }
                    else
                    {
                        peer.m_rpc.Register<ZPackage>("QuestMod_S2C", QuestSources.Server.OnMessage);
                    }
                    // The notice board channel is opened on both sides of the connection.
                    NoticeBoardNet.OnNewConnection(__instance, peer);
                }
                catch (Exception e)
                {
                    // A failure here leaves only that connection without the quest channel; the
                    // game carries on.
                    Plugin.Log?.LogError("quests: could not open the quest channel on a new connection (non-fatal: that player gets no quests). Reason: " + e);
                }
            }
        }
    }
}
