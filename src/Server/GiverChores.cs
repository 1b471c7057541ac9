/*
 * Holds the game-free halves of event raising and outside reports. Callers pass the peer lookups
 * as delegates, so GiverGame can supply the live peer table and tests can supply plain maps.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server;

// The giver subsystems' little chores on the server's beat, split from the
// game-touching GiverGame so they are testable with strings only.
internal static class GiverChores
{
    // Queued quest events raised onto the bus, capped per call. Returns how
    // many were raised.
    internal static int RaiseEvents(Queue<QuestEvent> events, Func<string, long> peerUidOf,
        Action<string, long, string> raise, int max = 200)
    {
        int done = 0;
        // max-- counts every dequeued event, including those skipped for an absent player. So at
        // most 200 events leave the queue per call, and skipped events are dropped, not requeued.
        while (events.Count > 0 && max-- > 0)
        {
            var e = events.Dequeue();
            long uid = peerUidOf(e.Player);
            if (uid == 0) continue; // that player's character is not around
            raise(e.Kind, uid, e.QuestId);
            done++;
        }
        return done;
    }

    // One report from an outside quest source: the owner must be registered
    // and the peer known; the engine decides the rest.
    internal static bool Report(EngineQuestBook book, OutsideQuestRegistry registry, Func<long, string> keyOfPeerUid,
        string owner, long peerUid, string questId, string taskId, int amount)
    {
        if (book == null || registry == null || !registry.Has(owner)) return false;
        var key = keyOfPeerUid(peerUid);
        // The engine is asked only after the owner and key checks pass, so an unknown peer never
        // reaches book.ReportOutside.
        return key != null && book.ReportOutside(owner, key, questId, taskId, amount);
    }
}
