/*
 * Writes and reads the quest protocol's frames between server and clients, and defines
 * RequestResult, the per-request record of status, answer frames and bookkeeping. Every writer
 * starts with version byte 2 and a kind byte before its payload, and several of them hand the
 * payload to Protocol. The marks payload is the only one encoded and decoded here, with the same
 * limit of 1024 entries on both sides.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>One request's answer frames and the bookkeeping the server keeps about it.</summary>
    sealed class RequestResult
    {
        public RequestStatus Status;
        public QuestRequest Kind;
        public byte FoundProtocol;
        public readonly List<FrameWriter> Frames = new List<FrameWriter>();
        public bool Accepted;
        public string Why = "";
        public KillReport Kill;
        public QuestMod.Quests.Treasure.TreasureRequest Treasure;
    }

    /// <summary>The quest protocol's frames: a version byte, a kind byte, then the payload.</summary>
    internal static class QuestFrames
    {
        /// <summary>A client's request: kind, id and argument.</summary>
        public static void WriteRequest(IFrameWriter w, QuestRequest kind, string id, int arg)
        {
            // A null id is written as empty text, so the frame always holds a string there.
            w.WriteByte(2); w.WriteByte((byte)kind); w.Write(id ?? ""); w.Write(arg);
        }

        public static void WriteTaken(IFrameWriter w, string token, bool ok, string reason)
        { w.WriteByte(2); w.WriteByte(11); Protocol.WriteTaken(w, token, ok, reason); }

        /// <summary>Acknowledges a list of grant ids in one frame.</summary>
        public static void WriteAck(IFrameWriter w, IList<string> ids)
        { w.WriteByte(2); w.WriteByte(12); Protocol.WriteAck(w, ids); }

        public static void WriteKill(IFrameWriter w, KillReport report)
        { w.WriteByte(2); w.WriteByte(13); Protocol.WriteKill(w, report); }

        /// <summary>The player's state: whether quests are available, the journal and the dialog.</summary>
        public static void WriteState(IFrameWriter w, bool available, string journal, string dialog)
        {
            w.WriteByte(2); w.WriteByte(1);
            w.Write(available);
            // Null text is written as empty text.
            w.Write(journal ?? ""); w.Write(dialog ?? "");
        }

        /// <summary>The mark table, at most 1024 entries.</summary>
        public static void WriteMarks(IFrameWriter w, MarkTable table)
        {
            w.WriteByte(2); w.WriteByte(20);
            // Entries past 1024 are left out, so the reader never rejects the frame over its
            // count.
            int n = Math.Min(table.Entries.Count, 1024);
            w.Write(n);
            for (int i = 0; i < n; i++)
            {
                MarkEntry e = table.Entries[i];
                w.Write(e.Id); w.WriteByte(e.Kind);
                w.Write(e.HasZdo);
                // The uint ZDO id is sent as an int and cast back to uint by ReadMarks, so values
                // above int.MaxValue survive the round trip.
                if (e.HasZdo) { w.Write(e.ZdoUser); w.Write((int)e.ZdoId); }
            }
        }

        /// <summary>Decodes a marks payload; a count outside 0..1024 throws, and entries with an empty
        /// or overlong id or a kind without work are dropped.</summary>
        public static List<MarkEntry> ReadMarks(IFrameReader r)
        {
            int n = r.ReadInt();
            // The count is checked before the list is allocated, so a corrupt count cannot size
            // it.
            if (n < 0 || n > 1024) throw new ProtocolException("a marks frame of " + n + " entries");
            var list = new List<MarkEntry>(n);
            for (int i = 0; i < n; i++)
            {
                string id = r.ReadString();
                byte kind = r.ReadByte();
                bool has = r.ReadBool(); long user = 0; uint zid = 0;
                // The ZDO fields are read only when the flag says they were written, mirroring
                // WriteMarks.
                if (has) { user = r.ReadLong(); zid = (uint)r.ReadInt(); }
                // Rejected entries are still read in full, so the entries after them stay aligned.
                if (!string.IsNullOrEmpty(id) && id.Length <= 240 && GiverKind.HasWork(kind))
                    list.Add(new MarkEntry { Id = id, Kind = kind, HasZdo = has, ZdoUser = user, ZdoId = zid });
            }
            return list;
        }

        /// <summary>The take order: the holder removes the named thing once per grant token.</summary>
        public static void WriteTake(IFrameWriter w, TakeRequest take)
        { w.WriteByte(2); w.WriteByte(2); Protocol.WriteTake(w, take); }

        /// <summary>The grants push.</summary>
        public static void WriteGrants(IFrameWriter w, IList<Grant> grants)
        { w.WriteByte(2); w.WriteByte(3); Protocol.WriteGrants(w, grants); }
    }
}
