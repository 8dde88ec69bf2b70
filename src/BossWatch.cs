/*
 * Harmony prefix that runs before ZoneSystem.RPC_SetGlobalKey applies a global key. On the server,
 * a key starting with defeated_ makes it locate the sending peer's character. It collects every
 * connected peer whose character lies within VictorRadius of that spot and appends a boss victory
 * entry to the world's chronicle file under the config directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Elralix.Chronicle;
using UnityEngine;

namespace PortalHall;

/// <summary>
/// Хроника событий: победа над боссом. Запись делается, когда на сервер приходит мировой ключ
/// defeated_*; победителями считаются игроки рядом с тем, кто прислал ключ.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
internal static class BossWatch
{
    private static void Prefix(long sender, string name)
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || name == null || !name.StartsWith("defeated_", StringComparison.Ordinal))
                return;

            var peer = ZNet.instance.GetPeer(sender);
            // A sender without a character object yields no entry, since there is no position to
            // measure from.
            var zdo = peer == null || peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null)
                return;

            Vector3 at = zdo.GetPosition();
            var victors = new List<ChroniclePlayer>();
            foreach (var connected in ZNet.instance.GetPeers())
            {
                var c = connected.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(connected.m_characterID);
                // Distance is inclusive: a player exactly 60 units away counts. Peers without a
                // character are skipped.
                if (c != null && Vector3.Distance(c.GetPosition(), at) <= VictorRadius)
                    victors.Add(new ChroniclePlayer(c.GetLong(ZDOVars.s_playerID, 0L), connected.m_playerName));
            }

            var entry = new ChronicleEntry
            {
                Time = ZNet.instance.GetTimeSeconds(),
                Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Kind = "boss",
                Id = name,
                Players = victors,
                Result = ChronicleEntry.Victory
            };
            ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
            Plugin.Log.LogInfo($"Чертог славы: победа над боссом {name} — {string.Join(", ", victors.ConvertAll(p => p.Name))}.");
        }
        catch (Exception e)
        {
            // The prefix returns void, so the game's own handling of the key still runs when
            // recording fails.
            Plugin.Log.LogError($"Чертог славы: ошибка записи победы над боссом: {e}");
        }
    }

    /// <summary>Радиус вокруг приславшего ключ, в котором игроки попадают в победители.</summary>
    private const float VictorRadius = 60f;
}
