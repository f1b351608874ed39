/*
 * Holds the fixed record name and the option-set codes that the plugins compare against and write.
 */
namespace TORLANOR.ZENVETO.Plugins.CustomerLocationHistory.Models
{
    static class Constants
    {
        public static readonly string NoLocationName = "NO LOCATION";
        public static readonly int PendingStatusReasonCode = 1;
        public static readonly int CurrentStatusReasonCode = 964820001;
        public static readonly int FormerStatusReasonCode = 964820000;
        /// <summary>
        /// Written to the account's location-move choice once a move completes.
        /// </summary>
        public static readonly int LocationMoveNo = 964820000;
    }
}
