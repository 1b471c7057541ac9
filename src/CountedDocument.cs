/*
 * Remembers a single CollectCounts.Fill result, keyed on the identity of the raw string and the
 * tick at which it was counted, so repeated calls with the same text skip the parse.
 */
namespace QuestMod.Quests;

/// <summary>
/// Keeps one source's CollectCounts.Fill result, so a document is not parsed and rewritten on
/// every frame. The same text instance is answered from what was kept until it is older than
/// the allowed age; comparing the two strings with ReferenceEquals is a pointer test, nothing
/// gets walked.
/// </summary>
internal sealed class CountedDocument
{
    private string _raw;
    private string _counted;
    private long _at;

    /// <summary>The document with what is carried filled in - <paramref name="count"/> against what the player has now.</summary>
    internal string Get(string raw, CollectCounts.Counter count, long nowTicks, long maxAgeTicks)
    {
        // A null document clears the memory, so the next text is counted afresh.
        if (raw == null)
        {
            _raw = _counted = null;
            return null;
        }
        // The same text, counted recently, and a clock that has not gone back.
        if (
            _counted != null
            && ReferenceEquals(raw, _raw)
            && nowTicks - _at < maxAgeTicks
            && nowTicks >= _at
        )
        {
            return _counted;
        }
        // The same instance is counted again once it is old enough, because what the player
        // carries changes without the text changing. For example, counted at 100 with a limit of
        // 50: at 149 the kept result is reused, and at 150 the text is counted again.
        _raw = raw;
        _at = nowTicks;
        _counted = CollectCounts.Fill(raw, count);
        return _counted;
    }

    /// <summary>Forget the held text - the next Get for any text is answered afresh.</summary>
    internal void Clear() => _raw = _counted = null;
}
