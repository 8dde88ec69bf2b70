/*
 * Checks the pure rules the jobs use, with no world running: how hall bounds are read from floor
 * slabs, how chronicle lines round-trip and how bad lines are counted, and how names and board
 * texts are fitted to a width.
 */
using System.Collections.Generic;
using System.Linq;
using Elralix.Chronicle;
using PortalHall.Core;
using Xunit;

namespace PortalHall.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds nx × nz slab centres 4 m apart at y 3000, row by row; e.g. Grid(3, 2) gives x 0,
        /// 4 and 8 at z 0 and then at z 4.
        /// </summary>
        private static IEnumerable<TilePos> Grid(int nx, int nz) => Enumerable.Range(0, nx * nz).Select(i => new TilePos(i % nx * 4f, 3000f, i / nx * 4f));

        [Fact]
        public void HallBoundsTakeOnlyAFullRectangleOfTheLowestSlabs()
        {
            // The extra slab 4.5 m above is not taken as floor; the 4 m slabs centred at 0 and 8
            // give edges at -2 and 10.
            var b = HallBounds.FromFloorTiles(Grid(3, 2).Append(new TilePos(0f, 3004.5f, 0f)));
            Assert.Equal((3, 2, -2f, 10f, 3000.25f, 4f), (b.TilesX, b.TilesZ, b.MinX, b.MaxX, b.FloorTop, b.Height));
            // A missing slab, a duplicated slab and no slabs each yield no bounds.
            Assert.Null(HallBounds.FromFloorTiles(Grid(3, 2).Skip(1)));
            Assert.Null(HallBounds.FromFloorTiles(Grid(3, 2).Append(new TilePos(0f, 3000f, 0f))));
            Assert.Null(HallBounds.FromFloorTiles(new TilePos[0]));
        }

        [Fact]
        public void AChronicleLineRoundTripsAndBadLinesAreCounted()
        {
            var e = new ChronicleEntry { Time = 12.5, Date = "2026-05-22", Kind = "boss", Id = "defeated_eikthyr", Result = "victory",
                Players = new List<ChroniclePlayer> { new ChroniclePlayer(7, "A|n=n\t"), new ChroniclePlayer(0, "Bob") } };
            var back = ChronicleEntry.Parse(e.ToLine());
            Assert.Equal((12.5, "2026-05-22", "boss", "defeated_eikthyr", "victory"), (back.Time, back.Date, back.Kind, back.Id, back.Result));
            Assert.Equal(new[] { "7 Ann", "0 Bob" }, back.Players.Select(p => p.Id + " " + p.Name));

            // The comment and blank lines are skipped without counting, and the \r\n ending is
            // accepted; "not a line" and the short line with an empty fourth field both count as
            // bad.
            var all = ChronicleEntry.ParseAll("# note\n\n" + e.ToLine() + "\r\nnot a line\n1\t2026-05-22\tboss\t\tvictory\n", out int bad);
            Assert.Single(all);
            Assert.Equal(2, bad);
        }

        [Fact]
        public void NamesFitWholeThenCountTheRest()
        {
            // The three names take exactly 13 characters; at 12, the third becomes "+1", and a
            // single name that is too long is cut with an ellipsis.
            Assert.Equal("Ann, Bob, Cid", ChronicleStats.Names(new[] { "Ann", "Bob", "Cid" }, 13));
            Assert.Equal("Ann, Bob +1", ChronicleStats.Names(new[] { "Ann", "Bob", "Cid" }, 12));
            Assert.Equal("Bart…", ChronicleStats.Names(new[] { "Bartholomew" }, 5));
            Assert.Equal("", ChronicleStats.Names(new string[0], 5));
        }

        [Fact]
        public void BoardTextsFitFiftyCharacters()
        {
            var names = Enumerable.Range(1, 9).Select(i => "Player" + i).ToList();
            var chronicle = new List<ChronicleEntry>
            {
                new ChronicleEntry { Time = 1, Date = "2026-05-22", Kind = "boss", Id = "defeated_frozenking_p3", Result = "victory",
                    Players = names.Select((n, i) => new ChroniclePlayer(i + 1, n)).ToList() },
                new ChronicleEntry { Time = 2, Date = "2026-05-23", Kind = "boss", Id = "defeated_frozenking_p3", Result = "victory" },
            };
            // Nine players and two wins of the same boss produce a sign that fills exactly
            // SignLimit characters.
            var sign = FameBoard.Texts(chronicle, new string[0], new List<Leader>())[FameRoles.BossSign(8)];
            Assert.Equal("Ледяной король · Player1, Player2 +7 · 22.05.26 ×2", sign);
            Assert.Equal(FameBoard.SignLimit, sign.Length);
            Assert.Equal(50, FameBoard.Fit(new string('x', 51)).Length);
            Assert.EndsWith("…", FameBoard.Fit(new string('x', 51)));
        }
    }
}
