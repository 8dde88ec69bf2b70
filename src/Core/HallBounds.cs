/*
 * Derives the inner box of an existing hall from the centres of its 4 × 4 floor slabs and rejects
 * any floor that is not a full rectangle. It also gives a short signature for telling one scan
 * from another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PortalHall.Core
{
    // Позиция тайла (центр) — чистая структура вне UnityEngine
    public struct TilePos
    {
        public float X, Y, Z;
        public TilePos(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    // Внутренний объём зала по плитам пола 4×4: края плит, верх пола и низ потолка.
    public sealed class HallBounds
    {
        public const float Tile = 4f;
        public const float FloorHalfThickness = 0.25f;      // половина толщины плиты пола
        public const float CeilingAbove = 4.5f;             // потолок над центром плиты пола
        public const float WallHalfThickness = 0.2f;        // половина толщины стены

        public float MinX, MaxX, MinZ, MaxZ;                // внутренние границы
        public float FloorTop;                              // верх пола
        public float CeilingBottom;
        public int TilesX, TilesZ;

        public float CenterX => (MinX + MaxX) / 2f;
        public float CenterZ => (MinZ + MaxZ) / 2f;
        public float Height => CeilingBottom - FloorTop;

        // Пол — все тайлы на одном самом низком уровне. По нему выводим прямоугольник.
        public static HallBounds FromFloorTiles(IEnumerable<TilePos> tiles)
        {
            var all = tiles.ToList();
            // Returns null when there are no tiles, so callers must handle a missing hall.
            if (all.Count == 0) return null;

            float floorY = all.Min(t => t.Y);
            // Only slabs within 0.5 m of the lowest one count as floor, so higher pieces of the
            // same prefab are ignored.
            var floor = all.Where(t => Math.Abs(t.Y - floorY) < 0.5f).ToList();

            float minX = floor.Min(t => t.X), maxX = floor.Max(t => t.X);
            float minZ = floor.Min(t => t.Z), maxZ = floor.Max(t => t.Z);

            // Counts slabs per axis from the spread of centres: x from 0 to 8 gives round(8 / 4) +
            // 1 = 3.
            int nx = (int)Math.Round((maxX - minX) / Tile) + 1;
            int nz = (int)Math.Round((maxZ - minZ) / Tile) + 1;
            // A gap or a duplicate makes the count differ from nx × nz, for example 5 slabs for a
            // 3 × 2 grid, and the hall is rejected.
            if (nx < 1 || nz < 1 || floor.Count != nx * nz) return null; // пол не прямоугольник

            // The edges extend half a slab past the outer centres, so centres 0 to 8 give MinX -2
            // and MaxX 10. Floor top and ceiling bottom sit 0.25 m and 4.25 m above the slab
            // centre, a 4 m height.
            return new HallBounds
            {
                // границы — внешние края крайних плит
                MinX = minX - Tile / 2f, MaxX = maxX + Tile / 2f,
                MinZ = minZ - Tile / 2f, MaxZ = maxZ + Tile / 2f,
                FloorTop = floorY + FloorHalfThickness,
                CeilingBottom = floorY + CeilingAbove - FloorHalfThickness,
                TilesX = nx,
                TilesZ = nz
            };
        }

        // Сравнение между проходами сканирования
        public string Signature()
            => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:F1},{1:F1},{2:F1},{3:F1},{4:F1}", MinX, MaxX, MinZ, MaxZ, FloorTop);
    }
}
