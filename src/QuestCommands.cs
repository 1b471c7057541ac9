/*
 * Registers the mod's quest console commands once and routes each one to its handler. Register
 * runs as a postfix of Terminal.InitTerminal or through RegisterNow, and a flag keeps a second
 * call from creating the commands again. quest_check, quest_journal, quest_test and quest_talk act
 * from this side through QuestCheck, QuestWindows and the server quest source. quest_unbind,
 * quest_reload, quest_sets and a typed quest_bindzdo go through RouteToServer, which sends the
 * line when this is a client and lets the handler run only on the server. quest_bind turns the
 * object the player looks at into a quest_bindzdo line, which is routed the same way.
 */
using System;
using System.Globalization;
using HarmonyLib;
using QuestMod.Quests.Server;
using UnityEngine;

namespace QuestMod.Quests;

/// <summary>
/// The quest commands, all in one place. quest_check says what the windows and each source are doing and runs the
/// reader's self-test (FB-222), and quest_journal opens or closes the quest journal. quest_test asks the server to
/// open the test giver's dialog or to move a test quest on (FB-207). quest_bind makes a placed object a quest giver,
/// quest_unbind removes one, quest_reload reads the quest files again, quest_sets reports the quest sets, and
/// quest_talk opens a giver's dialog. The admin commands run on the server; a client sends them there.
/// </summary>
[HarmonyPatch]
internal static class QuestCommands
{
    /// <summary>
    /// Set before any command is built, so a registration that fails part-way is not tried again.
    /// </summary>
    private static bool _registered;

    /// <summary>Registers the commands where no terminal does it, such as on a dedicated server.</summary>
    internal static void RegisterNow() => Register();

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    [HarmonyPostfix]
    private static void Register()
    {
        if (_registered)
        {
            return;
        }
        _registered = true;
        try
        {
            new Terminal.ConsoleCommand(
                "quest_check",
                "says what the quest windows and each quest source are doing, and runs the reader's self-test.",
                args =>
                {
                    QuestCheck.Run(line => Say(args, line));
                }
            );
            new Terminal.ConsoleCommand(
                "quest_journal",
                "opens or closes the quest journal (the same as the journal key).",
                args =>
                {
                    if (!QuestWindows.ToggleJournalFromOutside())
                    {
                        Say(args, "quest_journal: the quest windows are not drawing (" + QuestWindows.Describe() + ").");
                    }
                }
            );
            new Terminal.ConsoleCommand(
                "quest_test",
                "talk | advance - FOR TESTING: asks the server to open the test giver's dialog, or to move a test quest on by one. Works only while the server's setting Test Quests is on.",
                args =>
                {
                    RunTest(args);
                }
            );
            new Terminal.ConsoleCommand(
                "quest_bind",
                "<giver id> [role|-] [town|-] [name...] - ADMIN: make the placed object you are looking at a quest giver (the server keeps the binding). Example: quest_bind meadowstead.herald Herald meadowstead Sigrid the Herald",
                args =>
                {
                    RunBind(args);
                }
            );
            new Terminal.ConsoleCommand(
                "quest_bindzdo",
                "<zdo user> <zdo id> <giver id> <role|-> <town|-> [name...] - ADMIN, used by quest_bind: binds the object with that id. Use quest_bind instead.",
                args =>
                {
                    RunBindZdo(args);
                }
            );
            new Terminal.ConsoleCommand(
                "quest_unbind",
                "<giver id> - ADMIN: remove a bound quest giver.",
                args =>
                {
                    RunUnbind(args);
                }
            );
            new Terminal.ConsoleCommand(
                "quest_reload",
                "ADMIN: read the quest files again now (the server also notices a changed file by itself within a few seconds).",
                args =>
                {
                    RunReload(args);
                }
            );
            new Terminal.ConsoleCommand(
                "quest_sets",
                "ADMIN: lists the quest sets the quests use, how quest-sets.json maps each to towns and areas, which jobs a set still lacks, and every mistake the file has.",
                args =>
                {
                    RunSets(args);
                }
            );
            new Terminal.ConsoleCommand(
                "quest_talk",
                "<giver id> - opens a giver's dialog by its id (a stand-in until the giver's own prompt exists). The server decides what it shows.",
                args =>
                {
                    RunTalk(args);
                }
            );
            Plugin.Log?.LogInfo(
                "console commands quest_check / quest_journal / quest_test / quest_bind / quest_bindzdo / quest_unbind / quest_reload / quest_sets / quest_talk registered."
            );
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError(
                $"could not register the console commands (non-fatal). Reason: {ex}"
            );
        }
    }

    private static void RunTest(Terminal.ConsoleEventArgs args)
    {
        // The second word in lower case. Anything other than talk or advance sends nothing and
        // prints the usage.
        string mode = args.Length > 1 ? args[1].ToLowerInvariant() : "";

        ServerQuestSource source = QuestSources.Server;
        // The server is checked before the mode, so while it is unavailable even a wrong mode
        // reports the server's problem.
        if (!source.Available)
        {
            Say(args, "quest_test: the server is not serving quests (" + source.Problem + ").");
            return;
        }

        // sent stays false for an unknown mode, but the message below checks for the usage case
        // first.
        bool sent = mode == "talk" ? source.OpenDialog("test.giver") :
            mode == "advance" ? source.TestAdvance() :
            false;
        Say(args, mode != "talk" && mode != "advance" ? "quest_test: say quest_test talk, or quest_test advance." :
            sent ? "quest_test: asked the server (" + mode + ")." : "quest_test: the request could not be sent.");
    }

    /// <summary>
    /// Sends a command to the server when this is a client, and reports true; on the server itself reports false, so
    /// the command runs here. With no world joined, says so and reports true.
    /// </summary>
    private static bool RouteToServer(Terminal.ConsoleEventArgs args, string line)
    {
        ZNet net = ZNet.instance;
        if (net == null)
        {
            Say(args, "Join a world first.");
            return true;
        }
        if (net.IsServer())
        {
            return false; // this is the server's own console, so the command runs here
        }
        // The full line is sent, so the server receives the same command and arguments.
        net.RemoteCommand(line);
        Say(args, "Sent to the server. Only an admin's command runs there; its answer prints in the server's console and log.");
        return true;
    }

    /// <summary>An empty field is written as "-", so the fields after it keep their places.</summary>
    private static string Token(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();

    // A "-" field reads back as empty.
    private static string Untoken(string s) => s == null || s == "-" ? "" : s;

    private static void RunBind(Terminal.ConsoleEventArgs args)
    {
        // Only the giver id is required. Role, town and name may be left out.
        if (args.Length < 2)
        {
            Say(args, "quest_bind <giver id> [role|-] [town|-] [name...]: look at a placed object (a sign, a statue, a chair) within reach, then type it.");
            return;
        }

        // The server's console has no player to look with, so the object is turned into its owner and id here and
        // handed on as a quest_bindzdo line.
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Say(args, "quest_bind: join a world first, and look at the object (a dedicated server's console has nobody to look).");
            return;
        }
        // The hover is a collider, so walk up from whatever was hit to the object's ZNetView.
        GameObject hover = player.GetHoverObject();
        ZNetView view = hover != null ? hover.GetComponentInParent<ZNetView>() : null;
        // No view, or an invalid one, leaves zdo null, so an object without a network object is
        // refused.
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            Say(args, "quest_bind: look at a placed object within reach first.");
            return;
        }
        // Words from the fifth on make up the name, rejoined with single spaces. For example,
        // "quest_bind g1 Herald town Old Town Herald" gives the name "Old Town Herald".
        string rest = args.Length > 4 ? string.Join(" ", args.Args, 4, args.Args.Length - 4) : "";
        // Token keeps a missing role or town in its place. For example, "quest_bind g1" on an
        // object with user 5 and id 9 becomes "quest_bindzdo 5 9 g1 - -". Invariant digits keep
        // the numbers parseable by RunBindZdo.
        string line =
            "quest_bindzdo "
            + zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture)
            + " " + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture)
            + " " + args[1] + " "
            + Token(args.Length > 2 ? args[2] : "") + " "
            + Token(args.Length > 3 ? args[3] : "")
            + (rest.Length > 0 ? " " + rest : "");
        if (RouteToServer(args, line))
        {
            return;
        }
        // On the server's own side, such as a hosting player, the built line is passed straight
        // in, so RunBindZdo does not route it a second time.
        RunBindZdo(args, line);
    }

    private static void RunBindZdo(Terminal.ConsoleEventArgs args, string line = null)
    {
        // A line handed over by quest_bind is already where it runs; a typed one may have to go to the server.
        if (line == null && RouteToServer(args, args.FullLine))
        {
            return;
        }
        // Splitting on spaces with empty pieces dropped gives: 0 the command, 1 the owner, 2 the
        // object id, 3 the giver id, 4 the role, 5 the town, and the rest the name.
        string[] tokens = (line ?? args.FullLine).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // At least six tokens are needed, so role and town must be present, as "-" when empty. The
        // owner must parse as a long and the id as a uint.
        if (
            tokens.Length < 6
            || !long.TryParse(
                tokens[1],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long owner
            )
            || !uint.TryParse(
                tokens[2],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out uint id
            )
        )
        {
            Say(args, "quest_bindzdo <zdo user> <zdo id> <giver id> <role|-> <town|-> [name...]: use quest_bind instead.");
            return;
        }
        QuestSession session = QuestServer.Session;
        if (session == null)
        {
            Say(args, "quest_bind: the real quest book is not running on this server (setting Quest Book is not Files, or the world is still loading).");
            return;
        }
        // The server looks the object up by owner and id, which yields the prefab and position
        // passed to Bind.
        if (!ServerGame.TryDescribeObject(owner, id, out string prefab, out Vector3 pos))
        {
            Say(args, "quest_bind: the server does not know that object (look at a placed object, then try again).");
            return;
        }
        string name = tokens.Length > 6 ? string.Join(" ", tokens, 6, tokens.Length - 6) : "";
        // Untoken turns "-" back into an empty role or town. The giver id goes in as typed.
        if (BoundGiverRules.Bind(session.Disk.Store, tokens[3], Untoken(tokens[4]), Untoken(tokens[5]), name, prefab, owner, id, pos.x, pos.y, pos.z, out string message))
        {
            // The session is marked changed only when Bind succeeds, but its message is printed
            // either way.
            session.MarkChanged();
        }
        Say(args, "quest_bind: " + message);
    }
    private static void RunUnbind(Terminal.ConsoleEventArgs args)
    {
        if (args.Length < 2)
        {
            Say(args, "quest_unbind <giver id>");
            return;
        }
        // The usage check runs before routing, so a client that gives no id sees the usage locally
        // and sends nothing.
        if (RouteToServer(args, args.FullLine))
        {
            return;
        }
        QuestSession session = QuestServer.Session;
        if (session == null)
        {
            Say(args, "quest_unbind: the real quest book is not running on this server.");
            return;
        }
        // As with binding, only a successful unbind marks the session changed.
        if (BoundGiverRules.Unbind(session.Disk.Store, args[1], out string message))
        {
            session.MarkChanged();
        }
        Say(args, "quest_unbind: " + message);
    }

    private static void RunSets(Terminal.ConsoleEventArgs args)
    {
        if (RouteToServer(args, args.FullLine))
        {
            return;
        }
        QuestSession session = QuestServer.Session;
        if (session == null)
        {
            Say(args, "quest_sets: the real quest book is not running on this server.");
            return;
        }
        // Each line of the givers report is said on its own line.
        foreach (string line in session.Givers.Report(session.Disk.Store))
        {
            Say(args, line);
        }
    }

    private static void RunReload(Terminal.ConsoleEventArgs args)
    {
        if (RouteToServer(args, args.FullLine))
        {
            return;
        }
        // ReloadFiles is given the command's name, and the text it returns is printed.
        Say(args, "quest_reload: " + QuestServer.ReloadFiles("quest_reload"));
    }

    private static void RunTalk(Terminal.ConsoleEventArgs args)
    {
        ServerQuestSource source = QuestSources.Server;
        if (args.Length < 2)
        {
            Say(args, "quest_talk <giver id>");
            return;
        }
        // Like quest_test, quest_talk is not routed; the request goes out from this side through
        // the server quest source.
        if (!source.Available)
        {
            Say(args, "quest_talk: the server is not serving quests (" + source.Problem + ").");
            return;
        }
        Say(args, source.OpenDialog(args[1]) ? "quest_talk: asked the server." : "quest_talk: the request could not be sent.");
    }

    private static void Say(Terminal.ConsoleEventArgs args, string line)
    {
        try
        {
            // With no console context nothing is printed there, but the log line below is still
            // written.
            args.Context?.AddString(line);
        }
        catch (Exception)
        {
            // The in-game console going away must not hide the log line.
        }
        Plugin.Log?.LogInfo(line);
    }
}
