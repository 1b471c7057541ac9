/*
 * Runs offline checks on the quest reader, the quest wording helpers, the pin set and the tracker
 * builder, and prints one ok or FAIL line per check through a callback the caller passes in. Run
 * stores that callback, resets the shared pass and fail counters, and then runs five groups in a
 * fixed order: the journal, the dialog, the wording, the pins and the malformed documents. Every
 * Check call updates those counters. The sample documents are string constants at the start and
 * end of the class. The pins group parses the journal samples again itself instead of reusing what
 * the journal group read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuestMod.Quests;

/// <summary>
/// questcheck — the quest reading tests, run offline. It reads a journal and a dialog, reads documents that
/// are wrong in a number of ways, reads and writes the pinned-quest list, and builds the tracker's blocks out
/// of a read journal and that pin list.
/// </summary>
internal static class QuestSelfTest
{
    // A journal with two ready quests and one finished one.
    private const string PinnedJournal =
        "{\"v\":1,\"maxActive\":10,\"tracked\":\"meadowstead_herald_news\"," +
        "\"active\":[" +
        "{\"id\":\"meadowstead_herald_news\",\"title\":\"News for the Huntmaster\",\"state\":\"ready\"," +
        "\"giver\":{\"npc\":\"meadowstead.herald\",\"name\":\"Sigrid the Herald\",\"town\":\"meadowstead\"}," +
        "\"turnIn\":{\"npc\":null,\"name\":\"The Huntmaster\",\"hint\":null}," +
        "\"text\":\"The Huntmaster keeps to the hunting lodge at the edge of the meadow. Go and tell him the Herald sent you.\"," +
        "\"objectives\":[{\"id\":\"meet\",\"kind\":\"talk\",\"label\":\"The Huntmaster\",\"have\":1,\"need\":1,\"done\":true}]," +
        "\"timeLeftS\":null,\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":10}]}," +
        "{\"id\":\"meadowstead_tanner_hides\",\"title\":\"Hides for the Drying Racks\",\"state\":\"ready\"," +
        "\"giver\":{\"npc\":\"meadowstead.tanner\",\"name\":\"Tove the Tanner\",\"town\":\"meadowstead\"}," +
        "\"turnIn\":{\"npc\":null,\"name\":\"The Tanner\",\"hint\":null}," +
        "\"text\":\"Five hides, no fewer. You will find the deer grazing out on the open meadow.\"," +
        "\"objectives\":[{\"id\":\"hides\",\"kind\":\"collect\",\"label\":\"DeerHide\",\"have\":3,\"need\":5,\"done\":false}]," +
        "\"timeLeftS\":null,\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":40}]}],\"done\":" +
        "[{\"id\":\"meadowstead_huntmaster_boars\",\"title\":\"Boars in the Barley\",\"times\":1}]}";

    // A dialog with one quest on offer.
    private const string PinnedOffer =
        "{\"v\":1,\"npc\":{\"id\":\"meadowstead.herald\",\"name\":\"Sigrid the Herald\",\"role\":\"Herald\",\"town\":\"meadowstead\"}," +
        "\"playerTitle\":\"Seasoned Hunter\",\"nothingText\":null," +
        "\"entries\":[{\"quest\":\"meadowstead_herald_news\",\"state\":\"offer\",\"title\":\"News for the Huntmaster\"," +
        "\"text\":\"Welcome to Meadowstead, traveller. The Huntmaster is short of hands this season, and my legs are too old to carry word to the lodge. Would you go and tell him the Herald sent you?\"," +
        "\"refuse\":\"No trouble. I will find another pair of boots for it.\"," +
        "\"objectives\":[{\"id\":\"meet\",\"kind\":\"talk\",\"label\":\"The Huntmaster\",\"have\":0,\"need\":1,\"done\":false}]," +
        "\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":10}],\"choice\":false}]}";

    // A giver with nothing to say: no entries and a line to put in their mouth.
    private const string NothingToOffer =
        "{\"v\":1,\"npc\":{\"id\":\"meadowstead.huntmaster\",\"name\":\"The Huntmaster\",\"role\":\"Huntmaster\",\"town\":\"meadowstead\"}," +
        "\"playerTitle\":null,\"nothingText\":\"I have no work for you today.\",\"entries\":[]}";

    /// <summary>
    /// Counters shared by every Check in one Run. Run sets both to zero at its start, so running it
    /// a second time does not add to the earlier totals.
    /// </summary>
    private static int _failed, _passed;
    /// <summary>
    /// Set only by Run. Check and each group use it with the null-forgiving operator, so they can
    /// only be called while Run is in progress.
    /// </summary>
    private static Action<string>? _say;

    /// <summary>
    /// Adds one to the right counter and prints the result. The detail is printed in parentheses
    /// only when the check failed and a detail was given; a passing line never shows it.
    /// </summary>
    private static void Check(string what, bool ok, string? detail = null)
    {
        if (ok) _passed++; else _failed++;
        _say!((ok ? "  ok    " : "  FAIL  ") + what + (!ok && detail != null ? "  (" + detail + ")" : ""));
    }

    /// <summary>
    /// Returns the number of failed checks, so 0 means every check passed. The summary line goes to
    /// the same callback as the check lines.
    /// </summary>
    public static int Run(Action<string> say)
    {
        _say = say;
        _failed = 0; _passed = 0;
        // Switched back off in the finally block even if a group throws. In that case the
        // exception still escapes, and the summary line and return value are never reached.
        QuestText.EnglishOnly = true;           // the expected words below are the English ones
        try
        {
            Journal();
            Dialog();
            Text();
            Pins();
            Hostile();
        }
        finally { QuestText.EnglishOnly = false; }
        say($"questcheck (offline): {_passed} passed, {_failed} failed");
        return _failed;
    }

    // ---------------------------------------------------------------- the journal

    private static void Journal()
    {
        _say!("questcheck: the journal");
        // If parsing fails, the remaining journal checks are skipped, because each of them needs
        // the parsed journal.
        bool ok = QuestJson.TryParseJournal(PinnedJournal, out QuestJournal? jn, out var why);
        Check("the pinned journal is read", ok && jn != null, why);
        if (!ok) return;

        Check("two active quests, ten allowed",
            jn!.Active.Count == 2 && jn.MaxActive == 10);
        // The tracked id must resolve to the matching active quest, not just be stored as text.
        Check("the tracked quest is named and found",
            jn.Tracked == "meadowstead_herald_news" && jn.TrackedQuest != null
            && jn.TrackedQuest.Title == "News for the Huntmaster");

        var hn = jn.Find("meadowstead_herald_news");
        Check("a quest's id, title, state",
            hn != null && hn.Id == "meadowstead_herald_news" && hn.Title == "News for the Huntmaster"
            && hn.State == "ready" && hn.IsReady);
        // A turn-in hint that is null in the JSON must come back as an empty string.
        Check("its giver and its turn-in",
            hn != null && hn.GiverName == "Sigrid the Herald" && hn.GiverTown == "meadowstead"
            && hn.TurnInName == "The Huntmaster" && hn.TurnInHint == "");
        Check("its text", hn != null && hn.Text.StartsWith("The Huntmaster keeps"));
        // A null timeLeftS is read as -1, which means the quest has no time limit. The
        // wrong-documents group shows that 0 means the time has run out.
        Check("a null time limit is no limit", hn != null && hn.TimeLeftS == -1);

        Check("a talk objective, done", hn != null && hn.Objectives.Count == 1
            && hn.Objectives[0].Kind == "talk" && hn.Objectives[0].Done
            && hn.Objectives[0].Have == 1 && hn.Objectives[0].Need == 1);
        // The reward JSON has no chance field, so the chance defaults to 100 percent.
        Check("a reward: item, label, count", hn != null && hn.Rewards.Count == 1
            && hn.Rewards[0].Kind == "item" && hn.Rewards[0].Label == "Coins" && hn.Rewards[0].Count == 10
            && hn.Rewards[0].Chance == 100);

        var ht = jn.Find("meadowstead_tanner_hides");
        var c = ht != null && ht.Objectives.Count == 1 ? ht.Objectives[0] : null;
        Check("a collect objective: three of five, not done",
            c != null && c.Kind == "collect" && c.Have == 3 && c.Need == 5 && !c.Done);
        // The fraction is Have/Need, so 3/5 gives 0.6. The float is compared within 0.001 rather
        // than for exact equality.
        Check("and its bar is three fifths", c != null && Math.Abs(c.Fraction - 0.6f) < 0.001f);

        Check("the finished list: id, title, times",
            jn.Done.Count == 1 && jn.Done[0].Id == "meadowstead_huntmaster_boars"
            && jn.Done[0].Title == "Boars in the Barley" && jn.Done[0].Times == 1);

        // ---- a retired quest, a timed one, odd rewards
        bool ok2 = QuestJson.TryParseJournal(OddJournal, out QuestJournal? jo, out why);
        Check("a journal with a retired quest, a timed one and odd rewards is read",
            ok2 && jo != null && jo.Active.Count == 2, why);
        if (!ok2) return;

        // A tracked value of null becomes the empty id, and then no tracked quest is found.
        Check("nothing tracked (null) is the empty id", jo!.Tracked == "" && jo.TrackedQuest == null);
        var gone = jo.Find("gone");
        Check("a retired quest says so", gone != null && gone.IsRetired && gone.Title == "Old Quest");
        // An empty kind marks a raw counter. Its count prints only Have ("2", with no "/2"), and
        // its fraction stays 0 even though Have equals Need.
        Check("and its objective is a raw counter, without a target",
            gone != null && gone.Objectives.Count == 1 && gone.Objectives[0].IsRawCounter
            && QuestText.Count(gone.Objectives[0]) == "2" && gone.Objectives[0].Fraction == 0f);

        var timed = jo.Find("timed");
        // 600 seconds is printed as "10 min", with no seconds part because there are none left
        // over.
        Check("a time limit in seconds", timed != null && timed.TimeLeftS == 600
            && QuestText.Duration(timed.TimeLeftS) == "10 min");
        Check("the author of a quest", timed != null && timed.Credit == "Ixnelio"
            && QuestText.Credit(timed.Credit) == "Quest by Ixnelio");
        Check("a turn-in hint", timed != null && timed.TurnInName == "Y" && timed.TurnInHint == "the north gate");

        // Of the three rewards, the first keeps its chance of 25, the second is a random reward
        // with two options, and the third has an unknown kind.
        Check("a reward under 100 percent keeps its chance", timed != null && timed.Rewards.Count == 3
            && timed.Rewards[0].Chance == 25);
        Check("a random reward keeps its options", timed != null
            && timed.Rewards[1].Kind == "random" && timed.Rewards[1].Options.Count == 2
            && timed.Rewards[1].Options[1].Kind == "skill_xp");
        // A reward of unknown kind stays in the list with its kind unchanged, and its text falls
        // back to "something" instead of being dropped.
        Check("a reward kind nobody has heard of is kept, and drawn as something",
            timed != null && timed.Rewards[2].Kind == "mystery"
            && QuestText.Reward(timed.Rewards[2]) == "something");
    }

    // ---------------------------------------------------------------- the dialog

    private static void Dialog()
    {
        _say!("questcheck: the dialog");
        // As in the journal group, if the first dialog fails to parse, every later check in this
        // group is skipped.
        bool ok = QuestJson.TryParseDialog(PinnedOffer, out QuestDialog? dg, out var why);
        Check("the pinned offer is read", ok && dg != null, why);
        if (!ok) return;

        Check("the NPC: id, name, role, town", dg!.NpcId == "meadowstead.herald"
            && dg.NpcName == "Sigrid the Herald" && dg.NpcRole == "Herald" && dg.NpcTown == "meadowstead");
        // A nothingText that is null becomes "", the same way null text fields are handled in the
        // journal.
        Check("the player's title, and no nothing-to-say line",
            dg.PlayerTitle == "Seasoned Hunter" && dg.NothingText == "");
        var e = dg.Entries.Count == 1 ? dg.Entries[0] : null;
        Check("one entry, an offer", e != null && e.State == "offer" && e.QuestId == "meadowstead_herald_news"
            && e.Title == "News for the Huntmaster");
        Check("its text and the line for a refusal", e != null && e.Text.StartsWith("Welcome to Meadowstead")
            && e.Refuse == "No trouble. I will find another pair of boots for it.");
        // AllObjectivesDone is false when any objective is not done, which is why this offer
        // cannot be reported yet.
        Check("its objective is not done, so the quest is not yet reportable",
            e != null && e.Objectives.Count == 1 && !e.Objectives[0].Done && !e.AllObjectivesDone);
        // When choice is false, Choices is 0 and there is no Chooser reward.
        Check("no choice of reward", e != null && !e.Choice && e.Choices == 0 && e.Chooser == null);
        Check("no author", e != null && e.Credit == "");

        bool ok2 = QuestJson.TryParseDialog(NothingToOffer, out QuestDialog? none, out why);
        // ok2 is tested first, so the null-forgiving dereference of none only runs after a
        // successful parse.
        Check("a giver with nothing to offer", ok2 && none!.Entries.Count == 0
            && none.NothingText == "I have no work for you today." && none.PlayerTitle == "", why);

        // a dialog with a report, a locked entry, a cooldown and an authored quest
        bool ok3 = QuestJson.TryParseDialog(MixedDialog, out QuestDialog? both, out why);
        Check("a dialog with a report, a lock, a cooldown and a side to take is read",
            ok3 && both!.Entries.Count == 4, why);
        if (!ok3) return;

        var rep = both!.Entries[0];
        // Choices gives the number of options, and Chooser is the reward whose options the player
        // picks from.
        Check("a report with a choice of two items",
            rep.State == "report" && rep.Choice && rep.Choices == 2
            && rep.Chooser != null && rep.Chooser.Options.Count == 2);
        // Options are counted from zero, so index 1 is the second option, 5 Coins.
        Check("the second option is the one TurnIn index 1 means",
            rep.Chooser != null && rep.Chooser.Options[1].Label == "Coins" && rep.Chooser.Options[1].Count == 5);
        // An empty objectives list counts as all done, so a report entry with no objectives can be
        // handed in.
        Check("no objectives means they are all done", rep.AllObjectivesDone);
        // With the second argument true, RewardsLine leaves out choice rewards, so this entry's
        // line is empty. With false, the choice is shown as "your choice of" followed by its
        // options joined with " / ".
        Check("a choice is not listed among the rewards in plain",
            QuestText.RewardsLine(rep.Rewards, true) == ""
            && QuestText.RewardsLine(rep.Rewards, false) == "your choice of 10 Wood / 5 Coins");

        var locked = both.Entries[1];
        // A locked entry has a reason, but HasBody is false and its text is empty.
        Check("a locked entry: the reason, and no body",
            locked.State == "locked" && locked.Reason == "You need the flag vip." && !locked.HasBody && locked.Text == "");

        var cool = both.Entries[2];
        // 3600 seconds is exactly one hour, so Duration prints "1 h" with no minutes.
        Check("a cooldown entry: the time left",
            cool.State == "cooldown" && cool.TimeLeftS == 3600 && QuestText.Duration(cool.TimeLeftS) == "1 h" && !cool.HasBody);

        var fac = both.Entries[3];
        Check("the author on a dialog entry", fac.Credit == "Ixnelio");
        Check("a choice of sides: three options by position",
            fac.Chooser != null && fac.Chooser.Options.Count == 3 && fac.Choices == 3);
        // Flag, key and boost options are written only as their label, with no count in front.
        Check("flag, key and boost options carry only their label",
            fac.Chooser != null && fac.Chooser.Options[0].Kind == "flag" && fac.Chooser.Options[1].Kind == "key"
            && fac.Chooser.Options[2].Kind == "boost"
            && QuestText.Reward(fac.Chooser.Options[0]) == "Stand with the clans"
            && QuestText.Reward(fac.Chooser.Options[1]) == "Take the key"
            && QuestText.Reward(fac.Chooser.Options[2]) == "Stand with the fire-priests");
        // Options of these kinds have an empty prefab and an Amount of 0.
        Check("a side to take is not a thing to carry (no count, no prefab)",
            fac.Chooser != null && fac.Chooser.Options[0].Prefab == "" && fac.Chooser.Options[0].Amount == 0);
    }

    // ---------------------------------------------------------------- words in the journal window

    private static void Text()
    {
        _say!("questcheck: the words");
        // Worked values: 125 is 2 min 5 s, and 3900 is 1 h 5 min. A negative value is printed as
        // "0 s". If the check fails, the detail lists the first seven results separated by "|".
        Check("durations", QuestText.Duration(0) == "0 s" && QuestText.Duration(45) == "45 s"
            && QuestText.Duration(60) == "1 min" && QuestText.Duration(125) == "2 min 5 s"
            && QuestText.Duration(600) == "10 min" && QuestText.Duration(3600) == "1 h"
            && QuestText.Duration(3900) == "1 h 5 min" && QuestText.Duration(-5) == "0 s",
            QuestText.Duration(0) + "|" + QuestText.Duration(45) + "|" + QuestText.Duration(60) + "|" +
            QuestText.Duration(125) + "|" + QuestText.Duration(600) + "|" + QuestText.Duration(3600) + "|" +
            QuestText.Duration(3900));
        var coins = new QuestReward { Kind = "item", Label = "Coins", Prefab = "Coins", Count = 50 };
        var xp = new QuestReward { Kind = "skill_xp", Label = "Swords", Skill = "Swords", Amount = 20 };
        // An item reward is written as its count followed by its label.
        Check("an item: count and name", QuestText.Reward(coins) == "50 Coins");
        Check("skill experience names the skill", QuestText.Reward(xp) == "Swords experience");
        // A chance below 100 is added in parentheses as a percentage after the reward text.
        Check("a chance shows as a percentage",
            QuestText.Reward(new QuestReward { Kind = "item", Label = "Wood", Count = 2, Chance = 25 }) == "2 Wood (25%)");
        Check("an item with no label falls back to its prefab",
            QuestText.Reward(new QuestReward { Kind = "item", Prefab = "DeerHide", Count = 3 }) == "3 DeerHide");
        // The options of a random reward are joined with " / " and put after "one of".
        Check("a random reward lists what it may be",
            QuestText.Reward(new QuestReward { Kind = "random", Options = { coins, xp } })
            == "one of 50 Coins / Swords experience");
        // If an item has neither label nor prefab, the text falls back to "an item".
        Check("an unknown kind and a nameless item still read",
            QuestText.Reward(new QuestReward { Kind = "mystery" }) == "something"
            && QuestText.Reward(new QuestReward { Kind = "item" }) == "an item");
        // The second argument is true, but neither reward is a choice, so both are joined with ",
        // ".
        Check("a reward line joins with commas", QuestText.RewardsLine(new List<QuestReward> { coins, xp }, true)
            == "50 Coins, Swords experience");

        var q = new QuestObjective { Id = "boars", Kind = "kill", Label = "Boar", Have = 3, Need = 5 };
        // The label and the Have/Need count are separated by two spaces.
        Check("an objective line", QuestText.ObjectiveLine(q) == "Boar  3/5");
        Check("an objective with no label uses its id",
            QuestText.ObjectiveLine(new QuestObjective { Id = "step", Kind = "talk", Have = 0, Need = 1 }) == "step  0/1");
        // An empty kind makes this a raw counter, so only Have is printed even though Need is set.
        Check("a raw counter prints the number alone",
            QuestText.ObjectiveLine(new QuestObjective { Id = "o1", Kind = "", Label = "o1", Have = 2, Need = 2 }) == "o1  2");
        // The expected result shows that only the angle brackets are removed: the tag words stay
        // in the text. Null becomes "".
        Check("rich text is taken out of a name", QuestText.Plain("<size=200>Sigrid</size>") == "size=200Sigrid/size"
            && QuestText.Plain(null) == "");
    }

    // ---------------------------------------------------------------- pinned quests

    private static void Pins()
    {
        _say!("questcheck: pinned quests");
        // The parse results are ignored. If a sample failed to parse, its journal would be null,
        // and Build returns no blocks for a null journal (checked below), so the checks that
        // follow would fail instead of throwing.
        QuestJson.TryParseJournal(PinnedJournal, out var withSeven, out _);
        QuestJson.TryParseJournal(OddJournal, out var hostile, out _);

        var pins = new PinSet();
        pins.Toggle("meadowstead_tanner_hides");
        pins.Toggle("meadowstead_herald_news");
        // Build receives the journal, a test for whether an id is pinned, and an out count of
        // pinned quests that did not fit.
        var built = QuestTracker.Build(withSeven, pins.Contains, out var leftout);
        Check("two pinned quests make two blocks, none left over", built.Count == 2 && leftout == 0);
        // The herald quest was pinned second but comes first, because blocks follow the order of
        // the active list in the journal, not the order of pinning.
        Check("in the journal's order, not the order they were pinned", built.Count == 2
            && built[0].Id == "meadowstead_herald_news" && built[1].Id == "meadowstead_tanner_hides");
        Check("a block has its title and objectives", built.Count == 2
            && built[1].Title == "Hides for the Drying Racks" && built[1].Objectives.Count == 1
            && built[1].Objectives[0].Label == "DeerHide" && built[1].More == 0);
        // A ready quest's status line names the turn-in NPC.
        Check("a ready quest says who to hand it in to", built.Count == 2 && built[0].Ready
            && built[0].Status == "Ready - hand in to The Huntmaster");

        var only = new PinSet();
        only.Toggle("meadowstead_tanner_hides");
        Check("only the pinned quest is shown", QuestTracker.Build(withSeven, only.Contains, out _).Count == 1);
        Check("nothing pinned shows nothing", QuestTracker.Build(withSeven, new PinSet().Contains, out _).Count == 0);
        Check("a pin for a quest that is not in the journal shows nothing",
            QuestTracker.Build(withSeven, id => id == "ghost", out _).Count == 0);
        // A null journal and a null pin test each give an empty list rather than an exception.
        Check("no journal, no blocks, no throw", QuestTracker.Build(null, _ => true, out _).Count == 0
            && QuestTracker.Build(withSeven, null, out _).Count == 0);

        var retiredOne = QuestTracker.Build(hostile, _ => true, out _);
        // Every quest is pinned here, but the retired one is left out, so only the timed quest is
        // shown.
        Check("a retired quest is never shown on the screen",
            retiredOne.Count == 1 && retiredOne[0].Id == "timed");
        // For a quest that is not ready, the status is the remaining time from Duration.
        Check("a timed quest shows its time left",
            retiredOne.Count == 1 && retiredOne[0].Status == "Time left: 10 min" && !retiredOne[0].Ready);

        // This journal is built in code rather than parsed, so the limit on objectives can be
        // tested on its own.
        var busy = new JournalQuest { Id = "c", Title = "Crowded" };
        for (int i = 0; i < 7; i++)
            busy.Objectives.Add(new QuestObjective { Id = "o" + i, Kind = "kill", Label = "Thing " + i, Have = 0, Need = 3 });
        var shortList = QuestTracker.Build(new QuestJournal { Active = { busy } }, _ => true, out _);
        // Seven objectives are split into four shown and More = 3, so 4 + 3 = 7.
        Check("a long list of objectives is cut, and the cut is counted", shortList.Count == 1
            && shortList[0].Objectives.Count == 4 && shortList[0].More == 3);

        var tenPinned = new QuestJournal();
        for (int i = 0; i < 20; i++)
            tenPinned.Active.Add(new JournalQuest { Id = "q" + i, Title = "Quest " + i });
        var cut = QuestTracker.Build(tenPinned, _ => true, out var unshown);
        // All twenty quests are pinned. Eight blocks are built and the other twelve are reported
        // in the out count, so 8 + 12 = 20.
        Check("no more quests than fit are drawn, and the rest are counted",
            cut.Count == 8 && unshown == 12, "left=" + unshown);

        // ---- the pin set itself
        var set = new PinSet();
        // Toggle returns the new state: true when the id was just pinned, false when it was just
        // unpinned.
        Check("pinning flips on", set.Toggle("a") && set.Contains("a") && set.Count == 1);
        Check("pinning again flips off", !set.Toggle("a") && !set.Contains("a") && set.Count == 0);
        // Null, the empty string and a 500-character id are all refused, and each call returns
        // false without changing the set.
        Check("nothing and nonsense cannot be pinned",
            !set.Toggle(null) && !set.Toggle("") && !set.Toggle(new string('x', 500)) && set.Count == 0);

        set.Toggle("b"); set.Toggle("a"); set.Toggle("c");
        var wrote = set.Serialize();
        // The ids were toggled in the order b, a, c, but they are written sorted as a, b, c, so
        // the output does not depend on insertion order.
        Check("it is written as a JSON array in a fixed order", wrote == "[\"a\",\"b\",\"c\"]", wrote);
        var back = PinSet.Parse(wrote);
        Check("and read back whole", back.Count == 3 && back.Contains("a") && back.Contains("b") && back.Contains("c"));
        // Prune keeps only the ids in the given list and returns how many it removed. Here a and c
        // go, so the result is 2. "zzz" was never pinned and is not added.
        int dropped = back.Prune(new[] { "b", "zzz" });
        Check("a pin for a quest that is gone is dropped", dropped == 2 && back.Count == 1 && back.Contains("b"));

        // whatever else is in the saved data is "nothing pinned", never a throw
        bool allFine = true;
        // Each input must give a set that is not null and is empty. Parse is expected never to
        // return null.
        foreach (var junk in new[] { null, "", "  ", "nope", "{", "{}", "5", "null", "[1,2,{\"x\":1}]", "[null,[],true]" })
        {
            var s = PinSet.Parse(junk);
            if (s == null || s.Count != 0) allFine = false;
        }
        Check("whatever else is in the saved data reads as nothing pinned", allFine);
        // Entries that are not strings, null and the empty string are skipped; only "keep" stays.
        Check("strings among junk are kept", PinSet.Parse("[1,\"keep\",null,\"\"]").Count == 1
            && PinSet.Parse("[1,\"keep\"]").Contains("keep"));
        var full = new PinSet();
        // 74 toggles go past the limit of 64. Every toggle after the 64th is refused, so the count
        // stays at 64.
        for (int i = 0; i < 74; i++) full.Toggle("id" + i);
        Check("the set has a size limit, and a full set refuses a new pin",
            full.Count == 64 && !full.Toggle("one-more") && full.Count == 64);
        var huge = new StringBuilder("[");
        for (int i = 0; i < 500; i++) { if (i > 0) huge.Append(','); huge.Append('"').Append("id").Append(i).Append('"'); }
        huge.Append(']');
        // A saved list longer than the limit is cut to 64 ids when it is read.
        Check("a saved list of five hundred is read as sixty-four",
            PinSet.Parse(huge.ToString()).Count == 64);
    }

    // ---------------------------------------------------------------- documents that are wrong

    private static void Hostile()
    {
        _say!("questcheck: documents that are wrong");
        // nothing that is not a version 1 document, and nothing that throws
        string[] junk =
        {
            null!, "", "   ", "not json", "{", "[]", "5", "\"text\"", "null", "{}", "{\"v\":2}",
            "{\"v\":\"one\"}", "{\"v\":0,\"active\":[]}",
        };
        bool refused = true, noThrow = true;
        foreach (var text in junk)
        {
            try
            {
                // Each input goes through both parsers. Any success counts as a failure of this
                // check, and any exception clears noThrow.
                if (QuestJson.TryParseJournal(text, out var j, out _) && j != null) refused = false;
                if (QuestJson.TryParseDialog(text, out var d, out _) && d != null) refused = false;
            }
            catch (Exception) { noThrow = false; }
        }
        Check("text that is not a version 1 document is refused, never thrown at", refused && noThrow);

        // "v":1 alone is enough: the missing lists become empty and tracked becomes "".
        bool okE = QuestJson.TryParseJournal("{\"v\":1}", out var empty, out var whyE);
        Check("a version 1 journal with nothing in it is an empty journal",
            okE && empty!.Active.Count == 0 && empty.Done.Count == 0 && empty.Tracked == "", whyE);

        // garbage among the quests: entries of the wrong shape, and quests without an id
        bool ok4 = QuestJson.TryParseJournal(
            "{\"v\":1,\"active\":[5,null,\"x\",[],{\"id\":\"a\"},{\"title\":\"no id\"},{\"id\":\"\"}],\"done\":7}",
            out var messy, out var why);
        // Only objects with an id that is not empty survive. The title falls back to the id and a
        // missing state becomes "active". A "done" field that is not an array is tolerated.
        Check("garbage among the quests is skipped, the quest with an id kept",
            ok4 && messy!.Active.Count == 1 && messy.Active[0].Id == "a" && messy.Active[0].Title == "a"
            && messy.Active[0].State == "active", why);
        // numbers that arrive as strings, as negatives, as fractions, or too large
        bool ok5 = QuestJson.TryParseJournal(
            "{\"v\":1,\"active\":[{\"id\":\"a\",\"state\":\"nonsense\",\"objectives\":[" +
            "{\"id\":\"x\",\"kind\":\"kill\",\"label\":\"B\",\"have\":\"3\",\"need\":99999999999,\"done\":\"true\"}," +
            "{\"have\":-4,\"need\":-2,\"kind\":\"loot\"},{\"kind\":\"collect\",\"have\":2.6,\"need\":2}]}]}",
            out var odd, out why);
        // o is set only if parsing succeeded and all three objectives survived; otherwise it stays
        // null.
        var o = ok5 && odd!.Active[0].Objectives.Count == 3 ? odd.Active[0].Objectives[0] : null;
        Check("an unknown state is an active quest", ok5 && odd!.Active[0].State == "active", why);
        // The string "3" is read as 3, 99999999999 is clamped to int.MaxValue, and the string
        // "true" is read as done.
        Check("numbers that arrive as text, or enormous, are read", o != null && o.Have == 3 && o.Need == int.MaxValue && o.Done);
        // Negative counts become 0, and the second objective is not done. The third has Have 2.6,
        // which is rounded to 3; with Need 2 and no done field, it counts as done.
        Check("negative counts are zero, and a missing done is worked out",
            ok5 && odd!.Active[0].Objectives[1].Have == 0 && odd.Active[0].Objectives[1].Need == 0
            && !odd.Active[0].Objectives[1].Done && odd.Active[0].Objectives[2].Have == 3
            && odd.Active[0].Objectives[2].Done);

        bool ok6 = QuestJson.TryParseJournal(
            "{\"v\":1,\"active\":[{\"id\":\"a\",\"timeLeftS\":-30},{\"id\":\"b\",\"timeLeftS\":\"soon\"},{\"id\":\"c\",\"timeLeftS\":0}]}",
            out var timed, out why);
        // Worked values: -30 becomes 0, meaning out of time; "soon" becomes -1, meaning no limit;
        // 0 stays 0.
        Check("a time limit is never negative; text is no limit; zero is out of time",
            ok6 && timed!.Active[0].TimeLeftS == 0 && timed.Active[1].TimeLeftS == -1 && timed.Active[2].TimeLeftS == 0, why);

        // text is cut, and so are the lists
        var r = new string('x', 100_000);
        bool ok7 = QuestJson.TryParseJournal(
            $"{{\"v\":1,\"active\":[{{\"id\":\"a\",\"title\":\"{r}\",\"text\":\"{r}\"}}]}}", out var longj, out why);
        // With 100,000 characters each, the title is cut to at most 240 and the text to at most
        // 6000.
        Check("a huge title and text are cut", ok7 && longj!.Active[0].Title.Length <= 240
            && longj.Active[0].Text.Length <= 6000, why);
        var inflood = new StringBuilder("{\"v\":1,\"active\":[");
        for (int i = 0; i < 500; i++) { if (i > 0) inflood.Append(','); inflood.Append("{\"id\":\"q").Append(i).Append("\"}"); }
        inflood.Append("]}");
        bool ok8 = QuestJson.TryParseJournal(inflood.ToString(), out var many, out why);
        // Only the first hundred of the five hundred active quests are kept.
        Check("five hundred quests are cut to a hundred", ok8 && many!.Active.Count == 100, why);
        var ofrenzy = new StringBuilder("{\"v\":1,\"active\":[{\"id\":\"a\",\"objectives\":[");
        for (int i = 0; i < 200; i++) { if (i > 0) ofrenzy.Append(','); ofrenzy.Append("{\"id\":\"o").Append(i).Append("\",\"kind\":\"kill\",\"have\":1,\"need\":2}"); }
        ofrenzy.Append("]}]}");
        bool ok9 = QuestJson.TryParseJournal(ofrenzy.ToString(), out var many2, out why);
        // An objective list is cut to twenty-four entries.
        Check("and two hundred objectives to twenty-four",
            ok9 && many2!.Active[0].Objectives.Count == 24, why);

        // rewards nested ten deep
        string deep = "{\"kind\":\"item\",\"label\":\"leaf\"}";
        // After the loop there are eleven levels: the leaf item inside ten random rewards.
        for (int i = 0; i < 10; i++) deep = "{\"kind\":\"random\",\"options\":[" + deep + "]}";
        bool ok10 = QuestJson.TryParseDialog(
            "{\"v\":1,\"entries\":[{\"quest\":\"a\",\"state\":\"offer\",\"rewards\":[" + deep + "]}]}", out var deepDlg, out why);
        int depth = 0;
        // The loop follows the first option at each level and counts the levels that still have
        // options. The check wants no more than three, so the reader must stop nesting well before
        // the leaf.
        if (ok10) { var rw = deepDlg!.Entries[0].Rewards[0]; while (rw != null && rw.Options.Count > 0) { depth++; rw = rw.Options[0]; } }
        Check("rewards nested ten deep are read to a safe depth and no further",
            ok10 && depth <= 3, "depth " + depth);

        // control characters taken out, a line break kept
        bool ok11 = QuestJson.TryParseDialog(
            "{\"v\":1,\"entries\":[{\"quest\":\"a\",\"state\":\"OFFER\",\"title\":\"A\\u0000\\u0007\\r\\nB\"," +
            "\"text\":\"one\\ttwo\\nthree\\r\\n\",\"future_field\":{\"x\":[1,2,3]}}]}", out var cleaned, out why);
        // Worked example: NUL and BEL are dropped from the title and "\r\n" becomes "\n", giving
        // "A\nB". In the text the tab becomes a space and the trailing line break is trimmed.
        // "OFFER" is lower-cased to "offer".
        Check("control characters are removed, a tab becomes a space, line breaks are kept, the state is lower-cased",
            ok11 && cleaned!.Entries[0].State == "offer" && cleaned.Entries[0].Title == "A\nB"
            && cleaned.Entries[0].Text == "one two\nthree",
            ok11 ? "[" + cleaned!.Entries[0].Title + "][" + cleaned.Entries[0].Text + "]" : why);
        Check("a field this reader has never heard of is ignored", ok11 && cleaned!.Entries.Count == 1);

        // dialog entries with no quest id are left out of the list
        bool ok12 = QuestJson.TryParseDialog(
            "{\"v\":1,\"entries\":[{\"state\":\"offer\"},{\"quest\":\"\",\"state\":\"offer\"},3,{\"quest\":\"ok\"}]}",
            out var kept, out why);
        // An entry with a missing or empty quest id is skipped, and so is the bare number. The
        // title falls back to the id. Unlike a journal quest, a missing dialog state stays "".
        Check("dialog entries with no quest id are skipped",
            ok12 && kept!.Entries.Count == 1 && kept.Entries[0].QuestId == "ok"
            && kept.Entries[0].Title == "ok" && kept.Entries[0].State == "", why);

        // a choice of rewards that ended up with no options at all, and a reward with no kind
        bool ok13 = QuestJson.TryParseDialog(
            "{\"v\":1,\"entries\":[{\"quest\":\"a\",\"state\":\"report\",\"rewards\":" +
            "[{\"kind\":\"choose\"},{\"kind\":\"choose\",\"options\":[{\"kind\":\"flag\",\"label\":\"L\"}]},{\"nokind\":1},7]}]}",
            out var chose, out why);
        // Of the four rewards, the two choice rewards are kept and the entry without a kind and
        // the bare number are skipped. The check expects Chooser to be the first choice reward,
        // the one with no options.
        Check("a choice with no options reads as a choice with none; a reward with no kind is skipped",
            ok13 && chose!.Entries[0].Rewards.Count == 2 && chose.Entries[0].Chooser != null
            && chose.Entries[0].Chooser!.Options.Count == 0, why);
    }

    // ---------------------------------------------------------------- the rest of a document

    private const string OddJournal =
        "{\"v\":1,\"maxActive\":10,\"tracked\":null,\"active\":[" +
        "{\"id\":\"gone\",\"title\":\"Old Quest\",\"state\":\"retired\"," +
        "\"giver\":{\"npc\":null,\"name\":null,\"town\":null},\"turnIn\":{\"npc\":null,\"name\":null,\"hint\":null}," +
        "\"text\":\"This quest is no longer available. You can abandon it.\"," +
        "\"objectives\":[{\"id\":\"o1\",\"kind\":\"\",\"label\":\"o1\",\"have\":2,\"need\":2,\"done\":false}]," +
        "\"timeLeftS\":null,\"rewards\":[]}," +
        "{\"id\":\"timed\",\"title\":\"Against the Clock\",\"state\":\"active\"," +
        "\"giver\":{\"npc\":\"x\",\"name\":\"X\",\"town\":\"t\"},\"turnIn\":{\"npc\":null,\"name\":\"Y\",\"hint\":\"the north gate\"}," +
        "\"text\":\"Hurry\",\"objectives\":[{\"id\":\"a\",\"kind\":\"kill\",\"label\":\"Boar\",\"have\":1,\"need\":5,\"done\":false}]," +
        "\"timeLeftS\":600,\"rewards\":[{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":3,\"chance\":25}," +
        "{\"kind\":\"random\",\"options\":[{\"kind\":\"item\",\"prefab\":\"Wood\",\"label\":\"Wood\",\"count\":1}," +
        "{\"kind\":\"skill_xp\",\"skill\":\"Swords\",\"label\":\"Swords\",\"amount\":50}]},{\"kind\":\"mystery\"}],\"credit\":\"Ixnelio\"}],\"done\":[]}";

    // A dialog with a report (items to hand over and a choice), a locked entry, a cooldown, and a fourth quest
    // with a choice of sides.
    private const string MixedDialog =
        "{\"v\":1,\"npc\":{\"id\":\"g.npc\",\"name\":\"Gee\",\"role\":\"\",\"town\":\"\"},\"playerTitle\":null,\"nothingText\":null,\"entries\":[" +
        "{\"quest\":\"rep\",\"state\":\"report\",\"title\":\"Report\",\"text\":\"Well done\",\"objectives\":[]," +
        "\"rewards\":[{\"kind\":\"choose\",\"options\":[{\"kind\":\"item\",\"prefab\":\"Wood\",\"label\":\"Wood\",\"count\":10}," +
        "{\"kind\":\"item\",\"prefab\":\"Coins\",\"label\":\"Coins\",\"count\":5}]}],\"choice\":true,\"choices\":2}," +
        "{\"quest\":\"lock\",\"state\":\"locked\",\"title\":\"Locked\",\"reason\":\"You need the flag vip.\"}," +
        "{\"quest\":\"cool\",\"state\":\"cooldown\",\"title\":\"Cool\",\"timeLeftS\":3600}," +
        "{\"quest\":\"tribes_i001e_the_tribes_united\",\"state\":\"report\",\"title\":\"The Tribes United\",\"text\":\"Choose a side.\"," +
        "\"credit\":\"Ixnelio\",\"objectives\":[{\"id\":\"o\",\"kind\":\"talk\",\"label\":\"The King's Astronomer\",\"have\":1,\"need\":1,\"done\":true}]," +
        "\"rewards\":[{\"kind\":\"choose\",\"options\":[{\"kind\":\"flag\",\"label\":\"Stand with the clans\"}," +
        "{\"kind\":\"key\",\"label\":\"Take the key\"},{\"kind\":\"boost\",\"label\":\"Stand with the fire-priests\"}]}]," +
        "\"choice\":true,\"choices\":3}]}";
}
