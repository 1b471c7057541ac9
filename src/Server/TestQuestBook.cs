/*
 * Keeps in-memory quest progress for each player against three fixed test quest definitions, and
 * serves the same dialog and journal JSON shapes as a real quest book. A player's state is created
 * on first use and keyed by the player string. Accept, Decline and TurnIn only act while that
 * player's dialog is open. Accept, TurnIn, Advance and both JSON builders first call Expire, so a
 * quest past its time limit is dropped before any decision or output depends on it. ZPackageWire
 * is a thin adapter that forwards frame reads and writes to a ZPackage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Server;

/// <summary>Three quests that exist to test the machinery, not the game. Nothing in the world counts towards them: the console command
/// quest_test advance moves the oldest active quest one step on. One quest has a cooldown, one a time limit and a choice of reward,
/// and one is locked until the first is finished. Rewards are shown and never given.</summary>
internal sealed class TestQuestBook : IQuestBook
{
    /// <summary>
    /// OpenDialog accepts only this giver id, and both JSON payloads name it as the NPC.
    /// </summary>
    public const string GiverId = "test.giver";
    /// <summary>
    /// Accept refuses a new quest once the player holds this many active ones, and the journal
    /// reports the limit as maxActive.
    /// </summary>
    public const int MaxActive = 10;
    /// <summary>
    /// Seconds test_choice may stay active after it is accepted. For example, if it is accepted at
    /// clock 100, TimeLeft reaches 0 at 1000 and Expire then drops it.
    /// </summary>
    public const int ChoiceTimeLimitS = 900;
    /// <summary>
    /// Seconds after a test_gather turn-in before it is offered again. For example, with a turn-in
    /// at clock 200, at 230 CooldownLeft is 30 and the dialog shows it as cooldown.
    /// </summary>
    public const int GatherCooldownS = 60;

    /// <summary>
    /// One static quest definition with a single objective; Objectives always emits exactly one row
    /// built from the Objective fields and Need.
    /// </summary>
    private sealed class Def
    {
        public string Id, Title, Text, Refuse;
        public string ObjectiveId, ObjectiveKind, ObjectiveLabel;
        public int Need;
        public int CooldownS;
        /// <summary>
        /// Requires names a quest id that must appear in the player's Done map before this one
        /// stops reading as locked.
        /// </summary>
        public string Requires, LockedReason;       // null when open from the start
        public JArray Rewards;
        /// <summary>
        /// TurnIn accepts a rewardChoice from 0 to Choices-1, and requires exactly 0 when Choices
        /// is 0.
        /// </summary>
        public int Choices;                          // 0 for no choice; n>0 asks for one of n entries
        public int TimeLimitS = -1;                  // -1 for no time limit
    }
    /// <summary>
    /// Progress of one accepted quest. Advance raises Have by one per call and stops once Have
    /// reaches the definition's Need.
    /// </summary>
    private sealed class Active
    {
        public int Have;
        public double TakenAt;    // _now() at the moment it was accepted
    }
    /// <summary>
    /// Everything the book holds for one player. It is created by State on first use and is never
    /// removed; Forget only closes the dialog.
    /// </summary>
    private sealed class PlayerState
    {
        /// <summary>
        /// Gate for Accept, Decline, TurnIn and DialogJson. OpenDialog sets it; CloseDialog and
        /// Forget clear it.
        /// </summary>
        public bool DialogOpen;
        /// <summary>
        /// Active and ActiveOrder hold the same ids. Abandon, TurnIn and Expire update both,
        /// because code that walks ActiveOrder indexes Active[id] directly.
        /// </summary>
        public readonly Dictionary<string, Active> Active = new Dictionary<string, Active>(StringComparer.Ordinal);
        public readonly List<string> ActiveOrder = new List<string>();     // the journal lists quests in the order they were taken
        /// <summary>
        /// Turn-in count per quest id. A key's presence unlocks quests that require it and,
        /// together with DoneAt, starts the cooldown check.
        /// </summary>
        public readonly Dictionary<string, int> Done = new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly Dictionary<string, double> DoneAt = new Dictionary<string, double>(StringComparer.Ordinal);   // _now() at the last turn-in, per id
        /// <summary>
        /// Empty string means nothing is tracked. It is reset whenever the tracked quest leaves
        /// Active, and the journal writes it as null.
        /// </summary>
        public string Tracked = "";
    }

    /// <summary>
    /// Builds an item reward in the same shape ApiJson.Rewards writes for kind "item".
    /// </summary>
    private static JObject Item(string prefab, string label, int count) =>
        new JObject { ["kind"] = "item", ["prefab"] = prefab, ["label"] = label, ["count"] = count };

    /// <summary>
    /// CooldownS and TimeLimitS are subtracted from differences of clock values, so the injected
    /// clock must count in seconds.
    /// </summary>
    public TestQuestBook(Func<double> now)
    {
        _now = now ?? throw new ArgumentNullException(nameof(now));
        // The order of _defs sets the order of the dialog entries and of the journal's done list.
        _defs.Add(new Def {
            Id = "test_gather", Title = "A Test of Gathering",
            Text = "This is a test quest. Nothing in the world counts towards it: the console command quest_test advance moves it on by one.",
            Refuse = "Then the test waits for another day.", ObjectiveId = "wood", ObjectiveKind = "collect",
            ObjectiveLabel = "Test steps", Need = 3, CooldownS = GatherCooldownS,
            Rewards = new JArray(Item("Coins", "Coins", 10))});
        _defs.Add(new Def {
            Id = "test_choice", Title = "A Test of Choosing",
            Text = "This test quest has a time limit and a choice of reward. The reward is shown and never given.",
            Refuse = "No choice is also a choice.", ObjectiveId = "talk", ObjectiveKind = "talk",
            ObjectiveLabel = "The Test Giver", Need = 1, TimeLimitS = ChoiceTimeLimitS,
            Rewards = new JArray(new JObject { ["kind"] = "choose", ["options"] = new JArray(Item("Wood", "Wood", 10), Item("Coins", "Coins", 5)) }),
            Choices = 2});
        // test_patience reads as locked until test_gather has been turned in at least once.
        _defs.Add(new Def {
            Id = "test_patience", Title = "A Test of Patience",
            Text = "This test quest was locked until A Test of Gathering was finished.",
            Refuse = "Patience, then.", ObjectiveId = "wait", ObjectiveKind = "talk",
            ObjectiveLabel = "The Test Giver", Need = 1, Requires = "test_gather", LockedReason = "Finish A Test of Gathering first.",
            Rewards = new JArray(new JObject { ["kind"] = "skill_xp", ["skill"] = "Run", ["label"] = "Run", ["amount"] = 25 })});
    }

    private readonly Func<double> _now;
    private readonly List<Def> _defs = new List<Def>();
    private readonly Dictionary<string, PlayerState> _players = new Dictionary<string, PlayerState>(StringComparer.Ordinal);

    public string Name => "the test book";
    public int QuestCount => _defs.Count;

    public bool OpenDialog(string player, string giverId)
    {
        // A null or empty player, or any giver other than GiverId, opens nothing.
        if (!Known(player) || !string.Equals(giverId, GiverId, StringComparison.Ordinal)) return false;
        State(player).DialogOpen = true;
        return true;
    }
    public bool CloseDialog(string player)
    {
        if (!Known(player)) return false;
        var s = State(player);
        // Returns true only when a dialog was actually open, so a second close reports false.
        var was = s.DialogOpen;
        s.DialogOpen = false;
        return was;
    }

    public bool Accept(string player, string questId)
    {
        if (!Known(player)) return false;
        var s = State(player);
        // Expiring first lets a timed-out quest fall back to offer before it is checked.
        Expire(s);
        var d = Find(questId);
        // Only an "offer" entry can be taken, so active, locked and cooling quests are refused.
        // For example, test_patience is refused before any test_gather turn-in.
        if (d == null || !s.DialogOpen || EntryState(s, d) != "offer" || s.Active.Count >= MaxActive) return false;
        // TakenAt starts the time-limit clock that TimeLeft reads.
        s.Active[d.Id] = new Active { TakenAt = _now() };
        s.ActiveOrder.Add(d.Id);
        return true;
    }
    /// <summary>
    /// Changes no state and only reports whether the quest is on offer in an open dialog.
    /// </summary>
    public bool Decline(string player, string questId)
    {
        if (!Known(player)) return false;
        var s = State(player);
        var d = Find(questId);
        return d != null && s.DialogOpen && EntryState(s, d) == "offer";
    }
    /// <summary>
    /// Needs no open dialog. No Done entry is written, so abandoning neither starts a cooldown nor
    /// unlocks a dependent quest.
    /// </summary>
    public bool Abandon(string player, string questId)
    {
        if (!Known(player) || questId == null) return false;
        var s = State(player);
        if (!s.Active.Remove(questId)) return false;
        s.ActiveOrder.Remove(questId);
        if (s.Tracked == questId) s.Tracked = "";
        return true;
    }
    public bool TurnIn(string player, string questId, int rewardChoice)
    {
        if (!Known(player)) return false;
        var s = State(player);
        Expire(s);
        var d = Find(questId);
        // The quest must be active and complete. For example, test_gather needs three Advance
        // calls to reach Have 3 of Need 3.
        if (d == null || !s.DialogOpen || !s.Active.TryGetValue(d.Id, out var a) || a.Have < d.Need) return false;

        // For test_choice (Choices 2), 0 and 1 pass and 2 or -1 fail. Quests without a choice must
        // pass 0.
        if (d.Choices > 0 ? rewardChoice < 0 || rewardChoice >= d.Choices : rewardChoice != 0) return false;

        s.Active.Remove(d.Id);
        s.ActiveOrder.Remove(d.Id);
        if (s.Tracked == d.Id) s.Tracked = "";
        // Repeat turn-ins add up: a second test_gather turn-in after its cooldown makes times 2 in
        // the journal.
        s.Done[d.Id] = s.Done.TryGetValue(d.Id, out var n) ? n + 1 : 1;
        // Overwriting DoneAt makes the cooldown run from the latest turn-in.
        s.DoneAt[d.Id] = _now();
        return true;
    }
    public bool Track(string player, string questId, bool on)
    {
        if (!Known(player) || questId == null) return false;
        var s = State(player);
        if (!s.Active.ContainsKey(questId)) return false;
        // Turning tracking on selects questId. Turning it off clears tracking only when questId is
        // the tracked quest; otherwise the current choice stays. An unchanged result returns
        // false.
        var next = on ? questId : s.Tracked == questId ? "" : s.Tracked;
        if (next == s.Tracked) return false;
        s.Tracked = next;
        return true;
    }

    /// <summary>
    /// Walks quests in acceptance order and moves the first unfinished one a single step. For
    /// example, with gather at 3/3 and choice at 0/1, choice becomes 1/1.
    /// </summary>
    public bool Advance(string player)
    {
        if (!Known(player)) return false;
        var s = State(player);
        Expire(s);
        foreach (var id in s.ActiveOrder)
        {
            var d = Find(id);
            var a = s.Active[id];
            if (d == null || a.Have >= d.Need) continue;
            a.Have++;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Closes the dialog but keeps all progress and history for the player.
    /// </summary>
    public void Forget(string player)
    {
        if (Known(player) && _players.TryGetValue(player, out var s)) s.DialogOpen = false;
    }
    // A test book never asks for anything taken back and never pays.
    public Engine.TakeRequest PendingTake(string player) => null;
    public bool Taken(string player, string token, bool ok, string reason) => false;
    public List<Engine.Grant> UnackedGrants(string player) => new List<Engine.Grant>();
    public int Ack(string player, IEnumerable<string> ids) => 0;

    public string JournalJson(string player)
    {
        if (!Known(player)) return null;
        var s = State(player);
        Expire(s);
        var active = new JArray();
        foreach (var id in s.ActiveOrder)
        {
            var d = Find(id);
            var a = s.Active[id];
            // Matches TurnIn's condition, so "ready" means a turn-in would pass the progress
            // check.
            var ready = a.Have >= d.Need;
            // Quests without a time limit write timeLeftS as null, not 0.
            active.Add(new JObject {
                ["id"] = d.Id, ["title"] = d.Title, ["state"] = ready ? "ready" : "active",
                ["giver"] = new JObject { ["npc"] = GiverId, ["name"] = "The Test Giver", ["town"] = (string)null },
                ["turnIn"] = new JObject { ["npc"] = GiverId, ["name"] = "The Test Giver", ["hint"] = "quest_test talk" },
                ["text"] = d.Text,
                ["objectives"] = Objectives(d, a.Have),
                ["timeLeftS"] = d.TimeLimitS < 0 ? null : (JToken)TimeLeft(d, a),
                ["rewards"] = d.Rewards.DeepClone()});
        }
        // Follows definition order, not completion order.
        var done = new JArray();
        foreach (var d in _defs)
            if (s.Done.TryGetValue(d.Id, out var n))
                done.Add(new JObject { ["id"] = d.Id, ["title"] = d.Title, ["times"] = n });

        return new JObject {
            ["v"] = 1, ["maxActive"] = MaxActive, ["tracked"] = s.Tracked.Length > 0 ? (JToken)s.Tracked : null,
            ["active"] = active, ["done"] = done}.ToString(Newtonsoft.Json.Formatting.None);
    }

    public string DialogJson(string player)
    {
        if (!Known(player)) return null;
        var s = State(player);
        // A closed dialog yields null, not an empty payload.
        if (!s.DialogOpen) return null;
        Expire(s);
        var entries = new JArray();
        foreach (var d in _defs)
        {
            // Locked entries carry only a reason and cooldown entries only the seconds left; every
            // other state carries the full page.
            var state = EntryState(s, d);
            var e = new JObject { ["quest"] = d.Id, ["state"] = state, ["title"] = d.Title };
            if (state == "locked")
                e["reason"] = d.LockedReason;
            else if (state == "cooldown")
                e["timeLeftS"] = CooldownLeft(s, d);
            else
            {
                // No Active entry exists for an offer, so its objective shows have 0.
                s.Active.TryGetValue(d.Id, out var a);
                e["text"] = d.Text;
                e["refuse"] = d.Refuse;
                e["objectives"] = Objectives(d, a?.Have ?? 0);
                e["rewards"] = d.Rewards.DeepClone();
                e["choice"] = d.Choices > 0;
                if (d.Choices > 0) e["choices"] = d.Choices;
            }
            entries.Add(e);
        }
        return new JObject {
            ["v"] = 1,
            ["npc"] = new JObject { ["id"] = GiverId, ["name"] = "The Test Giver", ["role"] = "Test", ["town"] = "" },
            ["playerTitle"] = (string)null, ["nothingText"] = (string)null, ["entries"] = entries}.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// The order of checks matters: an active quest reports progress or report before any lock or
    /// cooldown test. For example, if test_gather was turned in 30 s ago, it reads cooldown, and
    /// test_patience then reads offer.
    /// </summary>
    private string EntryState(PlayerState s, Def d)
    {
        if (s.Active.TryGetValue(d.Id, out var a)) return a.Have >= d.Need ? "report" : "progress";
        if (d.Requires != null && !s.Done.ContainsKey(d.Requires)) return "locked";
        if (d.CooldownS > 0 && s.Done.ContainsKey(d.Id) && CooldownLeft(s, d) > 0) return "cooldown";
        return "offer";
    }

    private static JArray Objectives(Def d, int have) => new JArray(new JObject {
        ["id"] = d.ObjectiveId, ["kind"] = d.ObjectiveKind, ["label"] = d.ObjectiveLabel,
        ["have"] = Math.Min(have, d.Need), ["need"] = d.Need, ["done"] = have >= d.Need});

    /// <summary>
    /// Rounds up, so a partial second still shows: with CooldownS 60 and 59.5 s elapsed, left is
    /// 0.5 and the result is 1.
    /// </summary>
    private int CooldownLeft(PlayerState s, Def d)
    {
        if (!s.DoneAt.TryGetValue(d.Id, out var t0)) return 0;
        var left = d.CooldownS - (_now() - t0);
        return left > 0 ? (int)Math.Ceiling(left) : 0;
    }

    /// <summary>
    /// Uses the same rounding: with a 900 s limit and 899.2 s elapsed, the result is 1. Once time
    /// is up, the result is 0, which Expire treats as expired.
    /// </summary>
    private int TimeLeft(Def d, Active a)
    {
        var left = d.TimeLimitS - (_now() - a.TakenAt);
        return left > 0 ? (int)Math.Ceiling(left) : 0;
    }

    // A quest that ran over its limit is simply dropped.
    private void Expire(PlayerState s)
    {
        // Walks backwards so RemoveAt(i) does not shift entries that have not been visited. Quests
        // without a limit are skipped.
        for (var i = s.ActiveOrder.Count - 1; i >= 0; i--)
        {
            var id = s.ActiveOrder[i];
            var d = Find(id);
            if (d == null || d.TimeLimitS < 0) continue;
            if (TimeLeft(d, s.Active[id]) > 0) continue;
            s.Active.Remove(id);
            s.ActiveOrder.RemoveAt(i);
            if (s.Tracked == id) s.Tracked = "";
        }
    }

    /// <summary>
    /// Linear search over the definitions. It returns null for a null, empty or unknown id.
    /// </summary>
    private Def Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        foreach (var d in _defs)
            if (string.Equals(d.Id, id, StringComparison.Ordinal)) return d;
        return null;
    }
    /// <summary>
    /// The only check on a player is that the string is non-empty.
    /// </summary>
    private static bool Known(string player) => !string.IsNullOrEmpty(player);
    private PlayerState State(string player)
    {
        // Creates state on first sight, so any non-empty string becomes a tracked player.
        if (!_players.TryGetValue(player, out var s)) _players[player] = s = new PlayerState();
        return s;
    }
    internal int PlayerCount => _players.Count;

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "{0}: {1} quests, {2} player(s)", Name, QuestCount, _players.Count);
}

/// <summary>Reads and writes frames through the game's ZPackage.</summary>
internal sealed class ZPackageWire : IFrameWriter, Engine.IPackageWriter, IFrameReader, Engine.IPackageReader
{
    /// <summary>
    /// Each reader and writer call forwards directly to the wrapped ZPackage; ReadFloat maps to
    /// ReadSingle.
    /// </summary>
    private readonly ZPackage _pkg;
    public ZPackageWire(ZPackage pkg) { _pkg = pkg ?? throw new ArgumentNullException(nameof(pkg)); }

    public void WriteByte(byte value) { _pkg.Write(value); }
    public void Write(int value) { _pkg.Write(value); }
    public void Write(long value) { _pkg.Write(value); }
    public void Write(bool value) { _pkg.Write(value); }
    public void Write(float value) { _pkg.Write(value); }
    public void Write(string value) { _pkg.Write(value); }

    public byte ReadByte() { return _pkg.ReadByte(); }
    public int ReadInt() { return _pkg.ReadInt(); }
    public long ReadLong() { return _pkg.ReadLong(); }
    public bool ReadBool() { return _pkg.ReadBool(); }
    public float ReadFloat() { return _pkg.ReadSingle(); }
    public string ReadString() { return _pkg.ReadString(); }
}
