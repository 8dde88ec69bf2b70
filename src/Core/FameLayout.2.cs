/*
 * Builds the fixed blueprint of the hall of fame as a flat list of DecorItem placements, each
 * offset from the anchor passed to Build. Build lays a grausten sub-floor, a 2 m tile floor with
 * an upturned ceiling and two rows of inward-facing wall tiles. Then come the portal, order
 * chests, boss stands and all signs, and last the lanterns and lights. Sign turns a position along
 * one wall into a placement just in front of it, and Grid centres a header and six-row sign
 * columns on a side wall. Pieces looked up later get a FameRoles role; the rest pass null.
 */
using System;
using System.Collections.Generic;

namespace PortalHall.Core
{
    // Чертог славы: зал 24×24 м с порталом, сундуками заказов и табличками
    // на южной стене, стойками трофеев боссов и рекордами на северной,
    // испытаниями на западной и набегами на восточной.
    public static class FameLayout
    {
        /// <summary>
        /// Half the hall's side: the wall tiles stand at ±12 m from the anchor.
        /// </summary>
        public const float Half = 12f, Height = 8f;
        public const float SignWidth = 1.2f;
        public const float SignRow = 0.7f;
        /// <summary>
        /// Plane of the wall lanterns, 0.2 m inside the wall tiles.
        /// </summary>
        public const float WallFace = 11.8f;
        public static readonly float OffsetZ = 300f;

        private enum Wall
        {
            South,
            North,
            West,
            East,
        }

        // Координаты деталей — относительно (ax, ay, az).
        public static List<DecorItem> Build(float ax, float ay, float az, Style s)
        {
            var items = new List<DecorItem>();
            // Every placement goes through this lambda, so the anchor offset is added in one place
            // only.
            Action<string, float, float, float, float, float, string> add =
                (prefab, x, y, z, rotY, rotX, role) => items.Add(new DecorItem(prefab,
                    ax + x, ay + y, az + z, rotY, rotX, role));

            // Six by six 4 m grausten plates centred on -10…10 cover the 24 m square, 0.25 m below
            // tile level.
            for (float gx = -10; gx < Half; gx += 4)
                for (float gz = -10; gz < Half; gz += 4)
                    add("Piece_grausten_floor_4x4", gx, -0.25f, gz, 0, 0, null);

            float floor = 0.2f;
            // Twelve 2 m tiles per axis at -11…11. Each cell gets a floor tile at 0 and a ceiling
            // tile at 8, flipped upside down by the 180° X rotation.
            for (float gx = -11; gx < Half; gx += 2)
                for (float gz = -11; gz < Half; gz += 2)
                {
                    add(s.FloorTile, gx, 0, gz, 0, 0, null);
                    add(s.FloorTile, gx, 8, gz, 0, 180, null);
                }

            // Two rows of 4 m tall wall tiles, at y 0 and 4, on each wall. They are rotated
            // 0/180/90/270 so each faces into the hall.
            for (int row = 0; row < 2; row++)
            {
                float y = row * 4f;
                for (float a = -11; a < Half; a += 2)
                {
                    add(s.WallTile, a, y, -12, 0, 0, null);
                    add(s.WallTile, a, y, Half, 180, 0, null);
                    add(s.WallTile, -12, y, a, 90, 0, null);
                    add(s.WallTile, Half, y, a, 270, 0, null);
                }
            }

            // Южная стена: портал, сундуки заказов, клад.
            add(s.Portal, 0, floor, -10.5f, 0, 0, FameRoles.FamePortal);
            Sign(add, 0, floor + 3.9f, Wall.South, FameRoles.Header("gate"));
            Sign(add, -7.5f, floor + 2.9f, Wall.South, FameRoles.Header("orders"));
            // Three order chests at x = -10, -7.5 and -5 against the south wall, each with its
            // sign 1.9 m above floor level.
            for (int i = 0; i < 3; i++)
            {
                float x = -10f + 2.5f * i;
                add("piece_chest_blackmetal", x, floor, -11.1f, 0, 0, FameRoles.OrderChest(i));
                Sign(add, x, floor + 1.9f, Wall.South, FameRoles.OrderSign(i));
            }
            Sign(add, 7.5f, floor + 2.9f, Wall.South, FameRoles.Header("treasure"));
            Sign(add, 7.5f, floor + 2.2f, Wall.South, FameRoles.TreasureSign);

            // Северная стена: стойки трофеев боссов и рекорды.
            int bosses = FameCatalog.Bosses.Length;
            for (int i = 0; i < bosses; i++)
            {
                // Stands are centred on x = 0 at 2.2 m spacing. With 9 bosses, i = 0 gives -8.8
                // and i = 8 gives 8.8.
                float x = (i - (bosses - 1) / 2f) * 2.2f;
                add("blackmarble_base_1", x, floor + 1f, 11f, 0, 0, null);
                add("itemstandh", x, floor + 2f, 11f, 0, 0, FameRoles.BossStand(i));
                // The boss sign stands in front of its stand at z 9.93, turned 180° to face south
                // into the hall.
                add("sign", x, floor + 1f, 9.93f, 180, 0, FameRoles.BossSign(i));
            }
            Sign(add, 0, floor + 6.8f, Wall.North, FameRoles.Header("records"));
            int records = FameCatalog.Records.Length * FameCatalog.RecordPlaces;
            for (int i = 0; i < records; i++)
            {
                int column = i / FameCatalog.RecordPlaces;
                int place = i % FameCatalog.RecordPlaces;
                float x = (column - (FameCatalog.Records.Length - 1) / 2f) * 3.4f;
                // Column = i / 3 and place = i % 3, with place 0 highest. With floor 0.2, places
                // 0, 1 and 2 land at y 6.2, 5.5 and 4.8, and the columns run from x -8.5 to 8.5 in
                // 3.4 m steps.
                Sign(add, x, floor + 4.6f + (FameCatalog.RecordPlaces - 1 - place) * SignRow,
                    Wall.North, FameRoles.RecordSign(i));
            }

            Grid(add, Wall.West, FameRoles.Header("trials"), FameCatalog.Trials.Length,
                FameRoles.TrialSign, floor);
            Grid(add, Wall.East, FameRoles.Header("raids"), FameCatalog.Raids.Length,
                FameRoles.RaidSign, floor);

            // Four lanterns per wall at -9, -3, 3 and 9, sixteen in all. They hang at
            // LanternHeight above the anchor, not above floor.
            for (float a = -9; a <= 9; a += 6)
            {
                add(s.Lantern, a, s.LanternHeight, -WallFace, 90, 0, null);
                add(s.Lantern, a, s.LanternHeight, WallFace, 270, 0, null);
                add(s.Lantern, -WallFace, s.LanternHeight, a, 180, 0, null);
                add(s.Lantern, WallFace, s.LanternHeight, a, 0, 0, null);
            }
            // One light near each corner, at (±10.5, ±8.5).
            foreach (float x in new[] { -10.5f, 10.5f })
                foreach (float z in new[] { -8.5f, 8.5f })
                    add(s.Light, x, floor, z, 0, 0, null);

            return items;
        }

        /// <summary>
        /// Places a sign 0.27 m in front of the wall tiles. Along is x on the south and north walls
        /// and z on the west and east walls. The Y rotation turns the sign to face the centre. Any
        /// wall other than South, North or West falls to the East case.
        /// </summary>
        private static void Sign(Action<string, float, float, float, float, float, string> add,
            float along, float y, Wall wall, string role)
        {
            switch (wall)
            {
                case Wall.South:
                    add("sign", along, y, -11.7300005f, 0, 0, role);
                    return;
                case Wall.North:
                    add("sign", along, y, 11.7300005f, 180, 0, role);
                    return;
                case Wall.West:
                    add("sign", -11.7300005f, y, along, 90, 0, role);
                    return;
                default:
                    add("sign", 11.7300005f, y, along, 270, 0, role);
                    return;
            }
        }

        // Заголовок и таблички столбцами по 6 строк, по центру стены.
        private static void Grid(Action<string, float, float, float, float, float, string> add,
            Wall wall, string header, int count, Func<int, string> role, float floor)
        {
            const int rows = 6;
            Sign(add, 0, floor + 5.2f, wall, header);
            // Columns = ceil(count / 6), centred at a 2.4 m pitch: 14 trials give x -2.4, 0 and
            // 2.4; 21 raids give -3.6, -1.2, 1.2 and 3.6. Row 0 is the top at floor + 4.4, and
            // each next row is 0.7 m lower, so row 5 sits at floor + 0.9.
            int columns = (count + rows - 1) / rows;
            for (int i = 0; i < count; i++)
            {
                int column = i / rows;
                int row = i % rows;
                float along = (column - (columns - 1) / 2f) * SignWidth * 2f;
                Sign(add, along, floor + 4.4f - row * SignRow, wall, role(i));
            }
        }
    }
}
