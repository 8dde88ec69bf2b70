/*
 * Builds the role strings stored under Hall.RoleKey on hall-of-fame and order pieces, so they can
 * be found again by meaning. Indexed roles append the catalog or slot index; for example,
 * BossSign(3) gives "fame.boss.sign.3".
 */
namespace PortalHall.Core
{
    // Роли деталей чертога славы (ключ RoleKey).
    public static class FameRoles
    {
        public const string HubPortal = "fame.portal.hub";
        public const string FamePortal = "fame.portal.fame";
        public const string TreasureSign = "treasure.sign";
        public const string PortalTag = "Чертог славы";

        public static string BossStand(int i) => "fame.boss.stand." + i;
        public static string BossSign(int i) => "fame.boss.sign." + i;
        public static string TrialSign(int i) => "fame.trial.sign." + i;
        public static string RaidSign(int i) => "fame.raid.sign." + i;
        public static string RecordSign(int i) => "fame.record.sign." + i;
        public static string Header(string what) => "fame.header." + what;
        public static string OrderChest(int i) => "order.chest." + i;
        public static string OrderSign(int i) => "order.sign." + i;
    }
}
