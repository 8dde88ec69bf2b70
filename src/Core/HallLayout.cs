/*
 * Builds the decoration for the portal hub from the scanned HallBounds and a Style. It places
 * floor and ceiling tiles on a 2 m grid, wall tiles in 4 m layers, lanterns, the throne group and
 * an optional portal to the hall of fame. Style holds every switch and prefab name, and its Height
 * may exceed the native ceiling; in that case the ceiling moves up and extra wall layers are
 * added. HallReport collects counts and flags set elsewhere into a readable status text. All
 * positions are absolute world coordinates taken from the bounds.
 */
using System;
using System.Collections.Generic;

namespace PortalHall.Core
{
    // Предмет убранства: префаб, позиция, поворот и роль
    public sealed class DecorItem
    {
        /// <summary>
        /// Role defaults to null for plain decoration. The Y and X angles are in degrees.
        /// </summary>
        public DecorItem(string prefab, float x, float y, float z, float rotY, float rotX = 0f,
            string role = null)
        {
            Prefab = prefab; X = x; Y = y; Z = z; RotY = rotY; RotX = rotX; Role = role;
        }

        // Роль предмета для табличек, стоек и сундуков; null — простое убранство.
        public string Role { get; }
        public string Prefab { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float RotY { get; }
        public float RotX { get; }
    }

    public sealed class Style
    {
        public bool FloorTiles = true;
        public bool WallTiles = true;
        public bool CeilingTiles = true;
        public bool Throne = true;
        public bool Retinue = true;
        public bool Lights = true;
        public string FloorTile = "blackmarble_tile_floor_2x2";   // пол и потолок — плитки 2×2
        public string WallTile = "blackmarble_tile_wall_2x4";    // стены — плитки 2×4
        public bool WallTileFlip = false;         // развернуть плитки стен на 180°
        public string ThronePrefab = "piece_blackmarble_throne";
        public float ThroneRotY = 180f;
        public string Wolf = "darkwood_wolf";
        public string Raven = "darkwood_raven";
        public string Gold = "bar_gold_stack";
        public string Carpet = "jute_carpet";
        public string Light = "piece_groundtorch_mist";

        /// <summary>
        /// When this is larger than the scanned height, the ceiling tiles move up to it and are
        /// always placed.
        /// </summary>
        public float Height = 8f;                          // высота зала

        public bool Lanterns = true;
        public string Lantern = "piece_dvergr_lantern";
        public float LanternHeight = 6f;                  // высота фонарей над полом
        /// <summary>
        /// Counted in 4 m floor slabs. Values below 1 are treated as 1.
        /// </summary>
        public int LanternEvery = 2;                      // фонарь через столько плит

        public bool FamePortal = true;                    // портал в Чертог славы в зале порталов
        public string Portal = "portal_wood";
        public bool AltarGate = true;                     // вход в Чертог — у стартового алтаря
        /// <summary>
        /// With AltarGate on, the hub gets no fame portal.
        /// </summary>
        public float AltarGateDistance = 20f;             // отступ входа от алтаря
    }

    public static class HallLayout
    {
        // Сетка плиток 2 м
        public const float TileStep = 2f;
        public const float TileThickness = 0.2f;           // толщина плитки
        public const float WallTileHeight = 4f;            // высота плитки стены
        public const float PortalMargin = 3.5f;            // отступ трона и портала от стен

        public static List<DecorItem> Build(HallBounds b, Style s)
        {
            var items = new List<DecorItem>();
            // Items placed on the floor rise by the tile thickness when floor tiles are laid, so
            // they stand on the tiles.
            float floorY = b.FloorTop + (s.FloorTiles ? TileThickness : 0f);

            // Полы и потолок — сеткой 2 м от кромки до кромки.
            float innerY = InnerHeight(b, s);
            // Зал выше родного потолка — потолок кладём всегда
            bool raised = Raised(b, s);
            // Example: a native height of 4 m and the default 8 m make innerY 8 and raised true,
            // so the ceiling is tiled even with CeilingTiles off.
            bool ceilingTiles = s.CeilingTiles || raised;
            if (s.FloorTiles || ceilingTiles)
            {
                foreach (float x in Steps(b.MinX, b.MaxX))
                    foreach (float z in Steps(b.MinZ, b.MaxZ))
                    {
                        if (s.FloorTiles)
                            items.Add(new DecorItem(s.FloorTile, x, b.FloorTop, z, 0f));
                        if (ceilingTiles)
                            items.Add(new DecorItem(s.FloorTile, x, b.FloorTop + innerY, z, 0f, 180f));
                    }
            }

            // Стены — слоями снизу до высоты зала
            int rows = (int)Math.Ceiling(innerY / WallTileHeight - 0.01f);
            // rows = ceil(8 / 4 - 0.01) = 2; the 0.01 absorbs float error just above a whole
            // number. With WallTiles off, the layers that the native walls already cover are
            // skipped (the first, in a 4 m hall), so only layers above the native height are placed.
            for (int row = s.WallTiles ? 0 : (int)(b.Height / WallTileHeight + 0.01f); row < rows; row++)
                AddWalls(items, b, s, b.FloorTop + row * WallTileHeight);

            // Фонари — если над ними остаётся место
            if (s.Lanterns && innerY >= s.LanternHeight + 1f) AddLanterns(items, b, s);

            // The group runs when any of its parts is on, and each part checks its own switch
            // inside.
            if (s.Throne || s.Retinue || s.Lights)
                AddThroneGroup(items, b, s, floorY);

            // Портал в Чертог славы напротив трона, если вход не у алтаря и зал достаточно длинный
            float portalZ = 6.5f;
            // The portal needs half the depth minus the 3.5 m margin to reach 6.5 m. That means a
            // hall at least 20 m deep, which is five slabs.
            if (s.FamePortal && !s.AltarGate && (b.MaxZ - b.MinZ) / 2f - PortalMargin >= portalZ)
                items.Add(new DecorItem(s.Portal, b.CenterX, floorY, b.CenterZ + portalZ,
                    180f, 0f, FameRoles.HubPortal));

            return items;
        }

        public static float InnerHeight(HallBounds b, Style s)
            => Math.Max(s.Height, b.Height);

        // Заданная высота выше родного потолка
        public static bool Raised(HallBounds b, Style s)
            => s.Height > b.Height + 0.01f;

        // Центры плиток 2 м от кромки до кромки
        internal static IEnumerable<float> Steps(float min, float max)
        {
            // Rounds the span to whole 2 m tiles: min -6 and max 6 give n = 6 and centres -5, -3,
            // …, 5.
            int n = (int)Math.Round((max - min) / TileStep);
            for (int i = 0; i < n; i++) yield return min + TileStep / 2f + i * TileStep;
        }

        private static void AddWalls(List<DecorItem> items, HallBounds b, Style s, float y)
        {
            // d works out to 0.02 m.
            float d = HallBounds.WallHalfThickness - 0.18f;   // небольшой отступ внутрь от кромки
            float o = s.WallTileFlip ? 180f : 0f;
            foreach (float x in Steps(b.MinX, b.MaxX))
            {
                // Flipping turns each tile 180° and shifts it one tile thickness further into the
                // room.
                items.Add(new DecorItem(s.WallTile, x,        y, b.MinZ + d + (s.WallTileFlip ? TileThickness : 0f), 0f + o));
                items.Add(new DecorItem(s.WallTile, x, y, b.MaxZ - d - (s.WallTileFlip ? TileThickness : 0f), 180f + o));
            }
            foreach (float z in Steps(b.MinZ, b.MaxZ))
            {
                items.Add(new DecorItem(s.WallTile, b.MinX + d + (s.WallTileFlip ? TileThickness : 0f), y, z, 90f + o));
                items.Add(new DecorItem(s.WallTile, b.MaxX - d - (s.WallTileFlip ? TileThickness : 0f), y, z, 270f + o));
            }
        }

        private static void AddLanterns(List<DecorItem> items, HallBounds b, Style s)
        {
            // Фонари на всех четырёх стенах, по центрам плит пола, через LanternEvery
            float perp = 0.22f;
            float y = b.FloorTop + s.LanternHeight;
            // An every of 0 or less would never advance the loops below, so it is clamped to 1.
            int every = Math.Max(1, s.LanternEvery);
            for (int i = 0; i < b.TilesX; i += every)
            {
                // Uses slab centres, MinX + 2 + i × 4, where 4 m is the slab size HallBounds.Tile.
                // With five slabs and every = 2, i takes 0, 2 and 4.
                float x = b.MinX + HallBounds.Tile / 2f + i * HallBounds.Tile;   // центры плит пола по 4 м
                // Lanterns sit perp (0.22 m) inside the bounds edge, measured from the bounds and
                // not from the wall tile face.
                items.Add(new DecorItem(s.Lantern, x, y, b.MinZ + perp, 90f));
                items.Add(new DecorItem(s.Lantern, x, y, b.MaxZ - perp, 270f));
            }
            for (int i = 0; i < b.TilesZ; i += every)
            {
                float z = b.MinZ + HallBounds.Tile / 2f + i * HallBounds.Tile;
                items.Add(new DecorItem(s.Lantern, b.MinX + perp, y, z, 180f));
                items.Add(new DecorItem(s.Lantern, b.MaxX - perp, y, z, 0f));
            }
        }

        private static void AddThroneGroup(List<DecorItem> items, HallBounds b, Style s, float y)
        {
            float cx = b.CenterX, cz = b.CenterZ;
            // The limits are half the hall size minus 3.5 m. The local add drops any piece beyond
            // them rather than moving it.
            float halfX = (b.MaxX - b.MinX) / 2f - PortalMargin;   // предметы дальше от центра
            float halfZ = (b.MaxZ - b.MinZ) / 2f - PortalMargin;   // не ставим

            void add(string prefab, float dx, float dz, float rot)
            {
                // Example: a 12 m wide hall gives halfX 2.5, so wolves at ±2.2 stay while gold at
                // ±3.4 and lights at ±4.5 are skipped.
                if (Math.Abs(dx) > halfX || Math.Abs(dz) > halfZ) return;
                items.Add(new DecorItem(prefab, cx + dx, y, cz + dz, rot));
            }

            // Трон и ковровая дорожка перед ним
            if (s.Throne)
            {
                add(s.ThronePrefab, 0f, 1.5f, s.ThroneRotY);
                // Carpet pieces at dz -0.5, -3.5 and -6.5 run from the throne toward smaller z.
                for (int i = 0; i < 3; i++) add(s.Carpet, 0f, -0.5f - 3f * i, 0f);
            }

            // Свита по бокам трона
            if (s.Retinue)
            {
                add(s.Wolf, -2.2f, 2.5f, 180f); add(s.Wolf, 2.2f, 2.5f, 180f);
                add(s.Raven, -1.4f, 3.6f, 180f); add(s.Raven, 1.4f, 3.6f, 180f);
                add(s.Gold, -3.4f, 2.8f, 0f); add(s.Gold, 3.4f, 2.8f, 0f);
            }

            // Четыре светильника вокруг трона
            if (s.Lights)
            {
                add(s.Light, -4.5f, 3f, 0f); add(s.Light, 4.5f, 3f, 0f);
                add(s.Light, -4.5f, -4f, 0f); add(s.Light, 4.5f, -4f, 0f);
            }
        }
    }

    // Отчёт о состоянии залов
    public sealed class HallReport
    {
        public bool Enabled;
        public bool HubFound;
        public int HubSkyObjects;
        public int TilesX, TilesZ;
        public int HubOurs;
        public int HubExpected;
        public bool HubSignatureOk;
        public bool FameEnabled;
        public int FameOurs;
        public int FameExpected;
        public bool FameSignatureOk;
        public bool GatesLinked;
        public bool AltarGate;
        public bool AltarFound;
        public string AltarPlace = "";
        public int AltarOurs;
        public int AltarExpected;
        public int ChronicleEntries;
        public bool RebuildPending;
        public List<string> MissingPrefabs = new List<string>();

        public string Text()
        {
            // The prefix goes only on the first line, so a disabled state is shown once.
            string off = Enabled ? "" : "выключен в настройках (Enabled = false): убранство убирается; ";
            var lines = new List<string>();
            lines.Add(HubFound
                ? $"{off}зал порталов {TilesX}×{TilesZ} плит; наших деталей {HubOurs} из {HubExpected}, подпись {Sig(HubSignatureOk)}"
                : $"{off}зал порталов ServersideQoL не найден" +
                  (HubSkyObjects > 0 ? $" (на его месте в небе объектов: {HubSkyObjects})" : ""));
            lines.Add(!FameEnabled ? "Чертог славы выключен (HallOfFame = false)"
                : FameOurs == 0 ? "Чертог славы не построен"
                : $"Чертог славы: деталей {FameOurs} из {FameExpected}, подпись {Sig(FameSignatureOk)}, порталы {(GatesLinked ? "связаны" : "не связаны")}");
            // The altar line appears only when the fame hall is enabled. Otherwise the text
            // reports the hub portal as the entrance, since AltarGate is off.
            if (FameEnabled && AltarGate) lines.Add(!AltarFound
                ? "врата у алтаря: стартовый алтарь не найден"
                : $"врата у алтаря {AltarPlace}: деталей {AltarOurs} из {AltarExpected}");
            else if (FameEnabled) lines.Add("вход в Чертог славы — портал за троном зала порталов (AltarGate = false)");
            lines.Add($"записей в летописи {ChronicleEntries}" + (RebuildPending ? "; пересборка запрошена" : ""));
            // Missing prefab names are listed comma-separated.
            lines.Add(MissingPrefabs.Count == 0 ? "все префабы есть в игре"
                : "нет в игре: " + string.Join(", ", MissingPrefabs));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Each signature flag reads as either matching or outdated.
        /// </summary>
        private static string Sig(bool ok) => ok ? "совпадает" : "устарела";
    }
}
