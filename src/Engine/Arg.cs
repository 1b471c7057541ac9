/*
 * Builds one tagged, escaped argument string: the first character is the tag and the rest is the
 * body.
 */
using System;
using System.Globalization;

namespace QuestMod.Quests.Engine;

/// <summary>One argument of a state note: literal text or a whole number (tag t), a countdown in seconds (tag d), or a translatable
/// token (tag k). The body is escaped with \ and | so a pipe-joined list survives. Strings and numbers convert implicitly so call sites
/// stay one token per argument.</summary>
internal readonly struct Arg
{
    internal readonly string Wire;
    private Arg(string wire) { Wire = wire; }
    internal static Arg Text(string s) => new Arg("t" + Escape(s ?? ""));
    internal static Arg Num(int n) => new Arg("t" + n.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Negative seconds are clamped to 0.
    /// </summary>
    internal static Arg Secs(int seconds) => new Arg("d" + Math.Max(0, seconds).ToString(CultureInfo.InvariantCulture));
    internal static Arg Token(string token) => new Arg("k" + Escape(token ?? ""));
    public static implicit operator Arg(string s) => Text(s);
    public static implicit operator Arg(int n) => Num(n);
    /// <summary>
    /// Backslashes are doubled before pipes are escaped, so a|b becomes a\|b. Strings with neither
    /// character come back unchanged.
    /// </summary>
    internal static string Escape(string s) => s.IndexOf('\\') < 0 && s.IndexOf('|') < 0 ? s : s.Replace("\\", "\\\\").Replace("|", "\\|");
}
