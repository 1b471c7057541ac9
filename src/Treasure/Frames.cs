/*
 * Turns treasure requests and notes into frames and back, with one writer and one reader for each.
 * A frame starts with the byte 2, then 20 for a request or 21 for a note, then a kind byte. A
 * request carries only the field its operation uses, while a note always carries a level, a spot
 * and three texts. The readers start at the kind byte and throw on values they cannot accept:
 * ArgumentException for requests and ProtocolException for notes.
 */
using System;
using QuestMod.Quests.Engine;
using QuestMod.Quests.Server;

namespace QuestMod.Quests.Treasure
{
    /// <summary>A treasure request from the client to the server.</summary>
    internal sealed class TreasureRequest
    {
        internal TreasureOp Op;
        internal int Level;
        internal float X;
        internal float Z;
        /// <summary>
        /// Starts empty rather than null; WriteRequest also writes a null id as an empty string.
        /// </summary>
        internal string ChestId = "";
    }

    /// <summary>
    /// What the server says back to the client: a spot to pin, a message, or a spent map to take out.
    /// </summary>
    internal sealed class TreasureNote
    {
        internal TreasureShow Show;
        internal int Level;
        internal float X;
        internal float Z;
        /// <summary>
        /// Key is a language key, and A1 and A2 are the words that fill it, either keys or plain
        /// text (see TreasureClient.Word).
        /// </summary>
        internal string Key = "";
        internal string A1 = "";
        internal string A2 = "";
    }

    /// <summary>
    /// The treasure frames on the wire.
    /// </summary>
    internal static class TreasureFrames
    {
        // ================================================================ request

        /// <summary>The biggest request in bytes.</summary>
        internal const int MaxRequestBytes = 256;

        /// <summary>
        /// The longest text written into a note.
        /// </summary>
        private const int MaxText = 200;

        /// <summary>A request frame: the (2, 20) header, the operation and its fields.</summary>
        internal static void WriteRequest(IFrameWriter w, TreasureRequest r)
        {
            w.WriteByte(2);
            w.WriteByte(20);
            // The op byte is followed only by its own field: a level for Read, x and z for Blow,
            // and the chest id for Open. Any other op writes nothing more.
            w.WriteByte((byte)r.Op);
            switch (r.Op)
            {
                case TreasureOp.Read:
                    w.Write(r.Level);
                    break;
                case TreasureOp.Blow:
                    w.Write(r.X);
                    w.Write(r.Z);
                    break;
                case TreasureOp.Open:
                    w.Write(r.ChestId ?? "");
                    break;
            }
        }

        /// <summary>One request frame; an unknown operation, a bad level, a blow at no place or a too long chest id throws.</summary>
        internal static TreasureRequest ReadRequest(IFrameReader r)
        {
            // Reading starts at the operation byte, after the two header bytes.
            var op = (TreasureOp)r.ReadByte();
            var request = new TreasureRequest { Op = op };
            switch (op)
            {
                case TreasureOp.Read:
                    request.Level = r.ReadInt();
                    // The same 0 to 6 range as the console commands.
                    if (request.Level < 0 || request.Level > 6)
                    {
                        throw new ArgumentException("a map level outside 0 to 6");
                    }
                    break;
                case TreasureOp.Blow:
                    request.X = r.ReadFloat();
                    request.Z = r.ReadFloat();
                    // NaN and infinities are refused; any finite point passes, however far away.
                    if (float.IsNaN(request.X) || float.IsNaN(request.Z)
                        || float.IsInfinity(request.X) || float.IsInfinity(request.Z))
                    {
                        throw new ArgumentException("a blow at no place");
                    }
                    break;
                case TreasureOp.Open:
                    request.ChestId = r.ReadString();
                    // More than 64 characters throws; an empty id passes here.
                    if (request.ChestId.Length > 64)
                    {
                        throw new ArgumentException("a chest id that is too long");
                    }
                    break;
                default:
                    throw new ArgumentException("an unknown treasure request " + (byte)op);
            }
            return request;
        }

        /// <summary>
        /// A note frame: the (2, 21) header, the kind, the level, the spot and three texts cut to length.
        /// </summary>
        internal static void WriteNote(IFrameWriter w, TreasureNote n)
        {
            w.WriteByte(2);
            w.WriteByte(21);
            w.WriteByte((byte)n.Show);
            // Every field is written whatever the kind, so the reader needs no layout per kind.
            w.Write(n.Level);
            w.Write(n.X);
            w.Write(n.Z);
            w.Write(Cut(n.Key));
            w.Write(Cut(n.A1));
            w.Write(Cut(n.A2));
        }

        /// <summary>One note frame; a note without a known kind is a protocol error.</summary>
        internal static TreasureNote ReadNote(IFrameReader r)
        {
            var show = (TreasureShow)r.ReadByte();
            // Only the bytes 1 to 4 are accepted; 0 or 5 throws.
            if ((byte)show < 1 || (byte)show > 4)
            {
                throw new ProtocolException("an unknown treasure frame " + (byte)show);
            }
            // Fields are read in the order WriteNote writes them, and the texts are not cut on
            // reading.
            return new TreasureNote
            {
                Show = show,
                Level = r.ReadInt(),
                X = r.ReadFloat(),
                Z = r.ReadFloat(),
                Key = r.ReadString(),
                A1 = r.ReadString(),
                A2 = r.ReadString(),
            };
        }

        /// <summary>A text cut to the longest allowed length.</summary>
        private static string Cut(string s)
        {
            // A 250-character key is sent as its first 200 characters; null becomes empty.
            return string.IsNullOrEmpty(s) ? "" : (s.Length > MaxText ? s.Substring(0, MaxText) : s);
        }
    }
}
