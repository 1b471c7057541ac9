/*
 * Keeps the client's record of the grant ids it has applied, in a list for age order and a set for
 * fast lookup, and changes both together. Parse rebuilds the ledger from saved comma-separated
 * text, and Serialize writes it back oldest first. MarkApplied caps the ledger at MaxIds by
 * forgetting the oldest ids.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// The grants this client has applied, kept so a grant is never applied twice,
    /// even across a reconnect or a restart. Consumed by GrantApplication.
    /// </summary>
    internal sealed class ClientLedger
    {
        /// <summary>
        /// With 500 ids held, marking a 501st forgets the oldest one.
        /// </summary>
        internal const int MaxIds = 500;

        private readonly List<string> _ids = new List<string>();
        private readonly HashSet<string> _set = new HashSet<string>(StringComparer.Ordinal);

        internal int Count { get { return _ids.Count; } }

        /// <summary>An empty or absent value yields an empty ledger, so a save with
        /// no ledger simply learns from scratch.</summary>
        internal static ClientLedger Parse(string saved)
        {
            var l = new ClientLedger();
            if (string.IsNullOrEmpty(saved)) return l;
            foreach (var part in saved.Split(','))
            {
                var t = part.Trim();
                // Going through MarkApplied collapses duplicates in the saved text and applies the
                // cap to oversized input.
                if (t.Length > 0) l.MarkApplied(t);
            }
            return l;
        }

        internal string Serialize() { return string.Join(",", _ids); }

        /// <summary>
        /// A null id is never reported as applied.
        /// </summary>
        internal bool Has(string id) { return id != null && _set.Contains(id); }

        /// <summary>Idempotent, and prunes from the front past MaxIds so the set
        /// cannot grow without bound.</summary>
        internal void MarkApplied(string id)
        {
            // The set's Add doubles as the duplicate check, so an id already present leaves the
            // order unchanged.
            if (string.IsNullOrEmpty(id) || !_set.Add(id)) return;
            _ids.Add(id);
            while (_ids.Count > MaxIds) { _set.Remove(_ids[0]); _ids.RemoveAt(0); }
        }

        /// <summary>Drop ids the server no longer lists, so the two ledgers shrink
        /// together.</summary>
        internal void Prune(IEnumerable<string> ids)
        {
            // Each listed id that is held is removed from both the list and the set; unknown and
            // null ids are ignored.
            foreach (var id in ids)
                if (id != null && _set.Remove(id)) _ids.Remove(id);
        }
    }
}
