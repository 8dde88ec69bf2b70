/*
 * Keeps a world's chronicle as an append-only tab-separated text file, one line per event, and
 * builds fame tables from it. ChronicleEntry.ToLine writes a line and Parse reads it back.
 * ChronicleFile.Append adds lines, and Read loads the whole file through ParseAll, which counts
 * the lines it cannot parse. ChronicleStats filters entries by kind and victory and orders them by
 * Time to build first-victory records and per-player win counts. Names fits a name list into a
 * fixed width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Elralix.Chronicle
{
    /// <summary>Игрок на записи: постоянный id и имя на тот момент.</summary>
    public sealed class ChroniclePlayer
    {
        public ChroniclePlayer(long id, string name)
        {
            Id = id;
            Name = name ?? "";
        }
        public long Id { get; }
        public string Name { get; }
    }

    /// <summary>Запись летописи.</summary>
    public sealed class ChronicleEntry
    {
        /// <summary>
        /// Game time in seconds. It is written with the round-trip format "R" so Parse restores the
        /// exact double.
        /// </summary>
        public double Time;
        public string Date = "";
        public string Kind = "";
        public string Id = "";
        public string Result = "";
        /// <summary>
        /// Stored in the sixth field as id=name pairs joined by '|'. A missing or unreadable id
        /// reads back as 0.
        /// </summary>
        public List<ChroniclePlayer> Players = new List<ChroniclePlayer>();

        public const string Victory = "victory";
        /// <summary>Побежден или найден — для боссов и биомов значит одно.</summary>
        public bool IsVictory { get { return Result == Victory || Result == "found"; } }

        /// <summary>Строка без переносов — иначе ломает строковый формат.</summary>
        public static string Clean(string s)
        {
            // Drops tab, CR, LF, '|' and '=' because these are the field, line and player
            // separators, so "A|b=c\n" becomes "Abc". Null gives an empty string.
            return new string((s ?? "").Where(c => c != '\t' && c != '\n' && c != '\r' && c != '|' && c != '=').ToArray()).Trim();
        }

        public string ToLine()
        {
            string players = string.Join("|", Players.Select(p => p.Id.ToString(CultureInfo.InvariantCulture) + "=" + Clean(p.Name)));
            // Every line has six fields in this order: time, date, kind, id, result, players. An
            // entry with no players still ends in a tab and an empty sixth field.
            return string.Join("\t", new[]
            {
                Time.ToString("R", CultureInfo.InvariantCulture), Clean(Date), Clean(Kind), Clean(Id), Clean(Result), players
            });
        }

        /// <summary>Разобрать строку. Пустая или комментарий (#) — не запись.</summary>
        public static ChronicleEntry Parse(string line)
        {
            // ParseAll uses this same blank-or-# test so that these lines are not counted as bad.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) return null;
            // The trailing CR is removed so files with CRLF endings parse the same as LF ones.
            var f = line.TrimEnd('\r').Split('\t');
            double t;
            // A line is rejected if it has fewer than five fields, a non-numeric time, or an empty
            // kind or id. Date and result may be empty, and the player field is optional.
            if (f.Length < 5 || !double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                || f[2].Trim() == "" || f[3].Trim() == "") return null;
            var e = new ChronicleEntry { Time = t, Date = f[1].Trim(), Kind = f[2].Trim(), Id = f[3].Trim(), Result = f[4].Trim() };
            if (f.Length > 5)
                foreach (string p in f[5].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = p.IndexOf('=');
                    // A missing, empty or non-numeric id part leaves pid at 0. "=Ann" and "Ann"
                    // both give id 0 with the name Ann, and "12=Ann" gives 12.
                    long pid; long.TryParse(i > 0 ? p.Substring(0, i) : "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out pid);
                    e.Players.Add(new ChroniclePlayer(pid, i >= 0 ? p.Substring(i + 1) : p));
                }
            return e;
        }

        /// <summary>Разобрать целиком. Битые строки считаются, а не теряются молча.</summary>
        public static List<ChronicleEntry> ParseAll(string text, out int bad)
        {
            var list = new List<ChronicleEntry>();
            bad = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                var e = Parse(line);
                if (e != null) list.Add(e);
                else if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#", StringComparison.Ordinal)) bad++;
            }
            return list;
        }
    }

    /// <summary>Файл летописи мира.</summary>
    public static class ChronicleFile
    {
        public static string PathFor(string configDir, string world)
        {
            // Characters not allowed in file names are dropped rather than replaced. A null world
            // falls back to "world".
            string name = string.Concat((world ?? "world").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(configDir, "elralix.Chronicle", name + ".tsv");
        }

        public static void Append(string path, ChronicleEntry entry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, entry.ToLine() + "\n", new UTF8Encoding(false)); // без BOM, чтобы строка 1 разбиралась как своя
        }

        public static List<ChronicleEntry> Read(string path, out int bad)
        {
            bad = 0;
            // A missing file is an empty chronicle with zero bad lines, not an error.
            return File.Exists(path) ? ChronicleEntry.ParseAll(File.ReadAllText(path), out bad) : new List<ChronicleEntry>();
        }
    }

    /// <summary>
    /// Built by Firsts. Date and Names come from the earliest victory, and Count covers every
    /// victory with that Id.
    /// </summary>
    public sealed class FirstVictory
    {
        public string Id, Date;
        public int Count;
        public List<string> Names = new List<string>();
    }

    /// <summary>Чемпион: имя и число побед.</summary>
    public sealed class Leader
    {
        public string Name;
        public int Count;
    }

    public static class ChronicleStats
    {
        /// <summary>Первые победы по боссу или биому.</summary>
        public static Dictionary<string, FirstVictory> Firsts(IEnumerable<ChronicleEntry> all, string kind)
        {
            var m = new Dictionary<string, FirstVictory>();
            // Victories of the given kind are taken oldest first, so the first entry seen for an
            // Id is its earliest. OrderBy keeps file order when times are equal.
            foreach (var e in all.Where(e => e.Kind == kind && e.IsVictory).OrderBy(e => e.Time))
            {
                FirstVictory f;
                if (!m.TryGetValue(e.Id, out f))
                    m[e.Id] = f = new FirstVictory { Id = e.Id, Date = e.Date, Names = e.Players.Select(p => p.Name).Where(n => n != "").Distinct().ToList() };
                f.Count++;
            }
            return m;
        }

        /// <summary>Чемпионы: самые частые победители, при равенстве — по имени.</summary>
        public static List<Leader> Leaders(IEnumerable<ChronicleEntry> all, string kind)
        {
            var counts = new Dictionary<long, int>();
            var names = new Dictionary<long, string>();
            foreach (var e in all.Where(e => e.Kind == kind && e.IsVictory).OrderBy(e => e.Time))
                foreach (var p in e.Players.GroupBy(p => p.Id != 0 ? p.Id.ToString() : p.Name).Select(g => g.First()))
                {
                    // без id остается только имя — ключ по имени
                    long key = p.Id != 0 ? p.Id : p.Name.GetHashCode();
                    int c; counts[key] = counts.TryGetValue(key, out c) ? c + 1 : 1;
                    // Entries run oldest first, so the newest non-empty name for a key wins.
                    if (p.Name != "") names[key] = p.Name;
                }
            return counts.Select(kv => { string n; return new Leader { Name = names.TryGetValue(kv.Key, out n) ? n : "?", Count = kv.Value }; })
                .OrderByDescending(l => l.Count).ThenBy(l => l.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>До max символов влезает целых имен, потом +N. Не обрезает посреди имени.</summary>
        public static string Names(IList<string> names, int max)
        {
            if (names.Count == 0) return "";
            // Starts with all names and drops one at a time, adding " +N" for the rest. For Ann,
            // Bob, Cy with max 10: "Ann, Bob, Cy" is 12, "Ann, Bob +1" is 11, and "Ann +2" is 6,
            // so that is returned.
            for (int k = names.Count; k >= 1; k--)
            {
                string line = string.Join(", ", names.Take(k)) + (k < names.Count ? string.Format(" +{0}", names.Count - k) : "");
                if (line.Length <= max) return line;
            }
            string one = names[0]; // одно имя длиннее max — обрезается крайним случаем
            // Reached when even one name with its suffix is longer than max. The suffix is
            // dropped, and a name that is still too long is cut to max-1 chars plus an ellipsis,
            // so "Valhalla" with max 5 gives "Valh…".
            return one.Length <= max ? one : one.Substring(0, Math.Max(1, max - 1)) + "…";
        }
    }
}
