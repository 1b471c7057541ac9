/*
 * Holds the wire constants (the protocol byte, channel names and length bounds), the keys player
 * records are stored under, and the checks between a decoded request and the quest book. Apply,
 * Taken and Ack each turn away a null book or empty player, then drop oversized or empty input
 * before the book is asked. RequestBudget counts each player's requests in a sliding time window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// Whether one player's part of the conversation has anywhere to go.
    ///
    /// Kept apart from the Unity entry point so that the rules still run
    /// after the game has closed: a request that arrives then is given a
    /// definite answer here rather than falling into a half-disposed UI.
    /// </summary>
    internal static class QuestRules
    {
        /// <summary>The first byte of every frame. A receiver that does
        /// not speak the number reports the one it found instead of
        /// guessing at the rest.</summary>
        public const byte Protocol = 2;

        /// <summary>The channel carrying player requests to the server.</summary>
        public const string ClientToServer = "QuestMod_C2S";

        /// <summary>The channel carrying server frames to one player.</summary>
        public const string ServerToClient = "QuestMod_S2C";

        /// <summary>The answer with none to give: the player is alone in
        /// a world with no server, so the campaign is single-player.</summary>
        public const string LocalPlayer = "local";

        /// <summary>A bound on anything a request may name. Quest and
        /// dialog ids are author-side constants, so a request carrying
        /// something longer is not one: it is refused before it is
        /// looked up.</summary>
        public const int MaxIdLength = 240;

        /// <summary>Bounds on the client's answer before it reaches the
        /// book: a reason is something the pack just said, so anything
        /// larger is not one.</summary>
        public const int MaxReasonChars = 4000;

        /// <summary>A question's token is a counter in decimal, nowhere near this.</summary>
        public const int MaxTokenLength = 128;
        /// <summary>
        /// Characters allowed in a journal or dialog document.
        /// </summary>
        public const int MaxDocumentChars = 400000;

        /// <summary>The key a character's record is kept against.
        ///
        /// Accounts can be handed between people, so a record kept
        /// against a platform id alone would follow its account to the
        /// next person who plays one of its characters. The character
        /// id separates records by character rather than by account.
        ///
        /// Null while there is no platform identity or no character to
        /// key on.</summary>
        public static string CharacterKeyOf(string platformId, long characterId)
        {
            // For platform " abc " and character 42 the key is "p:abc:42"; character 0, or a
            // platform id that yields no player key, gives null.
            string peer = PlayerKeyOf(platformId);
            if (peer == null || characterId == 0) return null;
            return peer + ":" + characterId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The key a player's record is held under: the
        /// platform id the account is known by, when it has one and
        /// it is no longer than a token may be.</summary>
        public static string PlayerKeyOf(string platformId)
        {
            // Whitespace-only ids give no key.
            if (string.IsNullOrWhiteSpace(platformId)) return null;
            string id = platformId.Trim();
            // The length is checked after trimming: a 129-character id gives null, while 128
            // characters are accepted.
            if (id.Length > MaxTokenLength) return null;
            return "p:" + id;
        }

        /// <summary>The character a message is from, named only when the transport has
        /// vouched for it: the peer is known, owns the object, and the character has
        /// an id. Otherwise 0.</summary>
        public static long CharacterIdFrom(long peerUid, long zdoOwner, long playerId)
        {
            // With peer 5, owner 5 and player 9 the result is 9; an owner of 6, or a zero peer or
            // player, gives 0.
            if (peerUid == 0 || zdoOwner != peerUid || playerId == 0) return 0;
            return playerId;
        }

        /// <summary>
        /// Work out the key a player's record is kept under: by account,
        /// or by character when records are kept per character. Without a
        /// platform id there is no key; with one but no character yet, the
        /// key is not ready.</summary>
        public static KeyResult Resolve(string platformId, long characterId,
            bool perCharacter)
        {
            // Three outcomes: no usable platform id gives NoPlatform; per-account keying gives
            // "p:<id>" at once; per-character keying gives "p:<id>:<character>", or NotReady while
            // the character id is 0.
            string peer = PlayerKeyOf(platformId);
            if (peer == null) return new KeyResult { Status = KeyStatus.NoPlatform };
            if (!perCharacter) return new KeyResult { Status = KeyStatus.Ready, Key = peer };
            string key = CharacterKeyOf(platformId, characterId);
            if (key != null) return new KeyResult { Status = KeyStatus.Ready, Key = key };
            return new KeyResult { Status = KeyStatus.NotReady };
        }

        /// <summary>Apply one request from a client.
        ///
        /// Quest and dialog ids are author-side constants, so anything
        /// longer than a string the author could have typed is not a
        /// request and is dropped before the book is asked about it.
        ///
        /// True means the request named something this trader knows
        /// about, which is how Handled and Ignored are told apart in
        /// the log.</summary>
        public static bool Apply(IQuestBook book, string player,
            QuestRequest kind, string id, int arg)
        {
            if (book == null || string.IsNullOrEmpty(player)) return false;
            // A null id passes this check and reaches the book as it is.
            if (id != null && id.Length > MaxIdLength) return false;
            switch (kind) {
            case QuestRequest.Hello:
                // Nothing to do that the reply frame does not: a rejoin is
                // told where the player stands, naming nothing is asked,
                // and a dialog still open from a crash is closed rather
                // than left underneath a window that has just come back.
                book.CloseDialog(player);
                return true;
            case QuestRequest.Refresh:
                // Naming nothing and asking for nothing: the reply frame is
                // the whole of the answer.
                return true;
            case QuestRequest.OpenDialog:
                return book.OpenDialog(player, id);
            case QuestRequest.CloseDialog:
                return book.CloseDialog(player);
            case QuestRequest.Accept:
                return book.Accept(player, id);
            case QuestRequest.Decline:
                return book.Decline(player, id);
            case QuestRequest.Abandon:
                return book.Abandon(player, id);
            case QuestRequest.TurnIn:
                return book.TurnIn(player, id, arg);
            case QuestRequest.Track:
                // Any nonzero argument turns tracking on; zero turns it off.
                return book.Track(player, id, arg != 0);
            case QuestRequest.TestAdvance:
                // The engine's one advancement source: the counting demo
                // has nothing happening to advance it otherwise. A book
                // that is not a TestQuestBook ignores it.
                if (book is TestQuestBook tb) return tb.Advance(player);
                return false;
            default:
                return false;
            }
        }

        /// <summary>
        /// A client's answer to a take.
        ///
        /// True means the answer named a token and was given to the book,
        /// which knows whether that still matters; an answer naming
        /// nothing, or a token too long to be one this server chose, is
        /// dropped before the book is asked.
        /// </summary>
        public static bool Taken(IQuestBook book, string player,
            string token, bool ok, string reason)
        {
            if (book == null || string.IsNullOrEmpty(player)) return false;
            // The token is the only field that can refuse the answer; ok and reason are passed on
            // as given.
            if (string.IsNullOrEmpty(token) || token.Length > MaxTokenLength) return false;
            if (reason == null) reason = "";
            // Truncated rather than refused: a 5000-character reason reaches the book as its first
            // 4000.
            if (reason.Length > MaxReasonChars)
                reason = reason.Substring(0, MaxReasonChars);
            return book.Taken(player, token, ok, reason);
        }

        /// <summary>Forget grants a client has applied, so the list does
        /// not grow without bound. Identifiers rather than a single
        /// high-water number, because grants can be applied in any order.
        /// Empty or oversized identifiers are dropped here: a client's
        /// claim is bounded where it enters. Answered with what the book
        /// reports.</summary>
        public static int Ack(IQuestBook book, string player, System.Collections.Generic.IList<string> ids)
        {
            if (book == null || string.IsNullOrEmpty(player)) return 0;
            if (ids == null || ids.Count == 0) return 0;
            var kept = new System.Collections.Generic.List<string>(ids.Count);
            foreach (var id in ids) {
                // Empty ids and ids over 240 characters are dropped one by one, so the rest of the
                // list still counts.
                if (!string.IsNullOrEmpty(id) && id.Length <= MaxIdLength) {
                    kept.Add(id);
                }
            }
            // If every id was dropped the book is not asked and the answer is 0.
            return kept.Count > 0 ? book.Ack(player, kept) : 0;
        }
    }

    /// <summary>
    /// How many requests one player may send in a stretch of time.
    ///
    /// A crafted client could otherwise flood the server through this
    /// channel. The window and the maximum are given by the caller.
    /// </summary>
    internal sealed class RequestBudget
    {
        private readonly int _max;
        private readonly double _window;
        private readonly Func<double> _now;

        /// <summary>
        /// Per player, the times of allowed requests in the order they were recorded; only allowed
        /// requests are recorded.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string,
            System.Collections.Generic.Queue<double>> _sent =
            new System.Collections.Generic.Dictionary<string,
                System.Collections.Generic.Queue<double>>(System.StringComparer.Ordinal);

        public RequestBudget(int max, double windowSeconds, Func<double> now)
        {
            _max = max;
            _window = windowSeconds;
            _now = now;
        }

        /// <summary>Record one request from a player and say whether
        /// this one is within the limit.
        ///
        /// An empty identity gets no budget, so one is the caller's bug;
        /// granting a shared bucket on an id every bug produces would
        /// quietly serve someone else's literal "unknown" caller too.
        /// </summary>
        public bool Allow(string player)
        {
            // An empty identity is always refused, and no queue is made for it.
            if (string.IsNullOrEmpty(player)) return false;
            if (!_sent.TryGetValue(player, out var times)) {
                _sent[player] = times = new System.Collections.Generic.Queue<double>();
            }
            double now = _now();
            // Entries at least one window old are dropped: with a window of 10 and times 0, 3 and
            // 9, a call at 10 drops 0 and keeps 3 and 9.
            while (times.Count > 0 && now - times.Peek() >= _window) {
                times.Dequeue();
            }
            // A refused request is not recorded, so refusals do not push the wait back; with a
            // maximum of 60, a 61st request inside the window is refused until the oldest entry
            // ages out.
            if (times.Count >= _max) return false;
            times.Enqueue(now);
            return true;
        }

        /// <summary>Forget one player, for when they leave.</summary>
        public void Forget(string player)
        {
            // Null is ignored; otherwise the player's next request starts with an empty window.
            if (player != null) _sent.Remove(player);
        }

        /// <summary>Forget everyone, for one world to the next.</summary>
        public void Clear()
        {
            _sent.Clear();
        }
    }
}
