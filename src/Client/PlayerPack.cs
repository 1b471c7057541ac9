/*
 * Adapts the local player's inventory to the quest engine's IQuestPack. Prefab names from quest
 * lines are turned into the items' shared names through ObjectDB, the inventory is copied into a
 * Snap ordered for taking, and PackPlanning decides the whole change before any item is removed.
 * Rewards go through PackGrants.Once with a ledger kept in the player's custom data and keyed by
 * the world uid. Item lines are added to the inventory or dropped in front of the player, skill
 * lines raise a resolved skill, and key and message lines call the game directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using QuestMod.Quests.Engine;
using LocalizationSource = Localization;
using UnityEngine;

namespace QuestMod.Quests.Client
{
    /// <summary>The local player's inventory as the quest engine sees it: items are counted by the
    ///  name they are shown with, what a step asks for is taken only when every take and every
    ///  reward item fits the plan, and reward grants are applied once per character and world.</summary>
    internal sealed class PlayerPack : IQuestPack
    {
        /// <summary>
        /// Starts every log line written here.
        /// </summary>
        const string Prefix = "quests: ";

        public int Count(string prefab, int quality, bool exact)
        {
            Player me = Player.m_localPlayer;
            // Counting compares by shared name, so a prefab that ObjectDB does not know counts as
            // 0.
            string shared = SharedName(prefab);
            if (me == null || shared == null) return 0;
            return PackPlanning.Count(Snapshot(me.GetInventory()).Stacks, shared, quality, exact);
        }

        public bool TryTake(IList<GrantLine> takes, IList<GrantLine> mayGive, out string reason)
        {
            reason = "";
            Player me = Player.m_localPlayer;
            if (me == null) { reason = QText.L("qst_pack_no_player"); return false; }

            // A required item this game does not know stops the take with a reason, rather than
            // being counted as none.
            var takesPlan = new List<PackTake>();
            if (takes != null)
                foreach (var line in takes)
                {
                    // Only item lines touch the pack; takes of any other kind are ignored here.
                    if (line == null || line.Kind != GrantKind.Item) continue;
                    string shared = SharedName(line.Name);
                    if (shared == null)
                    {
                        reason = QText.L("qst_pack_unknown_item", line.Name);
                        return false;
                    }
                    takesPlan.Add(new PackTake { Name = shared, Count = line.Count, Quality = line.Quality,
                                                 Exact = line.Exact, Keep = line.Keep });
                }
            var gives = new List<PackGive>();
            if (mayGive != null)
                foreach (var line in mayGive)
                {
                    if (line == null || line.Kind != GrantKind.Item) continue;
                    ItemDrop drop = ItemOf(line.Name);
                    // A reward item this game does not know takes no room; it is skipped when given, too.
                    if (drop == null) continue;
                    // Gives carry the shared name and max stack size, so they line up with the
                    // snapshot's stacks when room is planned.
                    gives.Add(new PackGive { Name = drop.m_itemData.m_shared.m_name, Count = line.Count,
                                             Quality = line.Quality, MaxStack = drop.m_itemData.m_shared.m_maxStackSize });
                }

            // The same snapshot is used for planning and removing, because each removal's index
            // points into snap.Items.
            Snap snap = Snapshot(me.GetInventory());
            PackPlan plan = PackPlanning.Plan(snap.Stacks,
                me.GetInventory().GetWidth() * me.GetInventory().GetHeight(), takesPlan, gives);
            if (!plan.Ok)
            {
                // The reason key and its words come from the plan, with the item name localized
                // before it is put in.
                reason = QText.L(plan.ReasonKey, plan.ReasonWords(Localized));
                return false;
            }

            // Every removal is checked before any is made; an item gone from the inventory, or a
            // stack smaller than planned, stops the take with nothing removed.
            foreach (var removal in plan.Removals)
            {
                ItemDrop.ItemData item = snap.Items[removal.Index];
                if (!me.GetInventory().ContainsItem(item) || item.m_stack < removal.Amount)
                {
                    reason = QText.L("qst_pack_changed");
                    return false;
                }
            }
            foreach (var removal in plan.Removals)
            {
                ItemDrop.ItemData item = snap.Items[removal.Index];
                // An equipped item is unequipped only when its whole stack goes; a partial removal
                // leaves it equipped.
                if (item.m_equipped && removal.Amount >= item.m_stack)
                    me.UnequipItem(item, false);
                me.GetInventory().RemoveItem(item, removal.Amount);
            }
            // Reward lines in mayGive are only checked for room here; nothing is added.
            return true;
        }

        /// <summary>Gives a reward grant, once per character per world: the grant's id is remembered in
        ///  the character's own data after its lines were applied, so it is not given a second time.
        ///  A grant without an id is refused; if the record cannot be written, only the remembering is
        ///  lost (and logged).</summary>
        public bool Apply(Grant grant, out string reason)
        {
            reason = "";
            Player me = Player.m_localPlayer;
            if (me == null) { reason = QText.L("qst_pack_no_player"); return false; }
            if (grant == null || string.IsNullOrEmpty(grant.Id))
            {
                reason = QText.L("qst_pack_bad_grant");
                return false;
            }
            // The ledger is read again from the character on every call.
            ClientLedger ledger = ReadLedger(me);
            // ApplyLines always returns true, so once it runs the grant is recorded, even if
            // single lines failed and were logged.
            GrantResult result = PackGrants.Once(ledger, ScopedId(grant.Id), () => ApplyLines(me, grant));
            if (result == GrantResult.NotNow)
            {
                reason = QText.L("qst_pack_none");
                return false;
            }
            // Only a new application is written back; Repeat returns true without writing, because
            // the grant already counts as given.
            if (result == GrantResult.Applied) WriteLedger(me, ledger);
            return true;
        }

        public bool WasApplied(string grantId)
        {
            Player me = Player.m_localPlayer;
            // Looks up the key for the current world, so a grant applied in another world reads as
            // not applied.
            return me != null && !string.IsNullOrEmpty(grantId) && ReadLedger(me).Has(ScopedId(grantId));
        }

        /// <summary>Applies every line of the grant; a line that fails is logged and the rest still
        ///  are applied.</summary>
        static bool ApplyLines(Player me, Grant grant)
        {
            // A grant with no lines counts as applied and is still recorded.
            if (grant.Lines == null) return true;
            foreach (var line in grant.Lines)
            {
                if (line == null) continue;
                try { ApplyLine(me, line); }
                catch (Exception e)
                {
                    Plugin.Log?.LogWarning(Prefix + "a reward line could not be applied (" + line.Kind + " " +
                                           line.Name + "), the rest still are (non-fatal). Reason: " + e.Message);
                }
            }
            return true;
        }

        static void ApplyLine(Player me, GrantLine line)
        {
            // Kinds other than these five are ignored without a log.
            switch (line.Kind)
            {
                case GrantKind.Item: AddItem(me, line); break;
                case GrantKind.SkillXp: RaiseSkill(me, line); break;
                case GrantKind.KeyAdd:
                    if (!string.IsNullOrEmpty(line.Name)) me.AddUniqueKey(line.Name);
                    break;
                case GrantKind.KeyRemove:
                    if (!string.IsNullOrEmpty(line.Name)) me.RemoveUniqueKey(line.Name);
                    break;
                case GrantKind.Message:
                    if (MessageHud.instance != null && !string.IsNullOrEmpty(line.Name))
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, line.Name);
                    break;
            }
        }

        static void AddItem(Player me, GrantLine line)
        {
            ItemDrop drop = ItemOf(line.Name);
            if (drop == null)
            {
                Plugin.Log?.LogWarning(Prefix + "the reward item '" + line.Name + "' is not in this game, so it is skipped");
                return;
            }
            // Count and quality are raised to at least 1, so a line of 0 still gives one item of
            // quality 1.
            int count = Math.Max(1, line.Count);
            // A null result is taken to mean the item was not added, and then the whole count goes
            // to the player's feet instead.
            if (me.GetInventory().AddItem(line.Name, count, Math.Max(1, line.Quality), 0, 0L, "", false, false) == null)
            {
                if (DropAtFeet(me, line.Name, drop, count, Math.Max(1, line.Quality))) return;
                Plugin.Log?.LogWarning(Prefix + "the reward item '" + line.Name + "' could not be added: the pack has no room for a single one");
                return;
            }
            // The added-item message is shown only when the item went into the pack.
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    "$msg_added " + drop.m_itemData.m_shared.m_name, count, drop.m_itemData.GetIcon());
        }

        /// <summary>The pack could not take the item: the amount is put at the player's feet instead,
        ///  in pieces that fit the item, so a full pack never costs a reward. Returns false when even
        ///  that is not possible.</summary>
        static bool DropAtFeet(Player me, string prefabName, ItemDrop drop, int count, int quality)
        {
            try
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab == null) return false;
                // Each piece is at most one max stack; for example, 120 with a max stack of 50
                // drops 50, 50 and 20.
                int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
                int left = count;
                while (left > 0)
                {
                    int amount = Math.Min(left, stack);
                    // Each piece is a clone of the prefab's item data, given the line's quality,
                    // full durability and the current world level.
                    ItemDrop.ItemData item = drop.m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.m_stack = amount;
                    item.m_quality = quality;
                    item.m_durability = item.GetMaxDurability();
                    item.m_worldLevel = (byte)Game.m_worldLevel;
                    ItemDrop.DropItem(item, amount,
                        me.transform.position + me.transform.forward * 0.8f + Vector3.up, Quaternion.identity);
                    left -= amount;
                }
                Plugin.Log?.LogInfo(Prefix + "the pack had no empty slot for '" + prefabName + "': it was dropped at the player's feet");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(Prefix + "could not drop '" + prefabName + "' at the player's feet (non-fatal). Reason: " + e.Message);
                return false;
            }
        }

        static void RaiseSkill(Player me, GrantLine line)
        {
            Skills skills = me.GetSkills();
            if (skills == null || !TryResolveSkill(skills, line.Name, out Skills.SkillType type))
            {
                Plugin.Log?.LogWarning(Prefix + "the skill '" + line.Name + "' is not defined in this game, so its experience reward is skipped");
                return;
            }
            // The skill is resolved first, so an unknown skill is logged even when the amount is
            // zero; a zero, negative or NaN amount raises nothing.
            if (!(line.Amount > 0)) return;
            me.RaiseSkill(type, (float)line.Amount);
        }

        /// <summary>A skill the game knows, or nothing: a name of the game's own skill list, or else
        ///  the stable hash of the name, and only a skill the player's skills define.</summary>
        internal static bool TryResolveSkill(Skills skills, string name, out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            if (string.IsNullOrEmpty(name)) return false;
            Skills.SkillType t;
            // Parsing ignores case and also accepts numeric strings, which is why IsDefined and
            // the None test follow.
            if (!Enum.TryParse(name, true, out t) || t == Skills.SkillType.None || !Enum.IsDefined(typeof(Skills.SkillType), t))
                t = (Skills.SkillType)Math.Abs(name.GetStableHashCode());
            type = t;
            // Whichever way the type was found, it counts only if the player's skill list has an
            // entry for it.
            return t != Skills.SkillType.None && skills.m_skills.Exists(d => d.m_skill == t);
        }

        /// <summary>The id under which a character remembers having applied a grant in one world: the
        ///  world's uid is added, so two worlds of the same character do not share it, and a character
        ///  started over in a new world gets its rewards again.</summary>
        static string ScopedId(string grantId)
        {
            // With no world loaded, uid 0 is used.
            return PackGrants.ScopedId(ZNet.World != null ? ZNet.World.m_uid : 0L, grantId);
        }

        static ClientLedger ReadLedger(Player me)
        {
            string data;
            // A missing entry leaves data null, and that null is passed to Parse.
            me.m_customData.TryGetValue(PackGrants.DataKey, out data);
            return ClientLedger.Parse(data);
        }

        static void WriteLedger(Player me, ClientLedger ledger)
        {
            // Replaces the whole stored ledger with the updated one.
            try { me.m_customData[PackGrants.DataKey] = ledger.Serialize(); }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(Prefix + "could not record an applied reward in the character (non-fatal, it may be given again). Reason: " + e.Message);
            }
        }

        /// <summary>The pack as changes apply to it: one record per stack, with the real item kept next
        ///  to it. Unequipped items come first, then lower quality and smaller stacks, so those are
        ///  taken first.</summary>
        sealed class Snap
        {
            internal readonly List<PackStack> Stacks = new List<PackStack>();
            internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        }

        static Snap Snapshot(Inventory inv)
        {
            var snap = new Snap();
            // Unequipped items sort first (false before true), then lower quality, then smaller
            // stacks, and PackPlanning removes in that order.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().OrderBy(i => i.m_equipped).ThenBy(i => i.m_quality).ThenBy(i => i.m_stack))
            {
                int max = item.m_shared.m_maxStackSize;
                snap.Items.Add(item);
                snap.Stacks.Add(new PackStack
                {
                    Name = item.m_shared.m_name,
                    Quality = item.m_quality,
                    Stack = item.m_stack,
                    // An item of another world level does not stack with new ones, so its stack
                    // counts as full.
                    MaxStack = item.m_worldLevel == Game.m_worldLevel ? max : Math.Min(max, item.m_stack)
                });
            }
            return snap;
        }

        static ItemDrop ItemOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Returns null unless the prefab has an ItemDrop with item data and shared data, so
            // callers can read m_shared without further checks.
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop : null;
        }

        /// <summary>The item behind a prefab, compared by the name it has wherever it is shown (the
        ///  pack is searched by that name: inventories hold items, not prefabs).</summary>
        static string SharedName(string prefab)
        {
            ItemDrop drop = ItemOf(prefab);
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>What the game shows for one of its own names in the language chosen, or the name
        ///  as it is when that fails.</summary>
        static string Localized(string sharedName)
        {
            try
            {
                return LocalizationSource.instance != null ? LocalizationSource.instance.Localize(sharedName) : sharedName;
            }
            catch (Exception) { return sharedName; }
        }
    }
}
