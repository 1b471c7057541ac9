/*
 * Serializes every quest message that client and server exchange, as matched pairs of Write and
 * Read methods over IPackageWriter and IPackageReader. Each top-level writer calls Begin first,
 * which puts the protocol version at the front. The readers do not read that version, so the
 * receiver must call Accept first and only then call the matching reader. Within a pair, fields
 * are written and read in exactly the same order and with the same types, because the package
 * carries no field names and one step out of line shifts every later read. Readers bound list
 * counts through ReadCount and text lengths through ReadText, and throw ProtocolException when a
 * bound is exceeded.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// Every quest package we send starts with the same thing: the version of
    /// the protocol that wrote it.
    internal static class Protocol
    {
        /// <summary>
        /// Accept rejects any package whose leading int differs from this value, so peers built
        /// with different values refuse each other's messages instead of reading them field by
        /// field.
        /// </summary>
        internal const int Version = 1;

        // Upper bounds for lists and texts read from the wire.
        private const int MaxList = 512;
        private const int MaxText = 4000;

        internal static void Begin(IPackageWriter w)
        {
            // Every top-level writer calls this before its first field, and WriteLines does not,
            // so the version appears exactly once per package.
            w.Write(Version);
        }

        /// <summary>
        /// Reads the leading int and reports it through found even when it does not match, so the
        /// caller can say which version arrived; on false, the rest of the package must not be
        /// passed to the readers below.
        /// </summary>
        internal static bool Accept(IPackageReader r, out int found)
        {
            found = r.ReadInt();
            return found == Version;
        }

        /// <summary>
        /// Writers send list counts unchecked, so this is where a negative or oversized count is
        /// refused, before any List is sized from it; for example, a count of 600 against the
        /// default 512 throws instead of allocating.
        /// </summary>
        private static int ReadCount(IPackageReader r, int max = MaxList)
        {
            int n = r.ReadInt();
            if (n < 0 || n > max)
            {
                throw new ProtocolException("a list of " + n + " entries is not allowed");
            }
            return n;
        }

        // Text from the wire is exactly as trusted as the sender. Bound it here, once.
        private static string ReadText(IPackageReader r)
        {
            // A null string from the reader becomes empty, so text fields read through here are
            // never null.
            string text = r.ReadString() ?? "";
            // A text of exactly 4000 characters passes and 4001 throws; the string has already
            // been read by then, so this bounds what is kept, not what arrives.
            if (text.Length > MaxText)
            {
                throw new ProtocolException("a text of " + text.Length + " characters is not allowed");
            }
            return text;
        }

        // Sync asks for the whole journal and nothing else - so it carries
        // nothing past the version.
        internal static void WriteSync(IPackageWriter w) { Begin(w); }

        internal static void WriteTalk(IPackageWriter w, string npcId)
        {
            Begin(w);
            // A null id goes out as an empty string and ReadText also turns a null into empty, so
            // the receiver cannot tell a null id from an empty one.
            w.Write(npcId ?? "");
        }

        /// <summary>
        /// Must run after Accept has consumed the version int that WriteTalk put first.
        /// </summary>
        internal static string ReadTalk(IPackageReader r)
        {
            return ReadText(r);
        }

        internal static void WriteQuestAtNpc(IPackageWriter w, string questId, string npcId)
        {
            Begin(w);
            w.Write(questId ?? "");
            w.Write(npcId ?? "");
        }

        internal static void ReadQuestAtNpc(IPackageReader r, out string questId, out string npcId)
        {
            questId = ReadText(r);
            npcId = ReadText(r);
        }

        internal static void WriteTurnIn(IPackageWriter w, string questId, string npcId, int choice)
        {
            Begin(w);
            w.Write(questId ?? "");
            w.Write(npcId ?? "");
            // The choice travels as a raw int with no range check on either side; whatever reads
            // it must judge it against the quest's options.
            w.Write(choice);
        }

        internal static void ReadTurnIn(IPackageReader r, out string questId, out string npcId, out int choice)
        {
            questId = ReadText(r);
            npcId = ReadText(r);
            choice = r.ReadInt();
        }

        internal static void WriteQuest(IPackageWriter w, string questId)
        {
            Begin(w);
            w.Write(questId ?? "");
        }

        internal static string ReadQuest(IPackageReader r)
        {
            return ReadText(r);
        }

        internal static void WriteTrack(IPackageWriter w, string questId, bool on)
        {
            Begin(w);
            w.Write(questId ?? "");
            // Written after the id, so ReadTrack reads the text first and the bool second.
            w.Write(on);
        }

        internal static void ReadTrack(IPackageReader r, out string questId, out bool on)
        {
            questId = ReadText(r);
            on = r.ReadBool();
        }

        // Every client request carries its own token.
        internal static void WriteTaken(IPackageWriter w, string token, bool ok, string reason)
        {
            Begin(w);
            w.Write(token ?? "");
            w.Write(ok);
            w.Write(reason ?? "");
        }

        internal static void ReadTaken(IPackageReader r, out string token, out bool ok, out string reason)
        {
            token = ReadText(r);
            ok = r.ReadBool();
            reason = ReadText(r);
        }

        /// <summary>
        /// Pairs with ReadIds, which reads the count and strings that follow the version; more than
        /// 512 ids, which this writer does not stop, make the receiver throw.
        /// </summary>
        internal static void WriteAck(IPackageWriter w, IList<string> ids)
        {
            Begin(w);
            w.Write(ids.Count);
            foreach (string id in ids)
            {
                w.Write(id ?? "");
            }
        }

        internal static List<string> ReadIds(IPackageReader r)
        {
            int n = ReadCount(r, MaxList);
            List<string> ids = new List<string>(n);
            for (int i = 0; i < n; i++)
            {
                ids.Add(ReadText(r));
            }
            return ids;
        }

        internal static void WriteKill(IPackageWriter w, KillReport k)
        {
            Begin(w);
            w.Write(k.Prefab ?? "");
            w.Write(k.Level);
            w.Write(k.X);
            w.Write(k.Y);
            w.Write(k.Z);
            w.Write(k.ZdoUser);
            // The uint id is widened to long on the wire and narrowed back with a uint cast in
            // ReadKill, so every uint value round-trips unchanged.
            w.Write((long)k.ZdoId);
            // The count is followed by three fields per attacker in this order; ReadKill accepts
            // at most 64 attackers.
            w.Write(k.Attackers.Count);
            foreach (KillAttacker attacker in k.Attackers)
            {
                w.Write(attacker.Name ?? "");
                w.Write(attacker.CharacterUser);
                w.Write((long)attacker.CharacterId);
            }
        }

        internal static KillReport ReadKill(IPackageReader r)
        {
            KillReport k = new KillReport();
            k.Prefab = ReadText(r);
            k.Level = r.ReadInt();
            k.X = r.ReadFloat();
            k.Y = r.ReadFloat();
            k.Z = r.ReadFloat();
            k.ZdoUser = r.ReadLong();
            k.ZdoId = (uint)r.ReadLong();
            // Attackers are capped at 64, which is tighter than MaxList.
            int n = ReadCount(r, 64);
            for (int i = 0; i < n; i++)
            {
                KillAttacker attacker = new KillAttacker();
                attacker.Name = ReadText(r);
                attacker.CharacterUser = r.ReadLong();
                attacker.CharacterId = (uint)r.ReadLong();
                k.Attackers.Add(attacker);
            }
            return k;
        }

        internal static void WriteBind(IPackageWriter w, BindRequest b)
        {
            Begin(w);
            w.Write(b.Remove);
            w.Write(b.NpcId ?? "");
            w.Write(b.Role ?? "");
            w.Write(b.Town ?? "");
            w.Write(b.Name ?? "");
            w.Write(b.Prefab ?? "");
            w.Write(b.ZdoUser);
            w.Write((long)b.ZdoId);
            w.Write(b.X);
            w.Write(b.Y);
            w.Write(b.Z);
        }

        internal static BindRequest ReadBind(IPackageReader r)
        {
            // An object initializer assigns its members in the order written, which keeps these
            // reads in step with the field order of WriteBind; reordering the members here changes
            // which value lands in which field.
            return new BindRequest
            {
                Remove = r.ReadBool(), NpcId = ReadText(r), Role = ReadText(r), Town = ReadText(r),
                Name = ReadText(r), Prefab = ReadText(r), ZdoUser = r.ReadLong(),
                ZdoId = (uint)r.ReadLong(), X = r.ReadFloat(), Y = r.ReadFloat(), Z = r.ReadFloat()
            };
        }

        internal static void WriteJournal(IPackageWriter w, JournalState j)
        {
            Begin(w);
            w.Write(j.CatalogRev ?? "");
            w.Write(j.Tracked ?? "");
            w.Write(j.MaxActive);
            w.Write(j.Active.Count);
            foreach (JournalQuest q in j.Active)
            {
                w.Write(q.Id ?? "");
                w.Write(q.Version);
                // A null state goes out as "active", while the other texts default to empty.
                w.Write(q.State ?? "active");
                w.Write(q.Title ?? "");
                w.Write(q.GiverNpc ?? "");
                w.Write(q.GiverName ?? "");
                w.Write(q.TurnInName ?? "");
                w.Write(q.TurnInHint ?? "");
                w.Write(q.TimeLeftSeconds);
                w.Write(q.Objectives.Count);
                foreach (KeyValuePair<string, int> objective in q.Objectives)
                {
                    w.Write(objective.Key ?? "");
                    w.Write(objective.Value);
                }
            }
            w.Write(j.Done.Count);
            foreach (JournalDone done in j.Done)
            {
                w.Write(done.Id ?? "");
                w.Write(done.Times);
                w.Write(done.CooldownSeconds);
            }
        }

        internal static JournalState ReadJournal(IPackageReader r)
        {
            JournalState j = new JournalState();
            j.CatalogRev = ReadText(r);
            j.Tracked = ReadText(r);
            // MaxActive, Version and TimeLeftSeconds are taken as sent, with no range check here.
            j.MaxActive = r.ReadInt();
            int a = ReadCount(r);
            for (int i = 0; i < a; i++)
            {
                JournalQuest q = new JournalQuest();
                q.Id = ReadText(r);
                q.Version = r.ReadInt();
                q.State = ReadText(r);
                q.Title = ReadText(r);
                q.GiverNpc = ReadText(r);
                q.GiverName = ReadText(r);
                q.TurnInName = ReadText(r);
                q.TurnInHint = ReadText(r);
                q.TimeLeftSeconds = r.ReadInt();
                // Objectives per quest are capped at 64; active quests and done entries use the
                // 512 default.
                int n = ReadCount(r, 64);
                for (int k = 0; k < n; k++)
                {
                    // C# evaluates constructor arguments left to right, so the objective's text is
                    // read before its int, matching the key-then-value order written by
                    // WriteJournal.
                    q.Objectives.Add(new KeyValuePair<string, int>(ReadText(r), r.ReadInt()));
                }
                j.Active.Add(q);
            }
            int d = ReadCount(r);
            for (int i = 0; i < d; i++)
            {
                // Initializer order Id, Times, CooldownSeconds matches the order WriteJournal
                // writes each done entry.
                j.Done.Add(new JournalDone { Id = ReadText(r), Times = r.ReadInt(), CooldownSeconds = r.ReadInt() });
            }
            return j;
        }

        internal static void WriteDialog(IPackageWriter w, DialogState d)
        {
            Begin(w);
            w.Write(d.NpcId ?? "");
            w.Write(d.NpcName ?? "");
            w.Write(d.NpcRole ?? "");
            w.Write(d.NpcTown ?? "");
            w.Write(d.NothingText ?? "");
            w.Write(d.Entries.Count);
            foreach (DialogEntry entry in d.Entries)
            {
                w.Write(entry.QuestId ?? "");
                w.Write(entry.State ?? "");
                w.Write(entry.Reason ?? "");
                w.Write(entry.SecondsLeft);
                // Choices is sent as a plain int and read back without a range check.
                w.Write(entry.Choices);
                w.Write(entry.Title ?? "");
                w.Write(entry.Text ?? "");
            }
        }

        internal static DialogState ReadDialog(IPackageReader r)
        {
            DialogState d = new DialogState();
            d.NpcId = ReadText(r);
            d.NpcName = ReadText(r);
            d.NpcRole = ReadText(r);
            d.NpcTown = ReadText(r);
            d.NothingText = ReadText(r);
            int n = ReadCount(r);
            for (int i = 0; i < n; i++)
            {
                DialogEntry entry = new DialogEntry();
                entry.QuestId = ReadText(r);
                entry.State = ReadText(r);
                entry.Reason = ReadText(r);
                entry.SecondsLeft = r.ReadInt();
                entry.Choices = r.ReadInt();
                entry.Title = ReadText(r);
                entry.Text = ReadText(r);
                d.Entries.Add(entry);
            }
            return d;
        }

        /// <summary>
        /// Writes no version, unlike the top-level writers, because it is embedded in messages
        /// already begun by WriteGrants and WriteTake; ReadLines likewise reads no version.
        /// </summary>
        internal static void WriteLines(IPackageWriter w, List<GrantLine> lines)
        {
            w.Write(lines.Count);
            foreach (GrantLine line in lines)
            {
                w.Write((int)line.Kind);
                w.Write(line.Name ?? "");
                w.Write(line.Count);
                w.Write(line.Quality);
                // Amount travels as a float and ReadLines reads it back as one, so any precision
                // beyond float is lost on the way.
                w.Write((float)line.Amount);
                w.Write(line.Keep);
                w.Write(line.Exact);
            }
        }

        internal static List<GrantLine> ReadLines(IPackageReader r)
        {
            // Each line list is capped at 64 entries, and each entry must name a kind from 0 to 4.
            int n = ReadCount(r, 64);
            List<GrantLine> lines = new List<GrantLine>(n);
            for (int i = 0; i < n; i++)
            {
                int kind = r.ReadInt();
                // GrantKind's members have fixed numbers on purpose; a larger one
                // comes from a newer or broken peer and is unusable here.
                if (kind < 0 || kind > 4)
                {
                    throw new ProtocolException("unknown grant kind " + kind);
                }
                GrantLine line = new GrantLine();
                line.Kind = (GrantKind)kind;
                line.Name = ReadText(r);
                line.Count = r.ReadInt();
                line.Quality = r.ReadInt();
                line.Amount = r.ReadFloat();
                line.Keep = r.ReadBool();
                line.Exact = r.ReadBool();
                lines.Add(line);
            }
            return lines;
        }

        internal static void WriteGrants(IPackageWriter w, IList<Grant> grants)
        {
            Begin(w);
            w.Write(grants.Count);
            foreach (Grant g in grants)
            {
                w.Write(g.Id ?? "");
                w.Write(g.QuestId ?? "");
                WriteLines(w, g.Lines);
            }
        }

        internal static List<Grant> ReadGrants(IPackageReader r)
        {
            // At most 64 grants, each carrying its own line list of at most 64, read in the id,
            // quest id, lines order that WriteGrants uses.
            int n = ReadCount(r, 64);
            List<Grant> grants = new List<Grant>(n);
            for (int i = 0; i < n; i++)
            {
                Grant g = new Grant();
                g.Id = ReadText(r);
                g.QuestId = ReadText(r);
                g.Lines = ReadLines(r);
                grants.Add(g);
            }
            return grants;
        }

        internal static void WriteTake(IPackageWriter w, TakeRequest t)
        {
            Begin(w);
            w.Write(t.Token ?? "");
            w.Write(t.QuestId ?? "");
            w.Write(t.NpcId ?? "");
            // The lines taken first and whatever may come back second, both lists.
            WriteLines(w, t.Takes);
            WriteLines(w, t.MayGive);
        }

        internal static TakeRequest ReadTake(IPackageReader r)
        {
            TakeRequest t = new TakeRequest();
            t.Token = ReadText(r);
            t.QuestId = ReadText(r);
            t.NpcId = ReadText(r);
            // Takes is read before MayGive, the same order WriteTake writes them; swapping the two
            // reads would swap the meaning of the lists.
            t.Takes.AddRange(ReadLines(r));
            t.MayGive.AddRange(ReadLines(r));
            return t;
        }

        internal static void WriteNotice(IPackageWriter w, Notice n)
        {
            Begin(w);
            w.Write(n.Kind ?? "");
            w.Write(n.QuestId ?? "");
            w.Write(n.ObjectiveId ?? "");
            w.Write(n.Have);
            w.Write(n.Need);
            w.Write(n.Text ?? "");
        }

        internal static Notice ReadNotice(IPackageReader r)
        {
            // Initializer order Kind, QuestId, ObjectiveId, Have, Need, Text follows WriteNotice
            // field for field.
            return new Notice
            {
                Kind = ReadText(r), QuestId = ReadText(r), ObjectiveId = ReadText(r),
                Have = r.ReadInt(), Need = r.ReadInt(), Text = ReadText(r)
            };
        }

        internal static void WriteDenied(IPackageWriter w, string request, string reason)
        {
            Begin(w);
            // The request text names which request was refused, and the reason is sent as given,
            // with null going out as empty.
            w.Write(request ?? "");
            w.Write(reason ?? "");
        }

        internal static void ReadDenied(IPackageReader r, out string request, out string reason)
        {
            request = ReadText(r);
            reason = ReadText(r);
        }

        /// <summary>
        /// Pairs with ReadMarkers, which accepts at most 512 entries of two texts each.
        /// </summary>
        internal static void WriteMarkers(IPackageWriter w, IList<MarkerEntry> markers)
        {
            Begin(w);
            w.Write(markers.Count);
            foreach (MarkerEntry m in markers)
            {
                w.Write(m.NpcId ?? "");
                w.Write(m.Marker ?? "");
            }
        }

        internal static List<MarkerEntry> ReadMarkers(IPackageReader r)
        {
            int n = ReadCount(r, MaxList);
            List<MarkerEntry> list = new List<MarkerEntry>(n);
            for (int i = 0; i < n; i++)
            {
                MarkerEntry m = new MarkerEntry();
                m.NpcId = ReadText(r);
                m.Marker = ReadText(r);
                list.Add(m);
            }
            return list;
        }
    }
}
