/*
 * Serves kill judging on the server by answering what is known of a creature, who is online, and
 * which online player has a given key. Attach subscribes OnZdoDestroyed to the ZDO manager's
 * destroy event, and each destroyed creature is copied by Snapshot into _gone, keyed with
 * KillRules.KeyOf and queued in _goneOrder so old copies can be dropped. Look answers from those
 * copies first and only then from the live ZDO. Online and Player build a fresh list through
 * OnlinePlayers on every call. Attach needs ZDOMan to exist, and Detach unsubscribes and forgets
 * every copy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// The game's side of a kill report on the server: the creatures that still exist or were
    /// just destroyed, and the players online with the attacks the game itself has recorded.
    /// </summary>
    /// <remarks>
    /// The copy of a creature kept here is taken while the destroyed object can still be read,
    /// so a report that arrives after the creature is gone can still be judged for a short while.
    /// </remarks>
    internal sealed class ServerKillWorld : IKillWorld
    {
        /// <summary>How many dead-creature copies are kept: past this the oldest goes, whatever its age.</summary>
        private const int KeepMost = 512;

        /// <summary>The field ZDOID's user table lives in, read once.</summary>
        private static readonly FieldInfo UserTable = AccessTools.Field(typeof(ZDOID), "m_userIDs");

        /// <summary>
        /// Copies of destroyed creatures by ZDO key; kept in step with _goneOrder, since only the
        /// pruning loop and Detach remove entries, and both remove from both.
        /// </summary>
        private readonly Dictionary<string, CreatureView> _gone = new Dictionary<string, CreatureView>(StringComparer.Ordinal);
        /// <summary>
        /// Keys in the order they were first destroyed; a key destroyed again keeps its first place
        /// while its copy is replaced.
        /// </summary>
        private readonly Queue<string> _goneOrder = new Queue<string>();
        /// <summary>
        /// Prefab hash to prefab name, empty for anything that is not a creature; filled by
        /// IsCreature and not cleared by Detach.
        /// </summary>
        private readonly Dictionary<int, string> _creatures = new Dictionary<int, string>();
        /// <summary>
        /// The manager the hook was added to, so Detach removes it from that one even if
        /// ZDOMan.instance has changed since.
        /// </summary>
        private ZDOMan _hooked;
        private Action<ZDO> _hook;
        /// <summary>
        /// Keeps the missing-table warning to one per instance across repeated Attach calls.
        /// </summary>
        private bool _warnedTable;

        public void Attach()
        {
            // Detaching first means calling Attach twice never leaves two subscriptions; it also
            // drops any copies kept so far.
            Detach();
            ZDOMan man = ZDOMan.instance;
            if (man == null)
            {
                return;
            }
            _hook = OnZdoDestroyed;
            man.m_onZDODestroyed += _hook;
            _hooked = man;
            if (UserTable == null && !_warnedTable)
            {
                _warnedTable = true;
                Plugin.Log?.LogWarning(
                    "quests: this game version has no ZDOID user table the mod can read; kill reports for creatures that still exist are all refused (logged once).");
            }
        }

        public void Detach()
        {
            if (_hooked != null && _hook != null)
            {
                _hooked.m_onZDODestroyed -= _hook;
            }
            _hooked = null;
            _hook = null;
            _gone.Clear();
            _goneOrder.Clear();
        }

        public CreatureView Look(long zdoUser, uint zdoId)
        {
            // A copy taken when the creature was destroyed, else the creature still standing,
            // else nothing.
            if (_gone.TryGetValue(KillRules.KeyOf(zdoUser, zdoId), out CreatureView gone))
            {
                // A kept copy is handed back without checking its age; GoneAt carries when it was
                // taken.
                return gone;
            }
            ZDOMan man = ZDOMan.instance;
            // With no readable user table every live lookup returns null, as Attach warns; a user
            // id missing from the table is refused before any ZDOID is built from it.
            if (man == null || !UserKnown(zdoUser))
            {
                return null;
            }
            ZDO zdo = man.GetZDO(new ZDOID(zdoUser, zdoId));
            if (zdo == null || !zdo.IsValid())
            {
                return null;
            }
            // A ZDO of a player or of something with no Character gives null, so a report naming
            // any other object finds no creature.
            if (!IsCreature(zdo.GetPrefab(), out string name))
            {
                return null;
            }
            // A live creature's copy has Gone false and GoneAt zero.
            return Snapshot(zdo, name, gone: false);
        }

        public IEnumerable<PlayerView> Online()
        {
            return OnlinePlayers();
        }

        public PlayerView Player(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            // Builds the whole online list to find one key; keys are compared exactly, case
            // included.
            foreach (PlayerView view in OnlinePlayers())
            {
                if (string.Equals(view.Key, key, StringComparison.Ordinal))
                {
                    return view;
                }
            }
            return null;
        }

        private void OnZdoDestroyed(ZDO zdo)
        {
            // Runs inside the game's destroy callback; any exception is swallowed, so a failure
            // leaves that death without a copy and never interrupts the game.
            try
            {
                if (zdo == null || !IsCreature(zdo.GetPrefab(), out string name))
                {
                    return;
                }
                CreatureView view = Snapshot(zdo, name, gone: true);
                string key = KillRules.KeyOf(zdo.m_uid.UserID, zdo.m_uid.ID);
                double now = Time.realtimeSinceStartup;
                // Only a new key is queued, so the queue never holds a key twice.
                if (!_gone.ContainsKey(key))
                {
                    _goneOrder.Enqueue(key);
                }
                _gone[key] = view;
                // Drop the oldest copies while they are past the time a death stays answerable,
                // or while there are more than the cap.
                while (_goneOrder.Count > 0)
                {
                    // Pruning runs only on a destroy. Example: with 512 copies kept, a new key
                    // makes the count 513, so the head leaves whatever its age; a head whose copy
                    // is missing also leaves, and the loop stops at the first head that is fresh
                    // and within the cap.
                    string head = _goneOrder.Peek();
                    if (_gone.TryGetValue(head, out CreatureView entry)
                        && now - entry.GoneAt <= KillRules.DeathStaysAnswerableSeconds
                        && _goneOrder.Count <= KeepMost)
                    {
                        break;
                    }
                    _goneOrder.Dequeue();
                    _gone.Remove(head);
                }
            }
            catch (Exception)
            {
            }
        }

        private CreatureView Snapshot(ZDO zdo, string name, bool gone)
        {
            CreatureView view = new CreatureView
            {
                Gone = gone,
                GoneAt = gone ? Time.realtimeSinceStartup : 0d,
                Prefab = name,
                // The game stores a creature as its level and calls a level past one stars.
                Stars = Math.Max(0, zdo.GetInt(ZDOVars.s_level, 1) - 1),
                OwnerPeer = zdo.GetOwner(),
            };
            Vector3 at = zdo.GetPosition();
            view.Site = new Position(at.x, at.y, at.z);
            // Attackers are stored as player keys, not names; only players online now with a
            // non-empty name can appear.
            foreach (PlayerView player in OnlinePlayers())
            {
                if (string.IsNullOrEmpty(player.Name))
                {
                    continue;
                }
                if (zdo.GetBool(ZDOVars.s_attackers.ToString() + player.Name, false))
                {
                    view.Attackers.Add(player.Key);
                }
            }
            return view;
        }

        /// <summary>The prefab's name when it is a creature and not a player; cached per prefab hash.</summary>
        private bool IsCreature(int prefabHash, out string name)
        {
            // A hash not yet cached is looked up in ZNetScene; a prefab with a Character and no
            // Player gives its name, anything else an empty name.
            if (!_creatures.TryGetValue(prefabHash, out name))
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                name = prefab != null && prefab.GetComponent<Character>() != null
                    && prefab.GetComponent<Player>() == null
                    ? prefab.name : "";
                // With no scene yet the answer is not cached and is asked again later; with a
                // scene, an unknown hash is cached as not a creature.
                if (prefab != null || ZNetScene.instance != null)
                {
                    // Missing while the game is still loading, so only keep a name that is real.
                    _creatures[prefabHash] = name;
                }
            }
            return name.Length > 0;
        }

        /// <summary>True when the ZDOID user table holds this user id.</summary>
        private static bool UserKnown(long user)
        {
            try
            {
                // The table is a static field read by reflection on every call; a value of another
                // type, or any failure reading it, counts as unknown.
                return UserTable != null
                    && UserTable.GetValue(null) is List<long> known
                    && known.Contains(user);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Everyone online whose client is ready and whose key is known, with where their character stands; on a listen server the host too.</summary>
        internal static List<PlayerView> OnlinePlayers()
        {
            List<PlayerView> list = new List<PlayerView>();
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return list;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                try
                {
                    if (peer == null || !peer.IsReady() || peer.m_socket == null)
                    {
                        continue;
                    }
                    // Only a Ready key lists the player; any other status leaves them out of this
                    // call's list.
                    KeyResult keyed = ServerGame.KeyOf(peer, true, out _);
                    if (keyed.Status != KeyStatus.Ready)
                    {
                        continue;
                    }
                    list.Add(new PlayerView
                    {
                        Key = keyed.Key,
                        Name = peer.m_playerName ?? "",
                        Peer = peer.m_uid,
                        CharUser = peer.m_characterID.UserID,
                        CharId = peer.m_characterID.ID,
                        At = PositionOf(peer),
                    });
                }
                catch (Exception)
                {
                    // One player's failure leaves that player out, not the others.
                }
            }
            // A listen host is their own server, and their game holds no ZNetPeer of it: the peer
            // list names every other player, and the host is the one standing here.
            try
            {
                Player local = global::Player.m_localPlayer;
                // Only a listen server adds its local player; a dedicated server and a client add
                // nobody here.
                if (!net.IsDedicated() && net.IsServer() && local != null)
                {
                    KeyResult keyed = ServerGame.LocalKeyOf(out _);
                    if (keyed.Status == KeyStatus.Ready)
                    {
                        ZDOID character = local.GetZDOID();
                        Vector3 at = local.transform.position;
                        list.Add(new PlayerView
                        {
                            Key = keyed.Key,
                            Name = local.GetPlayerName(),
                            Peer = ZNet.GetUID(),
                            CharUser = character.UserID,
                            CharId = character.ID,
                            At = new Position(at.x, at.y, at.z),
                        });
                    }
                }
            }
            catch (Exception)
            {
                // The host is left out of this list on failure.
            }
            return list;
        }

        /// <summary>Where a player's character stands, read off its ZDO when that peer owns it; null when the character is not loaded or owned elsewhere.</summary>
        private static Position? PositionOf(ZNetPeer peer)
        {
            // Null when the peer has no character, when its ZDO is missing or invalid, or when
            // another peer owns that ZDO.
            if (peer.m_characterID.IsNone() || ZDOMan.instance == null)
            {
                return null;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != peer.m_uid)
            {
                return null;
            }
            Vector3 at = zdo.GetPosition();
            return new Position(at.x, at.y, at.z);
        }
    }
}
