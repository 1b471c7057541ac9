/*
 * Routes each player action (opening and closing dialogs, accepting, declining, turning in,
 * abandoning, tracking, kill credit, outside progress, grant acks) to the quest engine against
 * that player's stored record. Settle then applies the engine's outcome to session dictionaries
 * keyed by player name: the last refusal, the pending take offer, a bounded event queue and the
 * Revision counter. Accept and TurnIn find their giver through the dialog recorded by OpenDialog,
 * and Decline needs that dialog, so OpenDialog must come first for them to see an NPC. Giver mark
 * tables are cached per player and reused while Revision and DirectoryVersion still match within
 * the time bounds.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    // The server's quest book: routes player actions to the quest engine and
    // keeps the per-player session state around it (open dialogs, take
    // offers, refusals, mark caches), plus a revision counter that readers
    // compare against.
    internal sealed class EngineQuestBook : IQuestBook, IGiverMarkSource
    {
        /// <summary>
        /// The engine holds the catalog and options read throughout this class; each action hands
        /// it the player's record.
        /// </summary>
        private readonly QuestEngine _engine;
        private readonly QuestStore _store;
        private readonly NpcDirectory _npcs;
        private readonly IClock _clock;
        /// <summary>
        /// Built by serialising the engine's catalog and parsing it back; JournalJson and
        /// DialogJson render from it, and ReplaceCatalog rebuilds it.
        /// </summary>
        private ClientCatalog _client;

        // Positions come from a delegate rather than from ZNet, so the
        // reach a dialog opens from is testable without a running world;
        // null means no position source was wired, which reads as "in reach".
        internal Func<string, Position?> PlayerPosition;

        /// <summary>
        /// Settle drops the oldest event before adding one once 2000 are queued, so Events never
        /// grows past this.
        /// </summary>
        private const int MaxEvents = 2000;

        // How much earlier than the token's grace a "take" offer stops being
        // handed out, so that the client's answer still lands inside the grace.
        internal const int OfferMarginSeconds = 30;

        // A cached mark table is served for at least the gap, and for at most
        // the age while neither the revision nor the directory has changed.
        internal const double MarkMinGapSeconds = 1;
        internal const double MarkMaxAgeSeconds = 15;

        // A counter any reader can compare against. Every mutation of state
        // the client draws from goes through this code, so one number covers
        // reading, accepting, completing, and abandoning at once.
        internal long Revision { get; private set; }

        /// <summary>
        /// Lets callers outside the engine path invalidate cached mark tables; MarksFor rebuilds
        /// once the minimum gap has passed.
        /// </summary>
        internal void Touch()
        {
            Revision++;
        }

        // The player's open dialogs, by player name. Kept here rather than
        // on the NPC so two players can talk to the same worker at once.
        private readonly Dictionary<string, string> _talkingTo =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // The current "take this" offer per player, and the last refusal,
        // kept only so the admin command can say why nothing happened. The
        // refusal is overwritten by the next attempt: it answers "what just
        // failed", not "what has ever failed".
        private readonly Dictionary<string, TakeRequest> _take =
            new Dictionary<string, TakeRequest>(StringComparer.Ordinal);
        /// <summary>
        /// Written by a failed Settle, by InReach and by OpenDialog; cleared by a successful Settle
        /// and by Forget; read through LastDenial.
        /// </summary>
        private readonly Dictionary<string, string> _denied =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Passed to every engine call that takes facts; NoFacts.Instance until something else is
        /// assigned.
        /// </summary>
        internal IFacts Facts = NoFacts.Instance;

        /// <summary>
        /// Read on each reach check, so a changed range applies at once; 8 by default.
        /// </summary>
        internal Func<float> ReachRange = () => 8f;

        /// <summary>
        /// Filled only by Settle, oldest first, with accepted, completed and abandoned notices.
        /// </summary>
        internal readonly Queue<QuestEvent> Events = new Queue<QuestEvent>();

        /// <summary>
        /// Checked in CreditKill before the engine sees the kill; a refusal leaves an anomaly note
        /// on the record instead.
        /// </summary>
        private readonly KillRateLimiter _killRate = new KillRateLimiter(40, 10d);

        /// <summary>
        /// Only the store is required; a null catalog becomes Catalog.Empty, and the other
        /// collaborators get default instances.
        /// </summary>
        internal EngineQuestBook(
            Catalog catalog,
            QuestStore store,
            IClock clock,
            IRandom random,
            EngineOptions options = null,
            NpcDirectory npcs = null)
        {
            if (store == null) throw new ArgumentNullException("store");
            _store = store;
            _clock = clock ?? new SystemClock();
            _engine = new QuestEngine(catalog ?? Catalog.Empty, _store, _clock,
                random ?? new SystemRandom(), options ?? new EngineOptions());
            _npcs = npcs ?? new NpcDirectory(_store);
            _client = ClientCatalog.Parse(ClientCatalog.Build(_engine.Catalog));
        }

        public string Name { get { return "quest files"; } }
        public int QuestCount { get { return _engine.Catalog.EnabledCount; } }
        internal QuestStore Store { get { return _store; } }
        internal NpcDirectory Npcs { get { return _npcs; } }

        // Kill-objective hook for the patch beside this file. Credits one
        // creature to one player's record, within a per-player rate limit;
        // returns whether the journal actually changed.
        internal bool CreditKill(string player, string prefab, int stars)
        {
            // An empty player name is ignored before any record is created.
            if (string.IsNullOrEmpty(player)) return false;
            CharacterRecord record = Rec(player);
            // Refused kills never reach the engine, so they change neither the journal nor
            // Revision.
            if (!_killRate.Allow(record, _clock.UtcNow))
            {
                record.NoteAnomaly("kill rate");
                return false;
            }
            Outcome o = _engine.Kill(record, prefab, stars, Facts);
            // Settle runs only when the journal changed, so a kill that matched no objective
            // leaves the refusal and Revision as they were.
            return o.JournalChanged && Settle(player, o);
        }

        private CharacterRecord Rec(string player)
        {
            // Every action goes through here, so a player's first action creates their record.
            return _store.GetOrCreate(player, null, _clock.UtcNow);
        }

        private NpcInfo Talking(string player)
        {
            string id;
            // Null both when no dialog is open and when the stored giver id no longer resolves in
            // the directory.
            if (player == null || !_talkingTo.TryGetValue(player, out id)) return null;
            return _npcs.Find(id);
        }

        // Applies an engine outcome to the session state around the record
        // the engine already mutated: the refusal, the take offer, the
        // quest events, and the revision.
        private bool Settle(string player, Outcome o)
        {
            if (o == null) return false;
            // A failed outcome stores its reason, or an empty string when it gives none, and
            // returns without touching Revision.
            if (!o.Ok)
            {
                _denied[player] = o.Denied ?? "";
                return false;
            }
            _denied.Remove(player);
            // A new offer replaces the previous one; an outcome without one leaves any open offer
            // in place.
            if (o.Take != null) _take[player] = o.Take;

            foreach (Notice n in o.Notices)
            {
                // Only these three notice kinds become events; any other kind, and notices without
                // a quest id, are skipped.
                string kind = n.Kind == "accepted" ? "accepted"
                    : n.Kind == "completed" ? "completed"
                    : n.Kind == "abandoned" ? "abandoned"
                    : null;
                if (kind == null || string.IsNullOrEmpty(n.QuestId)) continue;
                if (Events.Count >= MaxEvents) Events.Dequeue();
                Events.Enqueue(new QuestEvent
                {
                    Kind = kind,
                    Player = player,
                    QuestId = n.QuestId
                });
            }
            // Bumped on every successful outcome, even one with no notices.
            Revision++;
            return true;
        }

        // Whether PLAYER may turn in or accept from GIVER at all, and if not,
        // why.
        private bool InReach(string player, NpcInfo npc)
        {
            // With no position source or no giver, reach is not checked.
            if (PlayerPosition == null || npc == null) return true;
            Position? pos;
            // A throwing position source counts as an unknown position, and GiverReach.Check
            // decides what that means.
            try { pos = PlayerPosition(player); }
            catch (Exception) { pos = null; }
            ReachVerdict v = GiverReach.Check(pos, _npcs.PositionOf(npc), ReachRange());
            if (v == ReachVerdict.Ok) return true;
            _denied[player] = GiverReach.Why(v);
            return false;
        }

        // --- IQuestBook ---

        public string JournalJson(string player)
        {
            if (string.IsNullOrEmpty(player)) return null;
            // Reading the journal also creates the record if the player has none yet.
            JournalState state = _engine.BuildJournal(Rec(player), _npcs.NameOf);
            return Engine.JournalJson.Build(_client, state, PlainLabeler.Instance, null, 0);
        }

        public string DialogJson(string player)
        {
            NpcInfo npc = Talking(player);
            // No open dialog, or a giver no longer in the directory, gives no dialog snapshot.
            if (npc == null) return null;
            DialogState state = _engine.BuildDialog(Rec(player), npc, Facts);
            // The rows count what the journal counts: the character's own counters for its quests.
            JournalState journal = _engine.BuildJournal(Rec(player), null);
            return Engine.DialogJson.Build(_client, state, PlainLabeler.Instance, null, null,
                id => journal.Active.Find(q => q.Id == id) is { } jq ? new Dictionary<string, int>(jq.Objectives) : null);
        }

        public bool OpenDialog(string player, string giverId)
        {
            if (string.IsNullOrEmpty(player)) return false;
            NpcInfo npc = _npcs.Find(giverId);
            // An unknown giver or an out-of-reach one leaves the previous dialog, if any, in
            // place.
            if (npc == null) { _denied[player] = "no such giver"; return false; }
            if (!InReach(player, npc)) return false;
            _talkingTo[player] = npc.Id;
            // Entering the dialog settles unspoken progress first, so the
            // same snapshot the player now sees already carries it.
            Settle(player, _engine.Talk(Rec(player), npc, Facts));
            // The dialog stays open whether or not the engine's Talk outcome succeeded.
            return true;
        }

        public bool CloseDialog(string player)
        {
            // False when the player had no dialog open.
            return player != null && _talkingTo.Remove(player);
        }

        public bool Accept(string player, string questId)
        {
            if (string.IsNullOrEmpty(player)) return false;
            NpcInfo npc = Talking(player);
            // Without an open dialog the giver is null, so the reach check passes and the engine
            // receives a null giver.
            if (!InReach(player, npc)) return false;
            return Settle(player, _engine.Accept(Rec(player), questId, npc, Facts));
        }

        public bool Decline(string player, string questId)
        {
            if (string.IsNullOrEmpty(player) || Talking(player) == null) return false;
            // Unlike Accept and TurnIn, declining needs an open dialog, and no reach check is
            // made.
            return Settle(player, _engine.Decline(Rec(player), questId, Talking(player)));
        }

        public bool Abandon(string player, string questId)
        {
            if (string.IsNullOrEmpty(player)) return false;
            bool done = Settle(player, _engine.Abandon(Rec(player), questId));
            if (done)
            {
                // The abandoned quest's pending "take this" offer goes with
                // it; an offer for any other quest stays.
                TakeRequest queued;
                if (_take.TryGetValue(player, out queued) && queued.QuestId == questId)
                    _take.Remove(player);
            }
            return done;
        }

        public bool TurnIn(string player, string questId, int rewardChoice)
        {
            if (string.IsNullOrEmpty(player)) return false;
            // Any request left over from an earlier attempt is about to be
            // superseded by this one's decision, so stand it down first.
            _take.Remove(player);
            // The offer is dropped before the reach check, so even an out-of-reach attempt clears
            // it.
            NpcInfo npc = Talking(player);
            if (!InReach(player, npc)) return false;
            return Settle(player, _engine.TurnIn(Rec(player), questId, npc,
                rewardChoice, Facts));
        }

        public bool Track(string player, string questId, bool on)
        {
            if (string.IsNullOrEmpty(player)) return false;
            // Tracking needs neither a dialog nor reach.
            return Settle(player, _engine.Track(Rec(player), questId, on));
        }

        public void Forget(string player)
        {
            if (player == null) return;
            _talkingTo.Remove(player);
            _marks.Remove(player);
            _take.Remove(player);
            _denied.Remove(player);
            // Unacked grants stay: they are kept on the player's record.
        }

        // --- Item grants ---

        // The current "take this" offer, if one is open. Nulls once the token
        // it came from has lapsed, so a caller that trusted the answer alone
        // could never collect straight past the deadline.
        public TakeRequest PendingTake(string player)
        {
            TakeRequest request;
            if (player == null || !_take.TryGetValue(player, out request)) return null;
            // The offer is checked against the record's current token: none, a different token, or
            // one older than the grace minus the margin withdraws it. With a grace of 120 seconds,
            // an offer whose token is 91 seconds old is dropped.
            TurnInToken now = Rec(player).TurnIn;
            if (now == null || !string.Equals(now.Token, request.Token, StringComparison.Ordinal)
                || (_clock.UtcNow - now.IssuedUtc).TotalSeconds
                    > _engine.Options.TokenGraceSeconds - OfferMarginSeconds)
            {
                // Pruned on read, so a lapsed offer does not linger until the next action.
                _take.Remove(player);
                return null;
            }
            return request;
        }

        public bool Taken(string player, string token, bool ok, string reason)
        {
            if (string.IsNullOrEmpty(player)) return false;
            CharacterRecord record = Rec(player);
            bool done = Settle(player, _engine.Taken(record, token, ok, reason, Facts));
            // Whatever the answer said, that offer is finished; one left over
            // would be handed out again on the next snapshot.
            if (record.TurnIn == null) _take.Remove(player);
            return done;
        }

        public List<Grant> UnackedGrants(string player)
        {
            // An empty player name gets a fresh empty list without a record being created.
            return string.IsNullOrEmpty(player)
                ? new List<Grant>()
                : GrantLedger.Unacked(Rec(player));
        }

        public int Ack(string player, IEnumerable<string> ids)
        {
            if (string.IsNullOrEmpty(player) || ids == null) return 0;
            // Acks bypass Settle: Revision moves only when at least one id was acknowledged, and
            // no events or refusals change.
            int n = _engine.Ack(Rec(player), ids).AckedIds.Count;
            if (n > 0) Revision++;
            return n;
        }

        // --- State the engine needs that the store does not keep itself ---

        // Keeps a player's display name on their record.
        internal void Know(string player, string name)
        {
            // Empty or whitespace-only names are ignored.
            if (string.IsNullOrEmpty(player) || string.IsNullOrWhiteSpace(name)) return;
            // The placeholder name must not overwrite a real name.
            if (name == "...") return;
            CharacterRecord rec = _store.GetOrCreate(player, null, _clock.UtcNow);
            // An unchanged name does not bump Revision.
            if (rec.Name == name) return;
            rec.Name = name;
            Revision++;
        }

        /// <summary>
        /// Credits progress reported by another owner. The quest must exist, be enabled and name
        /// exactly this owner; the player's record must already exist, because Find is used rather
        /// than GetOrCreate.
        /// </summary>
        internal bool ReportOutside(string owner, string player, string questId, string objectiveId, int amount)
        {
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(player) ||
                string.IsNullOrEmpty(questId) || string.IsNullOrEmpty(objectiveId) || amount <= 0) return false;
            QuestDef q = _engine.Catalog.Find(questId);
            if (q == null || !q.Enabled || !string.Equals(q.OutsideOwner, owner, StringComparison.Ordinal)) return false;
            CharacterRecord rec = _store.Find(player);
            if (rec == null) return false;
            return Settle(player, _engine.Outside(rec, questId, objectiveId, amount, Facts));
        }

        // Why the last action for PLAYER failed, in words fit for the report
        // tools; empty when nothing is on record.
        internal string LastDenial(string player)
        {
            string reason;
            // Empty rather than null when nothing is on record or the player is null.
            return player != null && _denied.TryGetValue(player, out reason) ? reason : "";
        }

        // Replaces the quest catalog and rebuilds everything derived from
        // it: the engine's state, this session's client copy, and the
        // revision.
        internal void ReplaceCatalog(Catalog catalog)
        {
            // The catalog is set before ApplyCatalogChange runs, so the engine adjusts records
            // against the new catalog; the client copy is then rebuilt from it.
            _engine.Catalog = catalog ?? Catalog.Empty;
            _engine.ApplyCatalogChange(Facts);
            _client = ClientCatalog.Parse(ClientCatalog.Build(_engine.Catalog));
            Revision++;
        }

        // --- IGiverMarkSource: the returning-marks patch's data source ---

        // Mark tables per player, cached so that the givers are not rescanned
        // on every request.
        private readonly Dictionary<string, MarkCache> _marks =
            new Dictionary<string, MarkCache>(StringComparer.Ordinal);

        /// <summary>
        /// The keys a table was built under, compared on each MarksFor call.
        /// </summary>
        private sealed class MarkCache
        {
            internal long Revision;
            internal int Directory;
            internal DateTime At;
            internal MarkTable Table;
        }

        /// <summary>
        /// Returns 0 unless wired, so only Revision and time then decide cache reuse.
        /// </summary>
        internal Func<int> DirectoryVersion = () => 0;

        public MarkTable MarksFor(string player)
        {
            if (string.IsNullOrEmpty(player)) return null;
            DateTime now = _clock.UtcNow;
            int directory = DirectoryVersion();
            MarkCache hit;
            if (_marks.TryGetValue(player, out hit))
            {
                double age = (now - hit.At).TotalSeconds;
                // Read as (same revision and directory and age under 15 s) or age under 1 s, and
                // only if age is not negative. At 0.5 s the table is served even after a change;
                // at 10 s only if nothing changed; at 16 s, or after the clock went back, it is
                // rebuilt.
                if ((hit.Revision == Revision && hit.Directory == directory &&
                    age < MarkMaxAgeSeconds || age < MarkMinGapSeconds) && age >= 0)
                    return hit.Table;
            }
            List<MarkEntry> entries = GiverMarks.Compute(
                _engine.Catalog, Rec(player), _npcs.All(), Facts, now, _store);
            // Beyond the limit, the givers nearest the player win.
            if (entries.Count > 1024)
                entries = GiverMarks.Cap(entries,
                    id => _npcs.PositionOf(_npcs.Find(id)),
                    PlayerPosition == null ? (Position?)null : PlayerPosition(player));
            MarkTable table = new MarkTable(entries);
            // Stores the Revision and directory version the table was built under, so a later
            // change invalidates it.
            _marks[player] = new MarkCache
            {
                Revision = Revision, Directory = directory, At = now, Table = table
            };
            return table;
        }
    }
}
