/*
 * Decides, order by order, whether the UDS bonus system applies, and records an order's bonus
 * state. That state is a BonusData stored in the order's external data under the OrdersBonusCache
 * key. AccrueBonus and WriteOffBonus write it, IsOrderWithClientUsesBonusSystem tests whether it
 * is there, and the footer builders read it. IsOrderValidForVoucher chains several checks before
 * allowing a voucher for a client who does not use UDS. UnmarkOrderAsClientUsesBonusSystem clears
 * the order from the caches and queues removal of its discount through
 * DeleteUdsDiscountOrdersCache, whose OrderAdded event it connects to DiscountHelper the first
 * time it gets that far.
 */
using System;
using System.Linq;

using Get.Component.ExternalDataComponent;

using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.WebApi;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Properties;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

using WebApiModels = LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;

namespace LormeDor.Plugin.Front.UDS.BonusSystemService
{
	public static class BonusSystem
	{
		#region [ Fields ]

		private const string _source = "BonusSystem";

		private static readonly PluginLogger _logger = PluginLogger.Current;

		/// <summary>
		/// Set after OnDeleteDiscountOrderAdded is attached to OrderAdded, so later unmark calls do
		/// not attach the handler again and a queued order is handled once per add.
		/// </summary>
		private static bool _deleteUdsFromOrderSubscribed;

		#endregion [ Fields ]

		#region [ Methods ]

		/// <summary>
		/// The checks run in order and the first one that fails returns false. The order fails if
		/// it has bonus data or a UDS payment, if its ignorable-products sum is not valid, or if it
		/// has discounts while PrintVoucherWithIikoDiscount is off. Only a Common order with
		/// PrintVoucherForNonUdsClients on, whose company policy is CHARGE_SCORES, returns true.
		/// Reaching the last step makes a web API call for the company settings.
		/// </summary>
		public static bool IsOrderValidForVoucher(Guid orderId)
		{
			IOrder order = PluginContext.Operations.GetOrderById(orderId);

			// An order without an order type is treated as Common.
			var orderType = Resto.Front.Api.Data.Organization.OrderServiceTypes.Common;
			if (order.OrderType != null)
			{
				orderType = order.OrderType.OrderServiceType;
			}

			_logger.LogInfo(_source, $"Checking is order '{order.Number}' valid for voucher...");

			// A payment of any active UDS payment type disqualifies the order just as stored bonus
			// data does.
			if (IsOrderWithClientUsesBonusSystem(orderId) || order.Payments.Any(x => PluginContext.Operations.GetActivePaymentTypes(UDSPlugin.PaymentSystemUDS).Any(y => y.Id == x.Type.Id)))
			{
				_logger.LogInfo(_source, "Order is not valid for voucher because client uses bonus system.");
				return false;
			}
			if (!IgnorableProductGroupHelper.Current.IsIgnorableProductsSumValid(order))
			{
				_logger.LogInfo(_source, "Order is not valid for voucher because ignorable products sum equals or more non-ignorable.");
				return false;
			}
            if (DiscountHelper.IsOrderContainDiscounts(order) && !AppSettings.Default.PrintVoucherWithIikoDiscount)
            {
                _logger.LogInfo(_source, "Order is not valid for voucher because order contains discounts.");
                return false;
            }
            // Any service type other than Common, or the setting being off, falls through to the
            // final false.
            if (orderType == Resto.Front.Api.Data.Organization.OrderServiceTypes.Common && AppSettings.Default.PrintVoucherForNonUdsClients)
			{
				WebApiModels.CompanySettings companySettings = WebClientBonusSystem.Current.GetCompanySettings();
				if (companySettings.BaseDiscountPolicy == WebApiModels.DiscountPolicy.CHARGE_SCORES)
				{
					return true;
				}

				_logger.LogInfo(_source, $"Order is not valid for voucher because company discount policy is '{companySettings.BaseDiscountPolicy}'.");
				return false;
			}

			_logger.LogInfo(_source, "Order is not valid for voucher because config settings or order is not regular.");
			return false;
		}

		public static bool IsOrderWithClientUsesBonusSystem(Guid orderId)
		{
			IOrder order = PluginContext.Operations.GetOrderById(orderId);
			// Only the presence of the key counts; the stored values are not checked.
			return ExternalDataHelper.ExternalDataContains(order, OrderBonusesCache.ExternalDataOrdersBonusCache);
		}

		public static void UnmarkOrderAsClientUsesBonusSystem(IOrder order)
		{
			// If the order is already queued for discount deletion, nothing is done, so the caches
			// are not cleared twice and the order is not queued again.
			if (DiscountHelper.IsOrderWaitingDiscountDeleting(order)) return;

			if (!_deleteUdsFromOrderSubscribed)
			{
				DeleteUdsDiscountOrdersCache.Current.OrderAdded += DiscountHelper.OnDeleteDiscountOrderAdded;
				_deleteUdsFromOrderSubscribed = true;
			}

			PluginLogger.Current.LogInfo(_source, $"Unassigning UDS from order '{order.Number}'...");
			CachesManager.RemoveFromCaches(order.Id);
			// The order is queued only when a UDS discount is actually on it; adding it raises
			// OrderAdded in the background, which starts the deletion.
			if (DiscountHelper.TryGetUdsDiscountFromOrder(order, out IDiscountItem _))
			{
				DeleteUdsDiscountOrdersCache.Current.Add(order);
			}
		}
		
		/// <summary>
		/// Points accrue only when the participant's discount rate is exactly zero.
		/// </summary>
		public static bool IsPointsAccrueAvailable(WebApiModels.ClientInfo clientInfo) => clientInfo.User.Participant.DiscountRate == 0m;

		/// <summary>
		/// Write-off needs a valid ignorable-products sum and either a code search or a phone
		/// search with WriteOffPointsByPhone enabled.
		/// </summary>
		public static bool IsPointsWriteOffAvailable(ClientSearchData clientSearchData, IOrder order)
		{
			return IgnorableProductGroupHelper.Current.IsIgnorableProductsSumValid(order) &&
				(clientSearchData.SearchType == ClientSearch.ByCode || (clientSearchData.SearchType == ClientSearch.ByPhoneNumber && AppSettings.Default.WriteOffPointsByPhone));
		}

		/// <summary>
		/// Returns the purchase's MaxPoints when write-off is allowed for this search and order,
		/// otherwise 0.
		/// </summary>
		public static decimal GetPointsToWriteOff(WebApiModels.ClientInfo clientInfo, ClientSearchData clientSearchData, IOrder order)
		{
			if (!IsPointsWriteOffAvailable(clientSearchData, order))
			{
				return 0m;
			}

			return clientInfo.Purchase.MaxPoints;
		}

		/// <summary>
		/// For example, InitialResultSum 1000 with 200 points and a discount of 50 gives 1000 - 250
		/// = 750.
		/// </summary>
		public static decimal GetAmountToBePaid(OrderData orderData, BonusData bonusData)
		{
			return orderData.InitialResultSum - bonusData.Total;
		}

		/// <summary>
		/// The stored PointsToWriteOff is always 0 here. Any BonusData already on the order is
		/// replaced.
		/// </summary>
		public static void AccrueBonus(Guid orderId, IOperationService operationService, decimal availablePointsToWriteOff, decimal discount, decimal balance, string clientName, ClientSearchData clientSearchData)
		{
			int pointsToWriteOff = 0;

			IOrder order = PluginContext.Operations.GetOrderById(orderId);

			_logger.LogInfo(_source, $"Accruing bonus for '{order.Number}' order. PointToWriteOff '{pointsToWriteOff}'. Discount '{discount}'...");

			UdsExternalDataHelper.ExternalDataAddOrUpdate(
				order,
				operationService,
				OrderBonusesCache.ExternalDataOrdersBonusCache,
				new BonusData
				{
					AvailablePointsToWriteOff = availablePointsToWriteOff,
					Balance = balance,
					ClientName = clientName,
					ClientSearchData = clientSearchData,
					DiscountAmount = discount,
					PointsToWriteOff = pointsToWriteOff
				});
		}

		/// <summary>
		/// Stores the same record as AccrueBonus but keeps the given pointsToWriteOff, so Total
		/// includes the points.
		/// </summary>
		public static void WriteOffBonus(Guid orderId, IOperationService operationService, decimal availablePointsToWriteOff, decimal pointsToWriteOff, decimal discount, decimal balance, string clientName, ClientSearchData clientSearchData)
		{
			IOrder order = PluginContext.Operations.GetOrderById(orderId);

			_logger.LogInfo(_source, $"Writing-off bonus for '{order.Number}' order. PointToWriteOff '{pointsToWriteOff}'. Discount '{discount}'...");

			UdsExternalDataHelper.ExternalDataAddOrUpdate(
				order,
				operationService,
				OrderBonusesCache.ExternalDataOrdersBonusCache,
				new BonusData
				{
					AvailablePointsToWriteOff = availablePointsToWriteOff,
					Balance = balance,
					ClientName = clientName,
					ClientSearchData = clientSearchData,
					DiscountAmount = discount,
					PointsToWriteOff = pointsToWriteOff
				});
		}

        #endregion [ Methods ]
    }
}
