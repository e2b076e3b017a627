/*
 * Finds a UDS client for an order and keeps the bonus data stored on the order in step with the
 * order total. ShowDialog asks for a phone, code, card or barcode and routes the answer to a phone
 * lookup or a code lookup. Each lookup sends the sums from CreateOrderData to the bonus service
 * and stores a sums entry (code, phone result, order total, discount) as external data of the
 * order; a found client opens the ClientBalance window. RefreshGuestInformations later compares
 * the stored total with the current one. When the total moved by more than 1, it drops the UDS
 * discount and bonus data and repeats the lookup the way it was first made.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using LormeDor.Plugin.Front.UDS.BonusSystemService;
using LormeDor.Plugin.Front.UDS.BonusSystemService.Models;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.Properties;
using LormeDor.Plugin.Front.UDS.WebApi;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using IViewManager = Resto.Front.Api.UI.IViewManager;
using static LormeDor.Plugin.Front.UDS.Helpers.UdsExternalDataHelper;
using LormeDor.Plugin.Front.UDS.WPFs.UdsClientInfo;
using Get.Component.ExternalDataComponent;

namespace LormeDor.Plugin.Front.UDS.Ui
{
 /// <summary>
 /// All per-order state lives in the order's external data; the class itself holds only key names
 /// and a logger.
 /// </summary>
 public static class ClientSearchMenu
    {
        private const string _source = "ClientSearchSelectMenu";

        /// <summary>
        /// Key of the sums entry: a tuple of code, phone dialog result, the order's ResultSum at
        /// lookup time and the discount amount. The bill and payment-screen handlers check it to
        /// learn whether a lookup has happened.
        /// </summary>
        public static readonly string ExternalDataOrdersSumCacheKey = "OrdersSumCache";
        /// <summary>
        /// Key under which the dialog code path stores the extracted code before asking the
        /// service.
        /// </summary>
        public static readonly string ExternalDataOrderUDSCodeMap = "OrderUDSCodeMap";

        /// <summary>
        /// Captured once when the class is first used, so a later change of PluginLogger.Current is
        /// not seen here.
        /// </summary>
        private static readonly PluginLogger _logger = PluginLogger.Current;

        /// <summary>
        /// Repeats the client lookup when the order total has drifted from the total in the sums
        /// entry. Example: stored 1000 and current 1000.80 give a change of 0.80, so nothing
        /// happens. A current total of 1002 gives 2, so the bonus data is removed, the UDS discount
        /// too unless callFromCoolectPayment is set, and the lookup runs again. A drift of exactly
        /// 1 still counts as unchanged. Errors are logged and rethrown.
        /// </summary>
        public static void RefreshGuestInformations(IOrder currentOrder, IViewManager viewManager, IOperationService operationService, (string, PhoneInputDialogResult, decimal, decimal) orderResultFromCache, bool callFromCoolectPayment = false)
        {
            try
            {
                var sumChange = (currentOrder.ResultSum - orderResultFromCache.Item3);

                if (sumChange < -1 || sumChange > 1)
                {
                    if (DiscountHelper.TryGetUdsDiscountFromOrder(currentOrder, out var udsDiscount) && !callFromCoolectPayment)
                    {
                        currentOrder = ExternalDataHelper.GetUpdatedOrder(currentOrder);
                        operationService.DeleteDiscount(udsDiscount, currentOrder, IikoHelper.GetCredentials());
                    }

                    currentOrder = ExternalDataHelper.GetUpdatedOrder(currentOrder);
                    if (ExternalDataHelper.ExternalDataContains(currentOrder, OrderBonusesCache.ExternalDataOrdersBonusCache))
                    {
                        ExternalDataDelete<BonusData>(currentOrder, operationService, OrderBonusesCache.ExternalDataOrdersBonusCache);
                    }

                    currentOrder = ExternalDataHelper.GetUpdatedOrder(currentOrder);
                    // A non-null phone result means the first lookup was by phone, because code
                    // lookups store null in this slot. Both repeats disable the cancel button of
                    // the balance window.
                    if (orderResultFromCache.Item2 != null)
                    {
                        viewManager.ShowOkPopup("UDS", "Сумма заказа была изменена, сумма баллов для списания будет рассчитана заново!");

                        OnPhoneInputed(currentOrder, operationService, orderResultFromCache.Item2, false);
                    }
                    else
                    {
                        viewManager.ShowOkPopup("UDS", "Сумма заказа была изменена, сумма баллов для списания будет рассчитана заново!");

                        OnCodeInputed(currentOrder, operationService, orderResultFromCache.Item1, false);
                    }                   

                    // Runs after the repeated lookup has written its new entries, and it takes
                    // only the order id.
                    DiscountHelper.AddOrReplaceUdsDiscountIfValid(currentOrder.Id, operationService);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Unknow error: \n{ex}");
                throw;
            }
        }

        /// <summary>
        /// Shows the UDS input dialog and routes its result. A phone result goes to the phone
        /// lookup. Anything else, including a result GetCode cannot read, goes to the code lookup,
        /// which then stops on an empty code. Web errors and all other errors both go to
        /// ExceptionHandler.
        /// </summary>
        public static void ShowDialog(IOrder order, IOperationService operationService, IViewManager viewManager)
        {
            try
            {
                var settings = new ExtendedInputDialogSettings
                {
                    EnableCardSlider = true,
                    EnableNumericString = true,
                    TabTitleNumericString = "Просканируйте QR-код или введите вручную",
                    EnablePhone = true,
                    TabTitlePhone = "Введите номер телефон клиента"
                };

                // With barcode search on, the numeric tab gets a different title and a separate
                // barcode tab is added.
                if (AppSettings.Default.BarcodeSearchEnabled)
                {
                    settings.TabTitleNumericString = "Просканируйте QR-код или штрих-код";
                    settings.TabTitleBarcode = "Просканируйте штрих-код или введите вручную";
                    settings.EnableBarcode = true;
                }

                var result = viewManager.ShowExtendedInputDialog("UDS", "", settings);

                // Fetched again after the dialog returns, so the lookups start from the order's
                // current state.
                order = ExternalDataHelper.GetUpdatedOrder(order);

                if (result is PhoneInputDialogResult phoneResult)
                {
                    OnPhoneInputed(order, operationService, phoneResult);
                }
                else
                {
                    OnCodeInputed(order, operationService, result);
                }
            }
            catch (System.Net.WebException ex)
            {
                ExceptionHandler.Handle(_source, ex);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(_source, ex);
            }
        }

        /// <summary>
        /// Phone lookup. A phone the service does not know gives a null clientInfo: zero figures are
        /// stored and the balance window gets the data of a new client.
        /// </summary>
        private static void OnPhoneInputed(IOrder order, IOperationService operationService, PhoneInputDialogResult phoneResult, bool enableBtnCancel = true)
        {
                string formattedPhoneNumber = GetFormattedPhoneNumber(phoneResult);
                _logger.LogInfo(_source, $"Phone number '{formattedPhoneNumber}' was inputed.");

                var clientSearchData = new ClientSearchData(ClientSearch.ByPhoneNumber, formattedPhoneNumber);
                // CreateOrderData also stores the order data on the order, and its sums are sent
                // with the phone to the service.
                var data = CreateOrderData(order, operationService);

                var clientInfo = WebClientBonusSystem.Current.GetClientInfoByPhone(formattedPhoneNumber, data.InitialResultSum, data.IgnorableProductsSum);


                order = ExternalDataHelper.GetUpdatedOrder(order);
                // The sums entry keeps the phone result and an empty code, which later makes
                // RefreshGuestInformations repeat a phone lookup. The stored total is the order's
                // ResultSum, not the sums sent to the service.
                ExternalDataAddOrUpdate(order, operationService, ExternalDataOrdersSumCacheKey, (String.Empty,phoneResult, order.ResultSum, clientInfo?.Purchase.DiscountAmount ?? 0));

            order = ExternalDataHelper.GetUpdatedOrder(order);
                // Old bonus data is deleted first and written again below, after a 1.5-second
                // pause.
                if (ExternalDataHelper.ExternalDataContains(order, OrderBonusesCache.ExternalDataOrdersBonusCache))
            {
                    ExternalDataDelete<BonusData>(order, operationService, OrderBonusesCache.ExternalDataOrdersBonusCache);
            }

                System.Threading.Thread.Sleep(1500);

            order = ExternalDataHelper.GetUpdatedOrder(order);
                ExternalDataAddOrUpdate(order, operationService, OrderBonusesCache.ExternalDataOrdersBonusCache, new BonusData()
                {
                    AvailablePointsToWriteOff = clientInfo?.Purchase.MaxPoints ?? 0,
                    Balance = clientInfo?.Purchase.Points ?? 0,
                    ClientName = clientInfo?.User.DisplayName ?? "Новый пользователь",
                    ClientSearchData = clientSearchData,
                    DiscountAmount = clientInfo?.Purchase.DiscountAmount ?? 0,
                    PointsToWriteOff = clientInfo?.Purchase.Total ?? 0
                });

                order = ExternalDataHelper.GetUpdatedOrder(order);
                if (clientInfo != null)
                {
                    _logger.LogInfo(_source, $"Client with phone '{formattedPhoneNumber}' was found.");
                ShowBalanceMenu(order, clientInfo, clientSearchData, operationService, enableBtnCancel);
                }
                else
                {
                // Apart from the name and the formatted phone, every value set here is zero.
                clientInfo = new WebApi.BonusSystem.Models.ClientInfo
                {
                    User = new WebApi.BonusSystem.Models.User
                    {
                        DisplayName = "Новый пользователь",
                        Phone = formattedPhoneNumber,
                        Participant = new WebApi.BonusSystem.Models.Participant
                        {
                            CashbackRate = 0,
                            Points = 0,
                            DiscountRate = 0,
                            MembershipTier = new WebApi.BonusSystem.Models.MembershipTier
                            {
                                MaxScoresDiscount = 0
                            }
                        }
                    },
                    Purchase = new WebApi.BonusSystem.Models.Purchase
                    {
                        MaxPoints = 0
                    }
                };
                    _logger.LogInfo(_source, $"Client with phone '{formattedPhoneNumber}' wasn't found. Data for new client was created.");

                ShowBalanceMenu(order, clientInfo, clientSearchData, operationService, enableBtnCancel);
            }
        }

        /// <summary>
        /// Dialog path for codes, cards and barcodes. An empty extracted code ends it with nothing
        /// stored. Otherwise the code is kept under the code-map key, the service is asked by code,
        /// and the sums entry is written with a null phone result whether or not a client is found.
        /// Unlike the string overload, this path writes no bonus data itself and leaves the cancel
        /// button enabled.
        /// </summary>
        private static void OnCodeInputed(IOrder order, IOperationService operationService, IInputDialogResult result)
        {
            var code = GetCode(result);

            if (string.IsNullOrEmpty(code))
                return;

            ExternalDataAddOrUpdate(order, operationService, ExternalDataOrderUDSCodeMap, code);
            order = ExternalDataHelper.GetUpdatedOrder(order);

            _logger.LogInfo(_source, $"Code '{code}' was inputed.");

            var data = CreateOrderData(order, operationService);

            var clientInfo = WebClientBonusSystem.Current.GetClientInfoByCode(code, data.InitialResultSum, data.IgnorableProductsSum);

            order = ExternalDataHelper.GetUpdatedOrder(order);
            ExternalDataAddOrUpdate(order, operationService, ExternalDataOrdersSumCacheKey, (code, (PhoneInputDialogResult)null, order.ResultSum, clientInfo?.Purchase.DiscountAmount ?? 0));

            order = ExternalDataHelper.GetUpdatedOrder(order);
            if (clientInfo != null)
            {
                _logger.LogInfo(_source, $"Client with code '{code}' was found.");

                // The search data takes the code returned by the service, not the text that was
                // entered.
                var clientSearchData = new ClientSearchData(ClientSearch.ByCode, clientInfo.Code);

                ShowBalanceMenu(order, clientInfo, clientSearchData, operationService);
            }
            else
            {
                _logger.LogInfo(_source, $"Client with code '{code}' wasn't found.");
            }
        }

        /// <summary>
        /// Repeats a code lookup for RefreshGuestInformations. It skips the empty-code check and
        /// the code map, and it replaces the bonus data only when a client is found, with no pause
        /// between the delete and the write. When no client is found, only the sums entry is
        /// updated.
        /// </summary>
        private static void OnCodeInputed(IOrder order, IOperationService operationService, string code, bool enableBtnCancel)
        {
            _logger.LogInfo(_source, $"Code '{code}' was inputed.");

            order = ExternalDataHelper.GetUpdatedOrder(order);

            var data = CreateOrderData(order, operationService);

            var clientInfo = WebClientBonusSystem.Current.GetClientInfoByCode(code, data.InitialResultSum, data.IgnorableProductsSum);

            order = ExternalDataHelper.GetUpdatedOrder(order);
            ExternalDataAddOrUpdate(order, operationService, ExternalDataOrdersSumCacheKey, (code, (PhoneInputDialogResult)null, order.ResultSum, clientInfo?.Purchase.DiscountAmount ?? 0));

            order = ExternalDataHelper.GetUpdatedOrder(order);
            if (clientInfo != null)
            {
                _logger.LogInfo(_source, $"Client with code '{code}' was found.");

                var clientSearchData = new ClientSearchData(ClientSearch.ByCode, clientInfo.Code);

                if (ExternalDataHelper.ExternalDataContains(order, OrderBonusesCache.ExternalDataOrdersBonusCache))
                {
                    ExternalDataDelete<BonusData>(order, operationService, OrderBonusesCache.ExternalDataOrdersBonusCache);
                }

                order = ExternalDataHelper.GetUpdatedOrder(order);
                ExternalDataAddOrUpdate(order, operationService, OrderBonusesCache.ExternalDataOrdersBonusCache, new BonusData()
                {
                    AvailablePointsToWriteOff = clientInfo.Purchase.MaxPoints,
                    Balance = clientInfo.Purchase.Points,
                    ClientName = clientInfo.User.DisplayName,
                    ClientSearchData = clientSearchData,
                    DiscountAmount = clientInfo.Purchase.DiscountAmount,
                    PointsToWriteOff = clientInfo.Purchase.Total
                });

                order = ExternalDataHelper.GetUpdatedOrder(order);
                ShowBalanceMenu(order, clientInfo, clientSearchData, operationService, enableBtnCancel);
            }
            else
            {
                _logger.LogInfo(_source, $"Client with code '{code}' wasn't found.");
            }
        }

        /// <summary>
        /// Only the leading prefix is changed; any spaces or other characters inside the number are
        /// kept. Examples: "7" or "8" followed by ten digits becomes "+7" plus those ten digits,
        /// and "+8" plus ten digits does the same. A bare 10-character number gets "+7" in front,
        /// even one starting with "7" or "8". A number already starting with "+7", or of any other
        /// shape, is returned as given.
        /// </summary>
        private static string GetFormattedPhoneNumber(IInputDialogResult dialogResult)
        {
            var phoneNumber = (dialogResult as PhoneInputDialogResult).PhoneNumber;

            string codeCountry = "+7";
            string codeCountryBegin1 = "7";
            string codeCountryBegin2 = "+8";
            string codeCountryBegin3 = "8";

            // The order of these checks matters: "+8" must be tested before the 10-digit rule. A
            // number starting with "7" or "8" is cut after its first character only, unless it has
            // the 10 digits of a number without its country prefix.
            if (phoneNumber.StartsWith(codeCountryBegin1) && phoneNumber.Length != 10)
            {
                return codeCountry + phoneNumber.Substring(codeCountryBegin1.Length);
            }
            else if (phoneNumber.StartsWith(codeCountryBegin2))
            {
                return codeCountry + phoneNumber.Substring(codeCountryBegin2.Length);
            }
            else if (phoneNumber.StartsWith(codeCountryBegin3) && phoneNumber.Length != 10)
            {
                return codeCountry + phoneNumber.Substring(codeCountryBegin3.Length);
            }
            else if (!phoneNumber.StartsWith(codeCountry) && phoneNumber.Length == 10)
            {
                return codeCountry + phoneNumber;
            }
            else if (phoneNumber.StartsWith(codeCountry))
            {
                return phoneNumber;
            }

            return phoneNumber;
        }

        /// <summary>
        /// When no known result type matches, including a null result, the code stays empty,
        /// matches neither regex group and the method returns the empty string.
        /// </summary>
        private static string GetCode(IInputDialogResult dialogResult)
        {
            string code = "";

            if (dialogResult is StringInputDialogResult inputResult)
            {
                code = inputResult.Result;
            }

            if (dialogResult is NumberInputDialogResult numberResult)
            {
                code = numberResult.Number.ToString();
            }

            if (dialogResult is CardInputDialogResult cardResult)
            {
                code = cardResult.Track2;
            }

            if (dialogResult is BarcodeInputDialogResult barcodeResult)
            {
                code = barcodeResult.Barcode;
            }
            
            // Examples: "123456" matches group 1 and is returned whole; "x?ref=98765" matches
            // group 2 and gives "98765"; "12a" or "12=34" matches neither and gives the empty
            // string.
            var match = Regex.Match(code, @"(^\d+$)|\?ref=(\d+)");

            // Матч QR-кода или вообще не сработает (тогда будет пусто в обоих группах), ИЛИ сработает группа 1, которая означает просто коды,
            // ИЛИ сработает группа 2, которая означает содержимое QR-кода (содержит полную ссылку, но нам достаточно этого значений)
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }
        /// <summary>
        /// Window creation goes through UiDispatcher, because a WPF window belongs to the thread
        /// that creates it. The window is modal, topmost and has no owner, and enableBtnCancel
        /// decides whether its cancel button can be used.
        /// </summary>
        private static void ShowBalanceMenu(IOrder order, WebApi.BonusSystem.Models.ClientInfo clientInfo, ClientSearchData clientSearchData, IOperationService operationService, bool enableBtnCancel = true)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                new ClientBalance(order, clientInfo, clientSearchData, operationService)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true,
                    btn_Cancel = { IsEnabled = enableBtnCancel }
                }.ShowDialog();
            });
        }
        /// <summary>
        /// Stores the current order data on the order under the order-data key and returns the sums
        /// the lookups send to the service. When ResultSumExcludeIgnorableProductsSum is 0, the
        /// full data is returned. If it is, say, 900, a new OrderData is returned with
        /// InitialResultSum 900 and every other property at its default, so IgnorableProductsSum is
        /// not carried over.
        /// </summary>
        private static OrderData CreateOrderData(IOrder order, IOperationService operationService)
        {

                order = ExternalDataHelper.GetUpdatedOrder(order);
                var orderData = IikoHelper.GetOrderCurrentData(order);
                ExternalDataAddOrUpdate(order, operationService, OrderDataCache.OrdersDataCacheKey, orderData);

                if (orderData.ResultSumExcludeIgnorableProductsSum == 0)
                {
                    return orderData;
                }

                return new OrderData {InitialResultSum = orderData.ResultSumExcludeIgnorableProductsSum};
            }
            }
}
