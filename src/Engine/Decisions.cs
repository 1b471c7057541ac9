/*
 * Holds what one engine decision returns: notices for the player, flags for what changed, an
 * optional item take request, acknowledged ids and log lines. Merge folds one outcome into another
 * so that several steps can report as one. ProtocolException carries a message as an exception.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    internal sealed class Notice
    {
        internal string Kind = "info";
        internal string QuestId = "";
        internal string ObjectiveId = "";
        internal int Have;
        internal int Need;
        internal string Text = "";
    }

    internal sealed class TakeRequest
    {
        internal string Token;
        internal string QuestId;
        internal string NpcId;
        internal readonly List<GrantLine> Takes = new List<GrantLine>();
        internal readonly List<GrantLine> MayGive = new List<GrantLine>();
    }

    // One decision's worth of results. Ok=false carries a denial reason.
    internal sealed class Outcome
    {
        /// <summary>
        /// Ok starts true, so an outcome is a success unless built through Deny or changed
        /// afterwards.
        /// </summary>
        internal bool Ok = true;
        internal string Denied = "";
        internal readonly List<Notice> Notices = new List<Notice>();
        internal bool JournalChanged;
        internal bool GrantsChanged;
        internal bool RefreshDialog;
        internal TakeRequest Take;
        internal readonly List<string> AckedIds = new List<string>();
        internal readonly List<string> Log = new List<string>();

        internal static Outcome Deny(string reason) { return new Outcome { Ok = false, Denied = reason }; }
        internal void Say(string kind, string questId, string text = null)
        { Notices.Add(new Notice { Kind = kind, QuestId = questId ?? "", Text = text ?? "" }); }

        internal void Merge(Outcome other)
        {
            if (other == null) return;
            Notices.AddRange(other.Notices);
            JournalChanged |= other.JournalChanged;
            GrantsChanged |= other.GrantsChanged;
            RefreshDialog |= other.RefreshDialog;
            if (other.Take != null) Take = other.Take;
            AckedIds.AddRange(other.AckedIds);
            Log.AddRange(other.Log);
        }
    }

    internal sealed class ProtocolException : Exception
    {
        internal ProtocolException(string message) : base(message) { }
    }
}
