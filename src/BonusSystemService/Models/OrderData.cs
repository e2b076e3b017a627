/*
 * Sums of an order used for the bill's amount to be paid and for voucher receipts.
 */
namespace LormeDor.Plugin.Front.UDS.BonusSystemService.Models
{
    public class OrderData
    {
        #region [ Properties ]

        public decimal IgnorableProductsSum { get; set; }

        public decimal InitialResultSum { get; set; }

        /// <summary>
        /// For example, 1000 - 200 = 800.
        /// </summary>
        public decimal ResultSumExcludeIgnorableProductsSum => InitialResultSum - IgnorableProductsSum;

        #endregion [ Properties ]
    }
}
