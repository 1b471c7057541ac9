/*
 * Carries notice-board requests between clients and the server, runs the server's handling of
 * them, and polices boards that players build. A console command calls Ask, which either runs
 * Handle on the spot (on the host) or sends a versioned package to the server's OnAsk; Handle
 * applies NoticeBoardRules, and the reply goes back through OnAnswer to Show, which updates the
 * menu's admin flag and prints the result. On the server, ServerTick scans the world for boards in
 * steps, admitting unbound ones from admins and destroying the rest. It learns who built a board
 * from MadeBy, which the ZdoDataPatch and CreatePatch pair fills by recording the sender of the
 * ZDO data message being applied. ClientTick asks for the admin status every 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Server;

// The notice board, wire side: the pack rides the game's own rpc wire and
// `ZdoDataPatch` (a class nested inside this one) reads which
// connection a write came from so `CreatePatch` can know who built a board.
[HarmonyPatch]
internal static class NoticeBoardNet
{
    /// <summary>
    /// Both are Time.time deadlines. Zero means the next pass acts at once: Reset zeroes
    /// _nextWatch, and ClientTick zeroes _nextAsk when it leaves a world.
    /// </summary>
    private static float _nextAsk, _nextWatch;        // paced: a status ask every 15 s, a board scan every 2 s
    /// <summary>
    /// The cursor handed by ref to GetAllZDOsWithPrefabIterative. It is zeroed when each new scan
    /// starts and advances as the scan steps through the world.
    /// </summary>
    private static int _scanIndex;
    private static bool _scanning;                    // an in-progress iterative sector scan, resumed each pass
    /// <summary>
    /// Counters since the last Reset, raised only by ServerTick when it binds a board or destroys
    /// one.
    /// </summary>
    internal static int Admitted, Removed;
    private static ZRpc _zdoSender;       // the connection whose write a CreateNewZDO belongs to, while the server replays messages
    /// <summary>
    /// Keeps the two console commands from being added twice when both RegisterNow and the
    /// InitTerminal postfix run.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Each side registers only the call it handles: the server takes asks and the client takes
    /// answers. Because the registration is made on the peer's own rpc, OnAsk replies on the same
    /// connection the request arrived on.
    /// </summary>
    internal static void OnNewConnection(ZNet net, ZNetPeer peer)
    {
        if (net.IsServer())
        {
            peer.m_rpc.Register<ZPackage>("QuestMod_BoardAsk", OnAsk);     // a client's request, replies to that client alone
        }
        else
        {
            peer.m_rpc.Register<ZPackage>("QuestMod_BoardAnswer", OnAnswer);
        }
    }

    // --- client ------------------------------------------------------------

    private static ZPackage Pack(string op, params string[] args)
    {
        // Wire layout: the version int 1, the op, the argument count, then each argument. OnAsk
        // reads them in this order and drops a package whose version is not 1 or whose count lies
        // outside 0..12.
        ZPackage p = new ZPackage();
        p.Write(1);                                          // proto
        p.Write(op);
        p.Write(args.Length);
        foreach (string a in args)
        {
            p.Write(a ?? "");      // never null: the package reader chokes on a null string
        }
        return p;
    }

    /// <summary>
    /// Returns false only when there is no network or no server connection. True means the request
    /// was handled or sent, not that it succeeded. On the host there is no round trip: Handle runs
    /// as the Host caller with listed true, and the answer is shown at once.
    /// </summary>
    internal static bool Ask(string op, params string[] args)
    {
        ZNet net = ZNet.instance;
        if (net == null)
        {
            return false;
        }
        if (net.IsServer())                                  // local terminal: run the same path, on this client
        {
            BoardAnswer a = Handle(BoardCaller.Host, true, "the host", op, args);
            Show(op, a, true);
            return true;
        }
        ZRpc rpc = net.GetServerRPC();
        if (rpc == null)
        {
            return false;
        }
        rpc.Invoke("QuestMod_BoardAsk", Pack(op, args));
        return true;
    }

    /// <summary>Anyone asks; on a dedicated server the same path runs for everyone, and the menu reads the answer that comes back.</summary>
    private static void OnAsk(ZRpc rpc, ZPackage pkg)
    {
        // Set before anything is read, so the catch's log names an op even when the package fails
        // before the op string.
        string op = "?";
        try
        {
            // The server check comes first, so a client that receives this call returns without
            // reading the package.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg.ReadInt() != 1)
            {
                return;
            }
            op = pkg.ReadString();
            int n = pkg.ReadInt();
            // A count outside 0..12 is dropped without a reply, so a bogus count never sizes the
            // array.
            if (n < 0 || n > 12)
            {
                return;
            }
            string[] args = new string[n];
            for (int i = 0; i < n; i++)
            {
                args[i] = pkg.ReadString();
            }
            ZNetPeer peer = ZNet.instance.GetPeer(rpc);              // who's asking — never anyone else
            string host = peer?.m_socket?.GetHostName();
            // A caller with no peer or no host name is Unknown. Only a Peer caller is looked up in
            // the admin list, so listed stays false for any other caller.
            BoardCaller who = peer == null || string.IsNullOrEmpty(host) ? BoardCaller.Unknown : BoardCaller.Peer;
            bool listed = who == BoardCaller.Peer && ZNet.instance.IsAdmin(host);
            // whoText only feeds the log line at the end of Handle.
            BoardAnswer a = Handle(who, listed, peer != null ? peer.m_playerName + " (" + host + ")" : "an unknown connection", op, args);
            ZPackage o = new ZPackage();
            o.Write(1);                                          // reply proto
            o.Write(op);
            o.Write(a.Ok);
            o.Write(NoticeBoardRules.IsAdmin(who, listed));      // authority on the frame, NEVER inside the reply's body
            o.Write(a.Key ?? "");
            o.Write(a.Words.Length);
            foreach (string w in a.Words)
            {
                o.Write(w ?? "");
            }
            rpc.Invoke("QuestMod_BoardAnswer", o);
        }
        catch (Exception e)
        {
            // A request that throws gets no reply, so the client keeps its last admin state until
            // the next status ask.
            Plugin.Log?.LogError($"notice board: a {op} request could not be handled (non-fatal). Reason: {e}");
        }
    }

    /// <summary>An optional invariant-culture float field (a request's x y z yaw): NaN when missing or misspelled.</summary>
    private static float F(string[] a, int i) => i < a.Length
        && float.TryParse(a[i], NumberStyles.Float, Inv, out float v)
        ? v : float.NaN;

    /// <summary>A request's string field (ids, roles, killers): empty when missing or null, so an absent word is never a reserved <c>"-"</c>.</summary>
    private static string S(string[] a, int i) => i < a.Length ? a[i] ?? "" : "";

    /// <summary>Reading an optional field back: <c>"-"</c> is the frame's word for one that was not entered.</summary>
    private static string Untoken(string s) => s == null || s == "-" ? "" : s;

    /// <summary>The server end of the calls: the board's own authority check (and its only writes) on whatever connection's request this is. Shared with the local terminal, on the host.</summary>
    internal static BoardAnswer Handle(BoardCaller who, bool listed, string whoText, string op, string[] args)
    {
        // Session may be null. Both branches pass session?.Disk?.Store, so the rules receive a
        // null store in that case.
        QuestSession session = QuestServer.Session;
        BoardAnswer a;
        switch (op)
        {
            // Changes nothing; the useful part of its reply is the admin flag that OnAsk writes
            // onto the frame.
            case "status":                                    // every connection's ask: its view of its own admin state
                return BoardAnswer.Yes("");
            case "place":
                // F gives NaN for a missing or unparsable number. Example:
                // ["1","2","3","45","meadowstead.tanner","-","meadowstead","Tilda the Tanner"]
                // gives x 1, yaw 45, giver "meadowstead.tanner", role "" (after Untoken), town
                // "meadowstead", name "Tilda the Tanner".
                float x = F(args, 0), y = F(args, 1), z = F(args, 2), yaw = F(args, 3);
                // The name may carry spaces: it is everything after the first seven fields.
                string name = args.Length > 7 ? string.Join(" ", args, 7, args.Length - 7).Trim() : "";
                // The rules receive a thunk, so Author creates a net object only if Place invokes
                // it. A NaN yaw becomes 0 inside the thunk.
                a = NoticeBoardRules.Place(session?.Disk?.Store, who, listed, S(args, 4), Untoken(S(args, 5)),
                    Untoken(S(args, 6)), name,
                    () => Author(new Vector3(x, y, z), float.IsNaN(yaw) ? 0f : yaw), x, y, z);
                if (a.Ok)
                {
                    session.MarkChanged();
                }
                break;
            case "remove":
                // An id that does not parse becomes 0; for example, "abc" gives a ZDOID of 0 with
                // the second part, which usually finds no object.
                long rdid = long.TryParse(S(args, 0), NumberStyles.Integer, Inv, out long ddid) ? ddid : 0;
                uint rzid = uint.TryParse(S(args, 1), NumberStyles.Integer, Inv, out uint dzid) ? dzid : 0;
                ZDO found = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(rdid, rzid)) : null;
                // Null when the id points to no live object. Otherwise it is the board's own name
                // when the hash matches, or else the registered prefab's name or "?". Remove
                // receives this so the rules can see what the id points at.
                string pname = found != null && found.IsValid()
                    ? (found.GetPrefab() == NoticeBoardPrefab.Hash
                        ? NoticeBoardPrefab.Name
                        : ZNetScene.instance?.GetPrefab(found.GetPrefab())?.name ?? "?")
                    : null;
                a = NoticeBoardRules.Remove(session?.Disk?.Store, who, listed, pname, rdid, rzid, out List<string> recalled);
                if (a.Ok)
                {
                    // The store is marked changed only when bindings were recalled. The object
                    // itself is destroyed on every Ok; Destroy returns at once for a null found.
                    if (recalled.Count > 0)
                    {
                        session?.MarkChanged();
                    }
                    Destroy(found);
                }
                break;
            default:
                // An unknown op is refused, with the op itself as the message's word.
                a = BoardAnswer.No("qst_board_unknown_request", op ?? "");  // a request this build does not know
                break;
        }
        // Done requests are logged as info and refused ones as warnings, each naming the caller
        // and whether it counts as admin.
        string line = $"notice board: {op} from {whoText} (admin {NoticeBoardRules.IsAdmin(who, listed)}): {(a.Ok ? "done" : "refused")}, {QText.En(a.Key, a.Words)}";
        if (a.Ok)
        {
            Plugin.Log?.LogInfo(line);
        }
        else
        {
            Plugin.Log?.LogWarning(line);
        }
        return a;
    }

    /// <summary>The author's handle for a placed board: a fresh net object of the board's own prefab, persistent, its rotation from <paramref name="yaw"/> — built HERE, handed to the rules as a thunk, so the refusals and the binding never touch game types.</summary>
    private static long[] Author(Vector3 pos, float yaw)
    {
        // Returns null when the scene lacks the board prefab or there is no ZDO manager. Otherwise
        // it returns the new object's UserID and ID, the same pair that the remove command later
        // sends.
        int prefab = NoticeBoardPrefab.Hash;
        if (ZNetScene.instance == null || !ZNetScene.instance.HasPrefab(prefab) || ZDOMan.instance == null)
        {
            return null;
        }
        ZDO o = ZDOMan.instance.CreateNewZDO(pos, prefab);
        // Persistent, not Distant and of Default type, matching what Build sets on the prefab's
        // ZNetView.
        o.SetPrefab(prefab);
        o.SetPosition(pos);
        o.SetRotation(Quaternion.Euler(0f, yaw, 0f));        // zero pitch and roll: the board stands on its feet
        o.Persistent = true;
        o.Distant = false;
        o.Type = ZDO.ObjectType.Default;
        ZDOMan.instance.SetDirtySector(o);                   // the new object reaches every peer's world
        return new[] { o.m_uid.UserID, o.m_uid.ID };
    }

    /// <summary>Takes ownership of the object first; the game's destroy then reaches every peer's world.</summary>
    private static void Destroy(ZDO z)
    {
        // Null objects, dead objects and a missing manager are ignored, so Handle can pass found
        // unchecked.
        if (z == null || !z.IsValid() || ZDOMan.instance == null)
        {
            return;
        }
        z.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(z);
    }

    /// <summary>The server's side: every 2 seconds, scan the world's boards; bind an unbound one built by the host or an admin, and remove one that came from a non-admin connection or from no known connection.</summary>
    internal static void ServerTick()
    {
        ZNet net = ZNet.instance;
        // Runs only on the server, and only once the prefab is built, since the scan goes by the
        // prefab's name.
        if (net == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null || NoticeBoardPrefab.Prefab == null)
        {
            return;
        }
        // A new scan starts only when none is in progress and the 2 s deadline has passed. Passes
        // in the middle of a scan skip the timer and carry on.
        if (!_scanning)
        {
            if (Time.time < _nextWatch)
            {
                return;
            }
            _scanning = true;                                // a fresh scan is paced from THIS pass on
            _scanIndex = 0;
            // Cleared only at the start of a scan, so the results of a partial scan build up
            // across passes.
            Found.Clear();
        }
        // Returns false until the iterative scan has covered the whole world. Each false pass
        // leaves _scanning set, so the next pass resumes at _scanIndex.
        if (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(NoticeBoardPrefab.Name, Found, ref _scanIndex))
        {
            return;                                          // the scan continues next pass
        }
        _scanning = false;
        // The deadline counts from the end of a scan. A scan spread over several frames therefore
        // still waits a full 2 s before the next one starts.
        _nextWatch = Time.time + 2f;
        QuestSession session = QuestServer.Session;
        QuestStore store = session?.Disk?.Store;
        foreach (ZDO z in Found)
        {
            if (z == null || !z.IsValid())
            {
                continue;
            }
            long did = z.m_uid.UserID;
            uint zid = z.m_uid.ID;
            // Bound boards are never judged, so a board placed through Handle and bound there is
            // left alone.
            if (!NoticeBoardRules.IsBound(store, did, zid))
            {
                // The session that CreatePatch recorded for this object, or null when no write was
                // seen. A recorded 0 means the sender matched no peer.
                long? refDid = MadeBy.TryGetValue(z.m_uid, out long m) ? (long?)m : null;
                bool listed = false;
                // MakerOf weighs the id's session, this server's own session, the recorded sender
                // and whether a peer exists. It returns the caller kind and, in viaDid, the
                // session whose peer to look up.
                BoardCaller who = NoticeBoardRules.MakerOf(did, ZDOMan.GetSessionID(), refDid,
                    uid => net.GetPeer(uid) != null, out long viaDid);
                string w;
                if (who == BoardCaller.Host)
                {
                    w = "the host";
                }
                else if (who == BoardCaller.Peer)
                {
                    ZNetPeer peer = net.GetPeer(viaDid);
                    string host = peer?.m_socket?.GetHostName();
                    if (string.IsNullOrEmpty(host))
                    {
                        who = BoardCaller.Unknown;               // a peer connection whose socket is gone or anonymous
                    }
                    listed = who == BoardCaller.Peer && net.IsAdmin(host);
                    // When the sending connection differs from the session in the object's id,
                    // both are named in the log.
                    w = peer?.m_playerName + " (" + host + ", the connection that sent it" + (viaDid != did ? $"; the object's id claims session {did}" : "") + ")";
                }
                else
                {
                    w = refDid.HasValue ? $"a connection that has left (session {refDid.Value})" : $"session {did}, which no connection sent";
                }
                BoardVerdict v = NoticeBoardRules.Judge(false, who, listed);
                Vector3 p = z.GetPosition();
                if (v == BoardVerdict.Admit)
                {
                    // With no store, Admit is skipped and the board stays unbound, so the next
                    // scan judges it again.
                    if (store != null)
                    {
                        string bound = NoticeBoardRules.Admit(store, did, zid, p.x, p.y, p.z);
                        // A null binding is neither counted nor saved.
                        if (bound != null)
                        {
                            session.MarkChanged();
                            Admitted++;
                            Plugin.Log?.LogInfo($"notice board: one built from the menu by {w} at {p.x:0.0},{p.z:0.0} is bound as '{bound}' (role Board; an admin rebinds it with quest_bind while looking at it).");
                        }
                    }
                }
                else if (v == BoardVerdict.Remove)
                {
                    Destroy(z);
                    Removed++;
                    // Kept as "UserID:ID", for example "123456:42".
                    LastRemoved = $"{did}:{zid}";
                    Plugin.Log?.LogWarning($"notice board: refused one placed by {w} at {p.x:0.0},{p.z:0.0}: not an admin of this server. It was removed and is no giver.");
                }
            }
        }
        // Keeps only the marks for objects that are still unbound boards. Keys are gathered first
        // because removing from a Dictionary while enumerating it throws.
        if (MadeBy.Count > 0)
        {
            var gone = new List<ZDOID>();               // a mark whose board is gone or already bound: its maker is no longer needed
            foreach (KeyValuePair<ZDOID, long> kv in MadeBy)
            {
                ZDO z = ZDOMan.instance.GetZDO(kv.Key);
                if (z != null && z.IsValid() && z.GetPrefab() == NoticeBoardPrefab.Hash
                    && !NoticeBoardRules.IsBound(store, kv.Key.UserID, kv.Key.ID))
                {
                    continue;                            // still a board, not yet bound
                }
                gone.Add(kv.Key);
            }
            foreach (ZDOID g in gone)
            {
                MadeBy.Remove(g);
            }
        }
    }

    /// <summary>The client's side: every 15 seconds in a world, ask the server whether this connection is an admin; out of a world, forget the last answer.</summary>
    internal static void ClientTick()
    {
        // Outside a world the admin answer is forgotten once, and the timer is zeroed so the first
        // ask in the next world is sent immediately.
        if (ZNet.instance == null)
        {
            if (NoticeBoardMenu.ServerSaysAdmin.HasValue)
            {
                NoticeBoardMenu.Forget();
            }
            _nextAsk = 0f;
            return;
        }
        // Asks only with a local player in the world.
        if (Player.m_localPlayer == null || Time.time < _nextAsk)
        {
            return;
        }
        // The deadline is set before sending, so a failed send still waits 15 s.
        _nextAsk = Time.time + 15f;
        Ask("status");
    }

    private static void OnAnswer(ZRpc rpc, ZPackage pkg)
    {
        try
        {
            if (pkg.ReadInt() != 1)
            {
                return;
            }
            string op = pkg.ReadString();
            bool ok = pkg.ReadBool();
            bool admin = pkg.ReadBool();
            string key = pkg.ReadString();
            int n = pkg.ReadInt();
            // Uses the same 0..12 bound as OnAsk, so an oversized count is dropped.
            if (n < 0 || n > 12)
            {
                return;
            }
            string[] words = new string[n];
            for (int i = 0; i < n; i++)
            {
                words[i] = pkg.ReadString();
            }
            NoticeBoardMenu.ServerSaysAdmin = admin;
            NoticeBoardMenu.Apply();
            // The admin flag comes from the frame, not from the answer's words.
            Show(op, new BoardAnswer { Ok = ok, Key = key, Words = words }, admin);
        }
        catch (Exception e)
        {
            // An unreadable answer leaves the menu's admin state as it was.
            Plugin.Log?.LogWarning($"notice board: an answer from the server could not be read (non-fatal). Reason: {e.Message}");
        }
    }

    /// <summary>
    /// The menu state is updated on every answer. On the host, Ask calls this with admin true.
    /// </summary>
    private static void Show(string op, BoardAnswer a, bool admin)
    {
        NoticeBoardMenu.ServerSaysAdmin = admin;
        NoticeBoardMenu.Apply();
        if (string.IsNullOrEmpty(a.Key))
        {
            // The status ask's reply takes this path when it carries no key.
            return;   // an answer without a key only carries the authority
        }
        string text = QText.L(a.Key, a.Words);
        LastAnswer = op + " " + (a.Ok ? "ok" : "refused") + ": " + text;
        // Each output is wrapped on its own, so a failing console does not stop the HUD message or
        // the log.
        try
        {
            Console.instance?.Print(text);   // the local console
        }
        catch
        {
        }
        try
        {
            if (!Plugin.Headless)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
            }
        }
        catch
        {
        }
        Plugin.Log?.LogInfo("notice board: the server answered " + op + ": " + QText.En(a.Key, a.Words));
    }

    /// <summary>
    /// Holds "op ok|refused: text", for example "remove refused: ...", for the last answer that had
    /// a key.
    /// </summary>
    internal static string LastAnswer = "";

    internal static string LastRemoved = "";
    /// <summary>
    /// The scan's result buffer, shared across passes of one scan.
    /// </summary>
    private static readonly List<ZDO> Found = new();
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Dictionary<ZDOID, long> MadeBy = new();   // a built board's id -> the session of the connection its write arrived on, until it is bound
    /// <summary>
    /// Lets the commands be added without waiting for InitTerminal; _registered keeps a later
    /// postfix from adding them again.
    /// </summary>
    internal static void RegisterNow()
    {
        Register();
    }

    // The board's admin console commands, registered after the game's own.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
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
            // Constructing each command is what adds it to the terminal; the instances are not
            // kept.
            new Terminal.ConsoleCommand("quest_board_place",
                "<giver id> [role|-] [town|-] [name...] - ADMIN: a notice board in front of you, facing you, bound as that giver (the server checks its admin list). Example: quest_board_place meadowstead.tanner Tanner meadowstead Tilda the Tanner",
                args => RunPlace(args));
            new Terminal.ConsoleCommand("quest_board_remove",
                "ADMIN: removes the notice board you are looking at, and its giver binding.",
                args => RunRemove(args));
            Plugin.Log?.LogInfo("console commands quest_board_place / quest_board_remove registered.");
        }
        catch (Exception e) { Plugin.Log?.LogError($"could not register the notice board's console commands (non-fatal). Reason: {e}"); }
    }

    /// <summary>
    /// The player sees QText.L's text in the console, while the log gets QText.En's.
    /// </summary>
    private static void Say(Terminal.ConsoleEventArgs args, string key, params object[] words)
    {
        string s = QText.L(key, words);
        try { args.Context?.AddString(s); } catch { }
        Plugin.Log?.LogInfo("notice board: " + QText.En(key, words));
    }

    private static void RunPlace(Terminal.ConsoleEventArgs args)
    {
        // The count includes the command word itself, so "quest_board_place" alone has Length 1
        // and gets the usage message.
        if (args.Length < 2)
        {
            Say(args, "qst_board_usage_place");
            return;
        }
        Player p = Player.m_localPlayer;
        if (ZNet.instance == null || p == null)
        {
            Say(args, "qst_board_no_player");
            return;
        }
        // Flat forward, level with the player's feet: the board never takes the player's pitch.
        Vector3 fwd = p.transform.forward; fwd.y = 0f;
        // If the player faces almost straight up or down, the flat vector is near zero, so world
        // forward is used instead of normalizing it.
        fwd = fwd.sqrMagnitude < 0.0001f ? Vector3.forward : fwd.normalized;
        // 2.5 m ahead on the flat, then dropped to the ground height when the zone system can
        // supply one; otherwise it stays at the player's height.
        Vector3 pos = p.transform.position + fwd * 2.5f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gy))
        {
            pos.y = gy;
        }
        // The heading in degrees around the vertical axis, taken from the flat forward vector.
        float yaw = Quaternion.LookRotation(fwd).eulerAngles.y;
        string name = args.Length > 4 ? string.Join(" ", args.Args, 4, args.Args.Length - 4) : "";   // name: everything after the first four words
        // Numbers use round-trip "R" formatting in the invariant culture, so F parses them back
        // exactly on the server. A missing role or town is sent as "-", which Untoken turns back
        // into empty. The name travels as one argument at index 7.
        if (!Ask("place", pos.x.ToString("R", Inv), pos.y.ToString("R", Inv), pos.z.ToString("R", Inv),
                yaw.ToString("R", Inv), args[1], args.Length > 2 ? args[2] : "-",
                args.Length > 3 ? args[3] : "-", name))
        {
            Say(args, "qst_board_not_sent");
        }
        else if (!ZNet.instance.IsServer())
        {
            Say(args, "qst_board_sent");
        }
    }

    private static void RunRemove(Terminal.ConsoleEventArgs args)
    {
        Player p = Player.m_localPlayer;
        if (ZNet.instance == null || p == null)
        {
            Say(args, "qst_board_no_player");
            return;
        }
        // The hovered collider's nearest ZNetView in its parents must carry a NoticeBoard
        // component; anything else gets the "look at a board" message.
        GameObject g = p.GetHoverObject();
        ZNetView nv = g != null ? g.GetComponentInParent<ZNetView>() : null;
        ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        if (z == null || nv.GetComponent<NoticeBoard>() == null)
        {
            Say(args, "qst_board_look");
            return;
        }
        // Sent as invariant-culture strings, and parsed back in the same culture in Handle.
        if (!Ask("remove", new[] { z.m_uid.UserID.ToString(Inv), z.m_uid.ID.ToString(Inv) }))
        {
            Say(args, "qst_board_not_sent");
        }
        else if (!ZNet.instance.IsServer())
        {
            Say(args, "qst_board_sent");
        }
    }

    /// <summary>
    /// Clears only the server's scan and its records; _nextAsk, _registered and LastAnswer are
    /// kept.
    /// </summary>
    internal static void Reset()
    {
        _scanning = false;
        _scanIndex = 0;
        Found.Clear();
        MadeBy.Clear();
        _nextWatch = 0f;
        Admitted = Removed = 0;
        LastRemoved = "";
    }

    // The request channel's sender: CreateNewZDO carries no peer, so the patch below reads whose write the game is servicing right now.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    internal static class ZdoDataPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ZRpc rpc)
        {
            // The prefix and the finalizer bracket the game's handling of one ZDO data message. A
            // finalizer runs even when that method throws, so a sender never carries over into
            // later object creation.
            _zdoSender = rpc;                                 // whose write the server is about to apply: CreatePatch reads it
        }

        [HarmonyFinalizer]
        private static void Finalizer()
        {
            _zdoSender = null;                                // the next create (timers, the spawner) has no sender
        }
    }

    /// <summary>A ZDO created on the server while a connection's write is applied: record that connection's session id (0 when it resolves to no peer). Never a throw: the game's save and sync share this call.</summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateNewZDO), typeof(ZDOID), typeof(Vector3), typeof(int))]
    internal static class CreatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZDOID uid)
        {
            try
            {
                // Only creations made on the server while a ZDO data message is being applied are
                // recorded.
                if (_zdoSender == null || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                ZNetPeer peer = ZNet.instance.GetPeer(_zdoSender);
                // A later creation with the same id overwrites the earlier entry.
                MadeBy[uid] = peer != null ? peer.m_uid : 0;  // a connection: its session id; nobody: 0
            }
            catch
            {
            }
        }
    }
}
