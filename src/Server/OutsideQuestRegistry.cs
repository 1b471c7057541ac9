/*
 * Keeps the other mods that supply quests, each with an id prefix, a callback returning its quest
 * document and a fault count. Register, Unregister and Changed increase Version when the owners or
 * their quests may have changed. Sources turns the registrations into QuestSource entries named
 * "outside:" plus the owner, after the limit, size and JSON checks. Fault counts failures and logs
 * them through Log. Prefixes supplies OutsideRules.Apply with the owner-to-prefix map.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// Other mods register quests here. Registering claims an id prefix, and the prefix is the whole
    /// of an owner's authority: a registered quest outside its owner's prefix is refused
    /// (OutsideRules.Apply).
    /// </summary>
    internal sealed class OutsideQuestRegistry
    {
        internal static readonly OutsideQuestRegistry Instance = new OutsideQuestRegistry();

        internal int Version { get; private set; }

        internal Action<string> Log;

        readonly List<Owner> _owners = new List<Owner>();
        readonly HashSet<string> _said = new HashSet<string>(StringComparer.Ordinal);


        internal bool Register(string owner, string idPrefix, Func<string> questsJson)
        {
            // Owner names are limited to 64 characters and must not be blank; prefixes must be 3
            // to 32 characters long and pass JsonText.IsValidId.
            if (string.IsNullOrWhiteSpace(owner) || owner.Length > 64 || questsJson == null) return false;
            if (idPrefix == null || idPrefix.Length < MinPrefix || idPrefix.Length > MaxPrefix || !JsonText.IsValidId(idPrefix)) return false;

            // First come owns the id space: a prefix overlapping another owner's is refused.
            // Re-registering one's own is fine (a reload).
            foreach (Owner other in _owners)
                if (!string.Equals(other.Name, owner, StringComparison.Ordinal)
                    && (idPrefix.StartsWith(other.Prefix, StringComparison.Ordinal)
                        || other.Prefix.StartsWith(idPrefix, StringComparison.Ordinal)))
                    return false;

            // After the overlap check, for example, with "moda." held by one owner, another owner
            // asking for "mod" or "moda.x" has been refused, while "modb." gets here.
            Owner o = Find(owner);
            if (o == null) _owners.Add(o = new Owner { Name = owner });
            o.Prefix = idPrefix;
            o.Quests = questsJson;
            // A re-registration clears earlier faults, so an owner that was left out after
            // MaxFaults is asked again.
            o.Faults = 0;
            // Always, even for an identical re-registration.
            Version++;
            return true;
        }

        internal bool Unregister(string owner)
        {
            Owner o = Find(owner);
            if (o == null) return false;
            _owners.Remove(o);
            // Removing an owner frees its prefix for other owners.
            Version++;
            return true;
        }

        /// <summary>An owner changed its quests. No-op for an owner nobody registered.</summary>
        internal void Changed(string owner) { if (Find(owner) != null) Version++; }

        Owner Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Owner o in _owners)
                if (string.Equals(o.Name, name, StringComparison.Ordinal)) return o;
            return null;
        }

        internal int OwnerCount { get { return _owners.Count; } }

        /// <summary>Name -> prefix for every registered owner.</summary>
        internal Dictionary<string, string> Prefixes()
        {
            var m = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Owner o in _owners) m[o.Name] = o.Prefix;
            return m;
        }

        /// <summary>The owner whose prefix the quest id starts with (first match), null for none.</summary>
        internal string OwnerOfPrefix(string questId)
        {
            foreach (Owner o in _owners)
                if (questId != null && questId.StartsWith(o.Prefix, StringComparison.Ordinal)) return o.Name;
            return null;
        }

        internal bool Has(string owner) { return Find(owner) != null; }

        /// <summary>One source per owner. A broken registration costs its own quests, not the pass:
        /// each fault counts against the owner and is logged once per reason, and an owner with
        /// MaxFaults faults is left out for the rest of the session.</summary>
        internal List<QuestSource> Sources(OutsideLimits limits)
        {
            var sources = new List<QuestSource>();

            // Disabled limits give no sources at all, and null limits apply no limits.
            if (limits != null && !limits.Enabled) return sources;

            // A copy is iterated so that a quests callback that registers or unregisters cannot
            // disturb the loop.
            foreach (Owner o in new List<Owner>(_owners))
            {
                if (limits != null && limits.OffOwners.Contains(o.Name)) continue;
                if (o.Faults >= MaxFaults) continue;
                string json;
                try { json = o.Quests(); }
                catch (Exception e) { Fault(o, "its quests could not be asked (" + e.GetType().Name + ": " + e.Message + ")"); continue; }
                // An empty or blank document is skipped without counting as a fault.
                if (string.IsNullOrWhiteSpace(json)) continue;
                if (json.Length > MaxDocumentChars)
                {
                    Fault(o, "its quest document is " + json.Length + " characters, over the cap of " + MaxDocumentChars);
                    continue;
                }
                // Parsing only validates the text; the source carries the original string.
                try { Newtonsoft.Json.Linq.JToken.Parse(json); }
                catch (Exception e) { Fault(o, "its quest document is not valid JSON: " + FirstLine(e.Message)); continue; }
                sources.Add(new QuestSource(SourcePrefix + o.Name, json, 1));
            }
            return sources;
        }

        void Fault(Owner o, string what)
        {
            o.Faults++;
            // Each distinct owner-and-reason text is logged once per registry, but every
            // occurrence still counts toward MaxFaults.
            if (_said.Add("fault:" + o.Name + ":" + what)) Log?.Invoke("outside quests: " + o.Name + ": " + what + "; its quests are left out this time (logged once).");
            // This notice fires only on reaching exactly MaxFaults, because Sources stops asking
            // an owner once it has that many faults.
            if (o.Faults == MaxFaults && _said.Add("out:" + o.Name)) Log?.Invoke("outside quests: " + o.Name + " failed " + MaxFaults + " times; its quests are left out for the rest of the session.");
        }

        /// <summary>The message's first line only, so one fault logs one line.</summary>
        static string FirstLine(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int cut = s.IndexOf('\n');
            // For example, "line one\nline two" gives "line one".
            return (cut < 0 ? s : s.Substring(0, cut)).Trim();
        }

        sealed class Owner
        {
            internal string Name;
            internal string Prefix;
            internal Func<string> Quests;
            internal int Faults;
        }

        /// <summary>An outside quest's source name is this + owner.</summary>
        internal const string SourcePrefix = "outside:";

        internal const int MaxFaults = 5;

        /// <summary>The largest quest document an owner may supply.</summary>
        internal const int MaxDocumentChars = 1000000;

        internal const int MinPrefix = 3;
        internal const int MaxPrefix = 32;
    }
}
