/*
 * Builds a CashCheque with a voucher footer for orders that pass IsOrderValidForVoucher, only on a
 * terminal with points of sale. A voucher is requested from the UDS web API using the order's
 * current sums and cashier. Its remaining validity is computed, and CheckFooterFormatter fills in
 * the template. Returns null when the terminal has no point of sale, when the order is not
 * eligible, or on any exception.
 */
using System;
using System.IO;
using System.Linq;

using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.WebApi;
using WebApiModels = LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;

using PluginExceptionHandler = LormeDor.Plugin.Front.UDS.Exceptions.ExceptionHandler;

namespace LormeDor.Plugin.Front.UDS.Footers
{
    public static class CheckWithFooter
    {
        #region [ Fields ]

        /// <summary>
        /// Evaluated once, when the type is first used; later changes to the terminal's points of
        /// sale are not seen.
        /// </summary>
        private readonly static bool _isPointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale().Any();
        private const string _source = "Check footer creator";

        #endregion [ Fields ]

        public static CashCheque Get(Guid orderId)
        {
            if (!_isPointOfSale)
            {
                return null;
            }

            IOrder order = PluginContext.Operations.GetOrderById(orderId);

            try
            {
                // The eligibility check may call the web API, and a further call creates the
                // voucher, so every print that gets this far creates a new voucher.
                if (!BonusSystem.IsOrderValidForVoucher(order.Id))
                {
                    return null;
                }

                PluginLogger.Current.LogInfo(_source, $"Creating check footer with voucher...");

                string template = File.ReadAllText(FooterLocation.GetCheckTemplatePath());
                WebApiModels.VoucherResponse voucher = GetVoucher(order);
                TimeSpan expiresAfter = GetExpiresAfter(voucher.Expires);
                var footer = CheckFooterFormatter.GetFooter(template, voucher.Points, voucher.Code, voucher.QrCodeText, expiresAfter);

                var cashCheque = new CashCheque
                {
                    AfterCheque = footer
                };

                PluginLogger.Current.LogInfo(_source, $"Check footer with voucher created.");
                return cashCheque;
            }
            catch (Exception e)
            {
                PluginExceptionHandler.Handle(_source, e, $"Unable to create check footer with voucher for order '{order.Number}'.");
                return null;
            }
        }

        private static WebApiModels.VoucherResponse GetVoucher(IOrder order)
        {
            var orderData = IikoHelper.GetOrderCurrentData(order);
            // The receipt carries the order number, the initial sum and the ignorable-products sum
            // as they are right now.
            var receipt = new WebApiModels.ReceiptBase(order.Number, orderData.InitialResultSum, orderData.IgnorableProductsSum);
            var voucherRequest = new WebApiModels.VoucherRequest(new WebApiModels.Cashier(order.Cashier.Id, order.Cashier.Name), receipt);
            WebApiModels.VoucherResponse voucher = WebClientBonusSystem.Current.CreateVoucher(voucherRequest);

            return voucher;
        }

        /// <summary>
        /// Subtracts the current UTC time whatever the Kind of expirationTime is; an expiry in the
        /// past gives a negative span.
        /// </summary>
        private static TimeSpan GetExpiresAfter(DateTime expirationTime)
        {
            return expirationTime.Subtract(DateTime.UtcNow);
        }
    }
}
