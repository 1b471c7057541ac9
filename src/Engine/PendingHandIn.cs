/*
 * Saves and interprets the client's note of a hand-in request that has not been answered yet.
 * Format and TryParse turn a token and a quest id into the saved token|questId text and back.
 * Decide takes that text, the quests still in the journal and the token already sent on this
 * connection, and chooses whether to resend the request, clear the note or do nothing.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>The client's memory that a hand-in was asked for and not yet
    /// answered. <c>token|questId</c> is what is saved.</summary>
    internal static class PendingHandIn
    {
        internal static string Format(string token, string questId)
        {
            return token + "|" + questId;
        }

        /// <summary>False when there is nothing saved or it names no token, which
        /// must be treated as nothing pending rather than a pending thing with no
        /// handle.</summary>
        internal static bool TryParse(string saved, out string token, out string questId)
        {
            token = "";
            questId = "";
            if (string.IsNullOrEmpty(saved)) return false;
            var parts = saved.Split('|');
            // Any parts after the second are ignored, and text with no separator is read as a
            // token with no quest id.
            token = parts[0];
            questId = parts.Length > 1 ? parts[1] : "";
            // Text such as "|q1" parses to an empty token and returns false.
            return token.Length > 0;
        }

        /// <summary>What to do with a pending hand-in once the connection has
        /// established: put it back on the wire, or drop it.</summary>
        internal static PendingAction Decide(string saved, IEnumerable<string> activeQuestIds, string sentThisSession)
        {
            if (string.IsNullOrEmpty(saved)) return PendingAction.None;
            // Reached only for text with an empty token, which is cleared rather than kept.
            if (!TryParse(saved, out var token, out var questId)) return PendingAction.Clear;

            // A quest that is no longer in the journal cannot be handed in.
            if (questId.Length > 0)
            {
                // An empty quest id skips this check; a null journal counts as holding nothing, so
                // a note naming a quest is then cleared.
                bool held = false;
                if (activeQuestIds != null)
                    foreach (var id in activeQuestIds) if (string.Equals(id, questId, StringComparison.Ordinal)) { held = true; break; }
                if (!held) return PendingAction.Clear;
            }

            // Already on this connection: the server will answer it, and asking
            // twice would grant its rewards twice.
            if (!string.Equals(token, sentThisSession, StringComparison.Ordinal)) return PendingAction.Resend;
            return PendingAction.None;
        }
    }
}
