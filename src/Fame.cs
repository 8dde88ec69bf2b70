/*
 * Builds the fame hall platform at a fixed height on the hub's X axis, links its portal with the
 * entrance portal and fills its board. Tick removes the hall when the fame portal option is off.
 * Otherwise it rebuilds on force, on a count mismatch or on a stale signature, keeping objects
 * that already stand in place, and then indexes the objects by role. That index supplies the fame
 * portal for two-way linking and the signs and item stands that UpdateBoard writes. Reward leaders
 * are cached and reparsed only when the queue file's write time changes or its last read failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using PortalHall.Core;
using Elralix.Chronicle;
using UnityEngine;

namespace PortalHall;

internal static class Fame
{
    // Версия раскладки чертога: её смена пересобирает площадку.
    private const string Version = "fame|3";

    /// <summary>Время последней записи файла очереди наград: по нему данные перечитываются только после изменения.</summary>
    private static DateTime _rewardsStamp = DateTime.MinValue;
    /// <summary>
    /// Last parsed list; returned unchanged when the queue file is missing, unmodified or fails to
    /// parse.
    /// </summary>
    private static List<Leader> _rewardLeaders = new();

    /// <summary>Входные врата и врата чертога связаны друг с другом в обе стороны.</summary>
    internal static bool Linked(ZDO entrance, ZDO fame)
        => entrance != null && fame != null && IsLinked(entrance, fame) && IsLinked(fame, entrance);

    /// <summary>Приводит чертог в состояние по текущим настройкам, связывает врата и обновляет доску.</summary>
    public static void Tick(Style style, ZDO entrance, bool force)
    {
        Vector3 anchor = Anchor();
        List<ZDO> ours = Hall.Ours(Hall.Near(anchor));

        if (!style.FamePortal)
        {
            if (ours.Count > 0)
            {
                ours.ForEach(Hall.Destroy);
                Plugin.Log.LogInfo($"Чертог славы: выключен — убрано деталей {ours.Count}.");
            }
            return;
        }

        var items = Items(anchor, style);
        string sig = Signature(style);

        bool rebuild = force || ours.Count != items.Count
                       || ours.Any(z => z.GetString(Hall.SigKey, "") != sig);

        if (rebuild)
        {
            Rebuild(items, ours, sig);
            ours = Hall.Ours(Hall.Near(anchor));
        }

        // Objects with an empty role are left out; when two share a role, the first one found is
        // used.
        var byRole = ours.Where(z => z.GetString(Hall.RoleKey, "") != "")
            .GroupBy(z => z.GetString(Hall.RoleKey, ""))
            .ToDictionary(g => g.Key, g => g.First());

        // With no fame portal found, LinkPortals returns without touching the entrance.
        LinkPortals(entrance, byRole.TryGetValue(FameRoles.FamePortal, out var f) ? f : null);
        UpdateBoard(byRole);
    }

    /// <summary>Центр площадки чертога: по оси X главного зала, на своей высоте и своём смещении по Z.</summary>
    internal static Vector3 Anchor()
        => new(Hall.HubAnchor.x, FameLayout.FloorTop, FameLayout.OffsetZ);

    /// <summary>
    /// Any change in the style key or the version string alters the signature and forces a rebuild
    /// in Tick.
    /// </summary>
    internal static string Signature(Style style) => Version + '|' + Hall.StyleKey(style);

    internal static List<DecorItem> Items(Vector3 anchor, Style style)
        => FameLayout.Build(anchor.x, anchor.y, anchor.z, style)
            .Where(i => Hall.Prefab(i.Prefab) != null).ToList();

    // ---------------- общие врата ----------------

    /// <summary>Связывает входные врата и врата чертога в обе стороны, помечая обои подписью чертога.</summary>
    private static void LinkPortals(ZDO entrance, ZDO fame)
    {
        if (entrance == null || fame == null)
            return;

        // Each direction is checked separately, so an already linked side is neither re-owned nor
        // resent.
        Link(entrance, fame);
        Link(fame, entrance);
    }

    private static void Link(ZDO gate, ZDO other)
    {
        if (IsLinked(gate, other))
            return;

        // Ownership is claimed before tag and connection are written, and the object is pushed to
        // clients at once.
        gate.SetOwner(ZDOMan.GetSessionID());
        gate.Set(ZDOVars.s_tag, FameRoles.PortalTag);
        gate.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
        ZDOMan.instance.ForceSendZDO(gate.m_uid);
    }

    /// <summary>
    /// Both the tag and the target must match; a portal that points the right way under another tag
    /// is relinked and retagged.
    /// </summary>
    private static bool IsLinked(ZDO gate, ZDO other)
        => gate.GetString(ZDOVars.s_tag, "") == FameRoles.PortalTag
           && gate.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == other.m_uid;

    // ---------------- выкладка ----------------

    private static void Rebuild(List<DecorItem> items, List<ZDO> ours, string sig)
    {
        // Детали, что уже стоят на своём месте, оставляем; лишние убираем, недостающие ставим.
        var pool = new List<ZDO>(ours);
        // Matching uses a 0.05 unit and 1 degree tolerance, with rotation built from RotX and RotY
        // and zero roll. An object 0.03 units off is kept, while one 0.1 units off is destroyed
        // and replaced.
        int keptCount = 0;
        int placed = 0;

        foreach (var item in items)
        {
            // Never null here, because Items already dropped entries whose prefab does not
            // resolve.
            int prefab = Hall.Prefab(item.Prefab).name.GetStableHashCode();
            var at = new Vector3(item.X, item.Y, item.Z);

            ZDO kept = pool.FirstOrDefault(z => z.GetPrefab() == prefab
                && Vector3.Distance(z.GetPosition(), at) < 0.05f
                && Quaternion.Angle(z.GetRotation(), Quaternion.Euler(item.RotX, item.RotY, 0f)) < 1f);
            if (kept != null)
            {
                // Removed from the pool so one object cannot satisfy two items; whatever remains
                // in the pool is destroyed afterwards.
                pool.Remove(kept);
                kept.SetOwner(ZDOMan.GetSessionID());
                // The kept object gets the new signature and role, so the next Tick's signature
                // check passes without rebuilding.
                kept.Set(Hall.SigKey, sig);
                kept.Set(Hall.RoleKey, item.Role ?? "");
                keptCount++;
            }
            else
            {
                Hall.Place(item, sig);
                placed++;
            }
        }

        pool.ForEach(Hall.Destroy);
        Plugin.Log.LogInfo($"Чертог славы: оставлено деталей {keptCount}, поставлено {placed}, убрано {pool.Count}.");
    }

    // ---------------- доска: хроника и награды Event Rewards ----------------

    /// <summary>Обновляет таблички доски по хронике, мировым ключам, наградам и славе,
    /// а также трофеи на стойках по мировым ключам.</summary>
    private static void UpdateBoard(Dictionary<string, ZDO> byRole)
    {
        var chronicle = ChronicleFile.Read(ChronicleFile.PathFor(Paths.ConfigPath, ZNet.instance.GetWorldName()), out _);
        var keys = new HashSet<string>(ZoneSystem.instance.GetGlobalKeys());
        var board = FameBoard.Texts(chronicle, keys, RewardLeaders());

        // Renown rows come from a function stored in the AppDomain data slot; if it is absent or
        // of another type, the list is empty.
        var renown = (AppDomain.CurrentDomain.GetData("elralix.Path.renown.v1") as Func<string[]>)?.Invoke() ?? new string[0];
        for (int i = 0; i < 5; i++)
        {
            string line = i >= renown.Length ? "—" : (i + 1).ToString() + ". " + renown[i];
            // Over SignLimit (50) characters, the line is cut to 49 plus an ellipsis, making 50.
            // Example: 1. followed by a 60 character name gives 63 characters and is cut.
            board[FameRoles.RenownSign(i)] = FameBoard.Fit(line);
        }

        foreach (var kv in board)
        {
            string text = "<color=white>" + kv.Value + "</color>";
            // The stored text is compared in its wrapped form, so unchanged signs are not
            // rewritten or resent.
            if (byRole.TryGetValue(kv.Key, out var sign) && sign.GetString(ZDOVars.s_text, "") != text)
            {
                sign.SetOwner(ZDOMan.GetSessionID());
                sign.Set(ZDOVars.s_text, text);
                ZDOMan.instance.ForceSendZDO(sign.m_uid);
            }
        }

        foreach (var kv in FameBoard.Trophies(keys))
        {
            if (!byRole.TryGetValue(kv.Key, out var stand))
                continue;

            // An empty trophy name maps to 0 and clears the stand; otherwise the stable hash of
            // the item name is stored.
            int item = kv.Value == "" ? 0 : kv.Value.GetStableHashCode();
            if (stand.GetInt(ZDOVars.s_item, 0) == item)
                continue;

            stand.SetOwner(ZDOMan.GetSessionID());
            stand.Set(ZDOVars.s_item, item, false);
            stand.Set(ZDOVars.s_variant, 0, false);
            stand.Set(ZDOVars.s_quality, 1, false);
            ZDOMan.instance.ForceSendZDO(stand.m_uid);
            // Sends the item hash with variant 0 and quality 1, matching the values just stored on
            // the stand.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, stand.m_uid, "SetVisualItem", item, 0, 1, 0);
        }
    }

    /// <summary>Лидеры по числу выданных наград Event Rewards; без файла очереди — прежний список.</summary>
    private static List<Leader> RewardLeaders()
    {
        string queue = Path.Combine(Paths.ConfigPath, "elralix.EventRewards.queue.json");
        string players = Path.Combine(Paths.ConfigPath, "elralix.EventRewards.players.json");
        if (!File.Exists(queue))
            return _rewardLeaders;

        var stamp = File.GetLastWriteTimeUtc(queue);
        if (stamp == _rewardsStamp)
            return _rewardLeaders;

        try
        {
            var names = new Dictionary<long, string>();
            var opened = new Dictionary<long, int>();

            // Each brace pair without nested braces is one entry; only entries whose state is
            // delivered are counted. Example: three delivered entries for player 7 give opened[7]
            // = 3.
            foreach (Match m in Regex.Matches(File.ReadAllText(queue), @"\{[^{}]*\}"))
            {
                if (!Regex.IsMatch(m.Value, @"""state""\s*:\s*""delivered"""))
                    continue;
                // With no playerId match, the group value is empty and TryParse fails, so the
                // entry is skipped.
                if (!long.TryParse(Regex.Match(m.Value, @"""playerId""\s*:\s*(-?\d+)").Groups[1].Value,
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                    continue;

                opened[id] = opened.TryGetValue(id, out var n) ? n + 1 : 1;
            }

            if (File.Exists(players))
                foreach (Match m in Regex.Matches(File.ReadAllText(players), @"\{[^{}]*\}"))
                {
                    if (!long.TryParse(Regex.Match(m.Value, @"""playerId""\s*:\s*(-?\d+)").Groups[1].Value,
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                        continue;
                    // A later entry for the same id overwrites the earlier name; a missing name is
                    // stored as empty and shown as ? below.
                    names[id] = Regex.Match(m.Value, @"""name""\s*:\s*""([^""]*)""").Groups[1].Value;
                }

            // Sorted by count, descending, with ties ordered by name ordinally. Example: A with 3,
            // B with 3 and C with 5 give C, A, B.
            _rewardLeaders = opened
                .Select(kv => new Leader { Name = names.TryGetValue(kv.Key, out var n) && n != "" ? n : "?", Count = kv.Value })
                .OrderByDescending(l => l.Count).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();
            // Recorded only once the file is read, so a file that could not be read is read again
            // on the next pass.
            _rewardsStamp = stamp;
        }
        catch (Exception e)
        {
            // Only the message is logged, and the previous list stays in use.
            Plugin.Log.LogWarning($"Чертог славы: не удалось прочитать данные Event Rewards: {e.Message}");
        }
        return _rewardLeaders;
    }
}
