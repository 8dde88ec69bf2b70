/*
 * Runs each job of the plug-in end to end in a fresh world. Each test calls World.New, sets up hub
 * slabs, settings, players or files, and advances time with World.Pass or a chat frame. It then
 * checks the placed objects, the chat replies and the captured log. Placed pieces are compared
 * with HallLayout.Build's output, both reduced to sorted text keys. The tests share World's static
 * state and do not run in parallel, so each one relies on World.New resetting that state first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Elralix.Chronicle;
using HarmonyLib;
using PortalHall.Core;
using UnityEngine;
using Xunit;

namespace PortalHall.Tests
{
    /// <summary>One test a job, through the Plugin as the mod loader loads it into a stand-in server.</summary>
    public class JobTests
    {
        /// <summary>
        /// Turns each piece into "prefab x y z" with two decimals and invariant culture, then sorts
        /// ordinally, so two piece sets compare equal whatever their order or the machine's locale;
        /// e.g. ("blackmarble_tile_floor_2x2", 10811f, 3012.25f, -9f) becomes
        /// "blackmarble_tile_floor_2x2 10811.00 3012.25 -9.00".
        /// </summary>
        private static List<string> Keys(IEnumerable<(string, float, float, float)> pieces)
            => pieces.Select(p => FormattableString.Invariant($"{p.Item1} {p.Item2:0.00} {p.Item3:0.00} {p.Item4:0.00}")).OrderBy(s => s, StringComparer.Ordinal).ToList();

        /// <summary>
        /// The pieces the plug-in should place for these floor slabs and style, computed from the
        /// same bounds and layout rules it uses.
        /// </summary>
        private static List<string> Expected(List<Vector3> floor, Style style)
            => Keys(HallLayout.Build(HallBounds.FromFloorTiles(floor.Select(p => new TilePos(p.x, p.y, p.z))), style).Select(i => (i.Prefab, i.X, i.Y, i.Z)));

        /// <summary>
        /// What the plug-in actually placed around the hub anchor, keyed the same way as Expected
        /// so the two lists can be compared directly.
        /// </summary>
        private static List<string> HubPieces()
            => Keys(World.Ours(Hall.HubAnchor).Select(z => (World.Prefab(z), z.GetPosition().x, z.GetPosition().y, z.GetPosition().z)));

        /// <summary>
        /// Regex.Escape makes the text match literally, so the count is how many times that exact
        /// message was logged; it is used to prove a warning is not repeated.
        /// </summary>
        private static int Count(string text) => Regex.Matches(World.Log.ToString(), Regex.Escape(text)).Count;

        [Fact]
        public void LoadWritesEverySettingRegistersTheChannelAndPatchesTheKeyHandler()
        {
            // The first World.New loads the plug-in, which writes the cfg; later calls restore the
            // saved defaults, so this check sees the untouched file.
            World.New("load");
            var cfg = File.ReadAllText(World.CfgPath);
            foreach (var s in new[] { "Enabled = true", "FloorTiles = true", "WallTiles = true", "CeilingTiles = true", "WallTileFlip = false",
                "FloorTilePrefab = blackmarble_tile_floor_2x2", "WallTilePrefab = blackmarble_tile_wall_2x4", "Throne = true",
                "ThronePrefab = piece_blackmarble_throne", "ThroneRotationY = 180", "CarpetPrefab = jute_carpet", "Retinue = true",
                "WolfPrefab = darkwood_wolf", "RavenPrefab = darkwood_raven", "GoldPrefab = bar_gold_stack", "Lights = true", "Height = 8",
                "Lanterns = true", "LanternPrefab = piece_dvergr_lantern", "LanternHeight = 6", "HallOfFame = true", "AltarGate = true",
                "AltarGateDistance = 20", "LanternEvery = 2", "LightPrefab = piece_groundtorch_mist" })
                Assert.Contains(s, cfg);
            // One "# Default value: " line is written per setting, so 25 proves the cfg holds
            // exactly the 25 settings checked above and no others.
            Assert.Equal(25, Regex.Matches(cfg, "# Default value: ").Count);
            foreach (var section in new[] { "[General]", "[Lining]", "[Throne]", "[Lights]", "[Fame]" }) Assert.Contains(section, cfg);

            // The game's global-key handler must carry exactly one prefix, and the plug-in must
            // own it.
            var patched = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZoneSystem), "RPC_SetGlobalKey"));
            Assert.Equal(new[] { Plugin.Guid }, patched.Prefixes.Select(p => p.owner));
            // The admin's help request must produce exactly one on-screen reply, starting with the
            // status command's entry.
            World.Chat(World.Join("Ann", 0f, 0f, admin: true), "#hall help");
            Assert.StartsWith("Ann: status — ", Assert.Single(World.Shown));
        }

        [Fact]
        public void HubGetsExactlyTheLayoutsPiecesAndItsCeilingFollowsHeight()
        {
            World.New("hub");
            // Creates 25 floor slabs and 25 ceiling slabs 4.5 m above them.
            var floor = World.Hub(5, 5);
            World.Pass();
            Assert.Equal(Expected(floor, new Style()), HubPieces());
            // Distinct over the signature values yields one element only if every placed piece
            // carries the same signature.
            Assert.Single(World.Ours(Hall.HubAnchor).Select(z => z.GetString(Hall.SigKey, "")).Distinct());
            // At the default height, none of the hub's own ceiling slabs remain.
            Assert.Equal(0, World.HubCeiling());

            World.Set("Height", "4");
            World.Pass();
            // Lowering Height to 4 brings all 25 ceiling slabs back, and the layout follows the
            // new height.
            Assert.Equal(25, World.HubCeiling());
            Assert.Equal(Expected(floor, new Style { Height = 4f }), HubPieces());
        }

        [Fact]
        public void APrefabTheGameLacksIsWarnedAboutOnceAndSkipped()
        {
            World.New("missing");
            var floor = World.Hub(5, 5);
            World.Set("WolfPrefab", "wolf_nobody_has");
            World.Pass();
            // A second pass is needed to prove the warning is given once per run and not once per
            // pass.
            World.Pass();
            Assert.Equal(1, Count("префаба wolf_nobody_has нет в игре"));
            var style = new Style { Wolf = "wolf_nobody_has" };
            // Only the missing prefab's pieces are dropped; every other piece of the layout is
            // still placed.
            Assert.Equal(Expected(floor, style).Where(k => !k.StartsWith("wolf_nobody_has")), HubPieces());
        }

        [Fact]
        public void AnEditToTheCfgIsTakenOnTheNextPass()
        {
            World.New("reload");
            World.Hub(5, 5);
            World.Pass();
            // Write changes the file without calling Reload, so the plug-in must notice the edit
            // itself.
            World.Write("Height", "12");
            // The hub's edges are at x 10810 and z -10, so x 10811 and z -9 lie 1 m inside its
            // corner; y 3012.25 is the floor top 3000.25 plus the new height of 12.
            const string raisedCeilingTile = "blackmarble_tile_floor_2x2 10811.00 3012.25 -9.00";
            // Polls for up to 100 rounds of 50 ms, about five seconds of wall time, so the edit
            // has time to be noticed before the next pass takes it.
            for (int i = 0; i < 100 && !HubPieces().Contains(raisedCeilingTile); i++)
            {
                Thread.Sleep(50);
                World.Pass();
            }
            Assert.Contains(raisedCeilingTile, HubPieces());
            Assert.Contains("настройки перечитаны", World.Log.ToString());
        }

        [Fact]
        public void TurningTheModOffRemovesTheHubsPiecesAndTheAltarGate()
        {
            World.New("off");
            World.Hub(5, 5);
            World.Pass();
            World.Set("Enabled", "false");
            World.Pass();
            // Turning the mod off must leave nothing of ours near the hub or near the temple.
            Assert.Empty(World.Ours(Hall.HubAnchor));
            Assert.Empty(World.Ours(World.Temple));
            // The hub's 25 ceiling slabs are back at y 3004.5.
            Assert.Equal(25, World.HubCeiling());
        }

        [Fact]
        public void TheAltarGateStandsSouthOfTheTempleUntilTurnedOffThenTheDeepHubGetsThePortal()
        {
            World.New("altar");
            World.Set("AltarGateDistance", "30");
            World.Pass();
            // The altar floor is placed 30 m toward −z from the temple at the temple's height,
            // since AltarGateDistance is 30.
            Assert.Equal(new Vector3(0f, 30f, -30f), World.Role(FameRoles.AltarFloor).GetPosition());
            Assert.Equal("Piece_grausten_floor_4x4", World.Prefab(World.Role(FameRoles.AltarFloor)));
            // The portal sits 0.25 m above the altar floor.
            Assert.Equal(new Vector3(0f, 30.25f, -30f), World.Role(FameRoles.AltarPortal).GetPosition());
            Assert.True(Fame.Linked(World.Role(FameRoles.AltarPortal), World.Role(FameRoles.FamePortal)));

            World.Set("AltarGate", "false");
            // Hub replaces the earlier hub's unsigned slabs; a hub 4 slabs deep gets no portal.
            World.Hub(5, 4);
            World.Pass();
            Assert.Empty(World.Ours(World.Temple));
            Assert.Null(World.Role(FameRoles.HubPortal));
            // Once the hub is 5 slabs deep, it gets the portal, linked to the hall of fame.
            World.Hub(5, 5);
            World.Pass();
            Assert.True(Fame.Linked(World.Role(FameRoles.HubPortal), World.Role(FameRoles.FamePortal)));
        }

        [Fact]
        public void TheHallOfFameIsBuiltKeptInPlaceLinkedAndRemoved()
        {
            World.New("fame");
            World.Pass();
            // With no hub at all, one pass builds the whole hall of fame around its own anchor.
            var hall = World.Ours(Fame.Anchor());
            Assert.Equal(Fame.Items(Fame.Anchor(), new Style()).Count, hall.Count);
            // The hall's floor includes a grausten slab at y 4000, z 290.
            Assert.Contains(hall, z => World.Prefab(z) == "Piece_grausten_floor_4x4" && z.GetPosition().y == 4000f && z.GetPosition().z == 290f);
            ZDO gate = World.Role(FameRoles.AltarPortal), portal = World.Role(FameRoles.FamePortal);
            // The gate and the hall portal must point at each other in both directions and carry
            // the shared tag.
            Assert.Equal(portal.m_uid, gate.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            Assert.Equal(gate.m_uid, portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
            Assert.Equal(FameRoles.PortalTag, gate.GetString(ZDOVars.s_tag, ""));
            Assert.Equal(FameRoles.PortalTag, portal.GetString(ZDOVars.s_tag, ""));

            // Destroying one boss sign checks that the next pass replaces only what is missing.
            ZDOMan.instance.DestroyZDO(World.Role(FameRoles.BossSign(0)));
            World.Pass();
            // The hall is back to its full count.
            Assert.Equal(hall.Count, World.Ours(Fame.Anchor()).Count);
            // The list still holds the original objects, and only one of them is gone; so the sign
            // came back as a new object, and the others were kept, not rebuilt.
            Assert.Equal(hall.Count - 1, hall.Count(z => ZDOMan.instance.GetZDO(z.m_uid) != null));
            // The log reports one fewer piece kept, one placed and none removed.
            Assert.Contains("оставлено деталей " + (hall.Count - 1) + ", поставлено 1, убрано 0", World.Log.ToString());

            World.Set("HallOfFame", "false");
            World.Pass();
            Assert.Empty(World.Ours(Fame.Anchor()));
        }

        [Fact]
        public void TheBoardShowsTheChronicleKeysRewardsAndRenownAndStandsCarryTrophies()
        {
            World.New("board");
            var chronicle = ChronicleFile.PathFor(World.Config, "board");
            Directory.CreateDirectory(Path.GetDirectoryName(chronicle));
            // The chronicle has one boss win for two players, one trial win and one raid win, in
            // the tab-separated format that ChronicleEntry parses.
            File.WriteAllText(chronicle, "100\t2026-05-22\tboss\tdefeated_eikthyr\tvictory\t1=Ann|2=Bob\n"
                + "200\t2026-05-23\ttrial\teikthyr\tvictory\t1=Ann\n" + "300\t2026-05-24\traid\tskeletons\tvictory\t2=Bob\n");
            // Only delivered rewards count: player 1 has 2, player 2 has 2, and player 3 has 1
            // delivered and 3 pending, so 1.
            File.WriteAllText(Path.Combine(World.Config, "elralix.EventRewards.queue.json"), "[" + string.Join(",",
                new[] { (2, "delivered"), (2, "delivered"), (1, "delivered"), (1, "delivered"), (3, "delivered"), (3, "pending"), (3, "pending"), (3, "pending") }
                .Select(e => $"{{\"playerId\": {e.Item1}, \"state\": \"{e.Item2}\"}}")) + "]");
            File.WriteAllText(Path.Combine(World.Config, "elralix.EventRewards.players.json"),
                "[{\"playerId\": 1, \"name\": \"Ann\"}, {\"playerId\": 2, \"name\": \"Bob\"}, {\"playerId\": 3, \"name\": \"Cid\"}]");
            // The renown lines come from a function stored in the AppDomain. The finally clears it
            // after the pass so later tests don't read it. The second line is 60 characters long,
            // to test truncation.
            AppDomain.CurrentDomain.SetData("elralix.Path.renown.v1", (Func<string[]>)(() => new[] { "Ann — 12", new string('x', 60) }));
            // Sets a boss key that no chronicle line records, from a sender that is not a joined
            // peer.
            World.Key(99L, "defeated_gdking");
            try { World.Pass(); }
            finally { AppDomain.CurrentDomain.SetData("elralix.Path.renown.v1", null); }

            // Strips the white colour wrapper; text without it yields an empty string, which fails
            // the comparisons below.
            string Sign(string role) => Regex.Match(World.Role(role).GetString(ZDOVars.s_text, ""), "^<color=white>(.*)</color>$").Groups[1].Value;
            // Two players share the first boss win, and the chronicle's ISO date is shown day
            // first with a two-digit year.
            Assert.Equal("Эйктюр · Ann, Bob · 22.05.26", Sign(FameRoles.BossSign(0)));
            // The boss whose key is set shows a win from before the chronicle.
            Assert.Equal("Древний · побеждён до летописи", Sign(FameRoles.BossSign(1)));
            Assert.Equal("Масса костей · не побеждён", Sign(FameRoles.BossSign(2)));
            Assert.Equal("Поляна Эйктюра · Ann · 23.05.26", Sign(FameRoles.TrialSign(0)));
            Assert.Equal("Поляна Эйктюра+: —", Sign(FameRoles.TrialSign(1)));
            Assert.Equal("Скелеты · Bob · 24.05.26", Sign(FameRoles.RaidSign(3)));
            Assert.Equal("Испытания: 1. Ann — 1", Sign(FameRoles.RecordSign(0)));
            // An empty rank still gets its own sign with a dash.
            Assert.Equal("2. —", Sign(FameRoles.RecordSign(1)));
            // Reward ranks use record signs 9 to 11, ordered by delivered count.
            Assert.Equal(new[] { "Награды: 1. Ann — 2", "2. Bob — 2", "3. Cid — 1" }, new[] { 9, 10, 11 }.Select(i => Sign(FameRoles.RecordSign(i))));
            Assert.Equal("1. Ann — 12", Sign(FameRoles.RenownSign(0)));
            // The 60-character name is cut to 46 characters plus an ellipsis; with the "2. "
            // prefix, that is 50 characters, the board's limit.
            Assert.Equal("2. " + new string('x', 46) + "…", Sign(FameRoles.RenownSign(1)));
            Assert.Equal("—", Sign(FameRoles.RenownSign(2)));
            Assert.Equal("Слава — первые 5", Sign(FameRoles.Header("renown")));
            // The stand for the boss won only in the chronicle holds no item; the boss whose key
            // is set gets its trophy's hash.
            Assert.Equal(0, World.Role(FameRoles.BossStand(0)).GetInt(ZDOVars.s_item, 0));
            Assert.Equal("TrophyTheElder".GetStableHashCode(), World.Role(FameRoles.BossStand(1)).GetInt(ZDOVars.s_item, 0));
        }

        [Fact]
        public void ABossKeyRecordsThePlayersWithin60MetresAndOtherKeysNothing()
        {
            World.New("victory");
            // Join gives uids 2, 3 and 4, and player IDs 1000 plus the uid, so 1002, 1003 and
            // 1004.
            var ann = World.Join("Ann", 0f, 0f);
            // A player exactly 60 m away is recorded, and the one at 61 m is not, so the radius is
            // inclusive.
            World.Join("Bob", 0f, 60f);
            World.Join("Cid", 61f, 0f);
            World.Key(ann.m_uid, "defeated_bonemass");
            World.Key(ann.m_uid, "KilledTroll");
            // Two keys were set but the file has a single line, so the non-boss key wrote nothing.
            var line = Assert.Single(File.ReadAllLines(ChronicleFile.PathFor(World.Config, "victory")));
            var entry = ChronicleEntry.Parse(line);
            Assert.Equal(("boss", "defeated_bonemass", "victory"), (entry.Kind, entry.Id, entry.Result));
            Assert.Equal(new[] { "1002=Ann", "1003=Bob" }, entry.Players.Select(p => p.Id + "=" + p.Name));
            // The non-boss key still becomes a global key, so the prefix lets it through.
            Assert.Contains("KilledTroll", ZoneSystem.instance.GetGlobalKeys());
        }

        [Fact]
        public void AdminCommandsAnswerAnAdminRefuseOthersAndRunFromTheFile()
        {
            World.New("admin");
            World.Hub(5, 5);
            World.Pass();
            var ann = World.Join("Ann", 0f, 0f, admin: true);
            var bob = World.Join("Bob", 0f, 0f);
            World.Chat(ann, "#hall status");
            World.Chat(ann, "#hall FROB x");
            World.Chat(bob, "#hall rebuild");
            // The non-admin's command produces no on-screen message; only the admin's two replies
            // appear.
            Assert.Equal(2, World.Shown.Count);
            Assert.StartsWith("Ann: зал порталов 5×5 плит; наших деталей 306 из 306, подпись совпадает\nЧертог славы: деталей 546 из 546", World.Shown[0]);
            // The unknown command is echoed in lower case, with the list of known commands.
            Assert.Equal("Ann: неизвестная команда «frob»; команды: status, help, rebuild", World.Shown[1]);
            Assert.Contains("отказано — Bob не администратор (rebuild)", World.Log.ToString());
            // The refused rebuild must not set the request flag.
            Assert.False(Hall.RebuildRequested);

            World.Chat(ann, "#hall rebuild");
            Assert.StartsWith("Ann: пересборка запрошена", World.Shown[2]);
            // A short frame is enough for the plug-in to act on the rebuild request.
            MonoBehaviour.RunFrame(0.1f);
            Assert.Contains("пересборка по команде администратора", World.Log.ToString());

            World.Set("Enabled", "false");
            World.Chat(ann, "#hall rebuild");
            // With the mod off, rebuild is refused even for an admin.
            Assert.Equal("Ann: модуль выключен в настройках (Enabled = false)", World.Shown[3]);

            var file = Path.Combine(World.Config, Plugin.Guid + ".commands.txt");
            // Commands can also come from a file. It is deleted on the next pass, and the replies
            // go to the log instead of chat.
            File.WriteAllText(file, "help\n\nstatus\n");
            World.Pass();
            Assert.False(File.Exists(file));
            Assert.Contains("Чертог: help — status — ", World.Log.ToString());
            // Enabled is still false from above, so status reports the module as switched off.
            Assert.Contains("Чертог: status — выключен в настройках", World.Log.ToString());
        }
    }
}
