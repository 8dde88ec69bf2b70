/*
 * Records boss kills into the world's chronicle on the server and keeps a fame hall by the portal
 * hub in step with it. BossWatch runs before ZoneSystem.RPC_SetGlobalKey and appends one chronicle
 * line for each defeated_ key, listing the players near the sender's character. Fame.Tick rebuilds
 * the hall's pieces when their count or signature differs, then links the hall portal to the hub
 * portal. It then rewrites sign texts and trophy stands from the chronicle, the global keys and
 * the delivered rewards counted from Event Rewards files. Each write first takes ownership and is
 * skipped when the stored value already matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PortalHall.Core;
using Elralix.Chronicle;
using UnityEngine;

namespace PortalHall
{
    /// <summary>
    /// Победа над боссом: в летопись попадают все, кто был рядом с убившим.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
    internal static class BossWatch
    {
        /// <summary>
        /// Radius in metres around the sender's character. The sender is at distance 0, so it is
        /// listed whenever its character is found.
        /// </summary>
        private const float VictorRadius = 60f; // столько от убившего

        private static void Prefix(long sender, string name)
        {
            try
            {
                // Only the server writes the chronicle, and only for keys starting with defeated_.
                // Any other key returns at once and the original RPC still runs.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || name == null || !name.StartsWith("defeated_", StringComparison.Ordinal)) return;
                ZNetPeer killer = ZNet.instance.GetPeer(sender);
                ZDO k = killer == null || killer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(killer.m_characterID);
                // With no peer or no character object there is no position to measure from, so
                // nothing is recorded.
                if (k == null) return;
                Vector3 at = k.GetPosition();
                var victors = new List<ChroniclePlayer>();
                foreach (ZNetPeer p in ZNet.instance.GetPeers())
                {
                    ZDO c = p.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(p.m_characterID);
                    if (c != null && Vector3.Distance(c.GetPosition(), at) <= VictorRadius)
                        victors.Add(new ChroniclePlayer(c.GetLong(ZDOVars.s_playerID, 0L), p.m_playerName));
                }
                var entry = new ChronicleEntry
                {
                    Time = ZNet.instance.GetTimeSeconds(), Date = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Kind = "boss", Id = name, Result = ChronicleEntry.Victory, Players = victors,
                };
                ChronicleFile.Append(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), entry);
                Plugin.Log.LogInfo("Чертог славы: победа над боссом " + name + " — " + string.Join(", ", victors.ConvertAll(p => p.Name)) + ".");
            }
            catch (Exception e) { Plugin.Log.LogError("Чертог славы: ошибка записи победы над боссом: " + e); }
        }
    }

    internal static class Fame
    {
        /// <summary>
        /// Part of the signature stored on every hall piece. Changing it makes Tick see a mismatch
        /// and rebuild.
        /// </summary>
        private const string Version = "fame|2";

        /// <summary>Чемпионы за ивенты — из файла, который пишет Event Rewards.</summary>
        private static List<Leader> _rewardLeaders = new List<Leader>();
        /// <summary>
        /// Last-write time of the queue file that _rewardLeaders was built from. It is set only
        /// after a successful read, so a failed read is retried on the next call.
        /// </summary>
        private static DateTime _rewardsStamp;

        /// <summary>Выданные награды = победы на ивентах.</summary>
        private static List<Leader> RewardLeaders()
        {
            string pending = Path.Combine(Paths.ConfigPath, "elralix.EventRewards.queue.json");
            string namesPath = Path.Combine(Paths.ConfigPath, "elralix.EventRewards.players.json");
            // With no queue file, the last built list is returned. It stays empty until a read
            // succeeds.
            if (!File.Exists(pending)) return _rewardLeaders;
            DateTime stamp = File.GetLastWriteTimeUtc(pending);
            if (stamp == _rewardsStamp) return _rewardLeaders;
            try
            {
                var counts = new Dictionary<long, int>();
                // Only brace pairs with no braces inside them are matched. Each delivered object
                // adds one win to its playerId, and objects without a numeric playerId are
                // skipped.
                foreach (Match m in Regex.Matches(File.ReadAllText(pending), @"\{[^{}]*\}"))
                {
                    if (!Regex.IsMatch(m.Value, "\"state\"\\s*:\\s*\"delivered\"")) continue;
                    long pid;
                    if (!long.TryParse(Regex.Match(m.Value, "\"playerId\"\\s*:\\s*(-?\\d+)").Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) continue;
                    int c; counts[pid] = counts.TryGetValue(pid, out c) ? c + 1 : 1;
                }
                var names = new Dictionary<long, string>();
                if (File.Exists(namesPath))
                    foreach (Match m in Regex.Matches(File.ReadAllText(namesPath), @"\{[^{}]*\}"))
                    {
                        long pid;
                        if (long.TryParse(Regex.Match(m.Value, "\"playerId\"\\s*:\\s*(-?\\d+)").Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                            names[pid] = Regex.Match(m.Value, "\"name\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                    }
                // Sorted the same way as ChronicleStats.Leaders: most wins first, with ties
                // ordered by ordinal name.
                _rewardLeaders = counts.Select(kv => { string n; return new Leader { Name = names.TryGetValue(kv.Key, out n) && n != "" ? n : "?", Count = kv.Value }; })
                    .OrderByDescending(l => l.Count).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();
                _rewardsStamp = stamp;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Чертог славы: не удалось прочитать данные Event Rewards: " + e.Message); }
            return _rewardLeaders;
        }

        public static void Tick(HallBounds hub, Style style, List<ZDO> hubOurs)
        {
            // The hall sits at the hub anchor's x, the hub floor height and a fixed z from
            // FameLayout. Every lookup below searches around this point.
            Vector3 floor = new Vector3(Hall.HubAnchor.x, hub.FloorTop, FameLayout.OffsetZ);
            // Only objects carrying a signature count as the hall's own.
            List<ZDO> ours = Hall.Near(floor).Where(z => z.GetString("elralix.PortalHall.sig", "") != "").ToList();

            if (!style.FamePortal)
            {
                // Turning FamePortal off removes every signed piece near the hall.
                if (ours.Count > 0) { ours.ForEach(Hall.Destroy); Plugin.Log.LogInfo(string.Format("Чертог славы: выключен — убрано деталей {0}.", ours.Count)); }
                return;
            }
            // Items whose prefab cannot be resolved are dropped before the count check, so a
            // missing prefab does not force a rebuild on every tick.
            var items = FameLayout.Build(floor.x, floor.y, floor.z, style).Where(i => Hall.Prefab(i.Prefab) != null).ToList();
            string sig = Version + "|" + Hall.StyleKey(style);
            // A rebuild runs when the count differs or any piece has another signature, for
            // example after a style change. The list is then read again so roles point at the
            // pieces present now.
            if (ours.Count != items.Count || ours.Any(z => z.GetString("elralix.PortalHall.sig", "") != sig))
            {
                Rebuild(items, ours, sig);
                ours = Hall.Near(floor).Where(z => z.GetString("elralix.PortalHall.sig", "") != "").ToList();
            }
            // One object per role is kept; when two share a role, the first one found is used.
            var byRole = ours.Where(z => z.GetString("elralix.PortalHall.role", "") != "").GroupBy(z => z.GetString("elralix.PortalHall.role", "")).ToDictionary(g => g.Key, g => g.First());
            ZDO hubPortal = hubOurs.FirstOrDefault(z => z.GetString("elralix.PortalHall.role", "") == "fame.portal.hub");
            LinkPortals(hubPortal, byRole.TryGetValue("fame.portal.fame", out ZDO famePortal) ? famePortal : null);
            UpdateBoard(byRole);
        }

        /// <summary>Перестроить, не трогая целое. Разница координат в пределах 0,05 м — ZDO квантуется.</summary>
        private static void Rebuild(List<DecorItem> items, List<ZDO> ours, string sig)
        {
            var pool = new List<ZDO>(ours);
            int kept = 0, placed = 0;
            foreach (DecorItem item in items)
            {
                int hash = Hall.Prefab(item.Prefab).name.GetStableHashCode();
                var pos = new Vector3(item.X, item.Y, item.Z);
                // Each item reuses an unclaimed piece with the same prefab within 0.05 m and 1
                // degree. Removing the match from the pool stops one piece serving two items.
                ZDO match = pool.FirstOrDefault(z => z.GetPrefab() == hash && Vector3.Distance(z.GetPosition(), pos) < 0.05f
                                                  && Quaternion.Angle(z.GetRotation(), Quaternion.Euler(item.RotX, item.RotY, 0f)) < 1f);
                // A kept piece gets the new signature and role, so the next Tick sees it as
                // current.
                if (match != null) { pool.Remove(match); match.SetOwner(ZDOMan.GetSessionID()); match.Set("elralix.PortalHall.sig", sig); match.Set("elralix.PortalHall.role", item.Role ?? ""); kept++; }
                else { Hall.Place(item, sig); placed++; }
            }
            // Whatever no item claimed is destroyed.
            pool.ForEach(Hall.Destroy);
            Plugin.Log.LogInfo(string.Format("Чертог славы: оставлено деталей {0}, поставлено {1}, убрано {2}.", kept, placed, pool.Count));
        }

        private static void LinkPortals(ZDO hub, ZDO fame)
        {
            // Linking waits until both portals exist.
            if (hub == null || fame == null) return;
            foreach (ZDO p in new[] { hub, fame })
            {
                ZDO other = p == hub ? fame : hub;
                // If the portal is already tagged and points at the other one, nothing is written
                // or sent.
                if (p.GetString(ZDOVars.s_tag, "") == "Чертог славы" && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == other.m_uid) continue;
                // Both ends are set, so each portal points to the other. ForceSendZDO pushes the
                // change at once.
                p.SetOwner(ZDOMan.GetSessionID()); p.Set(ZDOVars.s_tag, "Чертог славы"); p.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
                ZDOMan.instance.ForceSendZDO(p.m_uid);
            }
        }

        private static void UpdateBoard(Dictionary<string, ZDO> byRole)
        {
            // The chronicle is read on every Tick. Its bad-line count is ignored here.
            List<ChronicleEntry> entries = ChronicleFile.Read(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), out int _);
            var globalKeys = new HashSet<string>(ZoneSystem.instance.GetGlobalKeys());
            foreach (var text in FameBoard.Texts(entries, globalKeys, RewardLeaders()))
            {
                // Comparing the colour-wrapped string avoids rewriting and resending unchanged
                // signs.
                string expected = "<color=white>" + text.Value + "</color>";
                if (byRole.TryGetValue(text.Key, out ZDO z) && z.GetString(ZDOVars.s_text, "") != expected)
                {
                    z.SetOwner(ZDOMan.GetSessionID()); z.Set(ZDOVars.s_text, expected); ZDOMan.instance.ForceSendZDO(z.m_uid);
                }
            }
            foreach (var trophy in FameBoard.Trophies(globalKeys))
            {
                if (!byRole.TryGetValue(trophy.Key, out ZDO z)) continue;
                // An empty trophy name clears the stand with item 0. Otherwise the stand stores
                // the stable hash of the item name.
                int want = trophy.Value == "" ? 0 : trophy.Value.GetStableHashCode();
                if (z.GetInt(ZDOVars.s_item, 0) == want) continue;
                z.SetOwner(ZDOMan.GetSessionID()); z.Set(ZDOVars.s_item, want, false); z.Set(ZDOVars.s_variant, 0, false); z.Set(ZDOVars.s_quality, 1, false);
                ZDOMan.instance.ForceSendZDO(z.m_uid);
                // Besides the stored values, a routed SetVisualItem call with the same item,
                // variant and quality is sent to the stand's object.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, z.m_uid, "SetVisualItem", want, 0, 1, 0);
            }
        }
    }
}
