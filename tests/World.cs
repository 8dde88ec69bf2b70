using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using PortalHall;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PortalHall.Tests
{
    /// <summary>The stand-in server that the tests run the plug-in in. The Plugin is loaded once per
    /// run, as the mod loader loads it, since its Awake patches with Harmony.</summary>
    internal static class World
    {
        internal static readonly string Config = Path.Combine(Path.GetTempPath(), "portalhall-tests", Guid.NewGuid().ToString("N"));
        internal static readonly StringWriter Log = new StringWriter();
        /// <summary>On-screen messages that reached players: "Name: text".</summary>
        internal static readonly List<string> Shown = new List<string>();
        internal static readonly Vector3 Temple = new Vector3(0f, 30f, 0f);
        internal static readonly int Slab = "Piece_grausten_floor_4x4".GetStableHashCode();
        internal static string CfgPath => Path.Combine(Config, Plugin.Guid + ".cfg");
        private static Plugin _plugin;
        private static string _defaults;

        /// <summary>A new world named for the test, the plug-in running in it with default settings.</summary>
        internal static void New(string name)
        {
            Paths.ConfigPath = Config;
            new ZNet(name, true);
            new ZRoutedRpc().m_toPlayer = (peer, _, method, p) => { if (method == "ShowMessage") Shown.Add(peer.m_playerName + ": " + p[1]); };
            new ZDOMan(1L);
            new ZNetScene();
            new ZoneSystem { LocationsGenerated = true }.m_locationInstances[ZoneSystem.GetZone(Temple)] = new ZoneSystem.LocationInstance
            {
                m_location = new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>("StartTemple") },
                m_position = Temple,
            };
            if (_plugin == null)
            {
                Console.SetOut(Log);
                _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
                _defaults = File.ReadAllText(CfgPath);
            }
            else
            {
                File.WriteAllText(CfgPath, _defaults);
                _plugin.Config.Reload();
            }
            Hall.RebuildRequested = false;
            Log.GetStringBuilder().Clear();
            Shown.Clear();
        }

        internal static void Set(string key, string value)
        {
            Write(key, value);
            _plugin.Config.Reload();
        }

        /// <summary>Edits the .cfg as a person would, leaving it to the plug-in to notice.</summary>
        internal static void Write(string key, string value)
            => File.WriteAllText(CfgPath, Regex.Replace(File.ReadAllText(CfgPath), "(?m)^" + key + " = .*$", key + " = " + value));

        /// <summary>Ten seconds of game time: the plug-in's next pass.</summary>
        internal static void Pass() => MonoBehaviour.RunFrame(10f);

        /// <summary>The portal hub another server mod builds: w × d floor slabs at y 3000 around the
        /// hub anchor, each with its ceiling slab 4.5 m above; it replaces the hub that stood.</summary>
        internal static List<Vector3> Hub(int w, int d)
        {
            foreach (var z in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Slab && z.GetPosition().y < 3999f && z.GetString(Hall.SigKey, "") == "").ToList())
                ZDOMan.instance.DestroyZDO(z);
            var floor = new List<Vector3>();
            for (int i = 0; i < w; i++)
                for (int j = 0; j < d; j++)
                {
                    floor.Add(new Vector3(10820f + (i - (w - 1) / 2f) * 4f, 3000f, (j - (d - 1) / 2f) * 4f));
                    ZDOMan.instance.CreateNewZDO(floor[floor.Count - 1], Slab);
                    ZDOMan.instance.CreateNewZDO(new Vector3(floor[floor.Count - 1].x, 3004.5f, floor[floor.Count - 1].z), Slab);
                }
            return floor;
        }

        internal static int HubCeiling() => ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == Slab && z.GetPosition().y == 3004.5f);

        internal static List<ZDO> Ours(Vector3 anchor) => Hall.Ours(Hall.Near(anchor));

        internal static ZDO Role(string role) => ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetString(Hall.RoleKey, "") == role);

        internal static string Prefab(ZDO z) => ZNetScene.instance.GetPrefab(z.GetPrefab()).name;

        internal static ZNetPeer Join(string name, float x, float z, bool admin = false)
        {
            var peer = new ZNetPeer { m_uid = ZNet.instance.m_peers.Count + 2, m_playerName = name };
            peer.m_hostName = "host" + peer.m_uid;
            var character = ZDOMan.instance.CreateNewZDO(new Vector3(x, 30f, z), "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, 1000L + peer.m_uid);
            peer.m_characterID = character.m_uid;
            ZNet.instance.m_peers.Add(peer);
            if (admin) ZNet.instance.m_adminList.Add(peer.m_hostName);
            return peer;
        }

        /// <summary>A player's game sends a chat line; the server's frame has run, so the channel listens.</summary>
        internal static void Chat(ZNetPeer from, string text)
        {
            MonoBehaviour.RunFrame(0.1f);
            ZRoutedRpc.instance.Route(from.m_uid, ZRoutedRpc.Everybody, ZDOID.None, "ChatMessage", Temple, 1, from.m_playerName, text);
        }

        /// <summary>A game sends a world key to the server, as after a boss fight.</summary>
        internal static void Key(long sender, string key) => ZRoutedRpc.instance.Route(sender, ZDOMan.GetSessionID(), ZDOID.None, "SetGlobalKey", key);
    }
}
