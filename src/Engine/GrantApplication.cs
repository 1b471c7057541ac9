/*
 * Applies a batch of server grants on the client through an applier. It uses the ClientLedger to
 * skip grants already applied and returns the ids the client may acknowledge to the server.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{

    /// <summary>Applies grants idempotently by id, in batch, and reports which
    /// are applied.</summary>
    internal static class GrantApplication
    {
        /// <summary>Apply every grant the client has not applied yet, recording its id.
        /// A grant whose id is already in the ledger is skipped; a grant that throws is
        /// reported as unapplied and NOT recorded, so it is offered again later.</summary>
        /// <returns>the ids that are applied, now or before, and can be acknowledged.</returns>
        internal static List<string> Process(IEnumerable<Grant> grants, ClientLedger ledger, IGrantApplier applier)
        {
            var stillPending = new List<string>();
            foreach (var g in grants)
            {
                // Null grants and grants without an id are skipped and not reported.
                if (g == null || string.IsNullOrEmpty(g.Id)) continue;
                // An already applied grant is still reported so the server can acknowledge it; an
                // id repeated within one batch is reported again.
                if (ledger.Has(g.Id)) { stillPending.Add(g.Id); continue; }
                bool ok;
                // A false result and an exception are handled alike: the grant is neither recorded
                // nor reported.
                try { ok = applier.Apply(g); }
                catch (Exception) { ok = false; }
                if (ok) { ledger.MarkApplied(g.Id); stillPending.Add(g.Id); }
            }
            return stillPending;
        }
    }
}
