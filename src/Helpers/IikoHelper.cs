/*
 * Wraps the Front API calls this plugin needs. Some log lists of names and ids for discounts,
 * product groups, payment types and delivery products, for use in settings. Others find the
 * external payment type named by PaymentSettings.Name and keep one payment of that type on an
 * order equal to the points being written off. GetNonEmptyRootGroups starts the group walk in
 * IgnorableProductGroupHelper, and GetOrderCurrentData reads that helper's per-order total back.
 * Payment edits fetch the order again before each operation and authenticate anew with
 * GetCredentials every time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using Get.Component.ExternalDataComponent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;

namespace LormeDor.Plugin.Front.UDS.Helpers
{
    public static class PaymentSettings
    {
        public static string Name => "UDS";

        public static string Key => "UDS API";
    }

    public static class IikoHelper
    {
        public static ICredentials GetCredentials()
        {
            // Authenticates by a fixed PIN on each call; nothing is cached.
            return PluginContext.Operations.AuthenticateByPin("<PIN>");
        }

        public static void LogFlexibleDiscountsInfo()
        {
            // Keeps only active discount types that use a flexible sum.
            var gibkieSkidki = PluginContext.Operations.GetDiscountTypes().Where(x => x.IsActive && x.DiscountByFlexibleSum).ToList();
            var sb = new StringBuilder("\n");

            sb.AppendLine("Список id активных гибких скидок для настройки конфигурационного файла:");

            foreach (var gibkieSkidka in gibkieSkidki)
                sb.Append(gibkieSkidka.Name).Append(" - ").Append(gibkieSkidka.Id).AppendLine();

            // Each log method builds a name-and-id list like this one and writes it as a single
            // info entry with an empty first argument.
            PluginLogger.Current.LogInfo("", sb.ToString());
        }

        public static void LogGroupsInfo()
        {
            var activeGroups = PluginContext.Operations.GetProductGroups().ToList();
            var sb = new StringBuilder("\n");

            sb.AppendLine("Список id групп продуктов:");

            foreach (var group in activeGroups)
                sb.Append(group.Name).Append(" - ").Append(group.Id).AppendLine();

            PluginLogger.Current.LogInfo("", sb.ToString());
        }

        public static void LogPaymentTypes()
        {
            var paymentTypes = PluginContext.Operations.GetPaymentTypes().Where(p => p.IsEnabled).ToList();
            var sb = new StringBuilder("\n");

            sb.AppendLine("Список активных типов оплат:");

            foreach (var type in paymentTypes)
                sb.Append(type.Name).Append(" - ").Append(type.Id).AppendLine();

            PluginLogger.Current.LogInfo("", sb.ToString());
        }

        public static void LogProductsForUdsDelivery()
        {
            // Lowercasing the name makes the match on the word case-insensitive.
            var products = PluginContext.Operations.GetActiveProducts().Where(p => p.IsActive && p.Name.ToLower().Contains("delivery")).ToList();
            var sb = new StringBuilder("\n");

            sb.AppendLine("Список блюд для добавления стоимости доставки:");

            foreach (var product in products)
                sb.Append(product.Name).Append(" - ").Append(product.Id).AppendLine();

            PluginLogger.Current.LogInfo("", sb.ToString());
        }

        public static List<IProductGroup> GetNonEmptyRootGroups()
        {
            // A root is a group without a parent; roots with neither child groups nor products are
            // left out.
            return PluginContext.Operations.GetProductGroups().Where(x => (x.GetChildGroups().Count > 0
                                                                          || x.GetChildProducts().Count > 0)
                                                                          && x.TryGetParent() == null).ToList();
        }

        public static OrderData GetOrderCurrentData(IOrder order)
        {
            // When the ignorable total is not below the order sum, the order sum itself is used:
            // with a result of 400 and ignorable items worth 450, the value is 400.
            var ignorableProductsSum = IgnorableProductGroupHelper.Current.GetIgnorableProductsSum(order.Id);

            return new OrderData
            {
                InitialResultSum = order.ResultSum,
                IgnorableProductsSum = IgnorableProductGroupHelper.Current.IsIgnorableProductsSumValid(order) ? ignorableProductsSum : order.ResultSum
            };
        }
        
        public static void AddOrChangePaymentItem(IOrder order, IOperationService operationService, BonusData bonusData)
        {
            var paymentType = GetUdsPaymentType();

            // Does nothing when the payment type is missing, bonus data is null or no points are
            // to be written off; an existing payment is then left unchanged.
            if (paymentType != null && bonusData != null)
            {
                if (bonusData.PointsToWriteOff > 0)
                {
                    // The order is fetched again before each call so that each operation works on
                    // its latest version.
                    order = ExternalDataHelper.GetUpdatedOrder(order);
                    var paymentItem = GetPaymentItem(order);

                    if (paymentItem == null)
                    {
                        order = ExternalDataHelper.GetUpdatedOrder(order);
                        // A new payment is created for the points, and then its sum is set once
                        // more to the same value.
                        var newPaymentItem = operationService.AddPaymentItem(bonusData.PointsToWriteOff, null, paymentType,
                            order, GetCredentials());

                        order = ExternalDataHelper.GetUpdatedOrder(order);
                        operationService.ChangePaymentItemSum(bonusData.PointsToWriteOff, bonusData.PointsToWriteOff,
                            bonusData.PointsToWriteOff, newPaymentItem, order, GetCredentials());
                    }
                    else if (paymentItem.Sum != bonusData.PointsToWriteOff && paymentItem.Status != PaymentStatus.Processed)
                    {
                        // Reached only when the existing payment's sum differs and it has not been
                        // processed; a processed payment keeps its sum.
                        order = ExternalDataHelper.GetUpdatedOrder(order);
                        operationService.ChangePaymentItemSum(bonusData.PointsToWriteOff, bonusData.PointsToWriteOff,
                            bonusData.PointsToWriteOff, paymentItem, order, GetCredentials());
                    }
                }
            }
        }

        public static bool WasOrderClosedWithProperPaymentType(IOrder order, BonusData bonusData)
        {
            if (bonusData != null)
            {
                if (bonusData.PointsToWriteOff > 0)
                {
                    // When points are being written off, the order counts as properly closed only
                    // if it carries a payment of the bonus type; in every other case it does.
                    return GetPaymentItem(order) != null;
                }
            }
            
            return true;
        }

        public static IPaymentItem GetPaymentItem(IOrder order)
        {
            var paymentType = GetUdsPaymentType();

            // Null when the UDS payment type is not configured, so no payment of the order matches.
            return order.Payments.FirstOrDefault(x => x.Type.Id == paymentType?.Id);
        }

        public static IPaymentType GetUdsPaymentType()
        {
            // Takes the first external payment type whose name exactly equals
            // PaymentSettings.Name.
            return PluginContext.Operations.GetPaymentTypes().FirstOrDefault(x => x.Kind == PaymentTypeKind.External && x.Name == PaymentSettings.Name);
        }
    }
}
