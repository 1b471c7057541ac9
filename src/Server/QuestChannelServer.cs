/*
 * Turns one player's request frame into a result and the frames owed back. Handle checks the
 * player, the request budget, the frame size and the protocol byte, then dispatches on the request
 * kind to QuestRules or the frame readers. Except for Kill and Treasure, a handled request is
 * answered with a state frame followed by whatever Due finds owed. Three per-player stores are
 * kept in step: _known gates Due, _sent records what Due last pushed and when, and the budget
 * counts requests; Forget and Clear drop all three together. Resend timing follows the injected
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// What the server does with the messages its players send, and what
    /// it would send back.
    ///
    /// All of the logic runs without the game: the wire in and out, the
    /// rules, the engine behind them, and the bookkeeping that decides
    /// when a document or a taken answer or a grant has to go out again.
    /// The mod's entry point only hands bytes in and sends what comes
    /// back.
    /// </summary>
    internal sealed class QuestChannelServer
    {
        /// <summary>A frame any legitimate request fits inside with room.</summary>
        public const int MaxFrameBytes = 16 * 1024;
        /// <summary>One request's allowance.</summary>
        public const int MaxRequestBytes = 1024;
        /// <summary>A Kill frame's allowance. A kill with a name worth printing is longer
        /// than a control request, so it has its own bound rather than borrowing MaxRequestBytes.</summary>
        public const int MaxKillBytes = 4 * 1024;
        /// <summary>Most grants one frame may carry. Several quests ending at once are
        /// possible; a frame unbounded in its own messages is not a budget.</summary>
        public const int MaxGrantsPerFrame = 64;
        /// <summary>How long since anything was last sent before the same thing goes out
        /// again even though nothing changed.
        ///
        /// Lost frames are answered this way rather than by an acknowledgement on the
        /// same channel. A document that arrives twice costs nothing, because the
        /// client keeps what it already has.
        /// </summary>
        public const double ResendSeconds = 5.0;

        /// <summary>
        /// Per-player record of the last pushed take token and its time, the grant-id signature and
        /// its time, and the marks signature; Due compares against these to decide what to send
        /// again.
        /// </summary>
        private sealed class Sent
        {
            public string TakeToken;
            public double TakeAt;
            public string GrantIds;
            public double GrantsAt;
            public string MarksSig;
        }

        /// <summary>
        /// Keyed by player id with ordinal comparison; an entry is created by Due and removed by a
        /// Hello, Forget or Clear.
        /// </summary>
        private readonly Dictionary<string, Sent> _sent =
            new Dictionary<string, Sent>(StringComparer.Ordinal);

        /// <summary>
        /// Players this run has served at least once.
        ///
        /// Pushes go only to those. A known player is resent now and then,
        /// because a lost frame from the server has no answer to wait for,
        /// and resending is safe: the client keeps what it already has.
        /// Forgotten on quit.
        /// </summary>
        private readonly HashSet<string> _known =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// When false, Due never reads or sends giver marks, whatever the book offers.
        /// </summary>
        public bool SendMarks = true;
        private readonly RequestBudget _budget;
        private readonly Func<double> _now;
        /// <summary>Told of a document too large to send. The entry point points this at its
        /// log; the channel logs nothing itself, because it is given the engine and not a
        /// game to talk through.</summary>
        public Action<string> Warn;

        /// <summary>
        /// The defaults allow 60 requests per player in any 10-second window; the same clock drives
        /// both the budget and Due's resend timing.
        /// </summary>
        public QuestChannelServer(Func<double> now, int budgetMax = 60,
            double budgetWindowSeconds = 10.0)
        {
            // Checked before the budget is built, so the budget never receives a null clock.
            _now = now ?? throw new ArgumentNullException(nameof(now));
            _budget = new RequestBudget(budgetMax, budgetWindowSeconds, now);
        }

        /// <summary>
        /// Handle one frame from a player. Any rejection still returns the
        /// player's state frame, so a rejected offer visibly does not
        /// happen: the player clears their pending flag and the truth says
        /// so.
        /// </summary>
        public RequestResult Handle(IQuestBook book, string player, IFrameReader r,
            int size, bool counted = true)
        {
            var result = new RequestResult();
            // Refused before any budget is charged, and the player is not marked known.
            if (string.IsNullOrEmpty(player) || r == null) {
                result.Status = RequestStatus.NoPlayer;
                return result;
            }
            // A caller that has already charged the sender for this frame passes
            // counted false, and the frame bound stands in for the budget.
            // Everything else is counted here.
            if (counted && !_budget.Allow(player)) {
                result.Status = RequestStatus.OverBudget;
                return result;
            }
            // The outer bound applies to every kind; Taken and Ack have no tighter bound than
            // this, while Kill, Treasure and plain requests are checked again below against 4096,
            // 256 and 1024 bytes.
            if (size > MaxFrameBytes) {
                result.Status = RequestStatus.TooLarge;
                return result;
            }
            try {
                byte protocol = r.ReadByte();
                if (protocol != QuestRules.Protocol) {
                    result.Status = RequestStatus.WrongProtocol;
                    result.FoundProtocol = protocol;
                    return result;
                }
                // Any byte is cast; a value naming no known kind falls to the default branch,
                // where Apply answers false, so the frame is still Handled with Accepted false and
                // the usual state frame.
                var kind = (QuestRequest)r.ReadByte();
                result.Kind = kind;
                switch (kind) {
                case QuestRequest.Taken: {
                    int version;
                    if (!Protocol.Accept(r, out version)) {
                        throw new ProtocolException(
                            "the engine's message is version " + version);
                    }
                    string token; bool ok; string reason;
                    Protocol.ReadTaken(r, out token, out ok, out reason);
                    result.Accepted = QuestRules.Taken(book, player, token, ok, reason);
                    break;
                }
                case QuestRequest.Ack: {
                    int version;
                    if (!Protocol.Accept(r, out version)) {
                        throw new ProtocolException(
                            "the engine's message is version " + version);
                    }
                    List<string> ids = Protocol.ReadIds(r);
                    // Accepted only when the book reports at least one grant acknowledged; an ack
                    // whose ids are all filtered out counts as not accepted.
                    result.Accepted = QuestRules.Ack(book, player, ids) > 0;
                    break;
                }
                case QuestRequest.Kill:
                    // This bound is checked after the protocol and kind bytes have been read; a
                    // Kill of 5000 bytes passes the frame bound but stops here.
                    if (size > MaxKillBytes) {
                        result.Status = RequestStatus.TooLarge;
                        return result;
                    }
                    {
                        int version;
                        if (!Protocol.Accept(r, out version)) {
                            throw new ProtocolException(
                                "the engine's message is version " + version);
                        }
                        result.Kill = Protocol.ReadKill(r);
                        result.Accepted = true;
                        break;
                    }
                case QuestRequest.Treasure:
                    if (size > 256) {
                        result.Status = RequestStatus.TooLarge;
                        return result;
                    }
                    result.Treasure = QuestMod.Quests.Treasure.TreasureFrames.ReadRequest(r);
                    result.Accepted = true;
                    break;
                default: {
                    // A plain request carries one string id and one int argument; at 1025 bytes or
                    // more it is refused before either is read.
                    if (size > MaxRequestBytes) {
                        result.Status = RequestStatus.TooLarge;
                        return result;
                    }
                    string id = r.ReadString();
                    int arg = r.ReadInt();
                    result.Accepted = QuestRules.Apply(book, player, kind, id, arg);
                    break;
                }
                }
            }
            catch (Exception e) {
                // Any exception thrown while reading or applying ends up here, with its message
                // kept in Why; the player is not marked known and no frames are returned.
                result.Status = RequestStatus.Unreadable;
                result.Why = e.Message;
                return result;
            }
            // Only a handled frame marks the player known, which is what lets Due send them
            // anything.
            _known.Add(player);
            if (result.Kind == QuestRequest.Hello) {
                // Dropping the record makes Due treat every take, grant list and mark table as
                // never sent, so a rejoining player gets all of them again in this reply.
                _sent.Remove(player);
            }
            result.Status = RequestStatus.Handled;
            // Kill and Treasure are handed back to the caller with no frames attached.
            if (result.Kind == QuestRequest.Kill) return result;
            if (result.Kind == QuestRequest.Treasure) return result;
            // The state frame goes first, so the take, grant and mark frames follow it in the
            // list.
            result.Frames.Add(StateFrame(State(book, player)));
            result.Frames.AddRange(Due(book, player));
            return result;
        }

        /// <summary>Record a player as known before anything is sent to them. The
        /// entry point calls this the moment it has an answer frame to give, since
        /// the reply to a Hello goes out before its own Handle runs.</summary>
        public void MarkKnown(string player)
        {
            // Empty or null ids are ignored, so Due's gate can never open for them.
            if (!string.IsNullOrEmpty(player)) _known.Add(player);
        }

        // The two documents a state frame carries, gathered from a book.
        public StateDocs State(IQuestBook book, string player)
        {
            // With no book, Available is false and both documents become empty strings.
            return new StateDocs {
                Available = book != null,
                Journal = Document(book != null ? book.JournalJson(player) : null),
                Dialog = Document(book != null ? book.DialogJson(player) : null)
            };
        }

        public static FrameWriter StateFrame(StateDocs s)
        {
            return new FrameWriter(w =>
                QuestFrames.WriteState(w, s.Available, s.Journal, s.Dialog));
        }

        // A document past the cap is dropped rather than sent.
        private string Document(string json)
        {
            if (string.IsNullOrEmpty(json)) return "";
            // The cap is 400000 characters: a 400001-character journal is reported through Warn
            // and replaced by an empty string.
            if (json.Length <= 400000) return json;
            Warn?.Invoke(
                "a quest document of " + json.Length.ToString() +
                " characters was not sent (the cap is " + 400000.ToString() + ")");
            return "";
        }

        /// <summary>
        /// The frames one player is owed once, regardless of what asked:
        /// a take awaiting their answer, and grants not yet confirmed.
        /// State frames are sent unconditionally and never come through
        /// here, so one that no longer matches costs only an extra
        /// rebuild on the client.
        /// </summary>
        public List<FrameWriter> Due(IQuestBook book, string player)
        {
            var frames = new List<FrameWriter>();
            // Not yet known means not yet given a frame, which happens only to
            // serve a request; serving marks the player known first.
            if (book == null || string.IsNullOrEmpty(player) || !_known.Contains(player)) {
                return frames;
            }
            double now = _now();
            // The first call for a player creates an empty record, so every pending take or grant
            // compares as new.
            if (!_sent.TryGetValue(player, out Sent recent)) _sent[player] = recent = new Sent();
            var take = book.PendingTake(player);
            // Clearing the token means that if the same token is pending again later, it is sent
            // at once rather than waiting out the resend interval.
            if (take == null) {
                recent.TakeToken = null;
            }
            else if (take.Token != recent.TakeToken
                || now - recent.TakeAt >= ResendSeconds) {
                recent.TakeToken = take.Token;
                recent.TakeAt = now;
                // A resend rebuilds the frame from the request rather than
                // keeping the bytes, so the two cannot disagree about what
                // the buyer gets to say.
                frames.Add(new FrameWriter(w => QuestFrames.WriteTake(w, take)));
            }
            var grants = book.UnackedGrants(player);
            if (grants == null || grants.Count == 0) {
                // Cleared so a later grant list equal to the old one counts as new.
                recent.GrantIds = null;
            }
            else {
                // Only the first 64 go out; the rest wait until earlier ones are acknowledged and
                // drop off the book's list.
                if (grants.Count > MaxGrantsPerFrame) {
                    grants = grants.GetRange(0, MaxGrantsPerFrame);
                }
                var ids = new System.Text.StringBuilder();
                // The signature is the ids joined with trailing commas in list order, e.g. "a,b,";
                // the same ids in another order count as a change.
                foreach (var g in grants) ids.Append(g.Id).Append(',');
                string signature = ids.ToString();
                if (signature != recent.GrantIds
                    || now - recent.GrantsAt >= ResendSeconds) {
                    recent.GrantIds = signature;
                    recent.GrantsAt = now;
                    // Copied to a local so the frame writes the capped list captured here.
                    var send = grants;
                    frames.Add(new FrameWriter(w => QuestFrames.WriteGrants(w, send)));
                }
            }
            // Marks come only from a book that also implements IGiverMarkSource, and only while
            // SendMarks is on.
            var marks = SendMarks ? (book as IGiverMarkSource)?.MarksFor(player) : null;
            if (marks != null) {
                // Marks have no timed resend: they go out only when the signature changes. A
                // player with no record compares as EmptySignature, so an empty table is not
                // pushed to them.
                if (marks.Signature != (recent.MarksSig ?? MarkTable.EmptySignature)) {
                    recent.MarksSig = marks.Signature;
                    frames.Add(new FrameWriter(w => QuestFrames.WriteMarks(w, marks)));
                }
            }
            return frames;
        }

        /// <summary>A player left.</summary>
        public void Forget(string player)
        {
            // Null is ignored; otherwise the budget, sent record and known flag are all dropped,
            // so a returning player starts with a fresh allowance and must be served again before
            // Due sends anything.
            if (player == null) return;
            _budget.Forget(player);
            _sent.Remove(player);
            _known.Remove(player);
        }

        public void Clear()
        {
            // Empties all three per-player stores at once, for moving from one world to the next.
            _budget.Clear();
            _sent.Clear();
            _known.Clear();
        }
    }
}
