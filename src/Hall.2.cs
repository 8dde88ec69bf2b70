/*
 * Keeps the hub hall's decoration in step with the hall and the config on each server tick. Tick
 * finds the hub's grausten floor plates high above the anchor and derives the hall bounds. It then
 * compares a signature of bounds plus style with the one stored on each part this mod placed; any
 * difference tears all parts down and places the fresh blueprint. KeepHubCeiling removes or
 * restores the hub's own ceiling depending on whether the hall is raised. Near, Prefab, Create and
 * Destroy are the shared ZDO helpers behind this.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PortalHall.Core;
using UnityEngine;

namespace PortalHall
{
    // Убранство зала порталов ServersideQoL: пол плиткой, стены изнутри,
    // трон с дорожкой, волки/вороны/золото у трона, светильники, высокий потолок.
    //
    // Зал находится по плитам граустена пола у точки входа (x = 10820, z = 0).
    internal static class Hall
    {
        /// <summary>
        /// Every ZDO this mod creates carries the build signature here. A non-empty value is how
        /// Tick recognises its own parts.
        /// </summary>
        internal const string SigKey = "elralix.PortalHall.sig";
        /// <summary>
        /// Optional role string from FameRoles, set only on parts whose DecorItem has a role.
        /// </summary>
        internal const string RoleKey = "elralix.PortalHall.role";

        /// <summary>
        /// Floor plates below this height are ignored when looking for the hall.
        /// </summary>
        private const float MinHallY = 3000f;
        private const float SearchRadius = 200f;
        private static readonly int HubFloor =
            "Piece_grausten_floor_4x4".GetStableHashCode();
        /// <summary>
        /// Prefab names already warned about, so each missing name is logged once.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();
        /// <summary>
        /// Reused buffer for FindSectorObjects. Near copies the filtered result out, so callers
        /// never hold this list.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// Last message passed to Report. It stops the same wait message from repeating every tick.
        /// </summary>
        private static string _lastReport;

        internal static Vector3 HubAnchor => new Vector3(10820f, 0f, 0f);

        // Вызывается на сервере каждые 10 с (Plugin.Update).
        public static void Tick()
        {
            var mine = Near(HubAnchor);
            // Any ZDO with a non-empty signature counts as this mod's, whatever build produced it.
            var all = mine.Where(z => z.GetString(SigKey, "") != "").ToList();
            var floor = mine.Where(z => z.GetPrefab() == HubFloor &&
                z.GetPosition().y >= MinHallY).ToList();

            var bounds = HallBounds.FromFloorTiles(floor.Select(z =>
                new TilePos(z.GetPosition().x, z.GetPosition().y, z.GetPosition().z)));
            var style = Plugin.CurrentStyle();
            // Raised only when the mod is on, a hall exists and the layout wants it higher. When
            // the mod is disabled, raise is false, so the call below restores the hub ceiling.
            bool raise = Plugin.Enabled.Value && bounds != null &&
                         HallLayout.Raised(bounds, style);
            if (bounds != null) KeepHubCeiling(bounds, floor, keep: !raise);
            // With no hall, or with the mod off, all our parts are removed and nothing is built.
            if (bounds == null || !Plugin.Enabled.Value)
            {
                if (all.Count > 0)
                {
                    all.ForEach(Destroy);
                    Plugin.Log.LogInfo($"Чертог: {(Plugin.Enabled.Value ? "зала порталов нет" : "мод выключен")} — убрано деталей {all.Count}.");
                }
                // Passing null while disabled clears _lastReport, so the wait message is logged
                // again if the mod comes back on and the hall is still missing.
                Report(Plugin.Enabled.Value ? "Чертог: зал порталов ServersideQoL не найден, жду." : null);
                return;
            }

            // Items whose prefab cannot be resolved are dropped here. This keeps Place from ever
            // getting a null prefab and makes the count comparison below match what was placed.
            var items = HallLayout.Build(bounds, style)
                .Where(i => Prefab(i.Prefab) != null).ToList();
            string sig = bounds.Signature() + "|" + StyleKey(style);
            // Same count and the same signature on every part means the build is current. Any
            // style change, for example Height 8 → 4, alters StyleKey and forces a full rebuild.
            if (all.Count == items.Count && all.All(z => z.GetString(SigKey, "") == sig))
            {
                Fame.Tick(bounds, style, all);
                return;
            }

            all.ForEach(Destroy);
            foreach (var item in items) Place(item, sig);
            Plugin.Log.LogInfo($"Чертог: зал {bounds.TilesX}×{bounds.TilesZ} плит, центр ({bounds.CenterX:0.#}; {bounds.FloorTop:0.##}; {bounds.CenterZ:0.#}), " +
                               $"высота {HallLayout.InnerHeight(bounds, style):0.#} м — убрано деталей {all.Count}, поставлено {items.Count}.");
            // Reset so that a later loss of the hall is reported again.
            _lastReport = null;

            // Queried afresh because all still lists the destroyed ZDOs, not the ones just placed.
            Fame.Tick(bounds, style, Near(HubAnchor).Where(z => z.GetString(SigKey, "") != "").ToList());
        }

        // Потолок зала ServersideQoL — такие же плиты граустена на 4.5 м выше
        // пола: при высоком зале он убирается, при стандартном недостающие
        // плиты возвращаются над плитами пола.
        private static void KeepHubCeiling(HallBounds b, List<ZDO> hubTiles, bool keep)
        {
            // Hub plates sit 0.25 m below FloorTop and the hub ceiling 4.5 m above them. FloorTop
            // 3000.25 gives plates at 3000 and ceiling at 3004.5, and the ±0.3 m tolerance below
            // keeps the two layers apart.
            float floorY = b.FloorTop - 0.25f;
            float ceilingY = floorY + 4.5f;

            var native = hubTiles.Where(z =>
                Mathf.Abs(z.GetPosition().y - ceilingY) < 0.3f).ToList();
            if (!keep)
            {
                if (native.Count > 0)
                {
                    native.ForEach(Destroy);
                    Plugin.Log.LogInfo($"Чертог: потолок зала ServersideQoL убран ({native.Count} плит) — зал выше.");
                }
                return;
            }
            var floorTiles = hubTiles.Where(z =>
                Mathf.Abs(z.GetPosition().y - floorY) < 0.3f).ToList();
            // Cells are plate x and z rounded to whole metres, so a ceiling plate matches the
            // floor plate directly below it.
            var present = new HashSet<Vector2Int>(native.Select(z => Cell(z.GetPosition())));
            var ceiling = floorTiles.Where(z =>
                !present.Contains(Cell(z.GetPosition()))).ToList();
            // Returning here also guarantees floorTiles is non-empty before floorTiles[0] is read,
            // because ceiling is drawn from it.
            if (ceiling.Count == 0) return;
            var prefab = ZNetScene.instance.GetPrefab(HubFloor);
            // Restored plates take the creator of the first floor plate.
            long creator = floorTiles[0].GetLong(ZDOVars.s_creator);
            foreach (var z in ceiling)
            {
                var p = z.GetPosition();
                Create(prefab, new Vector3(p.x, ceilingY, p.z), z.GetRotation())
                    .Set(ZDOVars.s_creator, creator);
            }
            Plugin.Log.LogInfo($"Чертог: потолок зала ServersideQoL восстановлен ({ceiling.Count} плит).");
        }

        private static Vector2Int Cell(Vector3 p) =>
            new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));

        private static void Report(string text)
        {
            if (text != null && text != _lastReport) Plugin.Log.LogInfo(text);
            _lastReport = text;
        }

        internal static List<ZDO> Near(Vector3 anchor)
        {
            Found.Clear();
            // Zone radius that covers SearchRadius; with 64 m zones, for example, ceil(200 / 64) =
            // 4. The sector result is then cut to a 400 m square around the anchor in x and z, and
            // y is not checked.
            int s = Mathf.CeilToInt(SearchRadius / ZoneSystem.c_ZoneSize);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor),
                new SimulationDistance(s, 0, true), Found);
            return Found.Where(z =>
                Mathf.Abs(z.GetPosition().x - anchor.x) <= SearchRadius &&
                Mathf.Abs(z.GetPosition().z - anchor.z) <= SearchRadius).ToList();
        }

        /// <summary>
        /// Joins every Style value into one string. Tick appends it to the bounds signature, so a
        /// change in any listed value breaks the match with the stored signature.
        /// </summary>
        internal static string StyleKey(Style s) => string.Join(";", new object[] {
            s.FloorTiles, s.WallTiles, s.CeilingTiles, s.WallTileFlip, s.Throne,
            s.Retinue, s.Lights, s.FloorTile, s.WallTile, s.ThronePrefab,
            s.ThroneRotY, s.Wolf, s.Raven, s.Gold, s.Carpet, s.Light,
            s.Height, s.Lanterns, s.Lantern, s.LanternHeight, s.LanternEvery,
            s.FamePortal, s.Portal });

        // Префаб для чертежа и подтверждение из префабов игры. Пропуск — однократно
        // в лог: ловится опечатка в конфиге.
        internal static GameObject Prefab(string name)
        {
            // Returns null when the name is unknown or the prefab has no ZNetView, which Create
            // needs.
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab?.GetComponent<ZNetView>() == null && Missing.Add(name))
                Plugin.Log.LogWarning($"Чертог: префаба {name} нет в игре — пропущен.");
            return prefab != null && prefab.GetComponent<ZNetView>() != null ? prefab : null;
        }

        internal static void Place(DecorItem item, string sig)
        {
            // Euler takes X then Y, so RotX 180 turns the ceiling tiles upside down. Create
            // dereferences the prefab, so the item's prefab must resolve; Tick filters for that
            // first.
            var zdo = Create(Prefab(item.Prefab),
                new Vector3(item.X, item.Y, item.Z), Quaternion.Euler(item.RotX, item.RotY, 0f));
            zdo.Set(SigKey, sig);
            if (item.Role != null) zdo.Set(RoleKey, item.Role);
        }

        // Новый ZDO по префабу с переопределёнными полями частей.
        private static ZDO Create(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            // Persistent, type and distant flags are copied from the prefab's ZNetView.
            var view = prefab.GetComponent<ZNetView>();
            int hash = prefab.name.GetStableHashCode();
            var zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            // HasFields and the per-component flags mark the Component.m_field values stored below
            // as overrides. Pieces and item stands cannot be removed, roof and support wear are
            // not switched off, and fireplaces get infinite fuel with the cover check disabled.
            zdo.Set("HasFields", true);
            if (prefab.GetComponent<Piece>())
            {
                zdo.Set("HasFieldsPiece", true);
                zdo.Set("Piece.m_canBeRemoved", false);
            }
            if (prefab.GetComponent<WearNTear>())
            {
                zdo.Set("HasFieldsWearNTear", true);
                zdo.Set("WearNTear.m_noRoofWear", false);
                zdo.Set("WearNTear.m_noSupportWear", false);
                zdo.Set("WearNTear.m_health", -1f);
            }
            if (prefab.GetComponent<ItemStand>())
            {
                zdo.Set("HasFieldsItemStand", true);
                zdo.Set("ItemStand.m_canBeRemoved", false);
            }
            if (prefab.GetComponent<Fireplace>())
            {
                zdo.Set("HasFieldsFireplace", true);
                zdo.Set("Fireplace.m_infiniteFuel", true);
                zdo.Set("Fireplace.m_disableCoverCheck", true);
            }
            return zdo;
        }

        // Сервер забирает владение, затем удаляет ZDO.
        internal static void Destroy(ZDO zdo)
        {
            // Ownership passes to this server's session before the destroy call.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }
}
