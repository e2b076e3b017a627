/*
 * The bonus state of one order, stored in external data by BonusSystem and read when the bill
 * footer is built.
 */
namespace LormeDor.Plugin.Front.UDS.BonusSystemService.Models
{
    public class BonusData
    {
        #region [ Properties ]

        public ClientSearchData ClientSearchData { get; set; }

        public string ClientName { get; set; }

        public decimal AvailablePointsToWriteOff { get; set; }

        public decimal PointsToWriteOff { get; set; }

        public decimal DiscountAmount { get; set; }

        /// <summary>
        /// For example, 100 points and a discount of 50 give 150, which GetAmountToBePaid subtracts
        /// from the initial sum.
        /// </summary>
        public decimal Total => PointsToWriteOff + DiscountAmount;

        public decimal Balance { get; set; }

        #endregion [ Properties ]
    }
}
