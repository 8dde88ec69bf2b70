/*
 * Finds the existing hall by its grausten floor tiles high above a fixed anchor, derives its
 * bounds, and keeps a set of decor pieces in step with the layout HallLayout computes from those
 * bounds and the current Style. Every piece the add-on creates carries a signature string (bounds
 * plus every style field) and optionally a role. Each pass compares the signed pieces near the
 * anchor with the expected set and, on any difference in count or signature, destroys them all and
 * places the whole set again. Pieces are written directly as network objects (ZDOs) without
 * instantiating game objects. Tick also drives Altar and Fame, passing Fame the chosen entrance
 * portal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PortalHall.Core;
using UnityEngine;

namespace PortalHall
{
    /// <summary>Убранство зала: поиск его плит в небе и ведение своих деталей по подписи.</summary>
    internal static class Hall
    {
        /// <summary>Подпись деталей модуля (строка ZDO): по ней модуль узнаёт и убирает своё.</summary>
        internal const string SigKey = "elralix.PortalHall.sig";

        /// <summary>Роль детали модуля (строка ZDO), если она у детали есть.</summary>
        internal const string RoleKey = "elralix.PortalHall.role";

        /// <summary>
        /// Only tiles at or above this height count as the hall, so floors of the same prefab on
        /// the ground near the anchor are ignored.
        /// </summary>
        private const float MinHallY = 3000f;               // небо: всё, что выше, — постройки зала
        /// <summary>
        /// Half-width of a square window, not a circle: Near keeps objects whose x and z each lie
        /// within 200 m of the anchor.
        /// </summary>
        private const float SearchRadius = 200f;            // м: вокруг якоря

        /// <summary>
        /// Last logged status, kept so the same waiting message is not written again every 10
        /// seconds.
        /// </summary>
        private static string _lastReport;
        /// <summary>Пересборка по команде администратора: выполняется на ближайшем обходе.</summary>
        internal static bool RebuildRequested;

        /// <summary>Точка, вокруг которой ищется зал порталов ServersideQoL.</summary>
        internal static Vector3 HubAnchor => new Vector3(10820f, 0f, 0f);

        /// <summary>Ожидаемый набор деталей зала — только те, чьи префабы есть в игре.</summary>
        internal static List<DecorItem> Items(HallBounds bounds, Style style)
        {
            // Pieces whose prefab is missing are dropped here, so the expected count matches what
            // Place can create; otherwise the count check in TickHub would differ on every pass
            // and rebuild endlessly.
            return HallLayout.Build(bounds, style).Where(i => Prefab(i.Prefab) != null).ToList();
        }

        public static void Tick()
        {
            // The flag is taken and cleared before any work, so one request is consumed by exactly
            // one pass.
            var rebuild = RebuildRequested;
            RebuildRequested = false;
            var style = Plugin.CurrentStyle();
            // The hub runs first because its result, the hub's portal to the hall of fame if one
            // was placed, is one of the two entrances Fame can receive.
            var hub = TickHub(style, rebuild);
            // Altar.Tick runs whether or not the add-on is enabled; only Fame.Tick depends on
            // Enabled.
            var altar = Altar.Tick(style, rebuild);
            if (Plugin.Enabled.Value) Fame.Tick(style, style.AltarGate ? altar : hub, rebuild);
        }

        /// <summary>Убранство зала ServersideQoL. Возвращает поставленный в нём портал в
        /// Чертог славы, если он есть.</summary>
        private static ZDO TickHub(Style style, bool force)
        {
            var near = Near(HubAnchor);
            // Signed pieces are gathered from the whole window at any height.
            var ours = Ours(near);
            var hubTiles = HubTiles(near);
            var bounds = BoundsOf(hubTiles);   // по напольной плитке ServersideQoL
            // raised is false whenever the add-on is off or no hall is found, which makes
            // KeepHubCeiling restore the original ceiling.
            var raised = Plugin.Enabled.Value && bounds != null && HallLayout.Raised(bounds, style);

            // Runs before the enabled check, so turning the add-on off also puts back ceiling
            // tiles it removed earlier.
            if (bounds != null) KeepHubCeiling(bounds, hubTiles, !raised);

            // With no hall or with the add-on off, every signed piece near the anchor is removed
            // and nothing is placed; returning null gives Fame no hub portal.
            if (bounds == null || !Plugin.Enabled.Value)
            {
                if (ours.Count > 0)
                {
                    ours.ForEach(Destroy);
                    Plugin.Log.LogInfo($"Чертог: {(Plugin.Enabled.Value ? "зала порталов нет" : "мод выключен")} — убрано деталей {ours.Count}.");
                }
                // Report(null) while disabled logs nothing but resets the remembered message, so
                // the waiting message is logged again after re-enabling.
                Report(!Plugin.Enabled.Value ? null
                    : style.AltarGate ? "Чертог: зала порталов ServersideQoL нет — убранство не ставится, вход в Чертог славы — врата у алтаря."
                    : "Чертог: зал порталов ServersideQoL не найден, жду.");
                return null;
            }

            var items = Items(bounds, style);
            var sig = Signature(bounds, style);
            // Rebuilds on an admin request, a count mismatch or any piece with another signature.
            // Example: changing Height changes StyleKey, so every existing piece fails the check
            // and the whole set is replaced; pieces are never patched one by one.
            if (force || ours.Count != items.Count || ours.Any(z => z.GetString(SigKey, "") != sig))
            {
                if (force) Plugin.Log.LogInfo("Чертог: пересборка по команде администратора.");
                ours.ForEach(Destroy);
                foreach (var item in items) Place(item, sig);
                // ours.Count here is still the number removed, since ours is refreshed only
                // afterwards.
                Plugin.Log.LogInfo($"Чертог: зал {bounds.TilesX}×{bounds.TilesZ} плит, центр ({bounds.CenterX:0.#}; {bounds.FloorTop:0.##}; {bounds.CenterZ:0.#}), "
                    + $"высота {HallLayout.InnerHeight(bounds, style):0.#} м — убрано деталей {ours.Count}, поставлено {items.Count}.");
                // Cleared so the next status message is logged even if it equals the one before
                // the rebuild.
                _lastReport = null;
                // Rescanned so the returned portal is the newly created object and not one just
                // destroyed.
                ours = Ours(Near(HubAnchor));
            }
            // Null when the layout produced no piece with the hub portal role.
            return ours.FirstOrDefault(z => z.GetString(RoleKey) == FameRoles.HubPortal);
        }

        internal static List<ZDO> Ours(List<ZDO> near)
        {
            // Any object with a non-empty signature counts as the add-on's own, whatever signature
            // it carries; that is how pieces placed under earlier settings are found and removed.
            return near.Where(z => z.GetString(SigKey, "") != "").ToList();
        }

        internal static List<ZDO> HubTiles(List<ZDO> near)
        {
            // The original floor and ceiling use this same prefab, so the list holds both layers;
            // KeepHubCeiling tells them apart by height.
            return SkyObjects(near).Where(z => z.GetPrefab() == HubFloor).ToList();
        }

        internal static IEnumerable<ZDO> SkyObjects(List<ZDO> near)
        {
            return near.Where(z => z.GetPosition().y >= MinHallY);
        }

        internal static HallBounds BoundsOf(List<ZDO> hubTiles)
        {
            return HallBounds.FromFloorTiles(hubTiles.Select(z => new TilePos(z.GetPosition().x, z.GetPosition().y, z.GetPosition().z)));
        }

        internal static string Signature(HallBounds bounds, Style style)
        {
            // Example: the same hall with any one style field changed gives a different string, so
            // every piece fails the comparison in TickHub.
            return bounds.Signature() + "|" + StyleKey(style);
        }

        /// <summary>Потолок зала ServersideQoL (4,5 м над полом): убирается, когда зал поднят,
        /// иначе восстанавливается над каждой плитой пола, где его нет.</summary>
        private static void KeepHubCeiling(HallBounds bounds, List<ZDO> hubTiles, bool keep)
        {
            // Example: FloorTop 3000.25 gives floorY 3000 and ceilingY 3004.5; tiles within 0.3 m
            // of each height count as floor or ceiling.
            var floorY = bounds.FloorTop - HallBounds.FloorHalfThickness;
            var ceilingY = floorY + HallBounds.CeilingAbove;
            var ceiling = hubTiles.Where(z => Mathf.Abs(z.GetPosition().y - ceilingY) < 0.3f).ToList();
            if (!keep)
            {
                if (ceiling.Count > 0)
                {
                    ceiling.ForEach(Destroy);
                    Plugin.Log.LogInfo($"Чертог: потолок зала ServersideQoL убран ({ceiling.Count} плит) — зал выше.");
                }
                return;
            }

            var floor = hubTiles.Where(z => Mathf.Abs(z.GetPosition().y - floorY) < 0.3f).ToList();
            // Cell rounds x and z to whole metres, so a ceiling tile matches the floor tile
            // directly beneath it despite small float differences.
            var present = new HashSet<Vector2Int>(ceiling.Select(z => Cell(z.GetPosition())));
            var absent = floor.Where(z => !present.Contains(Cell(z.GetPosition()))).ToList();
            if (absent.Count == 0) return;

            var prefab = ZNetScene.instance.GetPrefab(HubFloor);
            // floor is non-empty here because absent came from it and has items; restored tiles
            // take the creator of the first floor tile.
            var creator = floor[0].GetLong(ZDOVars.s_creator, 0L);
            foreach (var tile in absent)
            {
                var p = tile.GetPosition();
                // Restored tiles carry no signature, so they count as part of the original hall
                // and the add-on's cleanup never removes them.
                Create(prefab, new Vector3(p.x, ceilingY, p.z), tile.GetRotation()).Set(ZDOVars.s_creator, creator);
            }
            Plugin.Log.LogInfo($"Чертог: потолок зала ServersideQoL восстановлен ({absent.Count} плит).");
        }

        private static Vector2Int Cell(Vector3 p)
        {
            return new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));
        }

        /// <summary>Пишет сообщение в журнал, только если оно изменилось.</summary>
        private static void Report(string text)
        {
            // A null text is never logged but still replaces the remembered one.
            if (text != null && text != _lastReport) Plugin.Log.LogInfo(text);
            _lastReport = text;
        }

        internal static List<ZDO> Near(Vector3 anchor)
        {
            // Found is one buffer reused by every call; the filtered result is copied into a new
            // list, so callers may keep it across later calls.
            Found.Clear();
            // Sector count covering the radius: ceil(200 / 64) = 4.
            var area = Mathf.CeilToInt(SearchRadius / 64f);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(anchor), new SimulationDistance(area, 0, true), Found, null);
            return Found.Where(z => Mathf.Abs(z.GetPosition().x - anchor.x) <= SearchRadius
                && Mathf.Abs(z.GetPosition().z - anchor.z) <= SearchRadius).ToList();
        }

        internal static string StyleKey(Style s)
        {
            // Joined in a fixed order with ';'; reordering or adding fields changes every
            // signature and so rebuilds all pieces once.
            return string.Join(";", new object[]
            {
                s.FloorTiles, s.WallTiles, s.CeilingTiles, s.WallTileFlip, s.Throne, s.Retinue, s.Lights,
                s.FloorTile, s.WallTile, s.ThronePrefab, s.ThroneRotY, s.Wolf, s.Raven, s.Gold, s.Carpet, s.Light,
                s.Height, s.Lanterns, s.Lantern, s.LanternHeight, s.LanternEvery, s.FamePortal, s.Portal, s.AltarGate,
            });
        }

        internal static GameObject Prefab(string name)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            // A prefab without ZNetView cannot be created as a network object, so it is treated
            // like a missing one.
            if (prefab != null && prefab.GetComponent<ZNetView>() != null) return prefab;
            // Missing.Add returns false for a name already recorded, so each missing prefab is
            // warned about once per session; the status command lists the set.
            if (Missing.Add(name)) Plugin.Log.LogWarning("Чертог: префаба " + name + " нет в игре — пропущен.");
            return null;
        }

        internal static void Place(DecorItem item, string sig)
        {
            // The prefab is looked up again here; Items has already removed missing ones, so for
            // its items the lookup finds a prefab.
            var zdo = Create(Prefab(item.Prefab), new Vector3(item.X, item.Y, item.Z), Quaternion.Euler(item.RotX, item.RotY, 0f));
            zdo.Set(SigKey, sig);
            // The role is written only when set; lookups by role call GetString without a default.
            if (item.Role != null) zdo.Set(RoleKey, item.Role);
        }

        /// <summary>Новая деталь: не снимается молотом, не изнашивается и не ломается,
        /// огонь горит без топлива и под крышей.</summary>
        private static ZDO Create(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            var view = prefab.GetComponent<ZNetView>();
            var hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            var zdo = ZDOMan.instance.CreateNewZDO(pos, hash);
            // Network flags are copied from the prefab's ZNetView so the object matches that
            // prefab's settings.
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            // Override groups are written only for components the prefab has; example: a prefab
            // with Piece and Fireplace but no ItemStand gets the Piece and Fireplace keys and no
            // ItemStand keys.
            zdo.Set("HasFields", true);
            if (prefab.GetComponent<Piece>() != null)
            {
                zdo.Set("HasFieldsPiece", true);
                zdo.Set("Piece.m_canBeRemoved", false);
            }
            if (prefab.GetComponent<WearNTear>() != null)
            {
                zdo.Set("HasFieldsWearNTear", true);
                zdo.Set("WearNTear.m_noRoofWear", false);
                zdo.Set("WearNTear.m_noSupportWear", false);
                zdo.Set("WearNTear.m_health", -1f);
            }
            if (prefab.GetComponent<ItemStand>() != null)
            {
                zdo.Set("HasFieldsItemStand", true);
                zdo.Set("ItemStand.m_canBeRemoved", false);
            }
            if (prefab.GetComponent<Fireplace>() != null)
            {
                zdo.Set("HasFieldsFireplace", true);
                zdo.Set("Fireplace.m_infiniteFuel", true);
                zdo.Set("Fireplace.m_disableCoverCheck", true);
            }
            return zdo;
        }

        internal static void Destroy(ZDO zdo)
        {
            // This session takes ownership first, so the object is destroyed as owned by the
            // server.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Stable hash of the original hall's floor prefab, compared with each ZDO's prefab hash.
        /// </summary>
        private static readonly int HubFloor = StringExtensionMethods.GetStableHashCode("Piece_grausten_floor_4x4");
        internal static readonly HashSet<string> Missing = new HashSet<string>();
        private static readonly List<ZDO> Found = new List<ZDO>();
    }
}
