// Stand-in for the game's console (Terminal, Console), which can't be had here: a ConsoleCommand
// registers itself under its name, and TryRunCommand splits a typed line on spaces and runs the
// command registered under its first word; AddString and Print write to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The game registers its commands here; mods hang theirs on it as a postfix.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    public void AddString(string text) { System.Console.WriteLine(text); }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (Commands.TryGetValue(args[0], out ConsoleCommand command)) command.Action(args);
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }

    public sealed class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool onlyServer = false)
        {
            Command = command; Description = description; Action = action;
            Commands[command] = this;
        }
        public string Command { get; }
        public string Description { get; }
        public Action<ConsoleEventArgs> Action { get; }
    }

    public sealed class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
        public string FullLine { get; }
        public string[] Args { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) { AddString(text); }
}
