/*
 * Keeps one static, ordered list of quest sources; the static constructor fills it with the server
 * source alone. Current returns the first source that reports Available, skipping any that throws,
 * so list order is priority. Tick and Reset call every source in turn and contain each one's
 * exception: Tick logs it, Reset drops it. Describe joins each source's name and description with
 * semicolons.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests;

/// <summary>
/// Every source of quest data, in one list (FB-252, DI-1064), so the windows, the per-frame
/// tick and quest_check all read the same sources instead of each keeping its own list.
/// </summary>
internal static class QuestSources
{
    private static readonly List<IQuestSource> All = new();

    // Named once, handed to the places that want it: the source list and the console commands.
    internal static readonly ServerQuestSource Server;

    // The sources, in the order they are wanted when more than one is ready.
    static QuestSources()
    {
        // Server is assigned before it is added, so Every, Current and the console commands all
        // reach the same instance.
        Server = new ServerQuestSource();
        All.Add(Server);
    }

    /// <summary>
    /// Hands out the list itself as a read-only sequence.
    /// </summary>
    public static IEnumerable<IQuestSource> Every => All;

    /// <summary>
    /// The first available source, or null when the game has none.
    /// </summary>
    public static IQuestSource Current
    {
        get
        {
            foreach (IQuestSource source in All)
            {
                try
                {
                    if (source.Available)
                    {
                        return source;
                    }
                }
                catch (Exception)
                {
                    // a source that fails to answer is passed over, and the next one is asked
                }
            }
            // Null when no source is available or every source threw, so callers must handle it.
            return null;
        }
    }

    /// <summary>Every source, once, per frame - unavailable ones too; each source's own controls decide.</summary>
    public static void Tick()
    {
        foreach (IQuestSource source in All)
        {
            try
            {
                source.Tick();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    $"quests: the quest source '{source.Name}' failed in its tick (non-fatal). Reason: {ex.Message}"
                );
            }
        }
    }

    /// <summary>
    /// Resets every source.
    /// </summary>
    public static void Reset()
    {
        foreach (IQuestSource source in All)
        {
            try
            {
                source.Reset();
            }
            catch (Exception)
            {
                // resetting one source must not keep another from resetting
            }
        }
    }

    /// <summary>Every source with what it is doing, for quest_check.</summary>
    public static string Describe()
    {
        var parts = new List<string>();
        foreach (IQuestSource source in All)
        {
            // Unlike Tick and Reset, a Describe call that throws is not caught here and reaches
            // the caller.
            parts.Add(source.Name + ": " + source.Describe());
        }
        return string.Join("; ", parts);
    }
}

/// <summary>
/// One source of quest data for the windows and the console: its state, its journal and dialog
/// documents, the player's requests, and the events the windows follow (ServerQuestSource is the
/// server's).
/// </summary>
internal interface IQuestSource
{
    string Name { get; }
    bool Available { get; }
    string Problem { get; }
    bool Ready { get; }
    string JournalJson();
    string DialogJson();
    bool OpenDialog(string giverId);
    bool CloseDialog();
    bool Accept(string questId);
    bool Decline(string questId);
    bool Abandon(string questId);
    bool TurnIn(string questId, int rewardChoice);
    bool Track(string questId, bool on);
    bool TestAdvance();
    bool Acquire();
    void Release();
    string HeldBy { get; }
    bool SourceJournalKeyPressed();
    string SourceJournalKeyText();
    event Action Changed;
    event Action<string> DialogChanged;
    event Action JournalRequested;
    void Tick();
    void Reset();
    string Describe();
}
