/*
 * Static tables that give each hall-of-fame boss, trial, raid and record category a stable id and
 * a title, with a trophy item name for bosses. Array order is the index used in sign and stand
 * roles. FameLayout places one stand per Bosses entry, one sign per Trials and Raids entry, and
 * RecordPlaces signs per Records entry.
 */
namespace PortalHall.Core
{
    /// <summary>
    /// Immutable triple of id, title and optional trophy. Trophy stays null when the constructor
    /// gets no third argument.
    /// </summary>
    public sealed class Titled
    {
        public Titled(string id, string title, string trophy = null)
        {
            Id = id;
            Title = title;
            Trophy = trophy;
        }

        public string Id { get; }
        public string Title { get; }
        public string Trophy { get; }
    }

    // Боссы, испытания, набеги и рубрики рекордов чертога славы.
    public static class FameCatalog
    {
        /// <summary>
        /// Places per record category. FameLayout makes Records.Length × 3 = 18 record signs,
        /// stacked three per column, and passes their running index to RecordSign.
        /// </summary>
        public const int RecordPlaces = 3;

        /// <summary>
        /// Nine bosses. Index i here matches the roles BossStand(i) and BossSign(i), so reordering
        /// entries changes which stand and sign belong to each boss. The last entry has no trophy,
        /// so its Trophy is null.
        /// </summary>
        public static readonly Titled[] Bosses =
        {
            new Titled("defeated_eikthyr", "Эйктюр", "TrophyEikthyr"),
            new Titled("defeated_gdking", "Древний", "TrophyTheElder"),
            new Titled("defeated_bonemass", "Масса костей", "TrophyBonemass"),
            new Titled("defeated_dragon", "Модер", "TrophyDragonQueen"),
            new Titled("defeated_goblinking", "Яглут", "TrophyGoblinKing"),
            new Titled("defeated_queen", "Королева", "TrophySeekerQueen"),
            new Titled("defeated_fader", "Фадер", "TrophyFader"),
            new Titled("defeated_writhan", "Скручень", "TrophyWrithan"),
            new Titled("defeated_frozenking_p3", "Ледяной король"),
        };

        /// <summary>
        /// Fourteen trials in base and plus pairs. With six signs per column, the west-wall grid
        /// gets three columns.
        /// </summary>
        public static readonly Titled[] Trials =
        {
            new Titled("eikthyr", "Поляна Эйктюра"),
            new Titled("eikthyr_plus", "Поляна Эйктюра+"),
            new Titled("elder", "Святилище Древнего"),
            new Titled("elder_plus", "Святилище Древнего+"),
            new Titled("bonemass", "Логово Массы"),
            new Titled("bonemass_plus", "Логово Массы+"),
            new Titled("moder", "Логово Модер"),
            new Titled("moder_plus", "Логово Модер+"),
            new Titled("yagluth", "Алтарь Яглута"),
            new Titled("yagluth_plus", "Алтарь Яглута+"),
            new Titled("queen", "Логово Королевы"),
            new Titled("queen_plus", "Логово Королевы+"),
            new Titled("fader", "Алтарь Фадера"),
            new Titled("fader_plus", "Алтарь Фадера+"),
        };

        /// <summary>
        /// Twenty-one raids. On the east wall that makes four columns of six, and the last column
        /// holds three.
        /// </summary>
        public static readonly Titled[] Raids =
        {
            new Titled("army_eikthyr", "Свита Эйктюра"),
            new Titled("army_theelder", "Грейдворфы"),
            new Titled("foresttrolls", "Тролли"),
            new Titled("skeletons", "Скелеты"),
            new Titled("ghosts", "Призраки"),
            new Titled("hildirboss1", "Бренна"),
            new Titled("army_bonemass", "Драугры"),
            new Titled("blobs", "Слизни"),
            new Titled("surtlings", "Суртлинги"),
            new Titled("army_moder", "Дракончики"),
            new Titled("wolves", "Волки"),
            new Titled("bats", "Летучие мыши"),
            new Titled("hildirboss2", "Гейрафа"),
            new Titled("army_goblin", "Фулинги"),
            new Titled("hildirboss3", "Зил и Тангр"),
            new Titled("army_gjall", "Гьяллы"),
            new Titled("army_seekers", "Искатели"),
            new Titled("army_charred", "Обугленные"),
            new Titled("army_charredspawners", "Камни обугленных"),
            new Titled("army_jotuns", "Ётуны"),
            new Titled("army_elakingar", "Элакинги"),
        };

        /// <summary>
        /// Six record categories, one sign column each on the north wall. A column's x grows with
        /// its index.
        /// </summary>
        public static readonly Titled[] Records =
        {
            new Titled("trial", "Испытания"),
            new Titled("raid", "Набеги"),
            new Titled("boss", "Боссы"),
            new Titled("rewards", "Награды"),
            new Titled("hunt", "Охота"),
            new Titled("treasure", "Клады"),
        };
    }
}
