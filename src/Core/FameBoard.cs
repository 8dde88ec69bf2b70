/*
 * Turns one chronicle snapshot, the set of world keys and a ready-made list of reward leaders into
 * a map from sign role to text. A second method turns the world keys into a map from trophy stand
 * role to trophy prefab. Header texts are fixed, boss, trial and raid signs show the first victory
 * for each catalogue entry, and record signs show the top places per category. Every text passes
 * through Fit so it never exceeds SignLimit characters, and Line fits names into whatever room the
 * title and date leave.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Chronicle;

namespace PortalHall.Core
{
    // Чистая сборка табличек Чертога славы из одного снимка летописи.
    public static class FameBoard
    {
        // Предельная длина надписи на табличке
        public const int SignLimit = 50;

        // role → текст таблички
        public static Dictionary<string, string> Texts(
            IList<ChronicleEntry> chronicle,
            ICollection<string> worldKeys,
            IList<Leader> rewardLeaders)
        {
            var t = new Dictionary<string, string>
            {
                [FameRoles.Header("gate")] = "Чертог славы",
                [FameRoles.Header("orders")] = "Заказы",
                [FameRoles.Header("treasure")] = "Клад",
                [FameRoles.Header("records")] = "Рекорды",
                [FameRoles.Header("trials")] = "Испытания",
                [FameRoles.Header("raids")] = "Набеги",
                [FameRoles.Header("renown")] = "Слава — первые 5",
            };

            var bosses = ChronicleStats.Firsts(chronicle, "boss");
            for (int i = 0; i < FameCatalog.Bosses.Length; i++)
            {
                var b = FameCatalog.Bosses[i];
                string line;
                // A chronicle first takes priority. Without one, a world key still marks the boss
                // as beaten before the chronicle began.
                if (bosses.TryGetValue(b.Id, out FirstVictory first))
                    line = Line(b.Title, first);
                else if (worldKeys.Contains(b.Id))
                    line = b.Title + " · побеждён до летописи";
                else
                    line = b.Title + " · не побеждён";
                t[FameRoles.BossSign(i)] = Fit(line);
            }

            Fill(t, chronicle, "trial", FameCatalog.Trials, FameRoles.TrialSign);
            Fill(t, chronicle, "raid", FameCatalog.Raids, FameRoles.RaidSign);

            // Рекорды всех категорий, первые несколько мест; награды — из переданного списка
            for (int ci = 0; ci < FameCatalog.Records.Length; ci++)
            {
                var cat = FameCatalog.Records[ci];
                // Only the rewards column comes from the caller. Every other category is ranked by
                // ChronicleStats from the same snapshot.
                IList<Leader> leaders = cat.Id == "rewards"
                    ? rewardLeaders
                    : ChronicleStats.Leaders(chronicle, cat.Id);
                for (int place = 0; place < FameCatalog.RecordPlaces; place++)
                {
                    // The category title goes only on the first place, so a column reads "Title:
                    // 1. Name — 5", then "2. Name — 3", with "—" for an empty place.
                    string line = (place == 0 ? cat.Title + ": " : (place + 1) + ". ");
                    line += place < leaders.Count
                        ? (place == 0 ? "1. " : "") + leaders[place].Name + " — "
                            + leaders[place].Count.ToString(CultureInfo.InvariantCulture)
                        : "—";
                    // The index ci × RecordPlaces + place matches the column-by-column order that
                    // FameLayout uses for record signs.
                    t[FameRoles.RecordSign(ci * FameCatalog.RecordPlaces + place)] =
                        Fit(line);
                }
            }
            return t;
        }

        // role стойки → префаб трофея: у побеждённых боссов трофей, иначе пусто
        public static Dictionary<string, string> Trophies(ICollection<string> worldKeys)
        {
            var t = new Dictionary<string, string>();
            for (int i = 0; i < FameCatalog.Bosses.Length; i++)
            {
                var b = FameCatalog.Bosses[i];
                // A stand gets an empty string, not null, when the boss has no trophy prefab or
                // its key is absent.
                t[FameRoles.BossStand(i)] = b.Trophy != null && worldKeys.Contains(b.Id)
                    ? b.Trophy : "";
            }
            return t;
        }

        private static void Fill(Dictionary<string, string> t,
            IList<ChronicleEntry> chronicle, string kind, Titled[] catalog,
            Func<int, string> role)
        {
            var firsts = ChronicleStats.Firsts(chronicle, kind);
            for (int i = 0; i < catalog.Length; i++)
                t[role(i)] = Fit(firsts.TryGetValue(catalog[i].Id, out FirstVictory f)
                    ? Line(catalog[i].Title, f)
                    : catalog[i].Title + ": —");
        }

        // Название · участники · 22.05.26 ×2; без имён — «до летописи».
        // Имена ужимаются под оставшееся место, если его нет — пропускаются.
        internal static string Line(string title, FirstVictory f)
        {
            string date = ShortDate(f.Date);
            string tail = (date != "" ? " · " + date : "")
                + (f.Count > 1 ? " ×" + f.Count.ToString(CultureInfo.InvariantCulture) : "");
            string head = title + " · ";
            // Example: a 6-character title gives a head of 9 characters, and the tail " · 22.05.26
            // ×2" is 14, so room = 50 - 9 - 14 = 27 characters for names.
            int room = SignLimit - head.Length - tail.Length;
            // If names exist but room is 3 or less, who stays empty. No names at all gives the
            // pre-chronicle text.
            string who = f.Names.Count > 0 && room > 3
                ? ChronicleStats.Names(f.Names, room)
                : f.Names.Count == 0 ? "до летописи" : "";
            // The result is not trimmed here; callers wrap it in Fit, because a long title can
            // push the total past the limit.
            return head + who + tail;
        }

        // yyyy-MM-dd → dd.MM.yy: на табличке каждый символ на счету
        internal static string ShortDate(string iso)
        {
            // An empty or unparsable date gives "", which drops the date part from the tail.
            return DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d)
                ? d.ToString("dd.MM.yy", CultureInfo.InvariantCulture) : "";
        }

        // Обрезка до SignLimit с многоточием
        internal static string Fit(string s)
            => s.Length <= SignLimit ? s : s.Substring(0, SignLimit - 1) + "…";
    }
}
