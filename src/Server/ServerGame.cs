/*
 * Reads the running game's network, object and save state on the server to build quest keys and
 * world facts. KeyOf gets a remote peer's socket host name and, when keys are per character, a
 * character ID worked out from that peer's character ZDO, and passes both to QuestRules.Resolve.
 * LocalKeyOf does the same for a host that also plays, from the platform user and the local
 * player. WorldReady is the gate before the game's prefab lists are read. The remaining helpers
 * give the save folder, the world's name and the prefab and position behind a stored ZDO ID; no
 * state is kept between calls.
 */
using UnityEngine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// World access for the server. Every method is here so the rest of the host code has one
    /// narrow surface to call and so the game's engine is touched only in this one file. Nothing
    /// in here changes game state; it only reads ZNet, ZDOMan and the prefab lists.
    /// </summary>
    internal static class ServerGame
    {
        /// <summary>
        /// The key of a connecting peer, plus, per character, the character's name.
        /// <c>perCharacter</c> reads the character's ZDO, which exists only once the character
        /// has spawned.
        /// </summary>
        internal static KeyResult KeyOf(ZNetPeer peer, bool perCharacter, out string characterName)
        {
            // The name stays null unless a nonzero character ID is worked out, so callers can tell
            // "no character" from an empty name.
            characterName = null;
            string host = (peer != null && peer.m_socket != null) ? peer.m_socket.GetHostName() : null;
            // Without per-character keys the character ZDO is never read, and Resolve is given 0
            // with the per-character flag off.
            if (!perCharacter)
                return QuestRules.Resolve(host, 0, false);

            long character = 0;
            try
            {
                // A peer that is not ready or has no character yet leaves character at 0, and
                // Resolve is then asked for a per-character key with character 0.
                if (peer != null && peer.IsReady() && !peer.m_characterID.IsNone() && ZDOMan.instance != null)
                {
                    ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (z != null && z.IsValid())
                    {
                        // The ID is worked out from three inputs: the peer's uid, the ZDO's owner
                        // and the player ID stored on the ZDO (0 when missing). A result of 0
                        // leaves the name unread.
                        character = QuestRules.CharacterIdFrom(peer.m_uid, z.GetOwner(), z.GetLong(ZDOVars.s_playerID, 0));
                        if (character != 0)
                            characterName = z.GetString(ZDOVars.s_playerName, "");
                    }
                }
            }
            catch (System.Exception) { character = 0; }

            return QuestRules.Resolve(host, character, true);
        }

        /// <summary>The host's own client, which never goes through the socket.</summary>
        internal static KeyResult LocalKeyOf(out string characterName)
        {
            characterName = null;
            try
            {
                ZNet net = ZNet.instance;
                Player p = Player.m_localPlayer;
                // Only a listen server with a spawned local player has a local client to key; a
                // dedicated server, a client or a missing player gives NotReady.
                if (net == null || !net.IsServer() || net.IsDedicated() || p == null)
                    return new KeyResult { Status = KeyStatus.NotReady };
                // The local client's key is built from the platform user ID and the local player's
                // ID, with per-character on.
                KeyResult k = QuestRules.Resolve(Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID.ToString(), p.GetPlayerID(), true);
                if (k.Status == KeyStatus.Ready)
                    characterName = p.GetPlayerName();
                return k;
            }
            catch (System.Exception) { return new KeyResult { Status = KeyStatus.NotReady }; }
        }

        /// <summary>True once ZNetScene, ObjectDB, ZoneSystem and ZDOMan exist and ObjectDB holds its items.</summary>
        internal static bool WorldReady()
        {
            ZNet net = ZNet.instance;
            // ZNet.World is null until a world has been loaded, so this check rejects the main
            // menu too.
            if (net == null || !net.IsServer() || ZNet.World == null) return false;
            if (ZNetScene.instance == null) return false;
            // An empty item list means ObjectDB has not been filled yet, and checking quest items
            // against it then would fail every name.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0) return false;
            if (ZoneSystem.instance == null) return false;
            return ZDOMan.instance != null;
        }

        /// <summary>The worlds folder, the same one that holds the .db and .fwl files.</summary>
        internal static string WorldsRoot()
        {
            return SaveSystem.GetWorldsSaveRootPath(FileHelpers.FileSource.Local);
        }

        /// <summary>The world's name, falling back to <c>m_name</c> when <c>m_worldName</c> is empty.</summary>
        internal static string WorldName(World world)
        {
            return string.IsNullOrEmpty(world.m_worldName) ? world.m_name : world.m_worldName;
        }

        /// <summary>
        /// The prefab and position of an object, read from its ZDO. False when the object is gone.
        /// The prefab is empty when the ZDO's prefab is not known to the scene.
        /// </summary>
        internal static bool TryDescribeObject(long zdoUser, uint zdoId, out string prefab, out Vector3 position)
        {
            prefab = "";
            position = Vector3.zero;
            if (ZDOMan.instance == null) return false;

            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(zdoUser, zdoId));
            if (z == null || !z.IsValid()) return false;

            position = z.GetPosition();
            // A missing scene or an unknown prefab hash still returns true with the position set;
            // only the prefab name is left empty.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            prefab = go != null ? go.name : "";
            return true;
        }
    }
}
