/*
 * Answers the "hall" admin commands. help returns fixed text, status reads the world and builds a
 * HallReport without changing anything, and rebuild only sets Hall.RebuildRequested so the next
 * Update performs it. The report reuses Hall's lookups for the hub, Fame's for the hall of fame
 * and Altar's for the altar gate. It also counts the entries in the chronicle file for the current
 * world.
 */
using System.Linq;
using PortalHall.Core;
using Elralix.Admin;
using Elralix.Chronicle;

namespace PortalHall
{
    /// <summary>Команды #hall: сводка по залу порталов, Чертогу славы и вратам у алтаря,
    /// ручная пересборка на ближайшем обходе.</summary>
    internal static class HallAdmin
    {
        private const string HelpText = "status — зал порталов (размер, наши детали, подпись), Чертог славы (детали, подпись, порталы), "
            + "врата у алтаря, записи летописи, отсутствующие префабы\n"
            + "rebuild — пересобрать на ближайшем обходе: зал порталов и врата у алтаря ставятся заново, "
            + "Чертог славы сверяется на месте (сундуки и их содержимое остаются)";

        private const string NotLoaded = "мир ещё не загружен";

        internal static readonly string[] Verbs =
        {
            "status", "help",
            "rebuild",
        };

        /// <summary>
        /// Same readiness checks as Plugin.Update minus the server check, so status and rebuild
        /// answer with the not-loaded text instead of touching managers that do not exist yet.
        /// </summary>
        private static bool WorldReady => ZNet.instance != null && ZDOMan.instance != null
            && ZNetScene.instance != null && ZoneSystem.instance != null && ZoneSystem.instance.LocationsGenerated;

        /// <summary>
        /// Unknown verbs get the shared protocol reply, which is given the Verbs list.
        /// </summary>
        public static string Handle(string line, string admin, string adminId)
        {
            var cmd = AdminCommand.Parse(line);
            switch (cmd.Verb)
            {
                case "help":
                    return HelpText;
                case "status":
                    return WorldReady ? Report().Text() : NotLoaded;
                case "rebuild":
                    // Пересборку выполняет Hall на ближайшем обходе.
                    if (Plugin.Enabled.Value) return WorldReady ? Rebuild(admin) : NotLoaded;
                    // Rebuild is refused while disabled, since a disabled pass only removes
                    // pieces.
                    return "модуль выключен в настройках (Enabled = false)";
                default:
                    return AdminProtocol.Unknown(cmd.Verb, Verbs);
            }
        }

        /// <summary>
        /// Returns at once; the reply can promise a result within a second because Update stops
        /// waiting for its timer once the flag is set.
        /// </summary>
        private static string Rebuild(string admin)
        {
            Hall.RebuildRequested = true;
            Plugin.Log.LogInfo($"Чертог: пересборка запрошена ({AdminProtocol.ForLog(admin)}).");
            return "пересборка запрошена: в течение секунды зал порталов и врата у алтаря будут "
                + "поставлены заново, Чертог славы сверен на месте (сундуки и их содержимое остаются); "
                + "итог — в журнале «Чертог: зал …» и «Чертог славы: оставлено …»";
        }

        private static HallReport Report()
        {
            var style = Plugin.CurrentStyle();
            // Near is called separately for each anchor and each call returns its own list, so the
            // hub, fame and altar sets do not overwrite each other.
            var near = Hall.Near(Hall.HubAnchor);
            var hubTiles = Hall.HubTiles(near);
            var bounds = Hall.BoundsOf(hubTiles);
            var report = new HallReport
            {
                Enabled = Plugin.Enabled.Value,
                HubFound = bounds != null,
                FameEnabled = style.FamePortal,
                RebuildPending = Hall.RebuildRequested,
                AltarGate = style.AltarGate,
                // Детали в небе у зала без подписи модуля.
                HubSkyObjects = Hall.SkyObjects(near).Count(z => z.GetString(Hall.SigKey, "") == ""),
            };
            // Read even when no hall is found, so the hub portal below can still be taken from
            // these pieces.
            var hubOurs = Hall.Ours(near);
            if (bounds != null)
            {
                var sig = Hall.Signature(bounds, style);
                report.TilesX = bounds.TilesX;
                report.TilesZ = bounds.TilesZ;
                report.HubOurs = hubOurs.Count;
                report.HubExpected = Hall.Items(bounds, style).Count;
                // True only if at least one signed piece exists and all of them carry the current
                // signature; zero pieces reads as not OK.
                report.HubSignatureOk = hubOurs.Count > 0 && hubOurs.All(z => z.GetString(Hall.SigKey, "") == sig);
            }

            var fameAnchor = Fame.Anchor();
            var fameOurs = Hall.Ours(Hall.Near(fameAnchor));
            var fameSig = Fame.Signature(style);
            report.FameOurs = fameOurs.Count;
            // The expected count is 0 while the hall of fame is off.
            report.FameExpected = style.FamePortal ? Fame.Items(fameAnchor, style).Count : 0;
            report.FameSignatureOk = fameOurs.Count > 0 && fameOurs.All(z => z.GetString(Hall.SigKey, "") == fameSig);

            var hubPortal = hubOurs.FirstOrDefault(z => z.GetString(Hall.RoleKey) == FameRoles.HubPortal);
            var altar = Altar.Temple();
            if (altar != null)
            {
                var ours = Hall.Ours(Hall.Near(altar.Value));
                var items = Altar.Items(altar.Value, style);
                report.AltarFound = true;
                report.AltarOurs = ours.Count;
                report.AltarExpected = items.Count;
                var place = items.FirstOrDefault(i => i.Role == FameRoles.AltarPortal);
                report.AltarPlace = place == null ? "" : $"({place.X:0.#}; {place.Y:0.##}; {place.Z:0.#})";
                // With the altar gate on, the entrance checked for linking is the altar portal
                // instead of the hub portal, the same choice Hall.Tick makes.
                if (style.AltarGate)
                    hubPortal = ours.FirstOrDefault(z => z.GetString(Hall.RoleKey) == FameRoles.AltarPortal);
            }
            var fame = fameOurs.FirstOrDefault(z => z.GetString(Hall.RoleKey) == FameRoles.FamePortal);
            report.GatesLinked = Fame.Linked(hubPortal, fame);

            var entries = ChronicleFile.Read(
                ChronicleFile.PathFor(BepInEx.Paths.ConfigPath, ZNet.instance.GetWorldName()), out _);
            report.ChronicleEntries = entries.Count;
            // Sorted ordinally so the listing does not depend on insertion order or culture.
            report.MissingPrefabs = Hall.Missing.OrderBy(n => n, System.StringComparer.Ordinal).ToList();
            return report;
        }
    }
}
