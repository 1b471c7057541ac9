/*
 * Bridges live game objects to the quest engine. Attach installs PlayerPosition, BoundPosition and
 * a reach-range getter into the session's book, and points the registries' logs at the plugin log;
 * the engine then calls back through these for positions. Tick, on each server beat, logs giver
 * news and drains queued quest events onto the bus. Report turns a peer uid into a player key
 * through QuestServer.PeerKeys and pushes state for that one player when the engine accepts.
 * KeyOfPeerUid and PeerUidOfKey are inverse lookups over that peer table, with the local
 * non-dedicated host as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestMod.Configuration;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server;

// Links the quest givers' world into the quest engine. The engine speaks
// in ids, positions and amounts; the game supplies the truth for each.
internal static class GiverGame
{
    // Where a player is standing, for the reach check. The local player is
    // read directly; everyone else through the peer table and their
    // character's ZDO. Null when nobody can say.
    internal static Position? PlayerPosition(string key)
    {
        try
        {
            var zn = ZNet.instance;
            if (zn == null || string.IsNullOrEmpty(key)) return null;

            // The local branch applies only on a listen host; a dedicated server finds every
            // player through the peer table.
            if (!zn.IsDedicated() && key == QuestServer.LocalPlayerKey() && Player.m_localPlayer != null)
            {
                var v = Player.m_localPlayer.transform.position;
                return new Position(v.x, v.y, v.z);
            }
            foreach (var kv in QuestServer.PeerKeys)
            {
                if (kv.Value != key) continue;
                var peer = zn.GetPeer(kv.Key);
                // Returning inside the loop means the first table entry with this key decides; a
                // later entry with the same key is never tried.
                if (peer == null || peer.m_characterID.IsNone() || ZDOMan.instance == null) return null;
                var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                // The character object must be owned by that same peer, so one currently simulated
                // by another peer yields null instead of a position.
                if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != peer.m_uid) return null;
                var p = zdo.GetPosition();
                return new Position(p.x, p.y, p.z);
            }
        }
        catch (Exception) { }
        // Faults are swallowed and reach this line, so a lookup error reads the same as an unknown
        // position.
        return null;
    }

    // Where a pinned giver stands, read from its ZDO and only while it is
    // within 50 units of its recorded place. Any refusal is null.
    internal static Position? BoundPosition(BoundGiver b)
    {
        try
        {
            if (b == null || ZDOMan.instance == null) return null;
            var zdo = ZDOMan.instance.GetZDO(new ZDOID(b.ZdoUser, b.ZdoId));
            if (zdo == null || !zdo.IsValid()) return null;
            var p = zdo.GetPosition();
            float dx = p.x - b.X, dz = p.z - b.Z;
            // 2500 is 50 squared, and only x and z count, so height never refuses. For example, dx
            // 30 and dz 40 give exactly 2500 and are accepted; dz 41 is refused.
            if (dx * dx + dz * dz > 2500f) return null;
            return new Position(p.x, p.y, p.z);
        }
        catch (Exception) { }
        return null;
    }

    // The player key behind a peer uid; the local player on a non-dedicated
    // host too. Null when unknown.
    internal static string KeyOfPeerUid(long uid)
    {
        if (uid == 0) return null;
        string key;
        // The peer table is checked first, so a host uid that also appears there returns the
        // table's key, not the local one.
        if (QuestServer.PeerKeys.TryGetValue(uid, out key)) return key;
        var zn = ZNet.instance;
        if (zn != null && !zn.IsDedicated() && uid == ZNet.GetUID()) return QuestServer.LocalPlayerKey();
        return null;
    }

    // The peer uid behind a player key; 0 when that player is not around.
    internal static long PeerUidOfKey(string key)
    {
        if (string.IsNullOrEmpty(key)) return 0;
        // Linear scan: if two uids carry the same key, the first in dictionary enumeration order
        // wins.
        foreach (var kv in QuestServer.PeerKeys)
            if (kv.Value == key) return kv.Key;
        var zn = ZNet.instance;
        if (zn != null && !zn.IsDedicated() && key == QuestServer.LocalPlayerKey()) return ZNet.GetUID();
        return 0;
    }

    // One outside-quest report. The engine decides; when it accepts, only
    // the reporting player's state is pushed.
    internal static bool Report(string owner, long peerUid, string questId, string taskId, int amount)
    {
        var session = QuestServer.Session;
        if (session == null || !QuestServer.IsServer) return false;
        if (!GiverChores.Report(session.Book, session.Outside, KeyOfPeerUid,
            owner, peerUid, questId, taskId, amount))
            return false;
        // GiverChores.Report succeeds only with a non-null key, so this set holds a real player
        // key read from the same lookup.
        QuestServer.PushState(new HashSet<string>(StringComparer.Ordinal) { KeyOfPeerUid(peerUid) });
        return true;
    }

    // The giver subsystems that need the loop's beat.
    internal static void Tick(QuestSession session)
    {
        if (session == null) return;
        // News is logged only on ticks where GiversMoved is true. Lines starting "WARNING: "
        // become warnings with those 9 characters stripped.
        if (session.GiversMoved())
            foreach (var line in session.GiverNews())
                if (line.StartsWith("WARNING: ", StringComparison.Ordinal)) Plugin.Log?.LogWarning("quests: " + line.Substring(9));
                else Plugin.Log?.LogInfo("quests: " + line);
        // Queued quest events are raised for players who are around, capped
        // per tick.
        GiverChores.RaiseEvents(session.Book.Events, PeerUidOfKey, QuestingQuestAPI.RaiseQuestEvent);
    }

    // Wires the server's position lookups, reach range and logging into the
    // engine and the registries.
    internal static void Attach(QuestSession session)
    {
        if (session == null) return;
        session.Book.PlayerPosition = PlayerPosition;
        // The lambda reads config on every call, so a changed range applies without re-attaching;
        // it falls back to 8 when the entry is unbound.
        session.Book.ReachRange = () => QuestConfig.GiverRange != null ? QuestConfig.GiverRange.Value : GiverReach.DefaultRange;
        session.Book.Npcs.BoundPosition = BoundPosition;
        GiverHub.Instance.Givers.Log = line => Plugin.Log?.LogWarning("quests: " + line);
        GiverHub.Instance.Areas.Log = line => Plugin.Log?.LogWarning("quests: " + line);
        GiverHub.Instance.Outside.Log = line => Plugin.Log?.LogWarning("quests: " + line);
    }

    /// <summary>
    /// Fresh limits are built from config on each call. If their entries are unbound, outside
    /// quests count as enabled, the ceiling is 1000, and the owner list parses from an empty
    /// string.
    /// </summary>
    internal static OutsideLimits LimitsNow() => new OutsideLimits
    {
        Enabled = QuestConfig.OutsideQuests == null || QuestConfig.OutsideQuests.Value,
        CoinCeiling = QuestConfig.OutsideCoinCeiling != null ? QuestConfig.OutsideCoinCeiling.Value : 1000,
        OffOwners = OutsideLimits.ParseOwners(QuestConfig.OutsideOwnersOff != null ? QuestConfig.OutsideOwnersOff.Value : "")
    };

    // Who serves: a headless process always, otherwise whoever is the quest
    // server. False on any fault.
    internal static Func<bool> IsServerProcess = () =>
    {
        // Being a mutable static delegate, this test can be reassigned by other code.
        try { return Plugin.Headless || QuestServer.IsServer; }
        catch (Exception) { return false; }
    };
}
