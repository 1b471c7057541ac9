/*
 * Keeps a client-side copy of the quest state a server runs and turns local quest actions into
 * requests to that server. Tick, called every frame, sends Hello requests on a backing-off
 * schedule until a State frame arrives, then sends Refresh on a fixed period while the server
 * reports quests. OnMessage decodes each incoming frame through the channel client and routes it:
 * state goes to OnState, marks to GiverClient, reward lines to the HUD and treasure notes to
 * TreasureClient. Every request passes through Send and SendFrame, which call QuestServer directly
 * when this process is the server and otherwise invoke the server peer's QuestMod_C2S RPC. Journal
 * and dialog reads recount the stored text by the current pack through a cache, and Reset empties
 * all of it when the world goes away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuestMod.Quests.Client;
using QuestMod.Quests.Engine;
using QuestMod.Quests.Server;
using QuestMod.Quests.Treasure;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace QuestMod.Quests
{
    /// <summary>
    /// The quests the server runs, behind the same contract as the other quest sources. <see cref="Tick"/> asks the
    /// server until it answers and then keeps the cached journal and dialog current; every action below is a request
    /// to the server (handled in place when this process is the server), answered by the state the server sends back.
    /// </summary>
    internal sealed class ServerQuestSource : IQuestSource
    {
        /// <summary>How often a client that has heard nothing asks again, while its fast asks last.</summary>
        private const float AskEvery = 5f;

        /// <summary>How often a client that still has heard nothing asks again after its fast asks are spent.</summary>
        private const float AskEverySlow = 60f;

        /// <summary>How often a client that has heard keeps its state current.</summary>
        private const float RefreshEvery = 10f;

        /// <summary>How many tries go out fast before <see cref="AskEverySlow"/> takes over.</summary>
        private const int FastAsks = 6;

        /// <summary>
        /// _answered turns true on the first state the server sends and stays so until Reset, while
        /// _available is that state's own verdict, so Available needs all three flags. _nextAsk is
        /// in unscaled seconds, and _asks counts Hello requests, which decides between the fast and
        /// the slow wait.
        /// </summary>
        private bool _answered;
        private bool _available;
        private bool _inWorld;
        private string _journal;
        private string _dialog;
        private float _nextAsk;
        private int _asks;

        /// <summary>
        /// Decodes the server's frames, and is reset with the rest of the state when the world
        /// changes.
        /// </summary>
        private readonly QuestChannelClient _channel = new QuestChannelClient();
        /// <summary>
        /// Holds the keys of log lines already written in this world ("grants", "protocol"). Reset
        /// clears it, so those lines can appear again in the next world.
        /// </summary>
        private readonly HashSet<string> _spoken = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Journal and dialog keep separate caches, so the two documents never share one cached
        /// result.
        /// </summary>
        private readonly CountedDocument _countedJournal = new CountedDocument();
        private readonly CountedDocument _countedDialog = new CountedDocument();
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so a quarter of it is 250 ms, in the same units
        /// Stopwatch.GetTimestamp returns.
        /// </summary>
        private static readonly long CountEvery = Stopwatch.Frequency / 4;

        /// <inheritdoc />
        public string Name { get { return "the server"; } }

        /// <inheritdoc />
        public bool Available { get { return _inWorld && _answered && _available; } }

        /// <inheritdoc />
        public string Problem
        {
            get
            {
                // Being out of a world is reported ahead of any server verdict.
                if (!_inWorld)
                {
                    return "not in a world";
                }
                // _asks separates never having asked from having asked without a reply: after
                // Reset it stays 0 until the next Tick in a world sends Hello.
                return _answered
                    ? (_available ? "" : "the server has no quests to serve")
                    : (_asks == 0 ? "the server has not been asked yet" : "the server has not answered (it may not run this mod)");
            }
        }

        /// <inheritdoc />
        public bool Ready { get { return Available && _journal != null; } }

        /// <inheritdoc />
        public string JournalJson()
        {
            if (!Available) { return null; }
            return Counted(_countedJournal, _journal);
        }

        /// <summary>The journal the server sent, exactly as it arrived (<see cref="JournalJson"/> counts it first).</summary>
        internal string RawJournalJson()
        {
            return Available ? _journal : null;
        }

        /// <inheritdoc />
        public string DialogJson()
        {
            if (!Available) { return null; }
            return Counted(_countedDialog, _dialog);
        }

        /// <summary>
        /// Recounts a document the server sent by the current pack's rule. The result is cached per text and recounted
        /// at most every <see cref="CountEvery"/>; with no pack the document is returned as it arrived.
        /// </summary>
        private static string Counted(CountedDocument cache, string raw)
        {
            // A null pack or NoPack has no counting rule, so the server's text passes through
            // unchanged. Otherwise the cache gets the current timestamp and CountEvery to decide
            // whether its last count may be reused.
            IQuestPack pack = QuestPacks.Current;
            return raw == null || pack == null || pack is NoPack
                ? raw
                : cache.Get(raw, pack.Count, Stopwatch.GetTimestamp(), CountEvery);
        }

        /// <inheritdoc />
        public bool OpenDialog(string giverId)
        {
            // Opening and closing a dialog skip Ask's id checks: the giver id goes out as given,
            // and closing sends an empty id with arg 0.
            return Available && Send(QuestRequest.OpenDialog, giverId, 0);
        }

        /// <inheritdoc />
        public bool CloseDialog()
        {
            return Available && Send(QuestRequest.CloseDialog, "", 0);
        }

        /// <inheritdoc />
        public bool Accept(string questId)
        {
            // Quest actions go through Ask, which refuses them before anything is sent when the
            // source is unavailable or the id is empty or too long.
            return Ask(QuestRequest.Accept, questId, 0);
        }

        /// <inheritdoc />
        public bool Decline(string questId)
        {
            return Ask(QuestRequest.Decline, questId, 0);
        }

        /// <inheritdoc />
        public bool Abandon(string questId)
        {
            return Ask(QuestRequest.Abandon, questId, 0);
        }

        /// <inheritdoc />
        public bool TurnIn(string questId, int rewardChoice)
        {
            // The reward choice travels as the request's integer argument.
            return Ask(QuestRequest.TurnIn, questId, rewardChoice);
        }

        /// <inheritdoc />
        public bool Track(string questId, bool on)
        {
            // The on/off switch is encoded as arg 1 or 0.
            return Ask(QuestRequest.Track, questId, on ? 1 : 0);
        }

        /// <inheritdoc />
        public bool TestAdvance()
        {
            return Available && Send(QuestRequest.TestAdvance, "", 0);
        }

        /// <summary>
        /// Reports a kill to the server as a quest frame. Never throws: a failure is logged and answered false.
        /// </summary>
        internal bool ReportKill(KillReport report)
        {
            try
            {
                // && short-circuits, so a null report or an unavailable source returns false
                // without building a frame. The frame is written synchronously inside SendFrame,
                // so a throw from QuestFrames.WriteKill lands in this catch.
                return Available && report != null
                    && SendFrame(new FrameWriter(writer => QuestFrames.WriteKill(writer, report)));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("quests: a kill report could not be sent (non-fatal). Reason: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a treasure request to the server as a quest frame, answered by the <see cref="ServerFrameStatus.Treasure"/>
        /// note the server sends back. Never throws: a failure is logged and answered false.
        /// </summary>
        internal bool SendTreasure(TreasureRequest request)
        {
            try
            {
                return Available && request != null
                    && SendFrame(new FrameWriter(writer => TreasureFrames.WriteRequest(writer, request)));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("quests: a treasure request could not be sent (non-fatal). Reason: " + e.Message);
                return false;
            }
        }

        /// <inheritdoc />
        public bool Acquire()
        {
            // Nothing is held on this source: acquiring only reports availability, Release does
            // nothing and HeldBy stays null.
            return Available;
        }

        /// <inheritdoc />
        public void Release()
        {
        }

        /// <inheritdoc />
        public string HeldBy { get { return null; } }

        /// <inheritdoc />
        public bool SourceJournalKeyPressed()
        {
            // This source has no journal key of its own, so the key is never reported pressed and
            // has no text.
            return false;
        }

        /// <inheritdoc />
        public string SourceJournalKeyText()
        {
            return null;
        }

        /// <inheritdoc />
        public event Action Changed;

        /// <inheritdoc />
        public event Action<string> DialogChanged;

        /// <inheritdoc />
        public event Action JournalRequested;

        /// <summary>
        /// Called every frame on the game thread: asks the server until it has heard, then keeps what it has heard
        /// current. Nothing happens before a world loads; after the world unloads the state is dropped.
        /// </summary>
        public void Tick()
        {
            // Without a ZNet there is no world, so state kept from a previous world is dropped. A
            // missing local player alone keeps the state and only pauses asking.
            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                if (ZNet.instance == null && _inWorld)
                {
                    Reset();
                }
                return;
            }
            // Marking the source as in a world here lets Problem move past "not in a world" before
            // any answer arrives.
            _inWorld = true;
            float now = Time.unscaledTime;
            // _nextAsk is 0 after Reset, so the first Tick in a world sends Hello at once.
            if (now < _nextAsk) { return; }
            if (!_answered)
            {
                // _asks is counted before the wait is picked. Asks 1 to 6 wait 5 s each, so Hellos
                // go out at 0, 5, 10, 15, 20 and 25 s. The 7th, sent at 30 s, sets a 60 s wait, so
                // the 8th goes out at 90 s.
                _asks++;
                _nextAsk = now + (_asks <= FastAsks ? AskEvery : AskEverySlow);
                Send(QuestRequest.Hello, "", 0);
                return;
            }
            // Once the server has answered, the schedule is a fixed 10 s. An answer of no quests
            // sends nothing further, so only a later frame through OnMessage or a Reset changes
            // the state.
            _nextAsk = now + RefreshEvery;
            if (_available)
            {
                Send(QuestRequest.Refresh, "", 0);
            }
        }

        /// <summary>Drops every state the server sent and forgets what was said about it: called on the world changing.</summary>
        public void Reset()
        {
            // Read before the fields are cleared, so DialogChanged(null) goes out only when a
            // dialog was actually open.
            bool hadDialog = _dialog != null;
            _answered = false;
            _available = false;
            _inWorld = false;
            _journal = null;
            _dialog = null;
            _nextAsk = 0f;
            _asks = 0;
            _channel.Reset();
            // GiverClient's marks are dropped together with the rest of the server's state.
            _spoken.Clear();
            GiverClient.Clear();
            if (hadDialog)
            {
                Raise(delegate { DialogChanged?.Invoke(null); });
            }
        }

        /// <inheritdoc />
        public string Describe()
        {
            return !Available
                ? "not serving: " + Problem
                : "serving, journal " + (_journal == null ? "not arrived" : _journal.Length + " characters")
                  + ", dialog " + (_dialog == null ? "closed" : "open");
        }

        private bool Ask(QuestRequest kind, string questId, int arg)
        {
            // An id must be 1 to 240 characters long. A null, empty or longer id returns false
            // with nothing sent.
            return Available && !string.IsNullOrEmpty(questId) && questId.Length <= 240
                && Send(kind, questId, arg);
        }

        /// <summary>
        /// Sends one request: handled in place when this process is the server, written as a quest frame to the
        /// server otherwise.
        /// </summary>
        private bool Send(QuestRequest kind, string id, int arg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    return false;
                }
                // When this process is the server, the request is handled directly and no frame is
                // built. A null id becomes empty on this path, and true means only that the
                // request was handed over.
                if (net.IsServer())
                {
                    QuestServer.HandleLocal(kind, id ?? "", arg);
                    return true;
                }
                // Exceptions from ZNet or from the frame writer end up in this catch, so callers
                // only ever see false.
                return SendFrame(new FrameWriter(writer => QuestFrames.WriteRequest(writer, kind, id, arg)));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("quests: a quest request could not be sent (non-fatal). Reason: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes one frame into a package and hands it to the server: in place when this process is the server, through
        /// the server peer's RPC otherwise (false when that peer is not ready).
        /// </summary>
        private bool SendFrame(FrameWriter frame)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }
            ZPackage package = new ZPackage();
            // The frame writes straight into a fresh package through the ZPackageWire adapter.
            frame(new ZPackageWire(package));
            // On the server the package is rewound with SetPos(0) after writing. Without that, the
            // local handler would read from where writing stopped instead of from the frame's
            // start.
            if (net.IsServer())
            {
                package.SetPos(0);
                QuestServer.HandleLocalFrame(package);
                return true;
            }
            ZNetPeer peer = net.GetServerPeer();
            // A peer that is missing, has no RPC or is not ready yet gets nothing. The frame is
            // not kept, so the false returned to the caller is the only trace.
            if (peer == null || peer.m_rpc == null || !peer.IsReady())
            {
                return false;
            }
            peer.m_rpc.Invoke("QuestMod_C2S", package);
            return true;
        }

        private static void Tell(string text)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p != null && !string.IsNullOrEmpty(text))
                {
                    p.Message(MessageHud.MessageType.TopLeft, QText.L(text));
                }
            }
            catch (Exception)
            {
                // A line that cannot be shown is swallowed: the rest of the answer is in hand.
            }
        }

        /// <summary>Reads one quest frame the server sent and acts on it. Never throws.</summary>
        public void OnMessage(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (pkg == null)
                {
                    return;
                }
                // The current pack goes to the channel with each frame, so the result already
                // reflects it, and its Status picks the branch below.
                ClientResult result = _channel.Handle(QuestPacks.Current, new ZPackageWire(pkg));
                switch (result.Status)
                {
                    case ServerFrameStatus.State:
                        OnState(result.Available, result.Journal, result.Dialog);
                        break;
                    case ServerFrameStatus.Marks:
                        GiverClient.Apply(result.Marks);
                        break;
                    // Take and Grants are handled the same way: each line the pack produced is
                    // shown on the HUD, and each reply frame goes back to the server. A reply that
                    // cannot be sent is not retried here.
                    case ServerFrameStatus.Take:
                    case ServerFrameStatus.Grants:
                        foreach (string said in result.Said) { Tell(said); }
                        foreach (FrameWriter reply in result.Replies) { SendFrame(reply); }
                        if (result.Why.Length > 0)
                        {
                            Plugin.Log?.LogWarning("quests: the pack failed on what the server sent (non-fatal). Reason: " + result.Why);
                        }
                        // HashSet.Add returns false for a key already present, so this note and
                        // the protocol warning are each written at most once per world.
                        if (result.NotApplied > 0 && _spoken.Add("grants"))
                        {
                            Plugin.Log?.LogInfo("quests: "
                                + result.NotApplied + " reward(s) could not be applied yet; the server will send them again (logged once).");
                        }
                        break;
                    case ServerFrameStatus.Treasure:
                        TreasureClient.OnNote(result.Treasure);
                        break;
                    case ServerFrameStatus.WrongProtocol:
                        if (_spoken.Add("protocol"))
                        {
                            Plugin.Log?.LogWarning("quests: the server's quest frame speaks protocol " + result.FoundProtocol
                                + ", this client speaks " + 2 + "; it was dropped (logged once).");
                        }
                        break;
                    // Any other status changes nothing stored, so the journal and dialog from the
                    // last State frame stay in use.
                    default:
                        Plugin.Log?.LogWarning("quests: the server's quest message could not be read (non-fatal, the last state stands). Reason: " + result.Why);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("quests: the server's quest answer could not be read (non-fatal, the last one stands). Reason: " + e.Message);
            }
        }

        /// <summary>Applies one server answer, telling anything holding a window over the source, and telling the dialog's holders when the dialog opened or closed.</summary>
        internal void OnState(bool available, string journal, string dialog)
        {
            // Both earlier values are captured before they are overwritten: hadDialog decides
            // whether DialogChanged fires, and seenAvailable decides whether a transition is
            // logged.
            bool hadDialog = _dialog != null;
            bool seenAvailable = _available;
            _inWorld = true;
            _answered = true;
            _available = available;
            // An unavailable answer drops journal and dialog whatever was sent, and an empty
            // string is stored as null. Ready therefore stays false until a non-empty journal
            // arrives.
            _journal = available && !string.IsNullOrEmpty(journal) ? journal : null;
            _dialog = available && !string.IsNullOrEmpty(dialog) ? dialog : null;
            if (available && !seenAvailable)
            {
                Plugin.Log?.LogInfo("quests: the server has quests; the quest windows are on.");
            }
            if (!available && seenAvailable)
            {
                Plugin.Log?.LogInfo("quests: the server has no quests any more.");
            }
            // Changed fires on every answer, even one identical to the last.
            Raise(delegate { Changed?.Invoke(); });
            // DialogChanged fires only when the dialog opens or closes. Going from null to text
            // raises "open", going from text to null raises null, and new text in an already open
            // dialog raises only Changed.
            if (hadDialog != (_dialog != null))
            {
                Raise(delegate { DialogChanged?.Invoke(_dialog != null ? "open" : null); });
            }
        }

        /// <summary>One handler's trouble is not another's, and none of them is the world's: a failure in one is non-fatal for this answer.</summary>
        private static void Raise(Action raise)
        {
            // Each event goes through its own Raise, so a throw from a Changed handler still lets
            // DialogChanged go out afterwards.
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("quests: a handler of the server's quest answer failed (non-fatal). Reason: " + e.Message);
            }
        }
    }
}
