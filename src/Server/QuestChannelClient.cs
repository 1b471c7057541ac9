/*
 * Decodes frames from the server into a ClientResult after checking the protocol byte. State, mark
 * and treasure frames are copied into the result; take and grant frames are handed to the pack and
 * produce reply frames. The answer to each take is remembered by its token, for the 16 most
 * recently answered tokens, so a resent take gets the same reply without asking the pack again.
 * Any exception leaves the result Unreadable with no replies, and Reset drops the remembered
 * answers between worlds.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// What comes back from handling one server frame: the frames that
    /// answer it, what the trader said, and what the UI changed.
    ///
    /// The decision is data rather than a reaction so that the whole
    /// client half of a conversation runs in a test that has no game:
    /// the trade gets an answer, and the grant is applied and
    /// acknowledged.
    /// </summary>
    internal sealed class ClientResult
    {
        public ServerFrameStatus Status;
        public byte FoundProtocol;
        /// <summary>
        /// Frames to send back to the server: a Taken answer for a take, an Ack for applied grants.
        /// </summary>
        public readonly List<FrameWriter> Replies = new List<FrameWriter>();
        /// <summary>
        /// Only a refusal's non-empty reason is added here, and only when the take is first
        /// answered.
        /// </summary>
        public readonly List<string> Said = new List<string>();
        public bool Available;
        public string Journal;
        public string Dialog;
        // The pack's departures from its own read, for the entry point's counter and
        // log, since the pack is given the engine and not a place to record in.
        public int Applied;
        public int NotApplied;
        /// <summary>
        /// Holds the last exception message from reading, the pack's take decision, or a grant;
        /// empty otherwise.
        /// </summary>
        public string Why = "";
        public List<MarkEntry> Marks;
        public QuestMod.Quests.Treasure.TreasureNote Treasure;
    }

    /// <summary>
    /// The client half of the conversation: it tells the pack and sees
    /// the answer, once, however often the frame arrives.
    /// </summary>
    internal sealed class QuestChannelClient
    {
        /// <summary>
        /// Keyed by the server's token with ordinal comparison; only the last 16 answered tokens
        /// are kept.
        /// </summary>
        private readonly Dictionary<string, Answer> _answers =
            new Dictionary<string, Answer>(StringComparer.Ordinal);

        private sealed class Answer
        {
            public bool Ok;
            public string Reason;
        }

        /// <summary>
        /// Tokens in the order they were first answered, so the oldest is the one evicted.
        /// </summary>
        private readonly Queue<string> _order = new Queue<string>();

        private const int RememberTokens = 16;

        /// <summary>
        /// Handle a frame from the stream. Never throws, since an
        /// exception from a packet callback is this mod's bug; a frame
        /// that will not read is reported as such, and the next state
        /// frame puts the player right.
        /// </summary>
        public ClientResult Handle(IQuestPack pack, IFrameReader r)
        {
            var result = new ClientResult();
            try {
                byte protocol = r.ReadByte();
                if (protocol != QuestRules.Protocol) {
                    result.Status = ServerFrameStatus.WrongProtocol;
                    result.FoundProtocol = protocol;
                    return result;
                }
                var kind = (ServerFrame)r.ReadByte();
                switch (kind) {
                case ServerFrame.State:
                    result.Status = ServerFrameStatus.State;
                    result.Available = r.ReadBool();
                    result.Journal = r.ReadString();
                    result.Dialog = r.ReadString();
                    break;
                case ServerFrame.Take: {
                    int version;
                    if (!Protocol.Accept(r, out version)) {
                        throw new ProtocolException(
                            "the engine's message is version " + version);
                    }
                    var take = Protocol.ReadTake(r);
                    result.Status = ServerFrameStatus.Take;
                    // A null pack is replaced before the decision is made, so HandleTake and
                    // HandleGrants always have a pack to call.
                    HandleTake(pack ?? NoPack.Instance, take, result);
                    break;
                }
                case ServerFrame.Grants: {
                    int version;
                    if (!Protocol.Accept(r, out version)) {
                        throw new ProtocolException(
                            "the engine's message is version " + version);
                    }
                    var grants = Protocol.ReadGrants(r);
                    result.Status = ServerFrameStatus.Grants;
                    HandleGrants(pack ?? NoPack.Instance, grants, result);
                    break;
                }
                case ServerFrame.Marks:
                    result.Status = ServerFrameStatus.Marks;
                    result.Marks = QuestFrames.ReadMarks(r);
                    break;
                case ServerFrame.Treasure:
                    result.Status = ServerFrameStatus.Treasure;
                    result.Treasure = QuestMod.Quests.Treasure.TreasureFrames.ReadNote(r);
                    break;
                default:
                    // A kind this build does not know is reported as unreadable
                    // rather than mis-parsed as one it understands.
                    throw new ProtocolException("unknown frame kind " + ((int)kind));
                }
            }
            catch (Exception e) {
                result.Status = ServerFrameStatus.Unreadable;
                result.Why = e.Message;
                // Cleared so a frame that fails to read sends nothing back, even if a reply had
                // already been added.
                result.Replies.Clear();
                return result;
            }
            return result;
        }

        // A take's buttons are decided once. The server resends the take
        // until a decision reaches it, so the question frame can arrive
        // more than once; asking the pack again would repeat its speech
        // and, for a buyer, its spending. The answer is therefore kept,
        // keyed by the token the server chose, and given again without
        // being asked.
        private void HandleTake(IQuestPack pack, TakeRequest take, ClientResult result)
        {
            // A null token is treated as an empty one, so all takes without a token share one
            // remembered answer.
            string token = take.Token ?? "";
            if (!_answers.TryGetValue(token, out Answer given)) {
                bool ok; string reason;
                try {
                    // An empty MayGive list is passed to the pack as null.
                    ok = pack.TryTake(take.Takes,
                        take.MayGive.Count > 0 ? take.MayGive : null,
                        out reason);
                }
                catch (Exception e) {
                    // A throwing pack counts as a refusal with an empty reason, so nothing is said
                    // and the server still gets an answer.
                    ok = false;
                    reason = "";
                    result.Why = e.Message;
                }
                // The same 4000-character bound as QuestRules.MaxReasonChars, applied before the
                // answer is remembered and sent.
                if (reason != null && reason.Length > 4000) {
                    reason = reason.Substring(0, 4000);
                }
                // An accepted answer always carries an empty reason, whatever the pack returned.
                given = new Answer { Ok = ok, Reason = ok ? "" : (reason ?? "") };
                Remember(token, given);
                if (!ok && given.Reason.Length > 0) result.Said.Add(given.Reason);
            }
            // The reply is added for a first answer and for a remembered one alike, so each copy
            // of the take is answered.
            result.Replies.Add(new FrameWriter(w =>
                QuestFrames.WriteTaken(w, token, given.Ok, given.Reason)));
        }

        private void Remember(string token, Answer answer)
        {
            // Called only for a token not already held; when a 17th token is remembered, the first
            // is dequeued and its answer removed. A take whose token was evicted is put to the
            // pack again.
            _answers[token] = answer;
            _order.Enqueue(token);
            while (_order.Count > RememberTokens) {
                _answers.Remove(_order.Dequeue());
            }
        }

        private static void HandleGrants(IQuestPack pack, List<Grant> grants,
            ClientResult result)
        {
            var applied = new List<string>();
            foreach (var grant in grants) {
                bool ok;
                try {
                    // The pack's reason is not used; only success decides whether the grant is
                    // acknowledged.
                    ok = pack.Apply(grant, out string reason);
                }
                catch (Exception e) {
                    ok = false;
                    result.Why = e.Message;
                }
                // Only grants that were applied are acknowledged; the rest
                // are counted so the loss is logged rather than silent.
                if (ok && !string.IsNullOrEmpty(grant.Id)) applied.Add(grant.Id);
                else result.NotApplied++;
            }
            result.Applied = applied.Count;
            // No Ack frame goes out when nothing was applied, and the server keeps resending the
            // grants.
            if (applied.Count > 0) {
                result.Replies.Add(new FrameWriter(w =>
                    QuestFrames.WriteAck(w, applied)));
            }
        }

        /// <summary>Leave a world: nothing held from the last one counts.</summary>
        public void Reset()
        {
            // Both stores are cleared together so the queue never names a token the dictionary
            // lacks.
            _answers.Clear();
            _order.Clear();
        }
    }
}
