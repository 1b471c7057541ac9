/*
 * Tests for the player's side: key and menu handling of the journal, pins and the tracker,
 * hand-ins, givers in the world and the public API. Each test builds a world from the smith quests
 * and passes Start, or AtTheSmith, a sequence of steps. Steps are Do actions and named steps such
 * as "quest_check". Start, Do, World and AtTheSmith come from the statically imported HostTests
 * and JobTests.
 */
using System.Linq;
using System.Reflection;
using QuestMod.Quests;
using QuestMod.Quests.Client;
using QuestMod.UI;
using UnityEngine;
using Xunit;
using static QuestMod.Tests.HostTests;
using static QuestMod.Tests.JobTests;

namespace QuestMod.Tests
{
    /// <summary>The player's side: windows, pins, packs, givers in the world and the API, through the host.</summary>
    public class ClientTests
    {
        /// <summary>The server sends a giver's marks at most once a second.</summary>
        private static readonly System.Action MarksSent = () => System.Threading.Thread.Sleep(1100);

        /// <summary>The journal's pin button on the boars quest.</summary>
        private static readonly System.Action Pin = () =>
            typeof(QuestWindows).GetMethod("TogglePin", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "boars" });

        /// <summary>
        /// Every test in this class starts from this world.
        /// </summary>
        private static string Smith() => World("", "quests/smith.json", JobTests.Quests);

        [Fact]
        public void The_journal_opens_by_its_key_and_command_and_the_menu_puts_it_away()
        {
            // The J key opens the journal, and showing the menu while it is open leaves the menu
            // hidden. After Escape closes it, a menu shown before the "quest_journal" step still
            // leaves the journal closed.
            Start(Smith(), "quest_check",
                Do(() => Input.KeysDown.Add(KeyCode.J)), "quest_check",
                Do(() => Assert.True(QuestWindows.JournalOpenForApi)),
                Do(() => Menu.instance.Show()),
                Do(() => Assert.False(Menu.IsVisible())),
                // Escape puts the journal away, and the same press opens no menu on this frame or the next.
                Do(() => Input.KeysDown.Add(KeyCode.Escape)), "quest_check", "quest_check",
                Do(() => Assert.False(QuestWindows.JournalOpenForApi)),
                "quest_check", Do(() => Menu.instance.Show()), "quest_journal", "quest_check",
                Do(() => Assert.False(QuestWindows.JournalOpenForApi)));
        }

        [Fact]
        public void A_pinned_quest_is_kept_in_the_player_data_and_shown_by_the_tracker()
        {
            // Pinning the accepted boars quest stores its id under QuestPins.DataKey and gives the
            // tracker a drawn rect. A second press removes the key and puts LastRect back to
            // default.
            Start(Smith(), AtTheSmith(Do(() => QuestSources.Server.Accept("boars")), "quest_check",
                // The journal's pin button.
                Pin, "quest_check",
                Do(() => Assert.Contains("boars", Player.m_localPlayer.m_customData[QuestPins.DataKey])),
                Do(() => Assert.NotEqual(default(Rect), QuestTrackerReadout.LastRect)),
                Pin, "quest_check",
                Do(() => Assert.False(Player.m_localPlayer.m_customData.ContainsKey(QuestPins.DataKey))),
                Do(() => Assert.Equal(default(Rect), QuestTrackerReadout.LastRect))));
        }

        [Fact]
        public void A_hand_in_takes_the_items_from_the_inventory_and_grants_the_reward()
        {
            // 12 wood are given before the hand-in. Two remain afterwards, so the turn-in took 10,
            // and the reward adds 5 coins.
            Start(Smith(), AtTheSmith(Do(() => QuestSources.Server.Accept("wood")), "quest_check",
                Do(() => Player.m_localPlayer.GetInventory().AddItem("Wood", 12, 1, 0, 0, "", false, false)), "quest_check",
                Do(() => QuestSources.Server.TurnIn("wood", 0)), "quest_check", "quest_check",
                Do(() =>
                {
                    var items = Player.m_localPlayer.GetInventory().GetAllItems();
                    // Stacks are matched by their shared display name and summed, so the count
                    // holds however the inventory splits them.
                    Assert.Equal(2, items.Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack));
                    Assert.Equal(5, items.Where(i => i.m_shared.m_name == "$item_coins").Sum(i => i.m_stack));
                })));
        }

        [Fact]
        public void A_bound_giver_shows_its_hover_line_and_talks_on_use()
        {
            // The test waits until the giver's marks have been sent. The hover line then shows a
            // name, and using the hovered object opens a dialog that lists the wood quest.
            Start(Smith(), AtTheSmith(MarksSent,
                Do(() => QuestSources.Server.CloseDialog()), "quest_check",
                Do(() => Assert.NotEqual("", Hud.instance.m_hoverName.text)),
                Do(() => Player.m_localPlayer.Interact(Player.m_localPlayer.GetHoverObject(), false, false)), "quest_check",
                Do(() => Assert.Contains("\"wood\"", QuestSources.Server.DialogJson()))));
        }

        [Fact]
        public void Another_mod_reads_the_journal_marks_and_talks_and_draws_the_pinned_quests_through_the_api()
        {
            // Pinned drawing has one owner at a time. "hud" claims it, "other" is refused while it
            // is held, and releasing it leaves no owner. An unknown giver gets no hover line.
            Start(Smith(), AtTheSmith(MarksSent,
                Do(() => QuestSources.Server.CloseDialog()), "quest_check",
                Do(() => Assert.True(QuestingQuestAPI.HasWork("smith"))),
                Do(() => Assert.Equal(QuestingQuestAPI.MarkOffer, QuestingQuestAPI.MarkFor("smith"))),
                Do(() => Assert.NotNull(QuestingQuestAPI.HoverLine("smith"))),
                Do(() => Assert.Null(QuestingQuestAPI.HoverLine("nobody"))),
                Do(() => Assert.True(QuestingQuestAPI.ToggleJournal())), "quest_check",
                Do(() => Assert.True(QuestingQuestAPI.JournalOpen)),
                Do(() => Assert.True(QuestingQuestAPI.ClaimPinned("hud"))),
                Do(() => Assert.False(QuestingQuestAPI.ClaimPinned("other"))),
                Do(() => QuestingQuestAPI.ReleasePinned("hud")),
                Do(() => Assert.Null(QuestingQuestAPI.PinnedOwner)),
                Do(() => Assert.True(QuestingQuestAPI.Talk("smith"))), "quest_check",
                Do(() => Assert.Contains("\"wood\"", QuestingQuestAPI.GetDialogJson())),
                Do(() => Assert.NotNull(QuestingQuestAPI.GetJournalJson()))));
        }

        [Fact]
        public void Another_mod_hears_the_change_when_a_quest_is_accepted()
        {
            int heard = 0;
            System.Action listener = () => heard++;
            // Changed is static, so the finally below removes the listener even when an assertion
            // throws, and later tests don't count into this one.
            QuestingQuestAPI.Changed += listener;
            try
            {
                // The count is reset after the first check, so only changes from the Accept can
                // make it positive.
                Start(Smith(), AtTheSmith("quest_check", Do(() => heard = 0),
                    Do(() => QuestSources.Server.Accept("boars")), "quest_check", "quest_check",
                    Do(() => Assert.True(heard > 0))));
            }
            finally { QuestingQuestAPI.Changed -= listener; }
        }
    }
}
