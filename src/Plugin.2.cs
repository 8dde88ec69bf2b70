/*
 * BepInEx entry point. Awake binds the settings, watches the config file and applies the Harmony
 * patches in BossWatch, and Update drives the rest. On a server whose networking, scene and zone
 * systems are ready, Update runs at most every 10 s. It reloads the config on the main thread if
 * the file changed, then calls Hall.Tick. CurrentStyle turns the current config values into a
 * fresh Style on each call, so edits reach the next tick without a restart.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalHall.Core;
using UnityEngine;

namespace PortalHall
{
    // Убранство зала порталов ServersideQoL.
    //
    // Настройки — BepInEx-конфиг; правка файла подхватывается на ходу.
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.PortalHall";
        public const string Name = "Portal Hall";
        public const string Version = "0.2.2";

        /// <summary>
        /// Shared logger for the other classes, set first in Awake so it exists before anything
        /// logs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Read by Hall directly; false makes Hall remove everything the mod placed.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        private static ConfigEntry<bool> _floor, _walls, _ceiling, _throne,
            _retinue, _lights, _wallFlip, _lanterns, _famePortal;
        private static ConfigEntry<string> _floorTile, _wallTile, _thronePrefab,
            _wolf, _raven, _gold, _carpet, _light, _lantern;
        private static ConfigEntry<float> _throneRot, _height, _lanternHeight;
        private static ConfigEntry<int> _lanternEvery;
        /// <summary>
        /// Time.time of the next allowed tick. It starts at 0, so the first ready Update runs at
        /// once.
        /// </summary>
        private float _nextTick;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Set from the FileSystemWatcher's thread and cleared on the main thread, hence volatile.
        /// </summary>
        private volatile bool _reload;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Убранство зала порталов. false — мод убирает всё, что поставил.");
            _floor = Config.Bind("Lining", "FloorTiles", true,
                "Пол — плитка поверх граустена.");
            _walls = Config.Bind("Lining", "WallTiles", true,
                "Стены изнутри — настенная плитка.");
            _ceiling = Config.Bind("Lining", "CeilingTiles", true,
                "Потолок — перевёрнутая напольная плитка.");
            _wallFlip = Config.Bind("Lining", "WallTileFlip", false,
                "Развернуть настенную плитку лицом к залу, если она видна изнанкой.");
            // Prefab names are looked up only when building; an unknown name drops those parts and
            // logs one warning through Hall.Prefab.
            _floorTile = Config.Bind("Lining", "FloorTilePrefab", "blackmarble_tile_floor_2x2",
                "Плитка пола и потолка (2×2 м).");
            _wallTile = Config.Bind("Lining", "WallTilePrefab", "blackmarble_tile_wall_2x4",
                "Плитка стен (2 м шириной, 4 м высотой).");
            _throne = Config.Bind("Throne", "Throne", true,
                "Трон в центре зала и дорожка перед ним.");
            _thronePrefab = Config.Bind("Throne", "ThronePrefab", "piece_blackmarble_throne",
                "Трон.");
            _throneRot = Config.Bind("Throne", "ThroneRotationY", 180f,
                "Поворот трона, градусы (подобрать, если трон смотрит не в зал).");
            _carpet = Config.Bind("Throne", "CarpetPrefab", "jute_carpet",
                "Дорожка перед троном.");
            _retinue = Config.Bind("Throne", "Retinue", true,
                "Волки и вороны у трона, золото за ним.");
            _wolf = Config.Bind("Throne", "WolfPrefab", "darkwood_wolf",
                "Волки (Гери и Фреки).");
            _raven = Config.Bind("Throne", "RavenPrefab", "darkwood_raven",
                "Вороны (Хугин и Мунин).");
            _gold = Config.Bind("Throne", "GoldPrefab", "bar_gold_stack",
                "Золото у трона.");
            _lights = Config.Bind("Lights", "Lights", true,
                "Светильники вокруг трона.");
            // Default 8 m. Whether the hall counts as raised, and the hub ceiling is removed, is
            // decided through HallLayout.Raised.
            _height = Config.Bind("Lining", "Height", 8f,
                "Высота зала изнутри, м. Больше 4" +
                " — потолок зала ServersideQoL убирается, мраморные стены и потолок " +
                "поднимаются (зал ServersideQoL — 4" +
                " м); 4 — как построил ServersideQoL " +
                "(его потолок возвращается).");
            _lanterns = Config.Bind("Lights", "Lanterns", true,
                "Настенные фонари двергов над порталами (если зал выше LanternHeight + 1 м).");
            _lantern = Config.Bind("Lights", "LanternPrefab", "piece_dvergr_lantern",
                "Настенный фонарь.");
            _lanternHeight = Config.Bind("Lights", "LanternHeight", 6f,
                "Высота фонарей над полом, м.");
            // Copied into Style.FamePortal, so it is also part of the build signature.
            _famePortal = Config.Bind("Fame", "HallOfFame", true,
                "Чертог славы: отдельный зал рядом с залом порталов, вход — портал " +
                "за троном.");
            // Counted in 4 m hall plates; default 2.
            _lanternEvery = Config.Bind("Lights", "LanternEvery", 2,
                "Через сколько плит зала (по 4 м) вешать фонари вдоль стены.");
            _light = Config.Bind("Lights", "LightPrefab", "piece_groundtorch_mist",
                "Светильник (по умолчанию «Факел с магическим огоньком» Туманных земель: " +
                "без огня и дыма, разгоняет туман).");

            // Watches only the config file itself. A Changed event just raises the flag, and the
            // reload happens later in Update.
            _watcher = new FileSystemWatcher(
                System.IO.Path.GetDirectoryName(Config.ConfigFilePath),
                System.IO.Path.GetFileName(Config.ConfigFilePath));
            _watcher.Changed += (_, __) => _reload = true;
            _watcher.EnableRaisingEvents = true;

            var harmony = new Harmony(Guid);
            // Only BossWatch's patches are applied.
            harmony.PatchAll(typeof(BossWatch));
            Log.LogInfo($"{Name} {Version} загружен.");
        }

        /// <summary>
        /// A new snapshot on every call. Hall.StyleKey serialises it into the build signature.
        /// </summary>
        internal static Style CurrentStyle() =>
            new Style
            {
                FloorTiles = _floor.Value,
                WallTiles = _walls.Value,
                CeilingTiles = _ceiling.Value,
                WallTileFlip = _wallFlip.Value,
                Throne = _throne.Value,
                Retinue = _retinue.Value,
                Lights = _lights.Value,
                FloorTile = _floorTile.Value,
                WallTile = _wallTile.Value,
                ThronePrefab = _thronePrefab.Value,
                ThroneRotY = _throneRot.Value,
                Wolf = _wolf.Value,
                Raven = _raven.Value,
                Gold = _gold.Value,
                Carpet = _carpet.Value,
                Light = _light.Value,
                Height = _height.Value,
                Lanterns = _lanterns.Value,
                Lantern = _lantern.Value,
                LanternHeight = _lanternHeight.Value,
                LanternEvery = _lanternEvery.Value,
                FamePortal = _famePortal.Value,
            };

        private void Update()
        {
            // Returns on clients, and until ZNet, ZDOMan, ZNetScene and ZoneSystem exist and
            // locations are generated. The 10 s gate is checked last.
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null || ZNetScene.instance == null ||
                ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated ||
                Time.time < _nextTick)
                return;
            // Scheduled before the work, so after an exception the next try still waits the full
            // 10 s.
            _nextTick = Time.time + 10f;
            try
            {
                if (_reload)
                {
                    // Cleared before Reload, so a change that lands during the reload is picked up
                    // next tick.
                    _reload = false;
                    Config.Reload();
                    Log.LogInfo($"Чертог: настройки перечитаны.");
                }
                Hall.Tick();
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so one failing tick does not stop later ones.
                Log.LogError("Чертог: ошибка: " + e);
            }
        }
    }
}
