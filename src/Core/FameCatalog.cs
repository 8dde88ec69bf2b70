/*
 * Fixed catalogues of bosses, trials, raids and record categories. Both the hall layout and the
 * sign text builder walk them by index, so position i in each array is the shared key: FameLayout
 * places the i-th pedestal, stand or sign, and FameBoard writes the text for the same role. Each
 * entry carries an Id that is looked up in the chronicle or in the world keys, and a display
 * Title. Boss entries also carry an optional trophy prefab. Reordering or adding entries therefore
 * moves signs and changes how many of them are built.
 */
namespace PortalHall.Core
{
    public static class FameCatalog
    {
        // Сколько лучших в каждом рекорде пишем на табличку — дальше тонет в мелочи.
        public const int RecordPlaces = 3;

        /// <summary>
        /// Nine entries give nine pedestals spaced 2.2 m apart along the north wall. An Id counts
        /// as beaten when it is among the chronicle's "boss" firsts or in the world keys. The
        /// trophy goes on the stand only when the world key is present, and a null trophy, as on
        /// the last entry, leaves that stand empty even after the kill.
        /// </summary>
        public static readonly Titled[] Bosses = new[]
        {
            new Titled("defeated_eikthyr",      "Эйктюр",         "TrophyEikthyr"),
            new Titled("defeated_gdking",       "Древний",        "TrophyTheElder"),
            new Titled("defeated_bonemass",     "Масса костей",   "TrophyBonemass"),
            new Titled("defeated_dragon",       "Модер",          "TrophyDragonQueen"),
            new Titled("defeated_goblinking",   "Яглут",          "TrophyGoblinKing"),
            new Titled("defeated_queen",        "Королева",       "TrophySeekerQueen"),
            new Titled("defeated_fader",        "Фадер",          "TrophyFader"),
            new Titled("defeated_writhan",      "Скручень",       "TrophyWrithan"),
            new Titled("defeated_frozenking_p3","Ледяной король", null)
        };

        /// <summary>
        /// Fourteen trials fill the west wall at six per column, which gives three columns. Each Id
        /// is matched against the chronicle's "trial" firsts.
        /// </summary>
        public static readonly Titled[] Trials = new[]
        {
            new Titled("eikthyr",      "Поляна Эйктюра"),
            new Titled("eikthyr_plus", "Поляна Эйктюра+"),
            new Titled("elder",        "Святилище Древнего"),
            new Titled("elder_plus",   "Святилище Древнего+"),
            new Titled("bonemass",     "Логово Массы"),
            new Titled("bonemass_plus","Логово Массы+"),
            new Titled("moder",        "Логово Модер"),
            new Titled("moder_plus",   "Логово Модер+"),
            new Titled("yagluth",      "Алтарь Яглута"),
            new Titled("yagluth_plus", "Алтарь Яглута+"),
            new Titled("queen",        "Логово Королевы"),
            new Titled("queen_plus",   "Логово Королевы+"),
            new Titled("fader",        "Алтарь Фадера"),
            new Titled("fader_plus",   "Алтарь Фадера+")
        };

        /// <summary>
        /// Twenty-one raids give four columns of up to six signs on the east wall. Each Id is
        /// matched against the chronicle's "raid" firsts.
        /// </summary>
        public static readonly Titled[] Raids = new[]
        {
            new Titled("army_eikthyr",       "Свита Эйктюра"),
            new Titled("army_theelder",      "Грейдворфы"),
            new Titled("foresttrolls",       "Тролли"),
            new Titled("skeletons",          "Скелеты"),
            new Titled("ghosts",             "Призраки"),
            new Titled("hildirboss1",        "Бренна"),
            new Titled("army_bonemass",      "Драугры"),
            new Titled("blobs",              "Слизни"),
            new Titled("surtlings",          "Суртлинги"),
            new Titled("army_moder",         "Дракончики"),
            new Titled("wolves",             "Волки"),
            new Titled("bats",               "Летучие мыши"),
            new Titled("hildirboss2",        "Гейрафа"),
            new Titled("army_goblin",        "Фулинги"),
            new Titled("hildirboss3",        "Зил и Тангр"),
            new Titled("army_gjall",         "Гьяллы"),
            new Titled("army_seekers",       "Искатели"),
            new Titled("army_charred",       "Обугленные"),
            new Titled("army_charredspawners","Камни обугленных"),
            new Titled("army_jotuns",        "Ётуны"),
            new Titled("army_elakingar",     "Элакинги")
        };

        // Порядок столбиков рекордов на северной стене.
        public static readonly Titled[] Records = new[]
        {
            new Titled("trial",    "Испытания"),
            new Titled("raid",     "Набеги"),
            new Titled("boss",     "Боссы"),
            new Titled("rewards",  "Награды"),
            new Titled("hunt",     "Охота"),
            new Titled("treasure", "Клады")
        };
    }
}
