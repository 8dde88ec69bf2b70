/*
 * Produces the full piece list for the hall of fame as a 24 × 24 m room around an anchor point. It
 * lays floor slabs, floor and ceiling tiles and two rows of wall tiles, then the portal, chests
 * and signs, and finally the lights. Every position goes through the local add, which shifts it by
 * the anchor. The Sign and Grid helpers receive that same closure, so wall-mounted signs share the
 * offset. Items that other code must find again carry a role string from FameRoles, and catalogue
 * index i maps to pedestal, stand and sign i and to the texts FameBoard builds for those roles.
 */
using System;
using System.Collections.Generic;

namespace PortalHall.Core
{
    // Геометрия Чертога славы: зал 24×24 м высотой 8 м. Север — боссы и рекорды,
    // запад — испытания, банк и слава, восток — набеги, юг — портал, заказы и клад.
    public static class FameLayout
    {
        public static readonly float OffsetZ = 300f;

        public const float Half = 12f;    // полуразмер по осям
        public const float Height = 8f;   // высота помещения
        public const float SignWidth = 1.2f;   // шаг табличек между столбиками
        public const float SignRow = 0.7f;     // шаг табличек по строкам
        public const float WallFace = Half - 0.2f;   // лицо внутренней стены

        public const float FloorTop = 4000f + 0.25f;

        // Раскладка относительно опоры (ax, ay, az).
        public static List<DecorItem> Build(float ax, float ay, float az, Style s)
        {
            var items = new List<DecorItem>();
            // The local function is converted to the delegate type that Sign and Grid take. The
            // role stays null for plain decoration.
            void add(string prefab, float x, float y, float z, float rotY, float rotX = 0f, string role = null)
            {
                items.Add(new DecorItem(prefab, ax + x, ay + y, az + z, rotY, rotX, role));
            }

            // Пол из плит грауштена, поверх — плитки пола и потолка
            for (float x = -10f; x < Half; x += 4f)
                for (float z = -10f; z < Half; z += 4f)
                    add("Piece_grausten_floor_4x4", x, -0.25f, z, 0f);
            // This is the same 0.2 m that a floor tile adds, so chests, portal and lights stand on
            // top of the tiles instead of sinking into them.
            float floorY = 0.2f;     // уровень над плитками пола
            // Centres from -11 to 11 in 2 m steps give 12 × 12 tiles edge to edge over the 24 m
            // room. The ceiling copy sits at Height and is flipped by a 180° X rotation so its
            // face points down.
            for (float x = -11f; x < Half; x += 2f)
                for (float z = -11f; z < Half; z += 2f)
                {
                    add(s.FloorTile, x, 0f, z, 0f);
                    add(s.FloorTile, x, Height, z, 0f, 180f);
                }

            // Стены — 2×4 вплотную по низу и по верху
            for (int row = 0; row < 2; row++)
            {
                // Two 4 m rows at y 0 and y 4 make up the 8 m height. The Y rotations 0, 180, 90
                // and 270 turn each wall's tiles toward the room.
                float y = row * 4f;
                for (float d = -11f; d < Half; d += 2f)
                {
                    add(s.WallTile, d, y, -12f, 0f);
                    add(s.WallTile, d, y, Half, 180f);
                    add(s.WallTile, -12f, y, d, 90f);
                    add(s.WallTile, Half, y, d, 270f);
                }
            }

            // Портал у южной стены
            add(s.Portal, 0f, floorY, -10.5f, 0f, 0f, FameRoles.FamePortal);

            // Южная стена — заголовок, заказы, клад и скупка
            Sign(add, 0f, floorY + 3.9f, Wall.South, FameRoles.Header("gate"));
            Sign(add, -7.5f, floorY + 2.9f, Wall.South, FameRoles.Header("orders"));
            for (int tier = 0; tier < 3; tier++)
            {
                // The three tiers land at x = -10, -7.5 and -5, under the orders header at -7.5.
                float cx = -10f + 2.5f * tier;
                // Сундук заказа и табличка над ним
                add("piece_chest_blackmetal", cx, floorY, -11.1f, 0f, 0f, FameRoles.OrderChest(tier));
                Sign(add, cx, floorY + 1.9f, Wall.South, FameRoles.OrderSign(tier));
            }

            Sign(add, 7.5f, floorY + 2.9f, Wall.South, FameRoles.Header("treasure"));
            Sign(add, 7.5f, floorY + 2.2f, Wall.South, FameRoles.TreasureSign);
            // The buyer chests at x 5 and x 10 flank the treasure signs at 7.5.
            add("piece_chest_blackmetal", 5f, floorY, -11.1f, 0f, 0f, FameRoles.BuyerSellChest);
            Sign(add, 5f, floorY + 1.9f, Wall.South, FameRoles.BuyerSellSign);
            add("piece_chest_blackmetal", 10f, floorY, -11.1f, 0f, 0f, FameRoles.BuyerSalvageChest);
            Sign(add, 10f, floorY + 1.9f, Wall.South, FameRoles.BuyerSalvageSign);

            // Запад — банк: сундук у стены и табличка над ним
            add("piece_chest_blackmetal", -11.1f, floorY, 5.5f, 90f, 0f, FameRoles.BankChest);
            // On the west wall the first argument is z, so this sign hangs at z = 5.5, directly
            // above the bank chest placed at x = -11.1, z = 5.5.
            Sign(add, 5.5f, floorY + 1.9f, Wall.West, FameRoles.BankSign);

            // Север — пьедесталы боссов
            int bossCount = FameCatalog.Bosses.Length;
            for (int i = 0; i < bossCount; i++)
            {
                // Centres the row on x = 0. With nine bosses, i = 0 gives (0 - 4) × 2.2 = -8.8 and
                // i = 8 gives 8.8.
                float along = (i - (bossCount - 1) / 2f) * 2.2f;
                add("blackmarble_base_1", along, floorY + 1f, Half - 1f, 0f);         // пьедестал
                add("itemstandh", along, floorY + 2f, Half - 1f, 0f, 0f,       // стойка под трофей
                    FameRoles.BossStand(i));
                // A free-standing sign at z = 9.93, in front of the pedestal at z = 11, turned
                // 180° to face into the room.
                add("sign", along, floorY + 1f, 9.93f, 180f, 0f,     // табличка перед пьедесталом
                    FameRoles.BossSign(i));
            }

            // Рекорды — столбики по категориям, в каждом места сверху вниз
            Sign(add, 0f, floorY + 6.8f, Wall.North, FameRoles.Header("records"));
            int recordCount = FameCatalog.Records.Length * FameCatalog.RecordPlaces;
            for (int i = 0; i < recordCount; i++)
            {
                // Index i runs column by column: with three places, i = 7 is column 2, row 1.
                // FameBoard writes category ci, place p to RecordSign(ci × 3 + p), so the two
                // orders must agree.
                int col = i / FameCatalog.RecordPlaces;
                int row = i % FameCatalog.RecordPlaces;
                float along = (col - (FameCatalog.Records.Length - 1) / 2f) * 3.4f;
                // Row 0, the first place, hangs highest at 0.2 + 4.6 + 2 × 0.7 = 6.2 m. The third
                // place is at 4.8 m, and all sit under the header at 7.0 m.
                Sign(add, along, floorY + 4.6f + (FameCatalog.RecordPlaces - 1 - row) * SignRow, Wall.North,
                    FameRoles.RecordSign(i));
            }

            // Испытания — к западной стене, набеги — к восточной; число столбиков — по длине списка
            Grid(add, Wall.West, FameRoles.Header("trials"), FameCatalog.Trials.Length,
                FameRoles.TrialSign, floorY);
            Grid(add, Wall.East, FameRoles.Header("raids"), FameCatalog.Raids.Length,
                FameRoles.RaidSign, floorY);
            // Слава — первые пятеро
            Sign(add, -8f, floorY + 5.2f, Wall.West, FameRoles.Header("renown"));
            // Renown signs step down from 4.6 m to 1.8 m at z = -8 on the west wall. That keeps
            // them clear of the trial columns, which are centred on z = 0 and reach ±2.4 with
            // three columns.
            for (int i = 0; i < 5; i++)
                Sign(add, -8f, floorY + 4.4f - i * SignRow, Wall.West, FameRoles.RenownSign(i));

            // Фонари на всех четырёх стенах
            for (float i = -9f; i <= 9f; i += 6f)
            {
                // Positions -9, -3, 3 and 9 give four lanterns per wall. LanternHeight is measured
                // from the anchor, not from floorY.
                add(s.Lantern, i, s.LanternHeight, -WallFace, 90f);
                add(s.Lantern, i, s.LanternHeight, WallFace, 270f);
                add(s.Lantern, -WallFace, s.LanternHeight, i, 180f);
                add(s.Lantern, WallFace, s.LanternHeight, i, 0f);
            }
            foreach (float x in new[] { -10.5f, 10.5f })     // напольные светильники
                foreach (float z in new[] { -8.5f, 8.5f })   // у западной и восточной стен
                    add(s.Light, x, floorY, z, 0f);

            return items;
        }

        // Стена, на которой висит табличка
        private enum Wall { South, North, West, East }

        // Табличка на лице стены, повёрнутая внутрь зала
        private static void Sign(Action<string, float, float, float, float, float, string> add,
            float along, float y, Wall wall, string role)
        {
            switch (wall)
            {
                // Signs sit 0.07 m in front of the wall face and take the same rotation as that
                // wall's tiles.
                case Wall.South: add("sign", along, y, -WallFace + 0.07f, 0f, 0f, role); break;
                case Wall.North: add("sign", along, y, WallFace - 0.07f, 180f, 0f, role); break;
                case Wall.West:  add("sign", -WallFace + 0.07f, y, along, 90f, 0f, role); break;
                default:         add("sign", WallFace - 0.07f, y, along, 270f, 0f, role); break;
            }
        }

        // Заголовок и таблички столбиками по шесть, столбики по центру стены
        private static void Grid(Action<string, float, float, float, float, float, string> add,
            Wall wall, string header, int count, Func<int, string> role, float g)
        {
            Sign(add, 0f, g + 5.2f, wall, header);
            // Ceiling division by six: 14 entries give 3 columns and 21 give 4.
            int cols = (count + 6 - 1) / 6;
            for (int i = 0; i < count; i++)
            {
                int col = i / 6;
                int row = i % 6;
                // Columns are 2.4 m apart and centred on the wall. With four columns, col 0 sits
                // at -3.6 and col 3 at 3.6.
                float along = (col - (cols - 1) / 2f) * (SignWidth * 2f);
                // Rows go downward from g + 4.4, so the sixth row sits 3.5 m lower, at g + 0.9.
                Sign(add, along, g + 4.4f - row * SignRow, wall, role(i));
            }
        }
    }
}
