/*
 * Treasure maps on the player's machine: using a map, answering the server's notes, pinning the
 * spot, reporting digs, opening chests, and the admin console commands. Harmony patches on item
 * use, terrain changes, container interaction and tooltips call into TreasureClient, which turns
 * each event into a TreasureRequest for the server. OnNote turns the server's TreasureNote back
 * into a pin, a HUD message or a removed map. The known spot lives in static fields: a Spot note
 * sets it, and Forget or a Spent note clears it, and digging reports only while it is set. The
 * console commands build a quest_treasure_at line that RunAt handles on the server, run locally or
 * sent as a remote command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using QuestMod.Configuration;
using UnityEngine;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The treasure maps on the player's machine.
    /// </summary>
    ///
    /// <remarks>
    /// The client asks the server and only shows what the server answers: the map's text, the pin,
    /// the chest and the guardians.
    /// </remarks>
    internal static class TreasureClient
    {
        /// <summary>When the last blow near the spot was sent.</summary>
        private static float _lastBlow = -10f;

        /// <summary>When the last "close, but not here" message was shown.</summary>
        private static float _lastMiss = -10f;

        /// <summary>Kinds of failure already logged once.</summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Logs a failing hook once per kind.
        /// </summary>
        internal static void LogOnce(string what, Exception e)
        {
            // HashSet.Add returns false for a kind already in the set, so only the first failure
            // of each kind, such as "use hook", reaches the log. The kind is recorded even when no
            // log is set, so it stays silent later too.
            if (Logged.Add(what))
            {
                Plugin.Log?.LogWarning($"treasure: {what} (non-fatal, logged once): {e.Message}");
            }
        }

        // ================================================================ talking

        /// <summary>Sends a treasure request to the server: <c>false</c> if there is no server connection.</summary>
        private static bool Send(TreasureRequest request)
        {
            // False both without a server source and when SendTreasure itself returns false. OnUse
            // and OnInteract show qst_tr_off on false; a blow's result is not checked.
            return QuestSources.Server != null && QuestSources.Server.SendTreasure(request);
        }

        /// <summary>
        /// A word from the server: a <c>qst_</c> key is looked up in the loaded language, any other word is shown as it is.
        /// </summary>
        private static string Word(string w)
        {
            // The prefix test is ordinal and case-sensitive: "qst_tr_x" is looked up, while "Bob"
            // or "QST_x" is shown as sent. Null and empty both give an empty string.
            return string.IsNullOrEmpty(w)
                ? ""
                : (w.StartsWith("qst_", StringComparison.Ordinal) ? QText.L(w) : w);
        }

        /// <summary>A message from the mod's own table, with up to two words filled in.</summary>
        private static string Say(string key, string a1 = "", string a2 = "")
        {
            // Both words pass through Word, so the server may send either language keys or plain
            // text as A1 and A2.
            return QText.L(key, Word(a1), Word(a2));
        }

        /// <summary>A message on the HUD of the local player.</summary>
        private static void Message(MessageHud.MessageType where, string text)
        {
            Player me = Player.m_localPlayer;
            // Nothing is shown without a local player, as on a dedicated server, or with empty
            // text.
            if (me != null && !string.IsNullOrEmpty(text))
            {
                me.Message(where, text);
            }
        }

        // ================================================================ the map

        /// <summary>
        /// A treasure map used by the local player: the inventory is closed and the server is asked to read the map.
        /// Returns <c>true</c> when the item was one of ours.
        /// </summary>
        internal static bool OnUse(Humanoid user, ItemDrop.ItemData item)
        {
            // A negative level marks an item that is not a treasure map.
            int level = TreasureItems.LevelOf(item);
            Player me = Player.m_localPlayer;
            // Returning false hands the item back to the game's own use through the prefix in
            // TreasureUsePatch.
            if (level < 0 || me == null || user != me)
            {
                return false;
            }
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            // The item counts as handled even when nothing could be sent, so the game's own use is
            // still skipped and only the offline message appears.
            if (!Send(new TreasureRequest { Op = TreasureOp.Read, Level = level }))
            {
                Message(MessageHud.MessageType.Center, Say("qst_tr_off"));
            }
            return true;
        }

        // ================================================================ the notes

        /// <summary>What the server answers with (main thread).</summary>
        internal static void OnNote(TreasureNote note)
        {
            // A null note is ignored.
            if (note == null)
            {
                return;
            }
            // A kind outside these four cases falls through and does nothing.
            switch (note.Show)
            {
                case TreasureShow.Spot:
                {
                    // _have must be set before ShowPin, which returns at once while no spot is
                    // known.
                    _have = true;
                    _spotX = note.X;
                    _spotZ = note.Z;
                    _spotLevel = note.Level;
                    // True asks ShowPin to also open the map at the spot, subject to the open-map
                    // setting.
                    ShowPin(true);
                    Message(MessageHud.MessageType.TopLeft, Say(note.Key, note.A1, note.A2));
                    break;
                }
                case TreasureShow.Notice:
                {
                    Message(MessageHud.MessageType.TopLeft, Say(note.Key, note.A1, note.A2));
                    break;
                }
                case TreasureShow.Center:
                {
                    Message(MessageHud.MessageType.Center, Say(note.Key, note.A1, note.A2));
                    break;
                }
                case TreasureShow.Spent:
                {
                    // The spot and pin are cleared before one map of the note's level is taken
                    // from the inventory and the message is shown.
                    Forget();
                    TakeOutOneMap(note.Level);
                    Message(MessageHud.MessageType.Center, Say(note.Key, note.A1, note.A2));
                    break;
                }
            }
        }

        /// <summary>Forgets the current spot and removes its pin.</summary>
        internal static void Forget()
        {
            // Clearing _have stops OnDigPoint from sending blows and keeps ShowPin from drawing a
            // pin.
            _have = false;
            RemovePin();
        }

        /// <summary>The current spot and its map pin.</summary>
        private static float _spotX;
        /// <summary>
        /// The spot's values are meaningful only while _have is true; they keep their last values
        /// after Forget.
        /// </summary>
        private static float _spotZ;
        private static int _spotLevel;
        /// <summary>
        /// The pin this class added, or null; RemovePin sets it to null whether or not the pin was
        /// still on the map.
        /// </summary>
        private static Minimap.PinData _pin;
        private static bool _have;

        /// <summary>True while the pin is still on the map.</summary>
        private static bool Alive(Minimap mm, Minimap.PinData pin)
        {
            // Checking the minimap's own list keeps RemovePin from removing a pin that is no
            // longer there.
            return pin != null && mm.m_pins.Contains(pin);
        }

        /// <summary>Removes our map pin.</summary>
        private static void RemovePin()
        {
            Minimap mm = Minimap.instance;
            // Without a minimap the reference is still dropped, without touching any map.
            if (mm != null && Alive(mm, _pin))
            {
                mm.RemovePin(_pin);
            }
            _pin = null;
        }

        /// <summary>The configured pin icon, one of the game's own pin types; an unknown name or <c>None</c> falls back to <c>Icon3</c>.</summary>
        private static Minimap.PinType PinType()
        {
            // Without the config entry the name Hildir1 is tried.
            string name = QuestConfig.TreasurePinIcon != null ? QuestConfig.TreasurePinIcon.Value : "Hildir1";
            Minimap.PinType type;

            // Parsing ignores case, so "icon3" also gives Icon3. A null name becomes an empty
            // string, which does not parse and so falls back to Icon3.
            return Enum.TryParse(name ?? "", true, out type) && type != Minimap.PinType.None
                ? type
                : Minimap.PinType.Icon3;
        }

        /// <summary>The pin, named by the level's name; the map is opened at the spot if configured.</summary>
        private static void ShowPin(bool openMap)
        {
            Minimap mm = Minimap.instance;
            // No minimap yet or no known spot: nothing is drawn.
            if (mm == null || !_have)
            {
                return;
            }
            // The previous pin goes first, so this class keeps at most one treasure pin on the
            // map.
            RemovePin();
            // Only x and z are known, so the pin sits at height 0.
            Vector3 where = new Vector3(_spotX, 0f, _spotZ);
            // The pin's label is the localised name of the spot's level.
            _pin = mm.AddPin(where, PinType(), QText.L(TreasureRules.NameKey(_spotLevel)), false, false, 0L);
            // A missing open-map setting counts as on.
            if (openMap && (QuestConfig.TreasureOpenMap == null || QuestConfig.TreasureOpenMap.Value))
            {
                mm.ShowPointOnMap(where);
            }
        }

        // ================================================================ the carry

        /// <summary>
        /// Removes one carried map of this level from the inventory, unequipping it first.
        /// </summary>
        private static void TakeOutOneMap(int level)
        {
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }
            Inventory inventory = me.GetInventory();
            // A copy is iterated, so removing an item cannot disturb the enumeration of the
            // inventory's own item list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (TreasureItems.LevelOf(item) != level)
                {
                    continue;
                }
                if (item.m_equipped)
                {
                    me.UnequipItem(item, false);
                }
                // Only one map is taken, from the first matching item, and the loop ends there.
                // With no match the inventory is left unchanged.
                inventory.RemoveItem(item, 1);
                return;
            }
        }

        // ================================================================ the marker

        /// <summary>Flat (x, z) distance.</summary>
        private static float Flat(Vector3 a, float x, float z)
        {
            float dx = a.x - x;
            float dz = a.z - z;
            // Height is ignored: a point 3 m east and 4 m north of (x, z) is 5 m away, whatever
            // its height.
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>The tool in hand is a digging one: a pickaxe, the hoe or the cultivator.</summary>
        private static bool DiggingTool(Player me)
        {
            ItemDrop.ItemData right = me.RightItem;
            if (right == null || right.m_shared == null)
            {
                return false;
            }
            // Any tool using the pickaxe skill counts.
            if (right.m_shared.m_skillType == Skills.SkillType.Pickaxes)
            {
                return true;
            }
            string name = right.m_shared.m_name;
            // The hoe and the cultivator are matched by their item name tokens instead.
            return name == "$item_hoe" || name == "$item_cultivator";
        }

        /// <summary>
        /// A terrain change near the local player with a digging tool while a spot is known: near the spot a blow is
        /// sent (rate limited), a bit further away a miss message is shown now and then.
        /// </summary>
        internal static void OnDigPoint(Vector3 point)
        {
            // Without a known spot no dig is reported at all.
            if (!_have)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null || !DiggingTool(me))
            {
                return;
            }
            // Terrain changes more than 10 m (flat) from the local player are ignored, so changes
            // far from this player do not count as this player's digging.
            if (Flat(point, me.transform.position.x, me.transform.position.z) > 10f)
            {
                return;
            }
            // Unscaled time keeps the limits in real seconds. Because _lastBlow starts at -10, the
            // first blow passes at once; after that, changes within 0.35 s of the last blow are
            // dropped, not queued, and this holds for miss messages as well.
            float now = Time.unscaledTime;
            if (now - _lastBlow < 0.35f)
            {
                return;
            }
            // A missing dig-distance setting counts as 6 m.
            float radius = QuestConfig.TreasureDigDistance != null ? QuestConfig.TreasureDigDistance.Value : 6f;
            float distance = Flat(point, _spotX, _spotZ);
            // With the default 6 m, a point up to 8 m from the spot sends a blow. One at 12 m
            // shows the miss message (the limit is 18 m) at most once every 4 s, and one at 20 m
            // does nothing.
            if (distance <= radius + 2f)
            {
                _lastBlow = now;
                // The blow carries the changed point, not the player's position.
                Send(new TreasureRequest { Op = TreasureOp.Blow, X = point.x, Z = point.z });
            }
            else if (distance <= radius * 3f && now - _lastMiss > 4f)
            {
                _lastMiss = now;
                Message(MessageHud.MessageType.Center, Say("qst_tr_close_miss"));
            }
        }

        // ================================================================ the chest

        /// <summary>
        /// An interaction with a container: a treasure chest is handled here and the server is asked to open it;
        /// every other container goes the game's way.
        /// </summary>
        internal static bool OnInteract(Container container, Humanoid character, bool hold)
        {
            TreasureChest chest = TreasureChest.Of(container);
            // Not a treasure chest: the game's own Interact runs.
            if (chest == null)
            {
                return false;
            }
            // Holding interact on a treasure chest does nothing, but still counts as handled, so
            // the game does not open the chest either.
            if (hold)
            {
                return true;
            }
            Player me = Player.m_localPlayer;
            // Another character's interaction is taken over too; only the local player's reaches
            // the server.
            if (me == null || character != me)
            {
                return true;
            }
            string chestId = chest.ChestId;
            // A chest without an id is also kept from the game's opening, but nothing is sent.
            if (chestId.Length == 0)
            {
                return true;
            }
            // Nothing is opened here; the request goes to the server.
            if (!Send(new TreasureRequest { Op = TreasureOp.Open, ChestId = chestId }))
            {
                Message(MessageHud.MessageType.Center, Say("qst_tr_off"));
            }
            return true;
        }

        // ================================================================ the tooltip

        /// <summary>
        /// The map's tooltip line: the level's biome and the level.
        /// </summary>
        internal static string TooltipLine(int level)
        {
            // For level 2, qst_tr_tip is filled with the translated biome key for level 2 and "2",
            // written with invariant digits.
            return QText.L("qst_tr_tip",
                QText.L(TreasureRules.BiomeKey(level)),
                level.ToString(CultureInfo.InvariantCulture));
        }
    }

    // ======================================================================== patches

    /// <summary>
    /// Using a treasure map: the local player's use of one of ours is taken over before the game's own handling.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class TreasureUsePatch
    {
        /// <summary>
        /// Returning false skips Humanoid.UseItem; this happens only when OnUse took the item for
        /// the local player.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                // Item use by other characters, and a null item, go straight to the game.
                if (item == null || __instance != Player.m_localPlayer)
                {
                    return true;
                }
                return !TreasureClient.OnUse(__instance, item);
            }
            catch (Exception e)
            {
                // On an exception the game's own use runs.
                TreasureClient.LogOnce("use hook", e);
                return true;
            }
        }
    }

    /// <summary>
    /// Every terrain change reports its point, unless terrain changes are disabled.
    /// </summary>
    [HarmonyPatch(typeof(TerrainOp), "Awake")]
    internal static class TreasureTerrainPatch
    {
        private static void Postfix(TerrainOp __instance)
        {
            // With terrain changes disabled, no point is reported.
            if (TerrainOp.m_forceDisableTerrainOps)
            {
                return;
            }
            try
            {
                // The op's position is the changed point; OnDigPoint decides whether it matters.
                TreasureClient.OnDigPoint(__instance.transform.position);
            }
            catch (Exception e)
            {
                TreasureClient.LogOnce("dig hook", e);
            }
        }
    }

    /// <summary>
    /// The chest: a treasure chest's interaction is handled by us; every other container runs the game's own code.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class TreasureInteractPatch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            try
            {
                // False from OnInteract means the container is not a treasure chest, and the
                // game's Interact runs as usual.
                if (!TreasureClient.OnInteract(__instance, character, hold))
                {
                    return true;
                }
                // Every treasure chest interaction reports success and skips the game's code,
                // including holds and other characters.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                // On an exception the game's container code runs.
                TreasureClient.LogOnce("chest hook", e);
                return true;
            }
        }
    }

    /// <summary>
    /// The map's level line, appended to its tooltip.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class TreasureTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Only calls that are not appending, and only real items, get the line.
            if (appending || item == null)
            {
                return;
            }
            try
            {
                // Items that are not maps (negative level) leave the tooltip unchanged.
                int level = TreasureItems.LevelOf(item);
                if (level < 0)
                {
                    return;
                }
                // The line goes at the end, on its own line.
                __result += "\n" + TreasureClient.TooltipLine(level);
            }
            catch (Exception)
            {
                // A failing tooltip line leaves the tooltip as it is
            }
        }
    }

    /// <summary>
    /// The treasure console commands.
    /// </summary>
    [HarmonyPatch]
    internal static class TreasureCommands
    {
        /// <summary>
        /// Shared by RegisterNow and the InitTerminal postfix. It is set before the try, so a
        /// failed registration is not retried on a later call.
        /// </summary>
        private static bool _registered;

        /// <summary>Registers the commands at once.</summary>
        internal static void RegisterNow()
        {
            // Same path as the InitTerminal postfix; whichever runs first registers the commands
            // and the other returns at once.
            Register();
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;

            try
            {
                new Terminal.ConsoleCommand("quest_treasure",
                    "quest_treasure: the treasure map commands and the server's treasure settings",
                    (args) =>
                    {
                        Say(args, "quest_treasure_give <level 0-6> [player] | _chest <level> | _guards <level> | _clear | _status | _spots | _unlock (the server's admin list decides who may)");
                        Say(args, "  Read a map by using it; dig with a pickaxe or a hoe at the spot it marks; use the chest that rises.");
                        // The values shown are this machine's copies of the settings, with 6 blows
                        // and 6 m when an entry is missing. The 0.# format prints 6 as "6" and 7.5
                        // as "7.5".
                        Say(args, "  server's settings (synced): maps " + (QuestConfig.TreasureOn != null && QuestConfig.TreasureOn.Value ? "on" : "off")
                            + ", " + $"{(QuestConfig.TreasureDigBlows != null ? QuestConfig.TreasureDigBlows.Value : 6)} blows within "
                            + $"{(QuestConfig.TreasureDigDistance != null ? QuestConfig.TreasureDigDistance.Value : 6f):0.#} m, section 5 - Treasure Maps");
                    });
                new Terminal.ConsoleCommand("quest_treasure_give",
                    "quest_treasure_give <level 0-6> [player name]: ADMIN, a map given to a player (you by default)",
                    (args) => Give(args));
                new Terminal.ConsoleCommand("quest_treasure_chest",
                    "quest_treasure_chest <level 0-6>: ADMIN, a chest in front of you that anyone may open",
                    (args) => Chest(args));
                new Terminal.ConsoleCommand("quest_treasure_guards",
                    "quest_treasure_guards <level 0-6>: ADMIN, the level's guardians round you",
                    (args) => Guards(args));
                new Terminal.ConsoleCommand("quest_treasure_clear",
                    "quest_treasure_clear: ADMIN, removes every treasure chest and guardian",
                    (_) => ToServer(_, "quest_treasure_at clear"));
                new Terminal.ConsoleCommand("quest_treasure_status",
                    "quest_treasure_status: the server's treasure record (maps made and dug, chests, guardians)",
                    (_) => ToServer(_, "quest_treasure_at status"));
                new Terminal.ConsoleCommand("quest_treasure_spots",
                    "quest_treasure_spots: runs the spot search once for every level on this world and says what it found and how long it took (nothing is recorded)",
                    (_) => ToServer(_, "quest_treasure_at spots"));
                new Terminal.ConsoleCommand("quest_treasure_unlock",
                    "quest_treasure_unlock: ADMIN, make a read-only treasure file writable again (empty)",
                    (_) => ToServer(_, "quest_treasure_at unlock"));
                // The line every other command sends; its handler RunAt does the work where the
                // world is hosted.
                new Terminal.ConsoleCommand("quest_treasure_at",
                    "quest_treasure_at <give|chest|guards|clear|status|spots|unlock> ...: the server's half of the commands above (use those instead)",
                    (args) => RunAt(args), onlyServer: true);

                Plugin.Log?.LogInfo("console commands quest_treasure / _give / _chest / _guards / _clear / _status / _unlock registered.");
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"could not register the treasure console commands (non-fatal). Reason: {e}");
            }
        }

        // ---------------------------------------------------------------- talk

        /// <summary>A line on the console.</summary>
        private static void Say(Terminal.ConsoleEventArgs args, string text)
        {
            // Writes to the console that ran the command.
            args.Context.AddString(text);
        }

        /// <summary>A line on the console, also written to the log with the treasure tag.</summary>
        private static void SayServer(Terminal.ConsoleEventArgs args, string text)
        {
            Say(args, text);
            // The log copy is trimmed, so indented lines are logged without their leading spaces.
            Plugin.Log?.LogInfo("treasure: " + text.Trim());
        }

        // ---------------------------------------------------------------- transport

        private static bool IsServer
        {
            // False when there is no network instance, that is outside a world.
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        /// <summary>
        /// Runs the server's half: locally on the server, otherwise as a remote command sent to the server.
        /// </summary>
        private static void ToServer(Terminal.ConsoleEventArgs args, string line)
        {
            if (ZNet.instance == null)
            {
                Say(args, "not in a world");
                return;
            }
            if (IsServer)
            {
                // On the server the line runs in this process's console, so its answer appears
                // here.
                Console.instance.TryRunCommand(line);
                return;
            }
            // A client sends the line as a remote command; the server's answer does not come back
            // to this console.
            ZNet.instance.RemoteCommand(line);
            Say(args, "sent to the server; its answer is in the server's log (lines tagged treasure:) and console: " + line);
        }

        // ---------------------------------------------------------------- the commands

        private static bool Level(Terminal.ConsoleEventArgs args, out int level)
        {
            level = 0;
            // Only an integer from 0 to 6 in args[1] passes: "3" gives 3, while "7", "-1" or
            // "three" print the hint and return false.
            if (args.Length < 2
                || !int.TryParse(args[1], NumberStyles.Integer, Inv, out level)
                || level < 0 || level > 6)
            {
                Say(args, "give a level from 0 to 6");
                return false;
            }
            return true;
        }

        /// <summary>The point three steps ahead of the local player (the chest and the guardians go there).</summary>
        private static bool Front(Terminal.ConsoleEventArgs args, out Vector3 at)
        {
            at = Vector3.zero;
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                Say(args, "no local player: stand in the world first");
                return false;
            }
            // Three units along the facing direction, at the player's own height.
            at = me.transform.position + me.transform.forward * 3f;
            return true;
        }

        /// <summary>A map for a player: by name (rest of the line), else the local player.</summary>
        private static void Give(Terminal.ConsoleEventArgs args)
        {
            int level;
            if (!Level(args, out level))
            {
                return;
            }
            // Everything after the level is rejoined with single spaces, so "quest_treasure_give 3
            // Ann Lee" names "Ann Lee"; RunAt joins the same words back from the fourth argument.
            string who = args.Length > 2
                ? string.Join(" ", args.Args, 2, args.Args.Length - 2)
                : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            // With no name and no local player, nothing is sent.
            if (who.Length == 0)
            {
                Say(args, "name the player (a dedicated server's console has nobody to give it to)");
                return;
            }
            ToServer(args, "quest_treasure_at give " + level.ToString(Inv) + " " + who);
        }

        private static void Chest(Terminal.ConsoleEventArgs args)
        {
            int level;
            Vector3 at;
            if (Level(args, out level) && Front(args, out at))
            {
                // The invariant culture writes decimals with a dot, matching RunAt's float.Parse.
                // Level 2 at (12.5, 30, -4) sends "quest_treasure_at chest 2 12.5 30 -4". Front
                // runs only after Level succeeds.
                ToServer(args, string.Format(Inv, "quest_treasure_at chest {0} {1} {2} {3}", level, at.x, at.y, at.z));
            }
        }

        private static void Guards(Terminal.ConsoleEventArgs args)
        {
            int level;
            Vector3 at;
            if (Level(args, out level) && Front(args, out at))
            {
                // Built the same way as the chest line, with the guards sub-command.
                ToServer(args, string.Format(Inv, "quest_treasure_at guards {0} {1} {2} {3}", level, at.x, at.y, at.z));
            }
        }

        /// <summary>The server's half of the commands; every answer goes to the console and the log.</summary>
        private static void RunAt(Terminal.ConsoleEventArgs args)
        {
            try
            {
                if (args.Length < 2)
                {
                    SayServer(args, "quest_treasure_at <give|chest|guards|clear|status|unlock> ...");
                    return;
                }
                // Lower-cased, so "GIVE" also works.
                string sub = args[1].ToLowerInvariant();
                if (sub == "give")
                {
                    int level;
                    // Give needs a level and at least one word of a name.
                    if (args.Length < 4 || !int.TryParse(args[2], NumberStyles.Integer, Inv, out level))
                    {
                        SayServer(args, "quest_treasure_at give <level> <player name>");
                        return;
                    }
                    // The level is passed through ClampLevel rather than rejected as on the client
                    // side; the name is args 3 onward rejoined.
                    SayServer(args, TreasureServer.AdminGive(TreasureRules.ClampLevel(level), string.Join(" ", args.Args, 3, args.Args.Length - 3)));
                }
                else if (sub == "chest" || sub == "guards")
                {
                    if (args.Length < 6)
                    {
                        SayServer(args, "quest_treasure_at " + sub + " <level> <x> <y> <z>");
                        return;
                    }
                    // int.Parse and float.Parse throw on bad text; the catch below prints the
                    // message instead.
                    int level = TreasureRules.ClampLevel(int.Parse(args[2], Inv));
                    Vector3 at = new Vector3(float.Parse(args[3], Inv), float.Parse(args[4], Inv), float.Parse(args[5], Inv));
                    // The chest gets only x and z; y is parsed but used only for the guardians.
                    SayServer(args, sub == "chest" ? TreasureServer.AdminChest(level, at.x, at.z) : TreasureServer.AdminGuards(level, at));
                }
                else if (sub == "clear")
                {
                    SayServer(args, TreasureServer.AdminClear());
                }
                else if (sub == "spots")
                {
                    // Each line of the spot search result is written to the console and the log in
                    // turn.
                    foreach (string line in TreasureServer.AdminSpots())
                    {
                        SayServer(args, line);
                    }
                }
                else if (sub == "unlock")
                {
                    // The answer depends on whether Unlock reports a change.
                    bool unlocked = TreasureServer.Unlock();
                    SayServer(args, unlocked
                        ? "the treasure file is writable again (an empty one; the unreadable file was set aside)"
                        : "the treasure file was not read-only");
                }
                else
                {
                    // Any other word, including status, prints the status lines.
                    foreach (string line in TreasureServer.StatusLines())
                    {
                        SayServer(args, line);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends as one console and log line with the exception's message.
                SayServer(args, "quest_treasure_at: " + e.Message);
            }
        }

        /// <summary>
        /// Every number written into or read from a command line uses this culture, so both sides
        /// agree on the format.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
