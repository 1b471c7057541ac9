/*
 * Holds the notice board's decisions as plain functions that callers feed with values: admin
 * checks, placing and removing bound givers in a QuestStore, judging boards that are loaded, the
 * build-menu toggle, prefab registration and reading the art bundle. Place and Remove return a
 * BoardAnswer that carries a key and fill-in words instead of finished text. A loaded board passes
 * through MakerOf and then Judge, together with IsBound's result. When it is admitted, Admit binds
 * it under DefaultGiverId. ReadBundle and LooksLikeBundle decide whether the embedded art is used
 * or the board stays plain boxes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>A board order's answer: a language-neutral key and the words it fills in.</summary>
    internal sealed class BoardAnswer
    {
        internal bool Ok;
        internal string Key = "";
        internal string[] Words = new string[0];

        internal static BoardAnswer Yes(string key, params string[] words)
        {
            // A null params array, such as an explicit null argument, becomes empty, so these
            // factories never leave Words null.
            return new BoardAnswer { Ok = true, Key = key, Words = words ?? new string[0] };
        }

        internal static BoardAnswer No(string key, params string[] words)
        {
            return new BoardAnswer { Ok = false, Key = key, Words = words ?? new string[0] };
        }
    }

    /// <summary>
    /// The notice board: a placed piece that gives quests. Only the server or a peer the server
    /// verified as an admin may place or remove one; a placed board's giver id is "noticeboard." +
    /// its ZDO id. The plugin supplies the inputs (caller, admin status, prefab, ZDO ids); the rules
    /// here decide.
    /// </summary>
    internal static class NoticeBoardRules
    {
        /// <summary>The piece's prefab name.</summary>
        internal const string PrefabName = "QuestMod_NoticeBoard";
        /// <summary>The embedded resource that holds the board's asset bundle.</summary>
        internal const string BundleResource = "QuestMod.Assets.questmod_noticeboard";
        /// <summary>The hammer icon's name inside the bundle.</summary>
        internal const string IconName = "icon_QuestMod_NoticeBoard";
        /// <summary>The icon's side in pixels.</summary>
        internal const int IconPx = 64;

        /// <summary>The piece's role on the giver page: a board.</summary>
        internal const string DefaultRole = "Board";
        /// <summary>The id head for a placed board: "noticeboard." + the ZDO id.</summary>
        internal const string DefaultIdHead = "noticeboard.";
        internal const string DefaultName = "Notice board";
        internal const string NameKey = "qst_board_name";
        internal const string DescKey = "qst_board_desc";
        internal const float PlaceAhead = 2.5f;

        internal const string AskRpc = "QuestMod_BoardAsk";
        internal const string AnswerRpc = "QuestMod_BoardAnswer";

        internal const int WireVersion = 1;
        internal const string OpStatus = "status";
        internal const string OpPlace = "place";
        internal const string OpRemove = "remove";

        internal const int MaxArgs = 12;

        /// <summary>ADMIN = the server itself, or a peer the server verified as an admin.</summary>
        internal static bool IsAdmin(BoardCaller who, bool listed)
        {
            // && binds tighter than ||, so the host is admin whatever listed says, a peer only
            // when listed, and Unknown never.
            return who == BoardCaller.Host || who == BoardCaller.Peer && listed;
        }

        /// <summary>"noticeboard." + the ZNetView's numeric ZDO id.</summary>
        internal static string DefaultGiverId(uint zdoId)
        {
            // Invariant culture keeps the digits free of local formatting; for example, zdoId 42
            // gives "noticeboard.42".
            return DefaultIdHead + zdoId.ToString(Inv);
        }

        /// <summary>A bad id would be a giver the books refuse to load.</summary>
        internal static bool IdUsable(string id)
        {
            // The 60-character cap is checked before JsonText.IsValidId; DefaultGiverId's longest
            // result, "noticeboard." plus ten digits, is 22 characters and fits.
            return !string.IsNullOrEmpty(id) && id.Length <= 60 && JsonText.IsValidId(id);
        }

        /// <summary>Place a board at a hammered spot. Admin status is checked when the order arrives.
        /// Returns a card (language-neutral key + words).</summary>
        internal static BoardAnswer Place(QuestStore store, BoardCaller who, bool listed, string giverId,
                                          string role, string town, string name,
                                          Func<long[]> author, float x, float y, float z)
        {
            // The order of the checks decides which refusal is reported: admin status first, then
            // the store, the id, the position, the author and finally the bind.
            if (!IsAdmin(who, listed)) return BoardAnswer.No("qst_board_not_admin");
            if (store == null) return BoardAnswer.No("qst_board_no_book");
            // Trimming comes before validation, so " board1 " is checked and stored as "board1",
            // and a null id becomes empty and is refused.
            giverId = (giverId ?? "").Trim();
            if (!IdUsable(giverId)) return BoardAnswer.No("qst_board_bad_id", giverId);
            // NaN and Infinity are refused before the position is bound.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
                || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z))
                return BoardAnswer.No("qst_board_bad_place");
            // The author callback runs only after the cheaper checks pass, and its result must
            // hold at least the ZDO user and the ZDO id.
            long[] author2 = author != null ? author() : null;   // {user, zdoId} or null
            if (author2 == null || author2.Length < 2)
                return BoardAnswer.No("qst_board_not_registered");
            // The second element is cast to uint, which keeps its low 32 bits; a failed bind is
            // answered with the same key as an unusable id.
            if (!BoundGiverRules.Bind(store, giverId, role, town, name, PrefabName,
                                      author2[0], (uint)author2[1], x, y, z, out var place_err))
                return BoardAnswer.No("qst_board_bad_id", giverId);
            return BoardAnswer.Yes("qst_board_placed", giverId);
        }

        /// <summary>Remove a board: admin only, and only the board's own prefab. Returns the dropped
        /// ids and a card.</summary>
        internal static BoardAnswer Remove(QuestStore store, BoardCaller who, bool listed,
                                           string prefab, long user, uint id, out List<string> dropped)
        {
            dropped = new List<string>();
            if (!IsAdmin(who, listed)) return BoardAnswer.No("qst_board_not_admin");
            // A null prefab means the target object could not be identified, and it is refused
            // before the name comparison.
            if (prefab == null) return BoardAnswer.No("qst_board_unknown_object");
            // Any other piece is not ours to remove: a remove order naming another piece must neither
            // answer "removed" nor touch anything.
            if (!string.Equals(prefab, PrefabName, StringComparison.Ordinal))
                return BoardAnswer.No("qst_board_not_board");
            // Without a store nothing is dropped, yet the answer still reports success, with "-"
            // as the list.
            if (store != null)
            {
                // A copy, because the loop removes from the dictionary.
                foreach (var kvp in new List<KeyValuePair<string, BoundGiver>>(store.BoundGivers))
                    if (kvp.Value.ZdoUser == user && kvp.Value.ZdoId == id)
                    {
                        // Every bound giver on the same ZDO user and id is dropped, so several
                        // giver ids bound to one board all go together.
                        store.BoundGivers.Remove(kvp.Key);
                        dropped.Add(kvp.Key);
                    }
            }
            // Success does not depend on anything being removed; for example, dropping
            // "noticeboard.42" and "shop" gives the single word "noticeboard.42, shop".
            return BoardAnswer.Yes("qst_board_removed",
                dropped.Count == 0 ? "-" : string.Join(", ", dropped.ToArray()));
        }

        /// <summary>A persisted bound giver for this zdo?</summary>
        internal static bool IsBound(QuestStore store, long user, uint id)
        {
            if (store == null) return false;
            // A linear scan over every bound giver, where a match needs both the ZDO user and the
            // ZDO id.
            foreach (var b in store.BoundGivers.Values)
                if (b.ZdoUser == user && b.ZdoId == id) return true;
            return false;
        }

        // Who made a ZDO: a remote sender counts only while it is connected; otherwise the ZDO must
        // carry the server's own session.
        internal static BoardCaller MakerOf(long zdoUser, long serverSession, long? sentBy,
                                            Func<long, bool> peerConnected, out long peerUid)
        {
            peerUid = 0;
            if (sentBy != null)
            {
                // A sender id of 0, a missing connection check or a disconnected sender all give
                // Unknown, even when the ZDO's user equals the server session.
                if (sentBy.Value != 0 && peerConnected != null && peerConnected(sentBy.Value))
                {
                    peerUid = sentBy.Value;
                    return BoardCaller.Peer;
                }
                return BoardCaller.Unknown;
            }
            // With no sender, only a ZDO carrying this server's own session counts as the host's.
            if (zdoUser != serverSession) return BoardCaller.Unknown; // not this server's ZDO
            return BoardCaller.Host;
        }

        /// <summary>A bound board is kept; an unbound one is admitted only when its maker was an
        /// admin, and removed otherwise.</summary>
        internal static BoardVerdict Judge(bool bound, BoardCaller maker, bool listed)
        {
            // A persisted binding overrides the maker check, so a bound board is kept even when
            // its maker is Unknown.
            if (bound) return BoardVerdict.Keep;
            // For example, a Peer with listed false gives Remove, while a Host gives Admit
            // whatever listed says.
            return IsAdmin(maker, listed) ? BoardVerdict.Admit : BoardVerdict.Remove;
        }

        /// <summary>Bind a freshly loaded board under its default giver id. Returns the id, or null when
        /// there is no store or the bind fails.</summary>
        internal static string Admit(QuestStore store, long user, uint id, float x, float y, float z)
        {
            if (store == null) return null;
            // The role, empty town and name are fixed here; for example, ZDO id 42 is bound as
            // "noticeboard.42".
            string gid = DefaultGiverId(id);
            return BoundGiverRules.Bind(store, gid, DefaultRole, "", DefaultName,
                                        PrefabName, user, id, x, y, z, out string bind_err) ? gid : null;
        }

        // THE TOGGLE

        /// <summary>Keeps the piece in the table exactly once when the server says this player is an
        /// admin, and takes every copy out otherwise. True when the table changed.</summary>
        internal static bool MenuFor<T>(IList<T> table, T piece, bool? serverSaysAdmin) where T : class
        {
            if (table == null || piece == null) return false;
            // Only an explicit true shows the piece; both null and false remove every copy.
            bool want_enabled = serverSaysAdmin == true;

            int at = 0;
            // Walking backwards keeps the indices valid across RemoveAt and keeps the last copy
            // when showing; for example, [A,P,B,P] with true becomes [A,B,P] and returns true.
            for (int i = table.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(table[i], piece)) continue;
                at++;
                if (!want_enabled || at > 1) table.RemoveAt(i);
            }
            if (want_enabled && at == 0)
            {
                table.Add(piece);
                return true;
            }
            // When hiding, the result is true if any copy was removed; when showing, it is true
            // only if extra copies went, so a single existing copy reports no change.
            return !want_enabled ? at > 0 : at > 1;
        }

        /// <summary>
        /// Registers an item under a hash in both a lookup and a list without duplicating either.
        /// If the hash is free the result is Added. If the same item is already mapped and listed
        /// the result is AlreadyOurs. If it is mapped but missing from the list, the list entry is
        /// restored and Added is returned.
        /// </summary>
        internal static PrefabAdd AddOnce<T>(IDictionary<int, T> named, IList<T> list, int hash, T item)
            where T : class
        {
            if (named == null || list == null || item == null)
                return PrefabAdd.Refused;
            // Another object under the hash stops everything with nothing changed, while a null
            // entry is not a collision and is overwritten below.
            if (named.TryGetValue(hash, out var existing)
                && existing != null && !ReferenceEquals(existing, item))
                return PrefabAdd.Collision;
            bool already = named.TryGetValue(hash, out existing)
                && ReferenceEquals(existing, item) && list.Contains(item);
            named[hash] = item;
            if (!list.Contains(item)) list.Add(item);
            return already ? PrefabAdd.AlreadyOurs : PrefabAdd.Added;
        }

        /// <summary>The board's boxes: centre x,y,z and size x,y,z.</summary>
        internal static readonly float[][] Boxes = new float[][]
        {
            new float[]{ 0f,     1.155f, 0f,      0.32f, 2.31f,  0.26f },
            new float[]{ 0f,     0.935f, -0.145f,  1.21f, 1.87f,  0.14f },
            new float[]{ 0.015f, 0.835f, 0.1415f,  0.87f, 1.67f,  0.047f },
        };

        /// <summary>Reads the embedded bundle. Null, with a warning, when the resource is missing, is
        /// not a Unity bundle or cannot be read; the board then stands as plain boxes.</summary>
        internal static byte[] ReadBundle(Func<Stream> open, out string warning)
        {
            warning = "";
            try
            {
                // A using statement accepts a null resource, so a null open callback or a null
                // stream reaches the missing-resource branch instead of throwing.
                using (Stream s = open != null ? open() : null)
                {
                    if (s == null)
                    {
                        warning = "the notice board's art (QuestMod.Assets.questmod_noticeboard) is not inside QuestMod.dll: "
                            + "the board stands as plain boxes (solid, a giver, no model). "
                            + "This DLL was built without art\\notice-board\\bundle\\questmod_noticeboard.";
                        return null;
                    }
                    var ms = new MemoryStream();
                    // The whole resource is copied into memory so that the header check and the
                    // caller work on one byte array.
                    s.CopyTo(ms);
                    byte[] bytes = ms.ToArray();
                    // A stream that is too short or has another header is refused, and the warning
                    // reports its size in bytes.
                    if (!LooksLikeBundle(bytes))
                    {
                        warning = "the notice board's art inside QuestMod.dll is not a Unity bundle ("
                            + bytes.Length + " bytes): the board stands as plain boxes (solid, a giver, no model).";
                        return null;
                    }
                    return bytes;
                }
            }
            catch (Exception e)
            {
                // Failures in open, reading or copying become a warning, and the caller gets null,
                // as in the other failure cases.
                warning = "the notice board's art could not be read from QuestMod.dll (" + e.GetType().Name
                    + ": " + e.Message + "): the board stands as plain boxes (solid, a giver, no model).";
                return null;
            }
        }

        /// <summary>A Unity bundle starts with a NUL-terminated "UnityFS" and is longer than 64 bytes.</summary>
        internal static bool LooksLikeBundle(byte[] b)
        {
            // The length is checked first, so the index reads that follow cannot go out of range.
            return b != null && b.Length > 64
                && b[0] == 'U' && b[1] == 'n' && b[2] == 'i' && b[3] == 't' && b[4] == 'y'
                && b[5] == 'F' && b[6] == 'S' && b[7] == 0;
        }

        /// <summary>
        /// Used by DefaultGiverId so the number formatting does not depend on the machine's
        /// culture.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
