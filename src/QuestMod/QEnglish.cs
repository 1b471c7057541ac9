/*
 * Holds the mod's English message texts as six string-keyed dictionaries, one for each area of the
 * game, and hands them out in a fixed order through Areas. QText walks Areas once, when it builds
 * its English dictionary, and copies the pairs across in that order. The order of the yields
 * decides which text survives when two areas share a key: the earlier area keeps it and a warning
 * is logged. The texts carry numbered placeholders $1, $2 and so on, which QText.L and QText.En
 * fill from their arguments in order; a placeholder given no argument stays in the text as
 * written.
 */
using System.Collections.Generic;

namespace QuestMod
{
    /// <summary>
    /// The English wording, in areas. The areas are merged into one dictionary at start up; a key defined in two
    /// areas keeps the text of the first.
    /// </summary>
    internal static class QEnglish
    {
        /// <summary>
        /// QText.MergeEnglish enumerates this when QText first loads. Each enumeration is a fresh
        /// run of the iterator, so it yields the same six dictionaries in the same order every
        /// time. The dictionaries use the default string comparer, which is ordinal and
        /// case-sensitive, as the merge does, so "qst_ui_close" and "qst_UI_close" are different
        /// keys. An area added as a field but not yielded here never reaches the merged dictionary,
        /// and QText.L would then show each of its keys as the raw key string.
        /// </summary>
        internal static IEnumerable<Dictionary<string, string>> Areas
        {
            // This is an iterator getter, so no dictionary is read until the caller starts
            // enumerating. Reading a field here triggers this class's static initialization, so
            // each yielded reference already holds its filled dictionary. The yields are not in
            // the order of the field declarations, and only this order decides precedence.
            get
            {
                // Ui comes first, so a window key such as qst_ui_close keeps its text even if a
                // later area defines it too.
                yield return Ui;
                // Givers comes second, so its hover and option texts outrank the Quests, Engine,
                // Treasure and Board areas on a shared key.
                yield return Givers;
                // Quests holds the journal and dialogue texts, including the duration pieces
                // qst_dur_h to qst_dur_s and the reward phrasings. For example, qst_dur_h_min
                // filled with 2 and 15 reads "2 h 15 min", and qst_reward_chance filled with "an
                // item" and 25 reads "an item (25%)".
                yield return Quests;
                // Engine texts fill their placeholders in argument order. qst_eng_n_progress, "$1:
                // $2/$3", filled with a quest name, 3 and 5 reads "name: 3/5". Within one area a
                // repeated key raises no error, because the collection initializer assigns through
                // the indexer. The later text in that area then silently replaces the earlier one
                // before the merge ever sees it, and no warning is logged.
                yield return Engine;
                // Treasure's numbered keys, qst_tr_map_0 to qst_tr_map_6 and qst_tr_biome_0 to
                // qst_tr_biome_6, are separate entries rather than one pattern. A number with no
                // entry falls through QText.L to the key itself.
                yield return Treasure;
                // Board is declared first in the class but yielded last, so on a clash with any
                // other area its text is the one dropped.
                yield return Board;
            }
        }

        /// <summary>The drawn notice board: its placement commands and its answers over the wire.</summary>
        internal static readonly Dictionary<string, string> Board = new Dictionary<string, string>
        {
            ["qst_board_name"] = "Notice board",
            ["qst_board_desc"] = "A village notice board where quests are posted. It is a quest giver: bind it with "
                + "quest_bind while looking at it. Admins only.",
            ["qst_board_placed"] = "Notice board placed and bound as the giver $1.",
            ["qst_board_removed"] = "Notice board removed (giver bindings dropped: $1).",
            ["qst_board_not_admin"] = "Only an admin of this server may place or remove a notice board.",
            ["qst_board_no_book"] = "The quest book is not running on this server (the setting Quest Book is not Files, "
                + "or the world is still loading).",
            ["qst_board_bad_id"] = "$1 is not a usable giver id: lower case letters, digits, underscore, dot and minus.",
            ["qst_board_bad_place"] = "The place sent for the notice board is not a place in the world.",
            ["qst_board_not_registered"] = "This server has no notice board to place: see its log.",
            ["qst_board_unknown_object"] = "The server does not know that object.",
            ["qst_board_not_board"] = "That is not a notice board.",
            ["qst_board_unknown_request"] = "The server does not know the request $1.",
            ["qst_board_usage_place"] = "quest_board_place <giver id> [role|-] [town|-] [name...]: a notice board in "
                + "front of you, facing you, bound as that giver.",
            ["qst_board_no_player"] = "Join a world and stand in it first.",
            ["qst_board_look"] = "Look at a notice board within reach first.",
            ["qst_board_sent"] = "Sent to the server; its answer appears here.",
            ["qst_board_not_sent"] = "The request could not be sent to the server.",
        };

        /// <summary>The words of the window: its edges, its footer, its control and the pinned-quest preview.</summary>
        internal static readonly Dictionary<string, string> Ui = new Dictionary<string, string>
        {
            ["qst_ui_close"] = "Close",
            ["qst_ui_close_tip"] = "Close this window. Esc does the same.",
            ["qst_ui_footer"] = "Esc closes · drag by any empty part to move",
            ["qst_ui_journal_tip"] = "Open or close the quest journal.",
            ["qst_hud_preview_title"] = "Pinned quests",
            ["qst_hud_preview_objective"] = "Tick a quest in the journal",
            ["qst_hud_more"] = "+$1 more",
            ["qst_hud_more_pinned"] = "+$1 more pinned",
        };

        // ---- What asking, taking and handing in say ----------------------------------------------------

        /// <summary>Why the engine did not run what was asked for: the answer to ask, accept, turn_in and drop.</summary>
        internal static readonly Dictionary<string, string> Engine = new Dictionary<string, string>
        {
            ["qst_eng_nothing"] = "I have nothing for you at the moment.",
            ["qst_eng_retired"] = "This quest is no longer available. You can abandon it.",
            ["qst_eng_not_available"] = "That quest is not available right now.",
            ["qst_eng_have_it"] = "You already have that quest.",
            ["qst_eng_ask_giver"] = "Ask the one who offers it.",
            ["qst_eng_not_giver"] = "That is not who offers this.",
            ["qst_eng_wait"] = "You must wait $1 before taking that again.",
            ["qst_eng_done_already"] = "You have already done that.",
            ["qst_eng_not_yet"] = "You cannot take that yet.",
            ["qst_eng_too_many_one"] = "You already have $1 quest in progress.",
            ["qst_eng_too_many"] = "You already have $1 quests in progress.",
            ["qst_eng_not_on"] = "You are not on that quest.",
            ["qst_eng_not_takes_in"] = "That is not who takes this in.",
            ["qst_eng_unfinished"] = "You have not finished everything yet.",
            ["qst_eng_choose_first"] = "Choose your reward first.",
            ["qst_eng_handin_invalid"] = "That hand-in is not valid any more.",
            ["qst_eng_handin_late"] = "That hand-in took too long and was cancelled.",
            ["qst_eng_handin_failed"] = "You could not hand that in.",
            ["qst_eng_no_longer_on"] = "You are no longer on that quest.",

            // A change to a quest while you are on it.
            ["qst_eng_changed_restart"] = "\"$1\" has changed and starts again.",
            ["qst_eng_changed_complete"] = "\"$1\" has changed and is counted as finished.",
            ["qst_eng_changed_removed"] = "\"$1\" has changed and was removed from your journal.",

            // Requirements, as read to the player.
            ["qst_eng_req_any_none"] = "Requires one of several things",
            ["qst_eng_req_any"] = "Requires one of: $1",
            ["qst_eng_list"] = "$1; $2",
            ["qst_eng_req_finished"] = "Requires finishing \"$1\"",
            ["qst_eng_req_not_finished"] = "You have already finished \"$1\"",
            ["qst_eng_req_active"] = "Requires \"$1\" to be in progress",
            ["qst_eng_req_not_active"] = "\"$1\" is in progress",
            ["qst_eng_req_cooldown"] = "Requires \"$1\" to be waiting to repeat",
            ["qst_eng_req_not_cooldown"] = "\"$1\" is still waiting to repeat",
            ["qst_eng_req_objs_done"] = "Requires the objectives of \"$1\" to be done",
            ["qst_eng_req_not_objs_done"] = "The objectives of \"$1\" are already done",
            ["qst_eng_req"] = "Requires $1",
            ["qst_eng_req_no_flag"] = "Not for those who are $1",
            ["qst_eng_req_no_world"] = "Not while $1",
            ["qst_eng_req_no_player"] = "Not for those with $1",
            ["qst_eng_req_tier"] = "Requires $1 $2",
            ["qst_eng_req_skill"] = "Requires $1 $2",
            ["qst_eng_skill_too_high"] = "$1 is too high for this",
            ["qst_eng_req_items"] = "Requires $1 $2",
            ["qst_eng_no_item"] = "Not while carrying $1",
            ["qst_eng_req_season"] = "Only in $1",
            ["qst_eng_not_checkable"] = "Cannot be checked yet",
            ["qst_eng_req_unknown"] = "Unknown requirement",

            // The names of the tiers.
            ["qst_eng_tier_0"] = "Thrall",
            ["qst_eng_tier_1"] = "Freedman",
            ["qst_eng_tier_2"] = "Karl",
            ["qst_eng_tier_3"] = "Bondi",
            ["qst_eng_tier_4"] = "Drengr",
            ["qst_eng_tier_5"] = "Huscarl",
            ["qst_eng_tier_6"] = "Hersir",
            ["qst_eng_tier_7"] = "Thane",
            ["qst_eng_tier_8"] = "Jarl",
            ["qst_eng_tier_9"] = "Einherjar",

            // Chat messages.
            ["qst_eng_n_accepted"] = "Quest accepted: $1",
            ["qst_eng_n_accepted_by"] = "Quest accepted: $1 (by $2)",
            ["qst_eng_n_progress"] = "$1: $2/$3",
            ["qst_eng_n_done"] = "$1: done",
            ["qst_eng_n_ready"] = "$1: ready to hand in",
            ["qst_eng_n_ready_to"] = "$1: ready to hand in to $2",
            ["qst_eng_n_completed"] = "Quest complete: $1",
            ["qst_eng_n_failed"] = "Quest failed: $1",
            ["qst_eng_n_abandoned"] = "Quest abandoned: $1",
        };

        // ---- The within-world givers -------------------------------------------------------------------

        /// <summary>What a world-built NPC offers on hover, and its two option labels.</summary>
        internal static readonly Dictionary<string, string> Givers = new Dictionary<string, string>
        {
            ["qst_giver_hover_offer"] = "Has work for you",
            ["qst_giver_hover_ready"] = "Quest ready to hand in",
            ["qst_giver_hover_progress"] = "Your quest is under way",
            ["qst_giver_hover_talk"] = "Your quest sent you here",
            ["qst_giver_verb_quests"] = "Quests",
            ["qst_giver_verb_handin"] = "Hand in",
        };

        /// <summary>Order and the journal: dialogue text, buttons, tabs, counts and time.</summary>
        internal static readonly Dictionary<string, string> Quests = new Dictionary<string, string>
        {
            ["qst_title_quests"] = "Quests",
            ["qst_title_journal"] = "Journal",
            ["qst_greeting"] = "Well met, $1.",
            ["qst_tag_progress"] = "In progress",
            ["qst_tag_locked"] = "Locked",
            ["qst_ready_to_hand_in"] = "Ready to hand in",
            ["qst_cooldown"] = "Available again in $1.",
            ["qst_choose_reward"] = "Choose your reward:",
            ["qst_reward_pick_tip"] = "Choose this reward.",
            ["qst_accept"] = "Accept",
            ["qst_accept_tip"] = "Take this quest.",
            ["qst_decline"] = "Decline",
            ["qst_decline_tip"] = "Turn this quest down.",
            ["qst_complete"] = "Complete",
            ["qst_complete_tip"] = "Hand the quest in and take your reward.",
            ["qst_complete_wait_tip"] = "Finish every objective first, then hand the quest in.",
            ["qst_tab_active"] = "Quests $1",
            ["qst_tab_active_tip"] = "The quests you have taken and not yet finished.",
            ["qst_tab_finished"] = "Finished $1",
            ["qst_tab_finished_tip"] = "The quests you have finished.",
            ["qst_pin_hint"] = "Tick a quest to pin it to your screen.",
            ["qst_none_active"] = "No quests in progress.",
            ["qst_none_finished"] = "Nothing finished yet.",
            ["qst_done_times"] = "$1  x$2",
            ["qst_mark_ready"] = "ready",
            ["qst_mark_gone"] = "gone",
            ["qst_tick_pin_tip"] = "Pin this quest to your screen.",
            ["qst_tick_unpin_tip"] = "Take this quest off your screen.",
            ["qst_find_work"] = "Speak with the people of the land to find work.",
            ["qst_pick"] = "Pick a quest to read it.",
            ["qst_tag_gone"] = "No longer available",
            ["qst_tag_pinned"] = "Pinned",
            ["qst_given_by"] = "Given by $1",
            ["qst_given_by_town"] = "Given by $1 ($2)",
            ["qst_given_by_unknown"] = "Giver unknown",
            ["qst_hand_in_to"] = "Hand in to $1",
            ["qst_hand_in_to_hint"] = "Hand in to $1 ($2)",
            ["qst_time_left"] = "Time left: $1",
            ["qst_reward_line"] = "Reward: $1",
            ["qst_pin"] = "Pin to screen",
            ["qst_pin_tip"] = "Show this quest on your screen.",
            ["qst_unpin"] = "Unpin",
            ["qst_unpin_tip"] = "Take this quest off your screen.",
            ["qst_abandon"] = "Abandon",
            ["qst_abandon_tip"] = "Give this quest up. You are asked to click again to be sure.",

            // The same button waits for a second click to make sure.
            ["qst_abandon_again"] = "Click again to abandon",
            ["qst_abandon_again_tip"] = "Click once more to give this quest up.",
            ["qst_journal_footer"] = "$1 closes · drag by any empty part to move",

            // Two keys, joined.
            ["qst_keys_or"] = "$1 or $2",
            ["qst_no_journal"] = "No quest journal yet - the world may have quests switched off.",
            ["qst_track_ready_to"] = "Ready - hand in to $1",

            // A duration.
            ["qst_dur_h"] = "$1 h",
            ["qst_dur_h_min"] = "$1 h $2 min",
            ["qst_dur_min"] = "$1 min",
            ["qst_dur_min_s"] = "$1 min $2 s",
            ["qst_dur_s"] = "$1 s",

            // How a reward reads.
            ["qst_reward_item"] = "$1 $2",
            ["qst_reward_an_item"] = "an item",
            ["qst_reward_skill_xp"] = "$1 experience",
            ["qst_reward_xp"] = "experience",
            ["qst_reward_random"] = "one of $1",
            ["qst_reward_surprise"] = "a surprise",
            ["qst_reward_choose"] = "your choice of $1",
            ["qst_reward_choice"] = "a choice",
            ["qst_reward_something"] = "something",
            ["qst_reward_chance"] = "$1 ($2%)",

            // The credit for a quest's author.
            ["qst_credit"] = "Quest by $1",

            // Why the pack could not give or take items.
            ["qst_pack_none"] = "Your pack cannot be reached right now.",
            ["qst_pack_no_player"] = "You have no character yet.",
            ["qst_pack_unknown_item"] = "This game does not know the item \"$1\".",
            ["qst_pack_missing"] = "You have $1 $2, and $3 are needed.",
            ["qst_pack_full"] = "Your pack is full: there is no room for $1.",
            ["qst_pack_bad_grant"] = "This reward could not be read, so it was not given.",
            ["qst_pack_changed"] = "Your pack changed while it was being checked. Try again.",
        };

        /// <summary>
        /// Treasure maps: the maps, the chests and the digging. The area is merged into the one English dictionary
        /// like the others.
        /// </summary>
        internal static readonly Dictionary<string, string> Treasure = new Dictionary<string, string>
        {
            ["qst_tr_map_0"] = "Meadows Treasure Map",
            ["qst_tr_map_1"] = "Black Forest Treasure Map",
            ["qst_tr_map_2"] = "Swamp Treasure Map",
            ["qst_tr_map_3"] = "Mountain Treasure Map",
            ["qst_tr_map_4"] = "Plains Treasure Map",
            ["qst_tr_map_5"] = "Mistlands Treasure Map",
            ["qst_tr_map_6"] = "Far Lands Treasure Map",
            ["qst_tr_map_desc"] = "A map drawn on a hide, for treasure buried somewhere in the world. Use it to read "
                                  + "it: the spot is marked on your map. Dig there with a pickaxe or a hoe.",

            // The tooltip.
            ["qst_tr_tip"] = "Treasure: $1, level $2",

            // The chest dug up from the ground.
            ["qst_tr_chest_name"] = "Treasure Chest",

            // The biome names.
            ["qst_tr_biome_0"] = "Meadows",
            ["qst_tr_biome_1"] = "Black Forest",
            ["qst_tr_biome_2"] = "Swamp",
            ["qst_tr_biome_3"] = "Mountain",
            ["qst_tr_biome_4"] = "Plains",
            ["qst_tr_biome_5"] = "Mistlands",
            ["qst_tr_biome_6"] = "Ashlands",

            // What reading a map says back, and the faults while digging.
            ["qst_tr_read_shown"] = "The treasure is marked on your map. Take a pickaxe or a hoe and dig there.",
            ["qst_tr_blank"] = "This map is blank: this server has no treasure drawn for you on it.",
            ["qst_tr_off"] = "Treasure maps are not in use on this server.",
            ["qst_tr_no_active"] = "Use a treasure map first, then dig where it marks the spot.",
            ["qst_tr_dig_begin"] = "You begin to dig for treasure.",
            ["qst_tr_too_far"] = "You are too far from the spot to dig for the treasure.",
            ["qst_tr_close_miss"] = "You dig and dig but no treasure seems to be here.",
            ["qst_tr_on_top"] = "The chest can't be dug up because you are standing on top of it.",
            ["qst_tr_moved"] = "You cannot move around while digging up treasure. You will need to start digging "
                               + "anew.",
            ["qst_tr_blocked"] = "You have found the treasure chest but something is keeping it from being dug up.",
            ["qst_tr_found"] = "The treasure for this map has already been found.",
            ["qst_tr_chest_up"] = "You dug up a buried chest!",

            // Opening a chest.
            ["qst_tr_not_yours"] = "You did not discover this chest!",
            ["qst_tr_guarded"] = "You must first kill the guardians before you may open this chest.",
            ["qst_tr_gone"] = "That chest is gone.",
            ["qst_tr_chest_far"] = "You are too far from the chest.",
            ["qst_tr_opened"] = "You take the treasure from the chest.",
            ["qst_tr_busy"] = "The treasure cannot be handed to you right now. Try again in a moment.",
            ["qst_tr_got_map"] = "You find $1.",
        };
    }
}
