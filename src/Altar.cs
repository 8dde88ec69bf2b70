/*
 * Keeps a gate beside the world's start altar, found by scanning location instances for the
 * StartTemple prefab. Tick gathers the add-on's objects near the altar and removes them when the
 * plugin, the fame portal or the altar gate option is off. Otherwise it rebuilds the whole set
 * when forced, when the count differs from the layout, or when any object has another signature.
 * It then returns the object whose role marks it as the altar portal, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PortalHall.Core;
using UnityEngine;

namespace PortalHall;

internal static class Altar
{
    // version 1 — врата стартового алтаря.
    private const string Version = "altar|1";

    /// <summary>
    /// Set the first time no altar is found and never reset here, so the warning is logged at most
    /// once.
    /// </summary>
    private static bool _reportedNoTemple;

    /// <summary>
    /// Приводит врата у стартового алтаря в состояние по опции и настройкам.
    /// Возвращает портал у алтаря или null, если врат нет.
    /// </summary>
    public static ZDO Tick(Style style, bool force)
    {
        Vector3? temple = Temple();
        if (temple == null)
        {
            if (style.AltarGate && !_reportedNoTemple)
                Plugin.Log.LogWarning("Чертог славы: стартовый алтарь не найден — врата не ставятся.");
            _reportedNoTemple = true;
            return null;
        }

        List<ZDO> ours = Hall.Ours(Hall.Near(temple.Value));
        if (!Plugin.Enabled.Value || !style.FamePortal || !style.AltarGate)
        {
            if (ours.Count > 0)
            {
                ours.ForEach(Hall.Destroy);
                Plugin.Log.LogInfo($"Чертог славы: врата у стартового алтаря выключены — убрано деталей {ours.Count}.");
            }
            return null;
        }

        var items = Items(temple.Value, style);
        string sig = Signature(style);
        // Example: the layout yields four placeable items but only three objects stand nearby, so
        // all of them are removed and placed anew.
        bool rebuild = force || ours.Count != items.Count
                       || ours.Any(z => z.GetString(Hall.SigKey, "") != sig);

        if (rebuild)
        {
            ours.ForEach(Hall.Destroy);
            items.ForEach(i => Hall.Place(i, sig));
            var portal = items.FirstOrDefault(i => i.Role == FameRoles.AltarPortal);
            Plugin.Log.LogInfo($"Чертог славы: врата у стартового алтаря ({portal?.X:0.#}; {portal?.Y:0.##}; {portal?.Z:0.#}) — убрано деталей {ours.Count}, поставлено {items.Count}.");
            // Queried again so the returned portal is one of the freshly placed objects, not a
            // destroyed one.
            ours = Hall.Ours(Hall.Near(temple.Value));
        }

        return ours.FirstOrDefault(z => z.GetString(Hall.RoleKey, "") == FameRoles.AltarPortal);
    }

    internal static string Signature(Style style)
        => string.Join("|", Version, style.Portal, style.AltarGateDistance);

    /// <summary>
    /// Items whose prefab does not resolve are dropped, so the count compared in Tick covers only
    /// what can be placed.
    /// </summary>
    internal static List<DecorItem> Items(Vector3 temple, Style style)
        => AltarGateLayout.Build(temple.x, temple.y, temple.z, style)
            .Where(i => Hall.Prefab(i.Prefab) != null).ToList();

    /// <summary>Позиция стартового алтаря по локациям мира.</summary>
    internal static Vector3? Temple()
    {
        foreach (var kv in ZoneSystem.instance.m_locationInstances)
            if (kv.Value.m_location?.m_prefab.Name == "StartTemple")
                return kv.Value.m_position;
        return null;
    }
}
