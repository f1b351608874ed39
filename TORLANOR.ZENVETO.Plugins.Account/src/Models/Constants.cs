/*
 * Holds the numeric status reason and location-move option values that the account plugins compare
 * against and write on history records.
 */
namespace TORLANOR.ZENVETO.Plugins.Account.Models
{
    internal static class Constants
    {
        public static readonly int PendingStatusReasonCode = 1;
        public static readonly int CurrentStatusReasonCode = 964820001;
        public static readonly int FormerStatusReasonCode = 964820000;

        public static readonly int LocationMoveYes = 964820001;
        public static readonly int LocationMoveNo = 964820000;
    }
}
