/*
 * Entry point of the add-on: Awake binds every setting, starts a watcher on the settings file,
 * applies the Harmony patches in BossWatch and registers the admin command channel under "hall".
 * Update runs every frame but does work only on the server once the world and its locations exist.
 * It then runs at most every 10 seconds, or on the next frame when an admin rebuild is pending.
 * Each working pass rereads the settings if the file changed, polls the admin command file and
 * hands control to Hall.Tick, which reads the settings through CurrentStyle.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PortalHall.Core;
using UnityEngine;

namespace PortalHall
{
    /// <summary>Убранство зала порталов (ServersideQoL): мраморная облицовка пола, стен и потолка,
    /// трон со свитой и дорожкой, светильники и фонари. Всё — ванильные префабы; модуль убирает своё сам.</summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.PortalHall";
        public const string Name = "Portal Hall";
        public const string Version = "0.5.0";

        /// <summary>
        /// Set first thing in Awake; Hall and the admin handler log through it, so it is null until
        /// the plugin has loaded.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Master switch read on every pass: when it is false, Hall removes every signed piece near
        /// the hall and does not tick the hall of fame.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Per-part toggles; each one feeds a Style field and so the signature, so flipping any of
        /// them rebuilds the hall on the next pass.
        /// </summary>
        private static ConfigEntry<bool> _floor, _walls, _ceiling, _throne, _retinue, _lights;
        /// <summary>Развернуть настенную плитку лицом к залу, если она видна изнанкой.</summary>
        private static ConfigEntry<bool> _wallFlip;

        /// <summary>
        /// Prefab names are resolved at placement time; an unknown name is warned about once and
        /// its pieces are skipped, so the rest of the pass still runs.
        /// </summary>
        private static ConfigEntry<string> _floorTile, _wallTile, _thronePrefab, _wolf, _raven, _gold, _carpet, _light;

        /// <summary>Поворот трона, градусы.</summary>
        private static ConfigEntry<float> _throneRot;
        /// <summary>Высота зала изнутри и высота фонарей над полом, м.</summary>
        private static ConfigEntry<float> _height, _lanternHeight;

        private static ConfigEntry<bool> _lanterns;

        /// <summary>Префаб настенного фонаря и через сколько плит зала его вешать.</summary>
        private static ConfigEntry<string> _lantern;
        /// <summary>
        /// Counted in hall tiles; it is part of StyleKey, so changing it alters the signature and
        /// forces a rebuild.
        /// </summary>
        private static ConfigEntry<int> _lanternEvery;

        /// <summary>Чертог славы: отдельный зал в небе над морем.</summary>
        private static ConfigEntry<bool> _famePortal;

        /// <summary>Вход в Чертог славы — врата у стартового алтаря; выключено — портал за троном
        /// зала порталов.</summary>
        private static ConfigEntry<bool> _altarGate;

        /// <summary>Как далеко от центра алтаря на юг стоят врата, метры.</summary>
        private static ConfigEntry<float> _altarGateDistance;

        private void Awake()
        {
            Log = Logger;
            // Turning this off deletes nothing here; the next pass in Hall sees the false value
            // and destroys the signed pieces.
            Enabled = Config.Bind("General", "Enabled", true, "Убранство зала порталов. false — мод убирает всё, что поставил.");
            _floor = Config.Bind("Lining", "FloorTiles", true, "Пол — плитка поверх граустена.");
            _walls = Config.Bind("Lining", "WallTiles", true, "Стены изнутри — настенная плитка.");
            _ceiling = Config.Bind("Lining", "CeilingTiles", true, "Потолок — перевёрнутая напольная плитка.");
            _wallFlip = Config.Bind("Lining", "WallTileFlip", false, "Развернуть настенную плитку лицом к залу, если она видна изнанкой.");
            _floorTile = Config.Bind("Lining", "FloorTilePrefab", "blackmarble_tile_floor_2x2", "Плитка пола и потолка (2×2 м).");
            _wallTile = Config.Bind("Lining", "WallTilePrefab", "blackmarble_tile_wall_2x4", "Плитка стен (2 м шириной, 4 м высотой).");

            _throne = Config.Bind("Throne", "Throne", true, "Трон в центре зала и дорожка перед ним.");
            _thronePrefab = Config.Bind("Throne", "ThronePrefab", "piece_blackmarble_throne", "Трон.");
            _throneRot = Config.Bind("Throne", "ThroneRotationY", 180f, "Поворот трона, градусы (подобрать, если трон смотрит не в зал).");
            _carpet = Config.Bind("Throne", "CarpetPrefab", "jute_carpet", "Дорожка перед троном.");
            _retinue = Config.Bind("Throne", "Retinue", true, "Волки и вороны у трона, золото за ним.");
            _wolf = Config.Bind("Throne", "WolfPrefab", "darkwood_wolf", "Волки (Гери и Фреки).");
            _raven = Config.Bind("Throne", "RavenPrefab", "darkwood_raven", "Вороны (Хугин и Мунин).");
            _gold = Config.Bind("Throne", "GoldPrefab", "bar_gold_stack", "Золото у трона.");

            _lights = Config.Bind("Lights", "Lights", true, "Светильники вокруг трона.");
            // The layout compares this with the existing 4 m hall: when the hall is raised, Hall
            // removes the original ceiling tiles, and when it is back to 4 they are recreated.
            _height = Config.Bind("Lining", "Height", 8f, "Высота зала изнутри, м. Больше 4 — потолок зала ServersideQoL убирается, мраморные стены и "
                + "потолок поднимаются (зал ServersideQoL — 4 м); 4 — как построил ServersideQoL (его потолок возвращается).");
            _lanterns = Config.Bind("Lights", "Lanterns", true, "Настенные фонари двергов над порталами (если зал выше LanternHeight + 1 м).");
            _lantern = Config.Bind("Lights", "LanternPrefab", "piece_dvergr_lantern", "Настенный фонарь.");
            _lanternHeight = Config.Bind("Lights", "LanternHeight", 6f, "Высота фонарей над полом, м.");
            _famePortal = Config.Bind("Fame", "HallOfFame", true,
                "Чертог славы: отдельный зал в небе над морем, вход — врата у стартового алтаря (AltarGate) "
                + "или портал за троном зала порталов.");
            _altarGate = Config.Bind("Fame", "AltarGate", true,
                "Вход в Чертог славы — неразрушимые врата на каменной плите к югу от стартового алтаря "
                + "(с 0.3.0). false — портал за троном зала порталов ServersideQoL, как до 0.3.0 (нужен AutoPortalHub).");
            _altarGateDistance = Config.Bind("Fame", "AltarGateDistance", 20f,
                "Сколько метров от центра стартового алтаря на юг стоят врата.");
            _lanternEvery = Config.Bind("Lights", "LanternEvery", 2, "Через сколько плит зала (по 4 м) вешать фонари вдоль стены.");
            _light = Config.Bind("Lights", "LightPrefab", "piece_groundtorch_mist",
                "Светильник (по умолчанию «Факел с магическим огоньком» Туманных земель: без огня и дыма, разгоняет туман).");

            // Watches only the plugin's own settings file, so edits made while the server runs are
            // picked up without a restart.
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath));
            // The event fires on a watcher thread, so the handler only raises a flag;
            // Config.Reload itself runs inside Update on the main thread.
            _watcher.Changed += (_, __) => _reload = true;
            _watcher.EnableRaisingEvents = true;

            // Only the BossWatch class is patched, not the whole assembly.
            new Harmony(Guid).PatchAll(typeof(BossWatch));
            // Commands on the channel under "hall" are answered by HallAdmin.Handle; Verbs lists
            // the words it accepts.
            Elralix.Admin.AdminChannel.Register("hall", HallAdmin.Verbs, HallAdmin.Handle, Log);
            Log.LogInfo("Portal Hall " + Version + " загружен.");
        }

        /// <summary>
        /// Builds a fresh Style from the current values on every call, so one pass works from a
        /// single snapshot that a later reload cannot change under it.
        /// </summary>
        internal static Style CurrentStyle() => new Style
        {
            FloorTiles = _floor.Value, WallTiles = _walls.Value, CeilingTiles = _ceiling.Value, WallTileFlip = _wallFlip.Value,
            Throne = _throne.Value, Retinue = _retinue.Value, Lights = _lights.Value,
            FloorTile = _floorTile.Value, WallTile = _wallTile.Value, ThronePrefab = _thronePrefab.Value, ThroneRotY = _throneRot.Value,
            Wolf = _wolf.Value, Raven = _raven.Value, Gold = _gold.Value, Carpet = _carpet.Value, Light = _light.Value,
            Height = _height.Value, Lanterns = _lanterns.Value, Lantern = _lantern.Value, LanternHeight = _lanternHeight.Value, LanternEvery = _lanternEvery.Value,
            FamePortal = _famePortal.Value, AltarGate = _altarGate.Value, AltarGateDistance = _altarGateDistance.Value,
        };

        /// <summary>
        /// Time.time of the next regular pass; it starts at 0, so the first pass runs as soon as
        /// the world is ready.
        /// </summary>
        private float _nextTick;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Written by the watcher thread and read by Update, hence volatile.
        /// </summary>
        private volatile bool _reload;

        private void Update()
        {
            // Runs every frame ahead of the readiness checks, so the admin channel keeps ticking
            // even before the world is loaded.
            Elralix.Admin.AdminChannel.Tick();
            // A pending admin rebuild bypasses only the timer, not the readiness checks, which is
            // why a requested rebuild happens on the next frame of a loaded server.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated
                || (Time.time < _nextTick && !Hall.RebuildRequested)) return;
            // Set before the try block, so a pass that throws is still followed by a 10-second
            // pause instead of repeating on every frame.
            _nextTick = Time.time + 10f;
            try
            {
                // The flag is cleared before reloading, so a change saved during the reload raises
                // it again and is read on a later pass.
                if (_reload) { _reload = false; Config.Reload(); Log.LogInfo("Чертог: настройки перечитаны."); }
                // Polls the command file on each pass; its commands go through the same Handle as
                // channel commands.
                Elralix.Admin.AdminChannel.CheckFile(Guid, "Чертог", HallAdmin.Handle);
                Hall.Tick();
            }
            catch (System.Exception ex)
            {
                Log.LogError("Чертог: ошибка: " + ex);
            }
        }
    }

}
