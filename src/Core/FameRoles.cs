/*
 * Role strings written under Hall.RoleKey into the add-on's pieces, so later passes and the status
 * report can pick out one piece, such as a portal or a chest, among the signed ones. Indexed roles
 * append the number to a fixed prefix, for example BossStand(2) gives "fame.boss.stand.2". Titled
 * is an immutable record of id, title and optional trophy.
 */
namespace PortalHall.Core
{
    /// <summary>Роли деталей чертога — строки, которые мод пишет в ZDO своих деталей.</summary>
    public static class FameRoles
    {
        /// <summary>Портал зала порталов → Чертог славы.</summary>
        public const string HubPortal = "fame.portal.hub";
        /// <summary>Портал Чертога славы.</summary>
        public const string FamePortal = "fame.portal.fame";

        /// <summary>Врата входа у стартового алтаря.</summary>
        public const string AltarPortal = "fame.portal.altar";

        /// <summary>Каменная плита под вратами у алтаря.</summary>
        public const string AltarFloor = "fame.altar.floor";

        /// <summary>Табличка сундука сокровищницы.</summary>
        public const string TreasureSign = "treasure.sign";

        /// <summary>Сундуки и таблички скупщика.</summary>
        public const string BuyerSellChest = "buyer.chest.sell";
        public const string BuyerSellSign = "buyer.sign.sell";
        public const string BuyerSalvageChest = "buyer.chest.salvage";
        public const string BuyerSalvageSign = "buyer.sign.salvage";

        /// <summary>Сундук банка и его табличка.</summary>
        public const string BankChest = "bank.chest";
        public const string BankSign = "bank.sign";

        /// <summary>Метка порталов Чертога славы.</summary>
        public const string PortalTag = "Чертог славы";

        /// <summary>Подставка для трофея босса.</summary>
        public static string BossStand(int i) => "fame.boss.stand." + i;
        /// <summary>Табличка у подставки босса.</summary>
        public static string BossSign(int i) => "fame.boss.sign." + i;
        /// <summary>
        /// The index is only appended, as in BossStand, so callers must keep indexes distinct
        /// within each kind for pieces to stay apart.
        /// </summary>
        public static string TrialSign(int i) => "fame.trial.sign." + i;
        public static string RaidSign(int i) => "fame.raid.sign." + i;
        public static string RecordSign(int i) => "fame.record.sign." + i;
        public static string RenownSign(int i) => "fame.renown.sign." + i;

        /// <summary>Заголовок секции.</summary>
        public static string Header(string what) => "fame.header." + what;

        /// <summary>Сундуки и таблички заказов.</summary>
        public static string OrderChest(int i) => "order.chest." + i;
        public static string OrderSign(int i) => "order.sign." + i;
    }

    /// <summary>Запись с идентификатором, названием и, для боссов, трофеем.</summary>
    public sealed class Titled
    {
        /// <summary>
        /// trophy defaults to null for entries that are not bosses.
        /// </summary>
        public Titled(string id, string title, string trophy = null)
        {
            Id = id;
            Title = title;
            Trophy = trophy;
        }

        /// <summary>
        /// Get-only properties set in the constructor, so an instance cannot change after it is
        /// created.
        /// </summary>
        public string Id { get; }
        public string Title { get; }
        public string Trophy { get; }
    }
}
