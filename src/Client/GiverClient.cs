/*
 * Holds the client's copy of the server's giver marks: a kind byte per giver id, and a lookup from
 * a ZDO's user and id pair to a giver id. Apply replaces both when the server's list has a new
 * signature, and Clear forgets them on a session change. Both bump Revision when something
 * changes, so hover text can tell when to redraw. Readers go through KindOf, which returns the
 * server's kind except that a ready kind 2 becomes 3 when MarkRefine lowers it. MarkOf, HasWork
 * and Talk all read that value.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Client
{
    /// <summary>
    /// The players' half of the giver marks: what the server said about each giver,
    /// and the one thing a player can do at a marked giver.
    ///
    /// The state is the server's; the client only lowers a Ready it can show is
    /// still pending (see `MarkRefine`). Never decides.
    /// </summary>
    internal static class GiverClient
    {
        // Giver id -> the mark the SERVER computed for it.
        private static Dictionary<string, byte> _kinds =
            new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        // (ZDO userId, ZDO id) -> giver id: the part of a mark that rides on a ZDO.
        private static readonly Dictionary<ZKey, string> ByZdo = new Dictionary<ZKey, string>();

        /// <summary>
        /// Signature of the last list adopted; Apply compares new lists against it to skip
        /// identical ones.
        /// </summary>
        private static string _signature = Server.MarkTable.EmptySignature;
        /// <summary>
        /// Number of entries with kind 2 in the last list. RefinedRevision asks MarkRefine only
        /// when this is above zero. Example: at Revision 5, RefinedRevision is 10, or 11 when a
        /// ready mark is lowered, so a value keyed on it changes when the lowering flips even
        /// without new server words.
        /// </summary>
        private static int _readyCount;

        /// <summary>Changed on every apply that changes something AND on a clear
        /// that forgets something: a hover line keyed off this is never stale across
        /// a character switch or a reconnect. It counts the SERVER's words;
        /// `RefinedRevision` also tells whether the local journal lowers a Ready.</summary>
        internal static int Revision { get; private set; }

        /// <summary>The server's revision, doubled, plus one when there is a Ready
        /// mark and the local journal walk lowers it.</summary>
        internal static int RefinedRevision => Revision * 2 + (_readyCount > 0 && MarkRefine.LowersReady() ? 1 : 0);

        /// <summary>How many givers the server marked.</summary>
        internal static int Count => _kinds.Count;

        /// <summary>Adopts the server's giver marks. Returns true only when they
        /// changed (same signature -> nothing). Tolerates null / an empty list.</summary>
        internal static bool Apply(List<Server.MarkEntry> entries)
        {
            // A null list is treated as an empty one before its signature is taken.
            entries = entries ?? new List<Server.MarkEntry>();
            string sig = Server.MarkTable.SignatureOf(entries);
            // Same signature: nothing is replaced, Revision stays, and the caller gets false.
            if (string.Equals(sig, _signature, StringComparison.Ordinal)) return false;
            _signature = sig;

            // The kinds map is built new and then swapped in, while ByZdo is cleared and refilled
            // in place. For a repeated id, the last entry's kind wins.
            var kinds = new Dictionary<string, byte>(entries.Count, StringComparer.OrdinalIgnoreCase);
            ByZdo.Clear();
            int ready = 0;
            foreach (var e in entries)
            {
                kinds[e.Id] = e.Kind;
                if (e.Kind == 2) ready++; // ready
                // Only entries tied to a ZDO are entered in ByZdo.
                if (e.HasZdo) ByZdo[new ZKey(e.ZdoUser, e.ZdoId)] = e.Id;
            }
            _kinds = kinds;
            _readyCount = ready;
            Revision++;
            return true;
        }

        /// <summary>Drops every mark (login / disconnect / character switch): the
        /// server's words about givers do not survive the server they were said on.
        /// Counts as a change only when there was something to forget.</summary>
        internal static void Clear()
        {
            // Nothing to forget: only the signature is reset. Revision stays and MarkRefine's memo
            // is left as it is.
            if (_kinds.Count == 0 && ByZdo.Count == 0) { _signature = Server.MarkTable.EmptySignature; return; }
            _kinds = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            ByZdo.Clear();
            _signature = Server.MarkTable.EmptySignature;
            _readyCount = 0;
            // The journal memo is dropped together with the marks, so no verdict carries over into
            // the next session.
            MarkRefine.Clear();
            Revision++;
        }

        /// <summary>The kind the server said — 0 for anything it did not mark.</summary>
        internal static byte ServerKindOf(string giverId)
        {
            // A null or unmarked id reads as kind 0.
            if (giverId == null) return 0;
            byte k;
            return _kinds.TryGetValue(giverId, out k) ? k : (byte)0;
        }

        /// <summary>
        /// The kind this player should READ: the server's, except that a Ready the
        /// client's journal says is still pending is lowered — the one change a
        /// hint may make.
        /// </summary>
        internal static byte KindOf(string giverId)
        {
            // Only kind 2 can be changed here, to 3; every other kind passes through as the server
            // sent it.
            byte k = ServerKindOf(giverId);
            return k == 2 && MarkRefine.LowersReady()
                ? (byte)3 : k;
        }

        internal static int MarkOf(string giverId) { return Server.GiverKind.Mark(KindOf(giverId)); }

        /// <summary>Whether there is anything actionable at this giver.</summary>
        internal static bool HasWork(string giverId) { return Server.GiverKind.HasWork(KindOf(giverId)); }

        /// <summary>
        /// The one place the use key talks at a giver: when the windows are ready
        /// and the giver has work, sends the request and returns its result;
        /// otherwise returns FALSE so the key answers normally -- a player is never
        /// left with a dead key.
        /// </summary>
        internal static bool Talk(string giverId, bool windowsReady, Func<string, bool> send)
        {
            // Nothing is sent when the windows are not ready, when the id is empty or longer than
            // 240 characters, or when the giver has no work. Each false leaves the key to the
            // game.
            if (!windowsReady || string.IsNullOrEmpty(giverId) || giverId.Length > 240) return false;
            if (!HasWork(giverId)) return false;
            // The result is send's own, so a false from send also lets the game handle the key.
            return send(giverId);
        }

        /// <summary>The giver id the server marked on this ZDO, or null.</summary>
        internal static string IdOfZdo(long user, uint id)
        {
            string s;
            return ByZdo.TryGetValue(new ZKey(user, id), out s) ? s : null;
        }

        /// <summary>A ZDO key without allocating a tuple per lookup.</summary>
        private readonly struct ZKey : IEquatable<ZKey>
        {
            private readonly long _user;
            private readonly uint _id;
            internal ZKey(long user, uint id) { _user = user; _id = id; }
            /// <summary>
            /// Two keys are equal only when both the user and the id match.
            /// </summary>
            public bool Equals(ZKey other) => _user == other._user && _id == other._id;
            public override bool Equals(object obj) => obj is ZKey && Equals((ZKey)obj);
            /// <summary>
            /// The hash mixes the low and high halves of the user value with the id.
            /// </summary>
            public override int GetHashCode() => unchecked((int)_user * 397) ^ (int)(_user >> 32) * 31 ^ (int)_id;
        }
    }
}
