/*
 * Turns player actions and world events into changes on one character record, and reports each
 * change as an Outcome that says what to show, journal, save or send to the server. Accepting runs
 * StartQuest, which runs the quest's accept actions, writes a grant and may finish the quest at
 * once through CompleteQuest; completing pays out and then HandOver may start or queue the next
 * quest, with a depth count bounding that recursion. A hand-in that moves items is split in two:
 * TurnIn stores a token on the record and Taken completes the quest only when the server answers
 * with that token, while Tick drops stale tokens and expires timed quests. The catalog, clock,
 * random source and options are shared by every call, and ApplyCatalogChange moves stored records
 * forward by renames first and versions second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;

namespace QuestMod.Quests.Engine
{
    // The quest engine. Each method takes the player's record, updates it, and
    // returns an Outcome telling the caller what to say, what to journal, what to save and
    // what to hand to the server. No Valheim type appears here, and the engine never reads
    // the wall clock directly - it asks the clock it was given.
    internal sealed class QuestEngine
    {
        /// <summary>
        /// RunActions refuses to run once depth is above 4, so depths 0 to 4 run; each automatic
        /// hand-off, given quest or completed quest adds one, so a chain A auto-hands to B, whose
        /// accept action gives C, runs C's actions at depth 2.
        /// </summary>
        private const int MaxActionDepth = 4;

        /// <summary>
        /// Unlike the other fields this one is assignable, and every method reads it afresh, so a
        /// replaced catalog applies from the next call onwards.
        /// </summary>
        internal Catalog Catalog;                       // the loaded files - never null
        /// <summary>
        /// Only ApplyCatalogChange reads the store, to walk every stored character; the constructor
        /// gives it no default.
        /// </summary>
        internal readonly QuestStore Store;
        internal readonly IClock Clock;
        internal readonly IRandom Random;
        internal readonly EngineOptions Options;

        /// <summary>
        /// Every argument but the store falls back to a default when null: an empty catalog, the
        /// system clock, a system random source and default options.
        /// </summary>
        internal QuestEngine(Catalog catalog, QuestStore store, IClock clock, IRandom random, EngineOptions options)
        {
            Catalog = catalog ?? Catalog.Empty;
            Store = store;
            Clock = clock ?? SystemClock.Instance;
            Random = random ?? new SystemRandom();
            Options = options ?? new EngineOptions();
        }

        // -------------------------------------------------------------------------
        // What the NPC says

        internal DialogState BuildDialog(CharacterRecord c, NpcInfo npc, IFacts facts)
        {
            // The clock is read once, so every eligibility check while this dialog is built sees
            // the same instant.
            DateTime now = Clock.UtcNow;
            DialogState d = new DialogState { NpcId = npc.Id ?? "", NpcName = npc.Name ?? "", NpcRole = npc.Role ?? "", NpcTown = npc.Town ?? "" };

            // These givers are used only at the end, to find a giver's own line for when nothing
            // is on offer.
            List<GiverDef> myGivers = Catalog.GiversMatching(npc);
            List<DialogEntry> report = new List<DialogEntry>(), progress = new List<DialogEntry>(),
                offer = new List<DialogEntry>(), locked = new List<DialogEntry>(), waiting = new List<DialogEntry>();
            // Every pass below skips ids already here, so the first pass that lists a quest
            // decides how it is shown; a quest already carried is never listed again as an offer.
            HashSet<string> shown = new HashSet<string>(StringComparer.Ordinal);

            // 1. The quests this NPC is currently looking after.
            foreach (ActiveQuest a in OrderedActive(c))
            {
                // A quest the player holds whose definition is gone or switched off is left out of
                // the dialog, though it stays on the record.
                QuestDef q = Catalog.Find(a.Id);
                if (q == null || !q.Enabled) continue; // never walk into a missing block
                // The quest is listed when this NPC either gives it or takes it in.
                bool takes = Catalog.TakesInAt(q, npc);
                bool parts = Catalog.OffersFrom(q, npc);
                if (!takes && !parts) continue;
                shown.Add(q.Id);
                // It counts as report only where it is both ready and taken in here; a ready quest
                // shown at its giver that hands in elsewhere stays a progress entry.
                DialogEntry e = NewEntry(q, takes && a.Ready ? "report" : "progress");
                (takes && a.Ready ? report : progress).Add(e);
            }

            // 2. New offers. Each quest is shown once.
            List<QuestDef> threw = new List<QuestDef>(); // random-only: the NPC offers one of them at random
            // Quests are looked at in catalog order; states other than Offer, Locked and Cooldown
            // fall through the switch and show nothing.
            foreach (QuestDef q in Catalog.Quests)
            {
                if (shown.Contains(q.Id) || !Catalog.OffersFrom(q, npc)) continue;
                OfferView v = Eligibility.Check(Catalog, q, c, facts, now);
                // A random-only quest that is locked or cooling down is not mentioned at all, and
                // one that is offerable only joins the pool below.
                bool randomOnly = IsRandomOnly(q, npc);
                switch (v.State)
                {
                    case OfferState.Offer:
                        if (randomOnly) threw.Add(q);
                        else { offer.Add(NewEntry(q, "offer")); shown.Add(q.Id); }
                        break;
                    case OfferState.Locked:
                        if (randomOnly) break;
                        DialogEntry l = NewEntry(q, "locked");
                        l.Reason = v.Reason ?? "";
                        locked.Add(l);
                        shown.Add(q.Id);
                        break;
                    case OfferState.Cooldown:
                        if (randomOnly) break;
                        DialogEntry w = NewEntry(q, "cooldown");
                        w.SecondsLeft = v.SecondsLeft;
                        waiting.Add(w);
                        shown.Add(q.Id);
                        break;
                }
            }
            // One offer is drawn from the pool on every BuildDialog call, so with three candidates
            // the index Random.Next gives for 3 decides which one this conversation shows.
            if (threw.Count > 0)
            {
                QuestDef pick = threw[Random.Next(threw.Count)];
                offer.Add(NewEntry(pick, "offer"));
                shown.Add(pick.Id);
            }

            // 3. A hand-off that is waiting here, even though its giver does not know this NPC.
            foreach (ChainOffer o in c.ChainOffers)
            {
                // A chain offer for a quest already listed above is skipped, so the giver's own
                // listing wins.
                if (shown.Contains(o.QuestId)) continue;
                QuestDef q = Catalog.Find(o.QuestId);
                if (q == null || !q.Enabled) continue;
                // With a named AtGiver only that giver's NPC can show the offer; without one the
                // quest's own givers show it, just as in the pass above.
                bool here = !string.IsNullOrEmpty(o.AtGiver)
                    ? Catalog.NpcMatchesAny(npc, new[] { o.AtGiver })
                    : Catalog.OffersFrom(q, npc);
                if (!here) continue;
                // The hand-off is only shown while it is offerable now; a locked or cooling
                // hand-off stays silent and is not listed as locked or waiting.
                if (Eligibility.Check(Catalog, q, c, facts, now).State == OfferState.Offer)
                {
                    offer.Add(NewEntry(q, "offer"));
                    shown.Add(q.Id);
                }
            }

            // The entries are ordered report, progress, offer, locked and then waiting, whatever
            // order they were found in.
            d.Entries.AddRange(report); d.Entries.AddRange(progress); d.Entries.AddRange(offer);
            d.Entries.AddRange(locked); d.Entries.AddRange(waiting);

            // Nothing to say: a giver's own line applies before the server's default.
            string custom = null;
            // The loop keeps overwriting, so when two matching givers both set a line, the later
            // one in GiversMatching order wins.
            foreach (GiverDef g in myGivers) if (!string.IsNullOrEmpty(g.NothingText)) custom = g.NothingText;
            // The nothing line stays empty whenever there is any entry, and the server default
            // applies only when no matching giver set one.
            d.NothingText = d.Entries.Count > 0 ? "" : (custom ?? Options.NothingText);
            return d;
        }

        // A quest that only a random giver offers is told about when THAT giver has it, not when any giver speaks.
        private bool IsRandomOnly(QuestDef q, NpcInfo npc)
        {
            // The answer is true only when at least one giver of the quest matches this NPC and
            // every matching giver offers at random; a giver that is unknown or does not match is
            // ignored, and the first matching fixed giver returns false.
            bool sawRandom = false;
            foreach (string id in q.GiverIds)
            {
                GiverDef g = Catalog.FindGiver(id);
                if (g == null || !g.Matches(npc)) continue;
                if (g.Offer != OfferMode.Random) return false;
                sawRandom = true;
            }
            return sawRandom;
        }

        /// <summary>
        /// The title and text are filled in only for a secret quest; locked and cooldown entries
        /// use the progress text, and report uses the completion text, falling back to the progress
        /// text when there is none.
        /// </summary>
        private static DialogEntry NewEntry(QuestDef q, string state)
        {
            DialogEntry e = new DialogEntry { QuestId = q.Id, State = state, Choices = RewardResolver.ChoiceCount(q) };
            if (q.Secret) { e.Title = q.Title; e.Text = state == "offer" ? q.Text.Offer : state == "report" ? (q.Text.Complete ?? q.Text.Progress) : q.Text.Progress; }
            return e;
        }

        // -------------------------------------------------------------------------
        // Player actions

        internal Outcome Talk(CharacterRecord c, NpcInfo npc, IFacts facts)
        {
            // Talking can move talk objectives forward, and ReportProgress may then complete an
            // auto-complete quest during the same call.
            Outcome o = new Outcome();
            List<ProgressEvent> e = Progress.OnTalk(Catalog, c, npc);
            ReportProgress(c, e, o, facts);
            return o;
        }

        internal Outcome Accept(CharacterRecord c, string questId, NpcInfo npc, IFacts facts)
        {
            // The checks run in a fixed order, so a player who already holds a quest hears that
            // before being told that this NPC is not its giver.
            QuestDef q = Catalog.Find(questId);
            if (q == null || !q.Enabled) return Outcome.Deny("qst_eng_not_available");
            if (c.IsActive(q.Id)) return Outcome.Deny("qst_eng_have_it");
            if (npc == null) return Outcome.Deny("qst_eng_ask_giver");

            // A pending hand-off lets an NPC that does not give the quest accept it, but only when
            // the offer names a giver; an offer with no named giver goes through the normal giver
            // test.
            ChainOffer chain = c.FindOffer(q.Id);
            bool viaGiver = Catalog.OffersFrom(q, npc);
            bool viaChain = chain != null && !string.IsNullOrEmpty(chain.AtGiver) && Catalog.NpcMatchesAny(npc, new[] { chain.AtGiver });
            if (!viaGiver && !viaChain) return Outcome.Deny("qst_eng_not_giver");

            DateTime now = Clock.UtcNow;
            OfferView v = Eligibility.Check(Catalog, q, c, facts, now);
            // Locked and any other state reach the default branch, which returns the eligibility
            // reason key or a generic one.
            switch (v.State)
            {
                case OfferState.Cooldown:
                    return Outcome.Deny(EngineText.Make("qst_eng_wait", Arg.Secs(v.SecondsLeft)));
                case OfferState.Closed:
                    return Outcome.Deny("qst_eng_done_already");
                case OfferState.Active:
                    return Outcome.Deny("qst_eng_have_it");
                case OfferState.Offer:
                    break;
                default:
                    return Outcome.Deny(string.IsNullOrEmpty(v.Reason) ? "qst_eng_not_yet" : v.Reason);
            }
            Outcome o = new Outcome { JournalChanged = true, RefreshDialog = true };
            // Room is checked after eligibility, so a locked quest reports its lock rather than a
            // full journal; with MaxActive 1 the singular text key is used.
            if (c.Active.Count >= Options.MaxActive)
                return Outcome.Deny(EngineText.Make(Options.MaxActive == 1 ? "qst_eng_too_many_one" : "qst_eng_too_many",
                                    (Arg)Options.MaxActive));
            // The quest records the NPC's id and a spoken name for the journal, which is empty
            // when the NPC has neither a real name nor a real role.
            StartQuest(c, q, npc.Id, facts, o, 0, GiverShownName(npc));
            return o;
        }

        internal Outcome Decline(CharacterRecord c, string questId, NpcInfo npc)
        {
            // Nothing is recorded; the offer stays as it was.
            return new Outcome { RefreshDialog = true };
        }

        internal Outcome Abandon(CharacterRecord c, string questId)
        {
            // A null id is looked up as the empty string and is denied, since it is not on the
            // record.
            if (!c.Active.TryGetValue(questId ?? "", out ActiveQuest a)) return Outcome.Deny("qst_eng_not_on");
            Outcome o = new Outcome { JournalChanged = true, RefreshDialog = true };
            // The quest is removed before its abandon actions run, so those actions see the record
            // without it.
            RemoveActive(c, a);
            // Dropping the pending token makes a late server answer for this quest fail the token
            // match in Taken.
            if (c.TurnIn != null && c.TurnIn.QuestId == a.Id) c.TurnIn = null;

            QuestDef q = Catalog.Find(a.Id);
            o.Say("abandoned", a.Id);
            // A quest whose definition is gone or switched off is dropped with only the abandoned
            // notice; its actions cannot be looked up.
            if (q != null && q.Enabled)
            {
                List<GrantLine> grants = new List<GrantLine>();
                // Abandon actions run with no world facts, so an eligibility check inside them,
                // such as a non-forced GiveQuest, is judged without what is true in the world.
                RunActions(c, q.OnAbandon, o, grants, NoFacts.Instance, 0);
                MakeGrant(c, q.Id, grants, o);
            }
            return o;
        }

        internal Outcome TurnIn(CharacterRecord c, string questId, NpcInfo npc, int choice, IFacts facts)
        {
            if (!c.Active.TryGetValue(questId ?? "", out ActiveQuest a)) return Outcome.Deny("qst_eng_not_on");
            QuestDef q = Catalog.Find(a.Id);
            if (q == null || !q.Enabled) return Outcome.Deny("qst_eng_not_available");
            if (npc == null || !Catalog.TakesInAt(q, npc)) return Outcome.Deny("qst_eng_not_takes_in");
            if (!a.Ready) return Outcome.Deny("qst_eng_unfinished");

            // With three reward choices the choice must be 0, 1 or 2; a quest without choices
            // accepts any value, because the count is zero.
            int choices = RewardResolver.ChoiceCount(q);
            if (choices > 0 && (choice < 0 || choice >= choices)) return Outcome.Deny("qst_eng_choose_first");

            // A quest that takes no items and gives no items needs no round trip to the server.
            if (!q.HasCollectObjective() && !q.OffersItems())
            {
                // This path completes at once, with no token and no server round trip.
                Outcome plain = new Outcome { JournalChanged = true, RefreshDialog = true };
                CompleteQuest(c, q, a, choice, facts, plain, 0);
                return plain;
            }

            // The server removes the items and writes the grant record while this is in its hands.
            // Only after it answers with this token does the quest complete, so an item can never vanish and a reward never appear.
            DateTime now = Clock.UtcNow;
            // The token replaces any earlier pending one, so a character has one hand-in in flight
            // at a time, and the earlier token's answer will fail to match.
            TurnInToken token = new TurnInToken { Token = NewToken(), QuestId = q.Id, NpcId = npc.Id ?? "", IssuedUtc = now, Choice = choice };
            TakeRequest take = new TakeRequest { Token = token.Token, QuestId = q.Id, NpcId = token.NpcId };

            foreach (ObjectiveDef obj in q.Objectives)
            {
                if (!obj.IsSettledAtTurnIn) continue;
                // An exact quality is used when one is set, else the minimum quality, else 1;
                // Exact tells the server whether only that quality will do, and the count is the
                // objective's Need.
                GrantLine taken = new GrantLine { Kind = GrantKind.Item, Name = obj.Prefab, Count = obj.Need, Quality = obj.Quality ?? (obj.MinQuality ?? 1), Keep = obj.Keep, Exact = obj.Quality.HasValue };
                token.Takes.Add(taken);
                take.Takes.Add(taken);
            }
            // What the quest may pay, so the server can check there is room for it.
            foreach (GrantLine g in PossibleItems(q, choice)) take.MayGive.Add(g);

            c.TurnIn = token;
            // The quest stays active and unchanged until Taken; only the token is stored.
            return new Outcome { Take = take };
        }

        internal Outcome Taken(CharacterRecord c, string tokenText, bool ok, string reason, IFacts facts)
        {
            TurnInToken token = c.TurnIn;
            // An answer without a pending token, or with a different token, is denied and leaves
            // any pending token in place.
            if (token == null || !string.Equals(token.Token, tokenText, StringComparison.Ordinal))
                return Outcome.Deny("qst_eng_handin_invalid");
            // Lateness is measured from when the token was issued: with a grace of 30 s, an answer
            // at 31 s is refused and the token is dropped.
            if ((Clock.UtcNow - token.IssuedUtc).TotalSeconds > Options.TokenGraceSeconds)
            {
                c.TurnIn = null;
                return Outcome.Deny("qst_eng_handin_late");
            }
            // The token is cleared before the server's result is looked at, so each token is
            // answered at most once and a retry needs a new TurnIn.
            c.TurnIn = null;

            // The server's own reason is passed through when it gave one.
            if (!ok) return Outcome.Deny(string.IsNullOrEmpty(reason) ? "qst_eng_handin_failed" : reason);
            // The quest may have left the record between the token and the answer, in which case
            // nothing is paid.
            if (!c.Active.TryGetValue(token.QuestId, out ActiveQuest a)) return Outcome.Deny("qst_eng_no_longer_on");
            QuestDef q = Catalog.Find(a.Id);
            if (q == null || !q.Enabled) return Outcome.Deny("qst_eng_not_available");

            Outcome o = new Outcome { JournalChanged = true, RefreshDialog = true };
            // The reward choice made at the hand-in travels with the token, so the server's answer
            // cannot change it.
            CompleteQuest(c, q, a, token.Choice, facts, o, 0);
            return o;
        }

        // A monster died: count it against every quest that wants it.
        internal Outcome Kill(CharacterRecord c, string prefab, int stars, IFacts facts)
        {
            Outcome o = new Outcome();
            // The star count goes to the progress rules with the prefab, and any quest this makes
            // ready may complete at once.
            ReportProgress(c, Progress.OnKill(Catalog, c, prefab, stars), o, facts);
            return o;
        }

        internal Outcome Outside(CharacterRecord c, string questId, string objectiveId, int amount, IFacts facts)
        {
            Outcome o = new Outcome();
            // A null event means the quest or objective is not being counted on this record.
            ProgressEvent e = Progress.OnOutside(Catalog, c, questId, objectiveId, amount);
            if (e == null) return Outcome.Deny("qst_eng_not_on");
            ReportProgress(c, new List<ProgressEvent> { e }, o, facts);
            return o;
        }

        internal Outcome Ack(CharacterRecord c, IEnumerable<string> ids)
        {
            Outcome o = new Outcome();
            // Only the ids the ledger actually acknowledged are returned to the caller.
            o.AckedIds.AddRange(GrantLedger.Ack(c, ids));
            return o;
        }

        // Called on a slow timer: drops abandoned turn-ins and runs out quests past their deadline.
        internal Outcome Tick(CharacterRecord c, IFacts facts)
        {
            Outcome o = new Outcome();
            DateTime now = Clock.UtcNow;
            // A token whose answer never came is dropped here after the same grace period Taken
            // uses.
            if (c.TurnIn != null && (now - c.TurnIn.IssuedUtc).TotalSeconds > Options.TokenGraceSeconds) c.TurnIn = null;

            // Due quests are collected first because RemoveActive changes the dictionary, and
            // changing a Dictionary while enumerating it throws.
            List<ActiveQuest> due = null;
            foreach (ActiveQuest a in c.Active.Values)
                if (a.ExpiresUtc.HasValue && a.ExpiresUtc.Value <= now) (due ?? (due = new List<ActiveQuest>())).Add(a);
            if (due == null) return o;

            foreach (ActiveQuest a in due)
            {
                RemoveActive(c, a);
                if (c.TurnIn != null && c.TurnIn.QuestId == a.Id) c.TurnIn = null;
                o.JournalChanged = true; o.RefreshDialog = true;
                o.Say("failed", a.Id);

                QuestDef q = Catalog.Find(a.Id);
                if (q != null && q.Enabled)
                {
                    List<GrantLine> grants = new List<GrantLine>();
                    // Unlike Abandon, fail actions run with the real world facts.
                    RunActions(c, q.OnFail, o, grants, facts, 0);
                    MakeGrant(c, q.Id, grants, o);
                }
            }
            return o;
        }

        // The first time a player spawns: give out anything marked to be accepted on first spawn.
        internal Outcome AutoAcceptFirstSpawn(CharacterRecord c, IFacts facts)
        {
            // Nothing on the record marks that the first spawn happened; which quests start is
            // decided only by AutoAccept, Enabled, room and what Eligibility.Check reports.
            Outcome o = new Outcome();
            DateTime now = Clock.UtcNow;
            foreach (QuestDef q in Catalog.Quests)
            {
                if (q.AutoAccept != AutoAccept.FirstSpawn || !q.Enabled) continue;
                // Quests are taken in catalog order, so once the journal is full the later
                // first-spawn quests are skipped.
                if (c.Active.Count >= Options.MaxActive) break;
                if (Eligibility.Check(Catalog, q, c, facts, now).State != OfferState.Offer) continue;
                // The quest has no giver NPC, so the journal falls back to the quest's giver
                // label.
                StartQuest(c, q, "", facts, o, 0);
                o.JournalChanged = true; o.RefreshDialog = true;
            }
            return o;
        }

        internal Outcome Track(CharacterRecord c, string questId, bool on)
        {
            // Turning tracking off only clears it when this quest is the tracked one; in every
            // other case the call still asks for a journal refresh.
            if (on) { if (!c.IsActive(questId ?? "")) return Outcome.Deny("qst_eng_not_on"); c.Tracked = questId; }
            else if (c.Tracked == questId) c.Tracked = null;
            return new Outcome { JournalChanged = true };
        }

        // -------------------------------------------------------------------------
        // A quest is accepted

        private static string GiverShownName(NpcInfo npc)
        {
            // The name is preferred, then the role; for example a name that only echoes the NPC id
            // falls back to the role, and a role that does the same gives the empty string.
            if (npc == null) return "";
            if (IsName(npc.Name, npc.Id)) return npc.Name;
            return IsName(npc.Role, npc.Id) ? npc.Role : "";
        }

        // A real name worth saying, as opposed to a blank the game left or an identifier echoed back.
        private static bool IsName(string name, string id)
        {
            // The comparison trims both sides and ignores case, so a name of " Guard " with an id
            // of "guard" is not counted as a name.
            return !string.IsNullOrWhiteSpace(name)
                && !string.Equals(name.Trim(), (id ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void StartQuest(CharacterRecord c, QuestDef q, string npcId, IFacts facts, Outcome o, int depth, string npcName = "")
        {
            DateTime now = Clock.UtcNow;
            ActiveQuest a = new ActiveQuest
            {
                Id = q.Id, Version = q.Version, Title = q.Title, AcceptedUtc = now,
                GiverNpc = npcId ?? "", GiverName = npcName ?? "",
                ExpiresUtc = q.TimeLimitSeconds > 0 ? now.AddSeconds(q.TimeLimitSeconds) : (DateTime?)null,
            };
            // Only counted objectives get a counter; steps that are settled at the turn-in, such
            // as handing over items, are checked by the server then instead.
            foreach (ObjectiveDef obj in q.Objectives) if (!obj.IsSettledAtTurnIn) a.Objectives[obj.Id] = 0;
            // Readiness is worked out at once, because a quest with nothing to count is ready from
            // the moment it is accepted.
            a.Ready = Progress.ComputeReady(q, a);

            // The new copy is stored before the actions run, so accept actions can find, complete
            // or abandon it.
            c.Active[q.Id] = a;
            // Taking the quest by any route clears its pending hand-off offers.
            c.ChainOffers.RemoveAll(x => x.QuestId == q.Id);
            // The first quest taken while nothing is tracked becomes the tracked one.
            if (c.Tracked == null) c.Tracked = q.Id;

            o.Say("accepted", q.Id);
            o.JournalChanged = true;

            List<GrantLine> grants = new List<GrantLine>();
            // Accept actions run at the depth this quest was started at; HandOver and GiveQuest
            // are what add one.
            RunActions(c, q.OnAccept, o, grants, facts, depth);
            MakeGrant(c, q.Id, grants, o);

            // An auto-complete quest that is already done and has nothing to hand in finishes at once.
            if (a.Ready && q.AutoComplete && !q.HasCollectObjective() && c.Active.ContainsKey(q.Id))
            {
                // The ContainsKey test above covers accept actions that already completed or
                // removed this quest, which would otherwise pay out a second time; completion here
                // uses reward choice 0.
                o.Say("ready", q.Id);
                CompleteQuest(c, q, a, 0, facts, o, depth);
            }
        }

        // -------------------------------------------------------------------------
        // A quest is finished

        private void CompleteQuest(CharacterRecord c, QuestDef q, ActiveQuest a, int choice, IFacts facts, Outcome o, int depth)
        {
            DateTime now = Clock.UtcNow;
            // The quest leaves the active set before any action or hand-over runs, so those see it
            // as finished.
            RemoveActive(c, a);
            // The first completion creates the record with FirstUtc and Count 1; each later one
            // increments Count and moves LastUtc, and NextUtc is recalculated from the repeat
            // rules.
            if (!c.Done.TryGetValue(q.Id, out DoneRecord done)) c.Done[q.Id] = done = new DoneRecord { FirstUtc = now };
            done.Count++; done.LastUtc = now; done.NextUtc = Repeats.NextAvailable(q, now);

            // The resolver gets the random source and the player's choice, so a random reward is
            // drawn here rather than when the hand-in began.
            ResolvedRewards r = RewardResolver.Resolve(q.Rewards, Random, choice);
            // Reward flags are set on the record at once, while items and messages wait in the
            // grant.
            foreach (string f in r.Flags) c.Flags.Add(f);
            List<GrantLine> grants = new List<GrantLine>(r.Lines);

            o.Say("completed", q.Id, q.Text.Complete ?? "");
            o.JournalChanged = true; o.RefreshDialog = true;

            // What a quest did to complete belongs in the same grant as what it paid.
            RunActions(c, q.OnComplete, o, grants, facts, depth);
            MakeGrant(c, q.Id, grants, o);

            // The hand-over comes after the done record is updated, so a next quest that requires
            // this one sees it finished.
            HandOver(c, q, facts, o, depth);
        }

        private void HandOver(CharacterRecord c, QuestDef q, IFacts facts, Outcome o, int depth)
        {
            // Hand-over happens only when a next id is set and the mode is not None.
            if (q.NextId == null || q.Handoff == Handoff.None) return;
            QuestDef next = Catalog.Find(q.NextId);
            if (next == null || !next.Enabled || c.IsActive(next.Id)) return;
            // The next quest must be offerable right now; one that is locked or cooling down is
            // neither started nor queued.
            if (Eligibility.Check(Catalog, next, c, facts, Clock.UtcNow).State != OfferState.Offer) return;

            if (q.Handoff == Handoff.Auto)
            {
                // With a full journal an automatic hand-off does nothing at all: nothing is
                // started and no offer is left.
                if (c.Active.Count >= Options.MaxActive) return;
                StartQuest(c, next, "", facts, o, depth + 1);
                return;
            }
            // One pending offer per next quest, so finishing a quest twice does not queue two.
            if (c.FindOffer(next.Id) != null) return;
            IReadOnlyList<string> where = q.EffectiveTurnIn();
            // The offer waits at the first turn-in giver of the finished quest; with none it is
            // null, and BuildDialog then shows it at the next quest's own givers.
            c.ChainOffers.Add(new ChainOffer { QuestId = next.Id, AtGiver = where.Count > 0 ? where[0] : null });
        }

        // -------------------------------------------------------------------------
        // Shared steps

        private void RemoveActive(CharacterRecord c, ActiveQuest a)
        {
            c.Active.Remove(a.Id);
            if (c.Tracked == a.Id)
            {
                c.Tracked = null;
                // Tracking moves to the earliest accepted quest still held, ties broken by id, or
                // stays null when none is left.
                foreach (ActiveQuest o in OrderedActive(c)) { c.Tracked = o.Id; break; }
            }
        }

        private void MakeGrant(CharacterRecord c, string questId, List<GrantLine> lines, Outcome o)
        {
            // An empty list writes nothing, so a quest without payouts or grant actions adds no
            // ledger entry.
            if (lines.Count == 0) return;
            GrantLedger.Create(c, questId, lines, Clock.UtcNow);
            o.GrantsChanged = true;
        }

        // Apply what the world did to a quest, remember it, and speak.
        private void ReportProgress(CharacterRecord c, List<ProgressEvent> events, Outcome o, IFacts facts)
        {
            // Every event becomes a progress notice and a journal change, whether or not it made a
            // quest ready.
            foreach (ProgressEvent e in events)
            {
                o.JournalChanged = true;
                o.Notices.Add(new Notice { Kind = "progress", QuestId = e.QuestId, ObjectiveId = e.ObjectiveId, Have = e.Have, Need = e.Need });
                if (!e.NowReady) continue;

                o.Say("ready", e.QuestId);
                o.RefreshDialog = true;
                QuestDef q = Catalog.Find(e.QuestId);
                // auto_complete hands the quest over itself, but needs an NPC to take the
                // item - so a Collect quest waits for its NPC even if it was meant to
                // finish on its own.
                ActiveQuest a;
                // The record is checked again because an earlier event in the same batch may
                // already have completed or removed this quest; the chain starts over at depth 0.
                if (q != null && q.AutoComplete && !q.HasCollectObjective() && c.Active.TryGetValue(q.Id, out a))
                    CompleteQuest(c, q, a, 0, facts, o, 0);
            }
        }

        // -------------------------------------------------------------------------
        // Actions a quest runs

        private void RunActions(CharacterRecord c, List<ActionDef> actions, Outcome o, List<GrantLine> lines, IFacts facts, int depth)
        {
            // The limit stops the whole action list at that depth, and the log entry is the only
            // sign of it.
            if (depth > MaxActionDepth) { o.Log.Add("quest actions nested too deep: stopped"); return; }

            foreach (ActionDef a in actions)
            {
                // Actions that are not active are skipped without affecting the rest of the list.
                if (!a.IsActive) continue;
                switch (a.Kind)
                {
                    // A message travels in the grant with the payout rather than being said
                    // straight away, while a notice is said at once.
                    case ActionKind.Message: lines.Add(new GrantLine { Kind = GrantKind.Message, Name = a.Text }); break;
                    case ActionKind.Notice: o.Say("info", null, a.Text); break;
                    // Flags change on the record at once, while player keys are handed on as grant
                    // lines.
                    case ActionKind.SetFlag: c.Flags.Add(a.Text); break;
                    case ActionKind.ClearFlag: c.Flags.Remove(a.Text); break;
                    case ActionKind.PlayerKeyAdd: lines.Add(new GrantLine { Kind = GrantKind.KeyAdd, Name = a.Text }); break;
                    case ActionKind.PlayerKeyRemove: lines.Add(new GrantLine { Kind = GrantKind.KeyRemove, Name = a.Text }); break;
                    // A count below 1, such as 0 or -2, gives one item.
                    case ActionKind.GiveItem: lines.Add(new GrantLine { Kind = GrantKind.Item, Name = a.Prefab, Count = Math.Max(1, a.Count) }); break;
                    case ActionKind.GiveQuest: GiveQuest(c, a, facts, o, depth); break;
                    case ActionKind.CompleteQuest:
                        // Completing from an action pays out with choice 0 and takes no items, one
                        // level deeper.
                        if (c.Active.TryGetValue(a.Text, out ActiveQuest done))
                        {
                            QuestDef q = Catalog.Find(a.Text);
                            if (q != null && q.Enabled) CompleteQuest(c, q, done, 0, facts, o, depth + 1);
                        }
                        break;
                    case ActionKind.AbandonQuest:
                        // Unlike Abandon, this removal runs none of that quest's abandon actions
                        // and writes no grant.
                        if (c.Active.TryGetValue(a.Text, out ActiveQuest gone)) { RemoveActive(c, gone); o.JournalChanged = true; o.Say("abandoned", gone.Id); }
                        break;
                }
            }
        }

        private void GiveQuest(CharacterRecord c, ActionDef a, IFacts facts, Outcome o, int depth)
        {
            QuestDef q = Catalog.Find(a.Text);
            if (q == null || !q.Enabled || c.IsActive(q.Id)) return;
            // Force skips only the eligibility check; a missing, disabled or already held quest
            // and a full journal still stop it.
            if (!a.Force && Eligibility.Check(Catalog, q, c, facts, Clock.UtcNow).State != OfferState.Offer) return;
            if (c.Active.Count >= Options.MaxActive) return;
            // The given quest has no giver NPC and starts one level deeper than the action that
            // gave it.
            StartQuest(c, q, "", facts, o, depth + 1);
        }

        // -------------------------------------------------------------------------
        // What a quest can pay, for the server's inventory check

        private static List<GrantLine> PossibleItems(QuestDef q, int choice)
        {
            List<GrantLine> r = new List<GrantLine>();
            foreach (RewardDef x in q.Rewards) AddPossible(x, choice, r);
            return r;
        }

        private static void AddPossible(RewardDef r, int choice, List<GrantLine> into)
        {
            switch (r.Kind)
            {
                case RewardKind.Item:
                    // Count and quality are raised to at least 1, as the grant would be.
                    into.Add(new GrantLine { Kind = GrantKind.Item, Name = r.Prefab, Count = Math.Max(1, r.Count), Quality = Math.Max(1, r.Quality) });
                    break;
                case RewardKind.ChooseOne:
                    // A choose-one reward adds only the chosen option: with options axe and bow
                    // and choice 1, only the bow; an out-of-range choice adds nothing, and
                    // non-item kinds add nothing.
                    if (choice >= 0 && choice < r.Options.Count) AddPossible(r.Options[choice], choice, into);
                    break;
                case RewardKind.RandomOne:
                    foreach (RewardDef o in r.Options) AddPossible(o, choice, into); // only one will land, but all are promised room
                    break;
            }
        }

        // -------------------------------------------------------------------------
        // Plumbing

        private string NewToken()
        {
            // The token is 16 bytes from the cryptographic generator written as 32 lowercase hex
            // digits after the "t-" prefix, 34 characters in all, which is the builder's capacity.
            byte[] b = new byte[16];
            using (RandomNumberGenerator g = RandomNumberGenerator.Create()) g.GetBytes(b);
            System.Text.StringBuilder sb = new System.Text.StringBuilder("t-", 34);
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static List<ActiveQuest> OrderedActive(CharacterRecord c)
        {
            // A new sorted list is returned, oldest accepted first and ties by ordinal id, so the
            // result does not depend on dictionary order.
            List<ActiveQuest> list = new List<ActiveQuest>(c.Active.Values);
            list.Sort((x, y) => { int t = x.AcceptedUtc.CompareTo(y.AcceptedUtc); return t != 0 ? t : string.CompareOrdinal(x.Id, y.Id); });
            return list;
        }

        // -------------------------------------------------------------------------
        // What the journal and marker screens read.

        // The NPC a quest was taken from: its current name, else the name it had then,
        // else - while the quest still exists - the label of its givers.
        private string JournalGiverName(ActiveQuest a, QuestDef q, bool live, Func<string, string> npcName)
        {
            // A quest with no giver NPC, as given on spawn, by an action, a hand-off or an admin,
            // shows the giver label while it exists and nothing once retired.
            if (string.IsNullOrEmpty(a.GiverNpc)) return live ? Catalog.GiverLabel(q.GiverIds) : "";
            // The lookup is called only when one was passed in; without it the name stored at
            // acceptance is used.
            string fromNpc = npcName != null ? npcName(a.GiverNpc) : "";
            if (IsName(fromNpc, a.GiverNpc)) return fromNpc;
            if (IsName(a.GiverName, a.GiverNpc)) return a.GiverName;
            return live ? Catalog.GiverLabel(q.GiverIds) : "";
        }

        internal JournalState BuildJournal(CharacterRecord c, Func<string, string> npcName)
        {
            DateTime now = Clock.UtcNow;
            JournalState j = new JournalState { CatalogRev = Catalog.Revision ?? "", Tracked = c.Tracked ?? "", MaxActive = Options.MaxActive };

            foreach (ActiveQuest a in OrderedActive(c))
            {
                QuestDef q = Catalog.Find(a.Id);
                bool live = q != null && q.Enabled;
                JournalQuest jq = new JournalQuest
                {
                    Id = a.Id, Version = a.Version,
                    State = !live ? "retired" : a.Ready ? "ready" : "active",
                    // A retired quest keeps the title it had when it was taken.
                    Title = live ? q.Title : (a.Title ?? a.Id),
                    GiverNpc = a.GiverNpc ?? "",
                    GiverName = JournalGiverName(a, q, live, npcName),
                    TurnInName = live ? Catalog.GiverNames(q.EffectiveTurnIn()) : "",
                    TurnInHint = live ? (q.TurnInHint ?? "") : "",
                    TimeLeftSeconds = a.ExpiresUtc.HasValue ? Math.Max(0, (int)Math.Ceiling((a.ExpiresUtc.Value - now).TotalSeconds)) : -1,
                };
                if (live)
                {
                    // A counter left over for a step the new version treats as settled at the
                    // turn-in would read as progress that never moves, so it is shown as what
                    // it is: nothing settled yet.
                    foreach (ObjectiveDef obj in q.Objectives)
                        jq.Objectives.Add(new KeyValuePair<string, int>(obj.Id, obj.IsSettledAtTurnIn ? 0 : a.Counter(obj.Id)));
                }
                else
                {
                    // A retired quest shows its stored counters as they are, since there is no
                    // definition to name or cap them.
                    foreach (KeyValuePair<string, int> kv in a.Objectives) jq.Objectives.Add(kv);
                }
                j.Active.Add(jq);
            }

            // Finished quests are listed in ordinal id order, and a record with a count of zero or
            // less is left out.
            List<string> ids = new List<string>(c.Done.Keys);
            ids.Sort(StringComparer.Ordinal);
            foreach (string id in ids)
            {
                DoneRecord d = c.Done[id];
                if (d.Count <= 0) continue;
                JournalDone jd = new JournalDone { Id = id, Times = d.Count };
                QuestDef q = Catalog.Find(id);
                // A cooldown is shown only while the repeat rules report Waiting, and only for
                // quests still in the catalog.
                if (q != null && Repeats.StateOf(q, d, now, out int left) == RepeatState.Waiting) jd.CooldownSeconds = left;
                j.Done.Add(jd);
            }
            return j;
        }

        internal List<MarkerEntry> MarkersFor(CharacterRecord c, IEnumerable<NpcInfo> npcs, IFacts facts)
        {
            List<MarkerEntry> markers = new List<MarkerEntry>();
            DateTime now = Clock.UtcNow;

            foreach (NpcInfo npc in npcs)
            {
                // NPCs without an id are skipped, and so is any NPC no giver matches, even if a
                // hand-off waits there.
                if (npc == null || string.IsNullOrEmpty(npc.Id)) continue;
                // Only an NPC some giver knows about gets a marker.
                if (Catalog.GiversMatching(npc).Count == 0) continue;
                string kind = null;

                // A quest being carried wins over any offer on the same board, and a
                // quest ready to hand in at this NPC wins over waiting at this NPC.
                foreach (ActiveQuest a in c.Active.Values)
                {
                    QuestDef q = Catalog.Find(a.Id);
                    if (q == null || !q.Enabled) continue;
                    if (a.Ready && Catalog.TakesInAt(q, npc)) { kind = "ready"; break; }
                    if (kind == null && (Catalog.OffersFrom(q, npc) || Catalog.TakesInAt(q, npc))) kind = "progress";
                }
                // When nothing is ready here an offerable quest turns the marker to offer,
                // replacing progress, so the strength is ready, then offer, then progress.
                if (kind != "ready")
                {
                    bool offered = false;
                    foreach (QuestDef q in Catalog.Quests)
                    {
                        if (!Catalog.OffersFrom(q, npc)) continue;
                        // This loop stops at the first quest Eligibility.Check reports as
                        // offerable from this NPC.
                        if (Eligibility.Check(Catalog, q, c, facts, now).State == OfferState.Offer) { offered = true; break; }
                    }
                    if (!offered)
                    {
                        foreach (ChainOffer o in c.ChainOffers)
                        {
                            QuestDef q = Catalog.Find(o.QuestId);
                            if (q == null || !q.Enabled) continue;
                            // Here only a hand-off with a named giver counts; one without a name
                            // is already covered by the giver loop above.
                            if (string.IsNullOrEmpty(o.AtGiver) || !Catalog.NpcMatchesAny(npc, new[] { o.AtGiver })) continue;
                            if (Eligibility.Check(Catalog, q, c, facts, now).State == OfferState.Offer) { offered = true; break; }
                        }
                    }
                    if (offered) kind = "offer";
                }
                if (kind != null) markers.Add(new MarkerEntry { NpcId = npc.Id, Marker = kind });
            }
            return markers;
        }

        // -------------------------------------------------------------------------
        // The server's admin commands, for one player at a time.

        // Give a quest by id, bypassing its giver, its requires and its cooldown. Starting
        // the quest runs its accept actions, which may remove it again right there.
        internal Outcome AdminGive(CharacterRecord c, string questId, IFacts facts)
        {
            QuestDef q = Catalog.Find(questId);
            // Admin messages are plain English rather than text keys.
            if (q == null) return Outcome.Deny("No quest called '" + questId + "'.");
            if (!q.Enabled) return Outcome.Deny("'" + questId + "' is switched off: " + q.DisabledReason);
            if (c.IsActive(q.Id)) return Outcome.Deny("The player already has that quest.");
            Outcome o = new Outcome { JournalChanged = true, RefreshDialog = true };
            // Room in the journal is not checked, so an admin can give more than MaxActive quests.
            StartQuest(c, q, "", facts, o, 0);
            return o;
        }

        // Skip to the end of a quest: give it if it is not already held, then complete it
        // and pay out, without taking any items.
        internal Outcome AdminComplete(CharacterRecord c, string questId, IFacts facts)
        {
            QuestDef q = Catalog.Find(questId);
            if (q == null) return Outcome.Deny("No quest called '" + questId + "'.");
            if (!q.Enabled) return Outcome.Deny("'" + questId + "' is switched off: " + q.DisabledReason);
            Outcome o = new Outcome { JournalChanged = true, RefreshDialog = true };
            if (!c.Active.TryGetValue(q.Id, out ActiveQuest a))
            {
                StartQuest(c, q, "", facts, o, 0);
                if (!c.Active.TryGetValue(q.Id, out a)) return o; // it ended on the spot
            }
            // A pending hand-in for this quest is dropped, so its late answer cannot pay out a
            // second time.
            if (c.TurnIn != null && c.TurnIn.QuestId == q.Id) c.TurnIn = null;
            // Completion pays out with choice 0 and takes no items.
            CompleteQuest(c, q, a, 0, facts, o, 0);
            return o;
        }

        // Wipe a quest from a player's own record: the live copy, the completion record, any
        // pending hand-off offer, and a turn-in that is waiting. The flags and keys it granted stay.
        internal Outcome AdminReset(CharacterRecord c, string questId)
        {
            bool any = false;
            // Each part of the record is cleared on its own, and the command is denied only when
            // none of them held the quest.
            if (c.Active.TryGetValue(questId, out ActiveQuest a)) { RemoveActive(c, a); any = true; }
            any |= c.Done.Remove(questId);
            any |= c.ChainOffers.RemoveAll(x => x.QuestId == questId) > 0;
            if (c.TurnIn != null && c.TurnIn.QuestId == questId) c.TurnIn = null;
            if (!any) return Outcome.Deny("The player has no record of '" + questId + "'.");
            return new Outcome { JournalChanged = true, RefreshDialog = true };
        }

        internal Outcome AdminResetAll(CharacterRecord c)
        {
            // Flags are not cleared, so flag-based requirements still hold after a full reset.
            c.Active.Clear(); c.Done.Clear(); c.ChainOffers.Clear();
            c.TurnIn = null; c.Tracked = null;
            return new Outcome { JournalChanged = true, RefreshDialog = true };
        }

        internal Outcome AdminFlag(CharacterRecord c, string flag, bool on)
        {
            // Only the dialog is refreshed; the journal is not marked as changed.
            if (on) c.Flags.Add(flag); else c.Flags.Remove(flag);
            return new Outcome { RefreshDialog = true };
        }

        // One quest, where the player stands with it and what is true in this world - the
        // reason an NPC did or did not say anything. English: it is read by an administrator,
        // in a console or a ticket.
        internal string Why(CharacterRecord c, string questId, IFacts facts)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            QuestDef q = Catalog.Find(questId);
            // An id the catalog no longer knows can still be held or finished on the record, and
            // both are reported.
            if (q == null)
            {
                sb.AppendLine("No quest called '" + questId + "'.");
                if (c.Active.ContainsKey(questId)) sb.AppendLine("The player holds it, retired (it is no longer in the files).");
                if (c.Done.ContainsKey(questId)) sb.AppendLine("The player finished it " + c.Done[questId].Count + " time(s).");
                return sb.ToString();
            }
            DateTime now = Clock.UtcNow;
            // The header gives id, quoted title, version and position, such as an id q1 titled
            // Wolves at version 2 giving q1, "Wolves", v2 and then the position.
            sb.AppendLine(string.Format("{0}  \"{1}\"  v{2}  ({3})", q.Id, q.Title, q.Version, q.Pos));
            if (q.Import.Count > 0)
            {
                List<string> owns = new List<string>();
                foreach (KeyValuePair<string, string> kv in q.Import) owns.Add(kv.Key + "=" + kv.Value);
                sb.AppendLine("imported: " + string.Join(", ", owns));
            }
            sb.AppendLine(q.Enabled ? "enabled" : "SWITCHED OFF: " + q.DisabledReason);
            foreach (Diagnostic d in Catalog.Diagnostics.For(q.Id)) sb.AppendLine("  " + d);
            sb.AppendLine("givers: " + (q.GiverIds.Count == 0 ? "(none)" : string.Join(", ", q.GiverIds)) +
                "; turn in at: " + (q.EffectiveTurnIn().Count == 0 ? "(none)" : string.Join(", ", q.EffectiveTurnIn())));
            foreach (string gid in q.GiverIds)
            {
                GiverDef g = Catalog.FindGiver(gid);
                if (g == null) sb.AppendLine("  giver '" + gid + "' is not defined");
                else if (!g.IsBound) sb.AppendLine("  giver '" + gid + "' is not bound to an NPC");
            }

            // An active quest stops the report here, so repeat and eligibility details are given
            // only when the quest is not held.
            if (c.Active.TryGetValue(q.Id, out ActiveQuest a))
            {
                sb.AppendLine("state: ACTIVE" + (a.Ready ? " (ready to turn in)" : ""));
                foreach (ObjectiveDef obj in q.Objectives)
                    sb.AppendLine("  " + obj.Id + ": " + obj.Describe() + "  " + (obj.IsSettledAtTurnIn ? "(items are taken at the turn-in)" : a.Counter(obj.Id) + "/" + obj.Need));
                if (a.ExpiresUtc.HasValue) sb.AppendLine("  expires " + StoreJson.Iso(a.ExpiresUtc.Value));
                return sb.ToString();
            }
            DoneRecord rec = c.DoneOf(q.Id);
            RepeatState rs = Repeats.StateOf(q, rec, now, out int left);
            // The repeat line joins the rule, the completion history and the repeat state, adding
            // the seconds left only while waiting.
            sb.AppendLine("repeat: " + (q.Repeat.Never ? "never" : "after " + q.Repeat.AfterSeconds + " s") +
                (rec != null ? string.Format("; finished {0}x, last {1}", rec.Count, StoreJson.Iso(rec.LastUtc)) : "; never finished") +
                string.Format("; {0}", rs) + (rs == RepeatState.Waiting ? string.Format(" ({0} s left)", left) : ""));
            // The requirement tree is explained one indent deep before the overall offer state.
            if (q.Requires != null) Eligibility.Explain(Catalog, q.Requires, c, facts, now, 1, sb);
            OfferView v = Eligibility.Check(Catalog, q, c, facts, now);
            sb.AppendLine("offer state: " + v.State + (string.IsNullOrEmpty(v.Reason) ? "" : " - " + EngineText.English(v.Reason)));
            if (c.Active.Count >= Options.MaxActive)
                sb.AppendLine(string.Format("the player already holds {0} quests (the most is {1})", c.Active.Count, Options.MaxActive));
            ChainOffer o = c.FindOffer(q.Id);
            if (o != null) sb.AppendLine("a hand-off offer waits at " + (o.AtGiver ?? "its giver"));
            return sb.ToString();
        }

        // -------------------------------------------------------------------------
        // A new catalog replaced the old one: give every record that has drifted a chance to catch up.
        internal Dictionary<string, Outcome> ApplyCatalogChange(IFacts facts)
        {
            Dictionary<string, Outcome> map = new Dictionary<string, Outcome>(StringComparer.Ordinal);
            foreach (CharacterRecord c in Store.Characters.Values)
            {
                Outcome o = new Outcome();
                // The single bar runs both steps even when renames already changed something;
                // renames go first so version checks find records under their new ids.
                bool dirty = ApplyRenames(c) | ApplyVersions(c, facts, o);
                // an offer waiting on a quest that has been deleted can never be taken
                int gone = c.ChainOffers.RemoveAll(x => Catalog.Find(x.QuestId) == null);
                if (gone > 0) dirty = true;
                // Only characters whose record changed or who were told something get an entry,
                // keyed by the record's key.
                if (dirty || o.Notices.Count > 0) { o.JournalChanged = true; o.RefreshDialog = true; map[c.Key] = o; }
            }
            return map;
        }

        private bool ApplyRenames(CharacterRecord c)
        {
            bool changed = false;
            foreach (QuestDef q in Catalog.Quests)
            {
                foreach (string oldId in q.RenamedFrom)
                {
                    // An id listing itself among its old names is skipped.
                    if (oldId == q.Id) continue;
                    if (c.Active.TryGetValue(oldId, out ActiveQuest a))
                    {
                        c.Active.Remove(oldId);
                        // When the player already holds the quest under its new id, the old copy
                        // is dropped and the new one kept.
                        if (!c.Active.ContainsKey(q.Id)) { a.Id = q.Id; c.Active[q.Id] = a; }
                        if (c.Tracked == oldId) c.Tracked = q.Id;
                        changed = true;
                    }
                    if (c.Done.TryGetValue(oldId, out DoneRecord d))
                    {
                        c.Done.Remove(oldId);
                        if (c.Done.TryGetValue(q.Id, out DoneRecord kept))
                        {
                            // Completion histories are merged: 2 finishes under the old id and 3
                            // under the new give 5, with the earliest first and latest last times;
                            // the kept record's NextUtc stays.
                            kept.Count += d.Count;
                            if (d.FirstUtc < kept.FirstUtc) kept.FirstUtc = d.FirstUtc;
                            if (d.LastUtc > kept.LastUtc) kept.LastUtc = d.LastUtc;
                        }
                        else c.Done[q.Id] = d;
                        changed = true;
                    }
                    // Pending hand-offs are pointed at the new id too.
                    foreach (ChainOffer o in c.ChainOffers) if (o.QuestId == oldId) { o.QuestId = q.Id; changed = true; }
                }
            }
            return changed;
        }

        private bool ApplyVersions(CharacterRecord c, IFacts facts, Outcome o)
        {
            bool changed = false;
            // A copy is walked because completing or abandoning removes entries from the
            // dictionary.
            foreach (ActiveQuest a in new List<ActiveQuest>(c.Active.Values))
            {
                QuestDef q = Catalog.Find(a.Id);
                // Retired or switched-off quests and quests already at the current version are
                // left alone.
                if (q == null || !q.Enabled || a.Version == q.Version) continue;
                changed = true;
                // The stored version and title are updated before the chosen rule runs.
                a.Version = q.Version;
                a.Title = q.Title;
                switch (q.OnChange)
                {
                    case OnChange.Keep:
                        KeepProgress(q, a);
                        break;
                    case OnChange.Restart:
                        foreach (ObjectiveDef obj in q.Objectives) if (!obj.IsSettledAtTurnIn) a.Objectives[obj.Id] = 0;
                        // After a restart, counters for steps the new version no longer has are
                        // removed.
                        foreach (string stale in new List<string>(a.Objectives.Keys))
                            if (q.FindObjective(stale) == null) a.Objectives.Remove(stale);
                        a.Ready = Progress.ComputeReady(q, a);
                        o.Say("info", q.Id, EngineText.Make("qst_eng_changed_restart", (Arg)q.Title));
                        break;
                    case OnChange.Complete:
                        o.Say("info", q.Id, EngineText.Make("qst_eng_changed_complete", (Arg)q.Title));
                        // Completing on change pays out with choice 0 and takes no items, just as
                        // an admin completion does.
                        CompleteQuest(c, q, a, 0, facts, o, 0);
                        break;
                    case OnChange.Abandon:
                        // Removal on change runs no abandon actions.
                        RemoveActive(c, a);
                        o.Say("info", q.Id, EngineText.Make("qst_eng_changed_removed", (Arg)q.Title));
                        break;
                }
            }
            return changed;
        }

        // counters carry over, capped at what the new version needs; a step the new version
        // no longer has, or settles at the turn-in, is dropped
        private static void KeepProgress(QuestDef q, ActiveQuest a)
        {
            Dictionary<string, int> kept = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ObjectiveDef obj in q.Objectives)
            {
                if (obj.IsSettledAtTurnIn) continue;
                // A counter of 7 under an old need of 10, against a new need of 5, keeps 5; a step
                // with no counter carries over as whatever Counter reports for it.
                kept[obj.Id] = Math.Min(a.Counter(obj.Id), obj.Need);
            }
            a.Objectives = kept;
            // Readiness is worked out again, so lowering a need can make the quest ready without a
            // new progress event.
            a.Ready = Progress.ComputeReady(q, a);
        }
    }
}
