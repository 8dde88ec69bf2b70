// The host's part, and no more: creates the server's world over the stand-ins in stubs/, loads the
// plug-in as the mod loader does, then reads commands from standard input, one a line (README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using PortalHall;
using UnityEngine;

// Sets up a one-server world in memory, loads the plug-in into it, then turns each line of
// standard input into a change to the world, a routed call or a run of frames. The setup order
// matters. Paths.ConfigPath is set before the plug-in is created, because BaseUnityPlugin's
// constructor builds the config path from it. ZRoutedRpc exists before ZoneSystem, whose
// constructor registers SetGlobalKey on it. The plug-in is added last, so the Awake that
// AddComponent runs finds every singleton. Players are ZNetPeer entries with a character object in
// ZDOMan. The key and chat commands route calls as if that player had sent them, and whatever
// reaches a player is printed by the m_toPlayer hook.
var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "server");
// With no argument the world lives in ./server under the working directory, and settings go to
// server/BepInEx/config.
Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
new ZNet("Dedicated", true);
new ZRoutedRpc();
// Session id 1 is the server's own id: every object created here gets UserID 1, and Route treats
// target 1 as the server.
new ZDOMan(1L);
new ZNetScene();
var temple = new Vector3(0f, 30f, 0f);
// One location, StartTemple, sits at (0, 30, 0), in zone (0, 0) because floor((0 + 32) / 64) = 0.
new ZoneSystem { LocationsGenerated = true }.m_locationInstances[ZoneSystem.GetZone(temple)] = new ZoneSystem.LocationInstance
{
    m_location = new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>("StartTemple") },
    m_position = temple,
};
// For ShowMessage only the second argument, the text, is printed, so a reply (2, "ok") to Ann
// shows as "[to Ann] ok"; other calls print the method, the target object unless None, and the
// arguments.
ZRoutedRpc.instance.m_toPlayer = (peer, target, method, p) =>
    Console.WriteLine($"[to {peer.m_playerName}] " + (method == "ShowMessage" ? p[1] : method + (target.IsNone() ? "" : " " + target) + " " + string.Join(" ", p)));
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

const string Usage = "commands: hub W D | join NAME X Z [admin] | key KEY NAME | chat NAME TEXT | wait SECONDS | show PREFIX | quit";
int slab = "Piece_grausten_floor_4x4".GetStableHashCode();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // At most three parts: the verb, one word, and the rest kept whole, so "chat Ann #hall list"
    // gives ["chat", "Ann", "#hall list"] and join's "X Z admin" is split again below.
    var w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w.Length == 0 ? "" : w[0])
        {
            case "": break;
            case "hub":
                // The portal hub that another server mod builds: floor slabs with their ceiling 4.5 m above.
                int width = int.Parse(w[1]), depth = int.Parse(w[2].Split(' ')[0]);
                // Clears slabs left by an earlier hub command, those from 3000 up to below 3999 m
                // with no signature string, so a repeated hub replaces the floor instead of
                // stacking; signed slabs stay.
                foreach (var z in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == slab && z.GetPosition().y < 3999f
                    && z.GetPosition().y >= 3000f && z.GetString("elralix.PortalHall.sig", "") == "").ToList())
                    ZDOMan.instance.DestroyZDO(z);
                // Cells are centred on x = 10820, z = 0: width 3 gives x offsets -4, 0, 4 and
                // depth 2 gives z offsets -2, 2, so 3×2 makes 12 objects, two heights per cell.
                for (int i = 0; i < width; i++)
                    for (int j = 0; j < depth; j++)
                        foreach (var y in new[] { 3000f, 3004.5f })
                            ZDOMan.instance.CreateNewZDO(new Vector3(10820f + (i - (width - 1) / 2f) * 4f, y, (j - (depth - 1) / 2f) * 4f), slab);
                Console.WriteLine($"hub: {width}×{depth} slabs");
                break;
            case "join":
                var at = w[2].Split(' ');
                // The uid is the count plus 2, so the first player is 2 and host "player2", never
                // 0 (Everybody) or 1 (the server).
                var peer = new ZNetPeer { m_uid = ZNet.instance.m_peers.Count + 2, m_playerName = w[1] };
                peer.m_hostName = "player" + peer.m_uid;
                var character = ZDOMan.instance.CreateNewZDO(new Vector3(Number(at[0]), 30f, Number(at[1])), "Player".GetStableHashCode());
                character.Set(ZDOVars.s_playerID, 1000L + peer.m_uid);
                peer.m_characterID = character.m_uid;
                ZNet.instance.m_peers.Add(peer);
                // Admin rights go by host name, the value AdminChannel checks with ZNet.IsAdmin.
                if (at.Length > 2 && at[2] == "admin") ZNet.instance.m_adminList.Add(peer.m_hostName);
                Console.WriteLine($"{peer.m_playerName} joined at {character.GetPosition()}" + (at.Length > 2 && at[2] == "admin" ? " (admin)" : ""));
                break;
            case "key":
                // KEY is w[1] and the player is w[2]; the call goes from that player to the
                // server's session id, so ZoneSystem's SetGlobalKey handler runs as for that
                // player's game.
                ZRoutedRpc.instance.Route(Peer(w[2]).m_uid, ZDOMan.GetSessionID(), ZDOID.None, "SetGlobalKey", w[1]);
                break;
            case "chat":
                var from = Peer(w[1]);
                // A running server has run frames before anyone speaks: one first, so the channel listens.
                MonoBehaviour.RunFrame(0.1f);
                // Sent to Everybody: the server's registered ChatMessage handler runs with the
                // speaker as sender, and every other player gets it through m_toPlayer.
                ZRoutedRpc.instance.Route(from.m_uid, ZRoutedRpc.Everybody, ZDOID.None, "ChatMessage",
                    ZDOMan.instance.GetZDO(from.m_characterID).GetPosition(), 1, from.m_playerName, w[2]);
                break;
            case "wait":
                // Game time at 10 frames a second; each frame runs the plug-in's Update.
                for (int i = (int)(Number(w[1]) * 10f); i > 0; i--) MonoBehaviour.RunFrame(0.1f);
                break;
            case "show":
                Show(w.Length > 1 ? w[1] : "");
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
    {
        Console.WriteLine($"? {line}: {e.Message}\n{Usage}");
    }
}

// Invariant culture, so "1.5" parses the same on any machine's locale.
static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// With two players of one name, the first joined is found.
static ZNetPeer Peer(string name)
    => ZNet.instance.m_peers.Find(p => p.m_playerName == name) ?? throw new KeyNotFoundException("no player " + name);

static void Show(string prefix)
{
    const string RoleKey = "elralix.PortalHall.role";
    // Lists every object with a non-empty role that starts with the prefix (all of them for ""),
    // in ordinal role order.
    var pieces = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString(RoleKey, "") != "" && z.GetString(RoleKey, "").StartsWith(prefix, StringComparison.Ordinal))
        .OrderBy(z => z.GetString(RoleKey, ""), StringComparer.Ordinal).ToList();
    foreach (var z in pieces)
    {
        // "?" when ZNetScene has no prefab for the hash, as for the characters that join creates.
        var parts = new List<string> { z.GetString(RoleKey, ""), ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "?", z.GetPosition().ToString() };
        if (z.GetString(ZDOVars.s_text, "") != "") parts.Add("text «" + z.GetString(ZDOVars.s_text, "") + "»");
        int item = z.GetInt(ZDOVars.s_item, 0);
        if (item != 0) parts.Add("item " + (ZNetScene.instance.GetPrefab(item)?.name ?? item.ToString()));
        if (z.GetString(ZDOVars.s_tag, "") != "") parts.Add("tag «" + z.GetString(ZDOVars.s_tag, "") + "»");
        // ZDOMan ids start at 1, so an unconnected piece's ZDOID.None finds nothing and adds no
        // portal part.
        var to = ZDOMan.instance.GetZDO(z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        // The target is shown by its role, or by its id such as "1:5" when it has none.
        if (to != null) parts.Add("portal to " + to.GetString(RoleKey, to.m_uid.ToString()));
        Console.WriteLine(string.Join(" | ", parts));
    }
    Console.WriteLine($"{pieces.Count} pieces");
}
