/*
 * Turns an incoming UDS order into a delivery or pickup order in the iiko front and records it in
 * two JSON-backed caches. CreateDelivery first lets ClearOldDelivery drop a stale record and then
 * skips any UDS id that is still recorded. It also filters by pickup branch and terminal setting.
 * Client, order, items, delivery fee, payments, discount and bonus prepayment all go into one edit
 * session, which is submitted once. Only after that submit succeeds are both caches written. Every
 * exception inside CreateDelivery is logged, shown on the front and turned into a false result.
 */
namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using LormeDor.Plugin.Front.UDS.BonusSystemService;
    using LormeDor.Plugin.Front.UDS.Exceptions;
    using LormeDor.Plugin.Front.UDS.Helpers;
    using LormeDor.Plugin.Front.UDS.Properties;
    using LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models;
    using Get.Common.Cache;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Brd;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Editors;
    using Resto.Front.Api.Editors.Stubs;
    using Resto.Front.Api.Exceptions;

    public class DeliveryOrderHelper
    {
        /// <summary>
        /// Used as the prefix of log lines and as the source passed to ExceptionHandler.
        /// </summary>
        private const string Sourse = nameof(DeliveryOrderHelper);
        
        /// <summary>
        /// Set as the origin name of each created order and passed as the source of the
        /// configuration error messages shown on the front.
        /// </summary>
        public const string UdsOriginName = "UDS";

        /// <summary>
        /// Maps a UDS order id to the local time its iiko order was created, persisted as JSON in
        /// the plugin data storage directory; CreateDelivery checks it to avoid creating the same
        /// UDS order twice, and ClearOldDelivery expires its entries.
        /// </summary>
        private static readonly SerializableCache<int, DateTime> CreatedDeliveryCache =
            new SerializableCache<int, DateTime>(
                $@"{
                        PluginContext.Integration.GetDataStorageDirectoryPath()
                    }\CreatedDeliveryCache.json");

        /// <summary>
        /// Read once from settings when the type is initialised, so a later change to BranchId in
        /// settings is not seen by this field.
        /// </summary>
        private static long _udsBranchId = AppSettings.Default.BranchId;

        /// <summary>
        /// Public map from the created iiko delivery id to the UDS order id, persisted as JSON next
        /// to the other cache; it is written only after a successful submit.
        /// </summary>
        public static readonly SerializableCache<Guid, long> UdsOrderIikoOrderIdMapCache =
            new SerializableCache<Guid, long>(
                $@"{
                        PluginContext.Integration.GetDataStorageDirectoryPath()
                    }\UdsOrderIdIikoOrderIdMapCache.json");
        
        /// <summary>
        /// Returns true only when the order was submitted to iiko; false means it was skipped,
        /// rejected by configuration checks, or failed with an exception that was already logged
        /// and shown.
        /// </summary>
        public static bool CreateDelivery(UdsOrder udsOrder)
        {
            try
            {
                // Runs before the duplicate check so that a record older than two days is removed
                // first and the same UDS id can be created again.
                ClearOldDelivery(udsOrder.Id);

                //если заказ уже создан в качестве предзаказа, то пропускаем его
                if (CreatedDeliveryCache.Contains(udsOrder.Id))
                {
                    PluginContext.Log.Info(
                        $@"Order {
                                udsOrder.Id
                            } from UDS can't created, because he will be created in iiko early!");

                    return false;
                }

                PluginContext.Log.Info("Start creating delivery...");

                #region CheckTypeDelivery

                // Only pickup orders are tied to the configured branch; a DELIVERY order is never
                // compared against the branch id.
                if (udsOrder.Order.Delivery.Type == UdsDeliveryOrderType.PICKUP
                    && !_udsBranchId.Equals(udsOrder.Order.Delivery.Branch.Id))
                {
                    PluginContext.Log.Info(
                        $@"{Sourse}: Delivery order {
                                udsOrder.Id
                            } will not be created, because branch id from config: {
                                _udsBranchId
                            } not equals branch id {
                                udsOrder.Order.Delivery.Branch.Id
                            } from uds order!");

                    return false;
                }

                // Courier deliveries are accepted only on terminals configured to work with
                // delivery; pickup orders pass this check regardless.
                if (!AppSettings.Default.IsTerminalWorksWithDelivery && udsOrder.Order.Delivery.Type == UdsDeliveryOrderType.DELIVERY)
                {
                    PluginContext.Log.Info(
                        $@"{
                                Sourse
                            }: Delivery order {
                                udsOrder.Id
                            } will not be created, because this terminal cannot work with delivery order type, check config settings IsTerminalWorksWithDelivery!");

                    return false;
                }

                #endregion
                
                // All changes below go into this one session, so an early return or exception
                // before SubmitChanges leaves nothing created in iiko.
                var session = PluginContext.Operations.CreateEditSession();

                var phone = udsOrder.Order.Delivery.ReceiverPhone;
                var name = udsOrder.Order.Delivery.ReceiverName;
                
                // An existing client is reused when one is found by the receiver phone; otherwise
                // a new client is created with that phone as its main number and the receiver
                // name.
                if (!TryGetClientByPhone(phone, out var clientStub))
                {
                    var phoneDtoList = new List<PhoneDto>();
                    Guid clientId;
                    // Keeps generating ids until one is not taken by an existing client.
                    do
                    {
                        clientId = Guid.NewGuid();
                    } while (TryGetClientById(clientId));

                    phoneDtoList.Add(new PhoneDto { IsMain = true, PhoneValue = phone });
                    clientStub = session.CreateClient(clientId, name, phoneDtoList, null, DateTime.Now);
                }

                var frontSettings = PluginContext.Operations.GetFrontDeliverySettings();
                // Last picks the final active default order type for each service type; if none
                // matches, Last throws and the catch block turns that into false.
                var orderTypeCourier =
                    PluginContext.Operations.GetOrderTypes().Last(type =>
                        type.IsActive && type.IsDefaultForServiceType &&
                        type.OrderServiceType == OrderServiceTypes.DeliveryByCourier);
                var orderTypePickup =
                    PluginContext.Operations.GetOrderTypes().Last(type =>
                        type.IsActive && type.IsDefaultForServiceType &&
                        type.OrderServiceType == OrderServiceTypes.DeliveryPickup);


                INewDeliveryOrderStub deliveryStub;
                PluginContext.Log.Warn($"Delivery type {udsOrder.Order.Delivery.Type}");
                if (udsOrder.Order.Delivery.Type == UdsDeliveryOrderType.PICKUP)
                {
                    // Pickup time is now plus the front's self-service duration, or 15 minutes
                    // when none is set; for example, a 20-minute setting at 12:00 gives 12:20.
                    var dateTime =
                        frontSettings.SelfServiceDeliveryDuration != null
                            ? DateTime.Now + frontSettings.SelfServiceDeliveryDuration.Value
                            : DateTime.Now + TimeSpan.FromMinutes(15);
                    deliveryStub = session.CreateDeliveryOrder(null, DateTime.Now, phone,
                        null, dateTime,
                        orderTypePickup, clientStub);
                }
                else
                {
                    // The courier order gets a placeholder address: the first street found by an
                    // empty search, the first region or Guid.Empty, and "-" for house, building
                    // and flat. The real UDS address is carried in the delivery comment below.
                    var street = PluginContext.Operations.SearchStreets(string.Empty).FirstOrDefault();
                    var region = PluginContext.Operations.GetRegions().FirstOrDefault();
                    var addressDto = new AddressDto
                    {
                        StreetId = street!.Id,
                        RegionId = region?.Id ?? Guid.Empty,
                        House = "-",
                        Building = "-",
                        Flat = "-"
                    };
                    var dateTime =
                        frontSettings.CourierDeliveryDuration != null
                            ? DateTime.Now + frontSettings.CourierDeliveryDuration.Value
                            : DateTime.Now + TimeSpan.FromMinutes(60);

                    deliveryStub = session.CreateDeliveryOrder(
                        null, DateTime.Now, phone, addressDto, dateTime, orderTypeCourier,
                        clientStub);
                }

                session.ChangeOrderOriginName(UdsOriginName, deliveryStub);
                // The comment holds the UDS address text and the customer's comment on separate
                // lines.
                session.ChangeDeliveryComment(udsOrder.Order.Delivery.Address + "\n" + udsOrder.Order.Delivery.UserComment, deliveryStub);

                // Every item, including the delivery fee line, is attached to this single guest.
                var guestStub = session.AddOrderGuest(name, deliveryStub);
                
                foreach (var item in udsOrder.Order.Items)
                {
                    //Потому что так в iiko
                    var productId = Guid.Parse(item.ExternalId);

                    // Guid.Parse throws on text that is not a GUID, which ends in the catch block;
                    // an all-zero id parses but is rejected here.
                    if (productId == Guid.Empty)
                    {
                        var message = $"Product \"{item.Name}\" id ({productId}) is invalid ";

                        PluginContext.Log.Error(message);
                        throw new ArgumentException($"Can't create delivery order:\n{message}");
                    }

                    var product = PluginContext.Operations.GetProductById(productId);


                    if (product == null)
                    {
                        var message =
                            $"Didn't find product \"{item.Name}\" in iiko by id ({productId}).";

                        PluginContext.Log.Error(message);
                        throw new ArgumentException($"Can't create delivery order:\n{message}");
                    }
                    // Products with a compound template are added as compound items; all others go
                    // through AddOrderProductItem.
                    var compoundTemplate = product.Template as ICompoundItemTemplate;

                    // A size is chosen only when the product scale has more than one size, by
                    // case-insensitive name match with the UDS variant; with no match, or a single
                    // size, it stays null.
                    IProductSize size = null;

                    if (product.Scale != null)
                    {
                        var sizes = PluginContext.Operations.GetProductScaleSizes(product.Scale);
                        if (sizes != null && sizes.Count > 1)
                        {
                            size = sizes.FirstOrDefault(s => s.Name.Equals(item.VariantName, StringComparison.OrdinalIgnoreCase));
                        }
                    }


                    if (compoundTemplate == null)
                    {
                        // Gram and millilitre quantities are turned into thousands while the unit
                        // price is multiplied by 1000, so the line total is unchanged: 250 grams
                        // at 0.4 becomes quantity 0.25 at 400, still 100.
                        if (item.Measurement.Equals("GRAM", StringComparison.OrdinalIgnoreCase) || item.Measurement.Equals("MILLILITRE", StringComparison.OrdinalIgnoreCase))
                        {
                            decimal qty = Convert.ToDecimal(Convert.ToDouble(item.Qty) / 1000);
                            PluginContext.Log.Info($"Convert qty to iiko {qty}");

                            decimal productPrice = Convert.ToDecimal(Convert.ToDouble(item.Price) * 1000);
                            PluginContext.Log.Info($"Convert qty to iiko {productPrice}");

                            session.AddOrderProductItem(qty, product, deliveryStub, guestStub, size, -1, productPrice);
                                
                        }
                        else
                        {
                            // Other measurements pass the UDS quantity and price through
                            // unchanged.
                            session.AddOrderProductItem(item.Qty, product, deliveryStub, guestStub, size, -1, item.Price);
                        }
                    }
                    else
                    {
                        // The compound item gets the product as its primary component at the UDS
                        // price, and only then is its amount set to the UDS quantity.
                        var orderCompoundItem =
                            session.AddOrderCompoundItem(product, deliveryStub, guestStub, size);

                        session.AddPrimaryComponent(product, deliveryStub, orderCompoundItem, item.Price);

                        session.ChangeOrderCookingItemAmount(item.Qty, orderCompoundItem, deliveryStub);
                    }
                }

                // A delivery fee is added as a separate line using the product set in
                // DeliveryCostProduct, priced at the UDS fee.
                if (udsOrder.Order.Delivery.DeliveryCase != null)
                {
                    //создаем позицию доставка
                    var deliveryProductId = AppSettings.Default.DeliveryCostProduct;

                    if (String.IsNullOrEmpty(deliveryProductId.ToString()) || AppSettings.Default.DeliveryCostProduct ==Guid.Empty)
                    {
                        PluginContext.Log.Error("DeliveryCostProduct id is empty or null, fill the variable in config!");
                        PluginContext.Operations.AddErrorMessage(
                            "Не заполнено поле DeliveryCostProduct в конфигурационном файле плагина, пожалуйста заполните поле корректным значением или обратитесь в службу технической пожддержки!",
                            UdsOriginName);

                        // Returning here skips SubmitChanges, so the order is not created; the
                        // front message asks for the setting to be filled.
                        return false;
                    }
                    
                    var product = PluginContext.Operations.TryGetProductById(AppSettings.Default.DeliveryCostProduct);

                    if (product == null)
                    {
                        PluginContext.Log.Error(
                            $"Can't find delivery cost product by id {AppSettings.Default.DeliveryCostProduct} in iiko!");
                        PluginContext.Operations.AddErrorMessage(
                            $"Не удалось найти блюдо для доставки с id {AppSettings.Default.DeliveryCostProduct}, проверьте кофигурационный файл плагина поле DeliveryCostProduct!",
                            UdsOriginName);

                        return false;
                    }
                    
                    // Quantity 1 at the fee value; the UDS tariff name is written as the item
                    // comment.
                    var itemStub =
                        session.AddOrderProductItem(1, product, deliveryStub, guestStub, null, -1,
                            udsOrder.Order.Delivery.DeliveryCase.Value);
                    //даем наименование из UDS, чтобы было отличие доставок по разному тарифу
                    session.ChangeOrderItemComment(udsOrder.Order.Delivery.DeliveryCase.Name, deliveryStub, itemStub);
                }
                
                // Both stay null when the online payment is missing or not completed, so no
                // external payment is added and the bonus step below leaves no payment item to
                // change.
                IPaymentType paymentType = null;
                IPaymentItemStub paymentItem = null;
                // This is null whenever the order has no delivery fee, because adding a null
                // nullable value to the purchase total yields null.
                var deliverySum = udsOrder.Order.Purchase.Total + udsOrder.Order.Delivery?.DeliveryCase?.Value;
                // The external payment amount is the order's own sum: the purchase total, with the
                // delivery fee where there is one, less the UDS discount.
                var payItemSum = (deliverySum ?? udsOrder.Order.Purchase.Total) - udsOrder.Order.Purchase.DiscountAmount;
                //если оплата картой онлайн, то отображаем в варе как оплаченный заказ, т.к управление транзакциями в UDS
                if (udsOrder.Order.OnlinePayment != null && udsOrder.Order.OnlinePayment.Completed)
                {
                    // Cloud and custom payments use payment types configured by id; manual looks
                    // up an enabled type whose name matches the UDS method name ignoring case;
                    // cash takes the first enabled type of cash kind.
                    switch (udsOrder.Order.PaymentMethod.Type)
                    {
                        case UdsPaymentMethodType.CLOUD_PAYMENTS:
                            paymentType = PluginContext.Operations.GetPaymentTypeById(AppSettings.Default.CloudPaymentTypeId);

                            if (paymentType == null)
                            {
                                throw new ConstraintViolationException(
                                    $"Can't find payment type in iiko by id {AppSettings.Default.CloudPaymentTypeId} {udsOrder.Order.PaymentMethod.Name}");
                            }

                            paymentItem = session.AddExternalPaymentItem(payItemSum, true,
                                null, null, paymentType, deliveryStub);
                            break;
                        case UdsPaymentMethodType.CUSTOM:
                            paymentType = PluginContext.Operations.GetPaymentTypeById(AppSettings.Default.CustomPaymentTypeId);

                            if (paymentType == null)
                            {
                                throw new ConstraintViolationException(
                                    $"Can't find payment type in iiko by id {AppSettings.Default.CustomPaymentTypeId} {udsOrder.Order.PaymentMethod.Name}");
                            }

                            paymentItem = session.AddExternalPaymentItem(payItemSum, true,
                                null, null, paymentType, deliveryStub);
                            break;
                        case UdsPaymentMethodType.MANUAL:
                            paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(p =>
                                p.IsEnabled && p.Name.Equals(udsOrder.Order.PaymentMethod.Name,
                                    StringComparison.OrdinalIgnoreCase));

                            if (paymentType == null)
                            {
                                throw new ConstraintViolationException(
                                    $"Can't find manual payment  by name in iiko {udsOrder.Order.PaymentMethod.Name}");
                            }

                            paymentItem = session.AddExternalPaymentItem(payItemSum, true,
                                null, null, paymentType, deliveryStub);
                            break;
                        case UdsPaymentMethodType.CASH:
                            paymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(p =>
                                p.IsEnabled && p.Kind == PaymentTypeKind.Cash);

                            if (paymentType == null)
                            {
                                throw new ConstraintViolationException(
                                    $"Can't find cash payment type in iiko {udsOrder.Order.PaymentMethod.Name}");
                            }

                            // Cash is the only case that passes false as the second argument of
                            // AddExternalPaymentItem; the other three pass true.
                            paymentItem = session.AddExternalPaymentItem(payItemSum, false,
                                null, null, paymentType, deliveryStub);

                            break;
                        // Any other method type throws, which ends in the catch block and returns
                        // false.
                        default:
                            throw new ArgumentOutOfRangeException(
                                $"Can't find payment type in iiko {udsOrder.Order.PaymentMethod.Name}!");
                    }
                }
                
                //Скидки UDS Flexible
                if (udsOrder.Order.Purchase.DiscountAmount > 0)
                {
                    // The UDS discount amount is applied as a flexible sum discount; a missing
                    // discount type in iiko throws.
                    var flexibleDiscount = DiscountHelper.GetFlexibleUdsDiscountType();

                    if (flexibleDiscount == null)
                    {
                        throw new ArgumentException($"Can't find uds discount type in iiko {AppSettings.Default.FlexibleDiscountId}!");
                    }
                    
                    session.AddFlexibleSumDiscount(udsOrder.Order.Purchase.DiscountAmount, flexibleDiscount, deliveryStub);
                }

                //Бонусы UDS
                if (udsOrder.Order.Purchase.MaxPoints > 0)
                {
                    // paymentType is reused here for the bonus payment type, replacing whatever
                    // the payment switch chose.
                    paymentType = IikoHelper.GetUdsPaymentType();

                    if (paymentType == null)
                    {
                        throw new ArgumentException(
                            $"Can't find uds bonus payment type in iiko {PaymentSettings.Name}!");
                    }

                    var uds = udsOrder.Order.Purchase.MaxPoints;
                    // When bonus points are spent, the external payment is reduced by the points,
                    // so that it and the bonus payment cover the order. For example, with a total
                    // of 500, a fee of 100, a discount of 20 and 30 points, the result is 550.
                    var sumUds = payItemSum - uds;

                    // The external payment is reduced only when one was added above; without it,
                    // only the bonus prepayment is added.
                    if (paymentItem != null)
                    {
                        session.ChangePaymentItemSum(sumUds, sumUds, sumUds, paymentItem, deliveryStub);
                    }

                    // The bonus points are added as a preliminary payment of the same amount.
                    session.AddPreliminaryPaymentItem(uds, null, paymentType, deliveryStub);
                }

                var credentials = IikoHelper.GetCredentials();

                // Submits the whole session under the credentials from IikoHelper and resolves the
                // stub to the created order to read its number and delivery id.
                var deliveryOrder = PluginContext.Operations.SubmitChanges(credentials, session).Get(deliveryStub);

                PluginContext.Log.Info(
                    $"Delivery order was created, UDS id {udsOrder.Id}, iiko number {deliveryOrder.Number}");

                // The caches are written only after a successful submit, so a failed attempt can
                // be retried with the same UDS id.
                CreatedDeliveryCache.AddOrUpdate(udsOrder.Id, DateTime.Now);

                UdsOrderIikoOrderIdMapCache.AddOrUpdate(deliveryOrder.DeliveryId, udsOrder.Id);

                // Blocks the calling thread for three seconds before reporting success.
                Thread.Sleep(TimeSpan.FromSeconds(3));

                return true;
            }
            catch (Exception e)
            {
                // All exceptions from the steps above, including the ones thrown on purpose, end
                // here; the message is also shown on the front, and the method reports false.
                PluginContext.Log.Error("DeliveryOrderHelper: Got exception in CreateDelivery", e);
                PluginContext.Operations.AddErrorMessage(
                    $"Ошибка при создании доставочного заказа из UDS!\n{e.Message}", "UDS Plugin");

                return false;
            }
        }

        /// <summary>
        /// Removes the creation record for a UDS order once it is more than two days old; for
        /// example, a record from three days ago is deleted, while one from yesterday stays and
        /// blocks re-creation.
        /// </summary>
        private static void ClearOldDelivery(int udsOrderId)
        {
            try
            {
                if (!CreatedDeliveryCache.TryGetById(udsOrderId, out var deliveryDate))
                {
                    return;
                }

                if (DateTime.Now.AddDays(-2) > deliveryDate)
                {
                    CreatedDeliveryCache.Delete(udsOrderId);
                }
            }
            catch (Exception e)
            {
                // Failures are handed to ExceptionHandler and not rethrown, so CreateDelivery
                // continues with the duplicate check.
                ExceptionHandler.Handle(Sourse, e);
            }
        }

        /// <summary>
        /// Used only to tell whether a generated id already belongs to a client.
        /// </summary>
        private static bool TryGetClientById(Guid id)
        {
            var client = PluginContext.Operations.TryGetClientById(id);

            return client != null;
        }

        /// <summary>
        /// Looks the client up with the plugin credentials; a null result means no client has this
        /// phone.
        /// </summary>
        private static bool TryGetClientByPhone(string phone, out IClientStub clientStub)
        {
            clientStub = PluginContext.Operations.TryGetClientByPhone(IikoHelper.GetCredentials(), phone);

            return clientStub != null;
        }
    }
}
