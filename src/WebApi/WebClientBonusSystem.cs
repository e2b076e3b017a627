/*
 * Wraps the bonus-system HTTP calls the plugin makes: creating vouchers, finding a customer by
 * code or phone along with the order total, reading company settings, posting closed-order
 * transactions and refunding them. Every call goes through the shared WebUdsBase client,
 * serializes bodies with Newtonsoft.Json and blocks on the result. A successfully posted order id
 * is recorded in SentDataOrdersCache so a repeat send of that order is skipped. The returned
 * transaction id is then written to the order's external data.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using LormeDor.Plugin.Front.UDS.Exceptions;
using LormeDor.Plugin.Front.UDS.Helpers;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem;
using LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using VoucherRequest = LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models.VoucherRequest;
using VoucherResponse = LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models.VoucherResponse;

namespace LormeDor.Plugin.Front.UDS.WebApi
{
    public class WebClientBonusSystem
    {
        /// <summary>
        /// Created on the first read of Current and reused for every later call.
        /// </summary>
        private static WebClientBonusSystem _instance;
        
        private readonly WebUdsBase _webClient;
        /// <summary>
        /// Source tag passed to every log entry written by this class.
        /// </summary>
        private readonly string _source = "BonusSystemWebClient";

        private WebClientBonusSystem()
        {
            // Shares the one HttpClient, base address and default headers built by WebUdsBase.
            _webClient = WebUdsBase.Current;
        }

        public static WebClientBonusSystem Current => _instance ?? (_instance = new WebClientBonusSystem());

        public VoucherResponse CreateVoucher(VoucherRequest voucher)
        {
            string requestContent = JsonConvert.SerializeObject(voucher);
            HttpResponseMessage responseMessage = _webClient.PostRequest("operations/voucher", requestContent);
            // On failure the serialized body is handed to ThrowWebException; LogRequestInfo is
            // reached only after this check.
            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to create voucher.", responseMessage, requestContent, null);
            }
            
            _webClient.LogRequestInfo(_source, requestContent, responseMessage);
            // The body is read again after LogRequestInfo read it; the default HttpClient calls
            // buffer the content, so both reads get the same text.
            string responseContent = responseMessage.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<VoucherResponse>(responseContent);
        }
        
        public ClientInfo GetClientInfoByCode(string code, decimal orderSum, decimal ignorableProductsSum)
        {
            // Invariant culture keeps '.' as the decimal separator whatever the terminal culture
            // is. With code 123, total 1500.5 and ignorable sum 200 the uri is
            // customers/find?code=123&exchangeCode=true&total=1500.5&skipLoyaltyTotal=200.
            string uri = AddIgnorableParamIfSumNotZero(
                ignorableProductsSum, 
                $"customers/find?code={code}&exchangeCode=true&total={orderSum.ToString(CultureInfo.InvariantCulture)}");
            HttpResponseMessage responseMessage = _webClient.GetRequest(uri);
            
            if (!responseMessage.IsSuccessStatusCode)
            {
                // A 404 becomes a user-facing message about a wrong or already used code; other
                // failures go to ThrowWebException with the code as context.
                if (responseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new UserDefinedException("Код введен неправильно или уже использован.");
                }

                WebClientHelper.ThrowWebException("Unable to get client info by code.", responseMessage, code, null);
            }

            _webClient.LogRequestInfo(_source, "", responseMessage);
            string responseContent = responseMessage.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<ClientInfo>(responseContent);
        }
        
        public ClientInfo GetClientInfoByPhone(string phone, decimal orderSum, decimal ignorableProductsSum)
        {
            // Only '+' is percent-encoded, because a raw '+' in a query string is read as a space;
            // "+100" is sent as "%2B100".
            var preparedPhone = phone.Replace("+", "%2B");
            string uri = AddIgnorableParamIfSumNotZero(
                ignorableProductsSum, 
                $"customers/find?phone={preparedPhone}&total={orderSum.ToString(CultureInfo.InvariantCulture)}");
            HttpResponseMessage responseMessage = _webClient.GetRequest(uri);
            
            // This method logs before checking the status, so failed phone lookups are logged as
            // well.
            _webClient.LogRequestInfo(_source, "", responseMessage);
            
            string responseContent = responseMessage.Content.ReadAsStringAsync().Result;
            if (!responseMessage.IsSuccessStatusCode)
            {
                // Only the participantIsBlocked and unauthorized error codes reach
                // ThrowWebException. Any other failure, including a body that deserializes to
                // null, is logged and returns null, so callers must treat null as no customer
                // found.
                var errorContent = JsonConvert.DeserializeObject<ResponseErrorDto>(responseContent);
                // if error contains errorCode that means there is request error -> show error
                if (errorContent != null && 
                    (errorContent.ErrorCode == "participantIsBlocked" || 
                    errorContent.ErrorCode == "unauthorized"))
                {
                    WebClientHelper.ThrowWebException("Unable to get client info by phone.", responseMessage, phone,
                        errorContent);
                }

                PluginLogger.Current.LogInfo(_source, $"Unable to get client info by phone '{preparedPhone}'.");
                return null;
            }

            return JsonConvert.DeserializeObject<ClientInfo>(responseContent);
        }

    
        public CompanySettings GetCompanySettings()
        {
            // The relative path resolves under the base address, which WebUdsBase always ends with
            // '/'.
            HttpResponseMessage responseMessage = _webClient.GetRequest("settings");
            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to get company settings.", responseMessage, "", null);
            }

            _webClient.LogRequestInfo(_source, "", responseMessage);
            string responseContent = responseMessage.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<CompanySettings>(responseContent);
        }

        public void SendClosedWithoutBonusDeliveryOrderData(IOrder order)
        {
            // Both send methods build different transactions but share SendClosedOrderData for
            // duplicate checks, posting and storing the transaction id.
            TransactionRequest transaction = TransactionHelper.CreateTransactionForDeliveryOrderWithoutBonus(order);
            SendClosedOrderData(order, transaction, "Unable to send closed without bonus delivery order data");
        }

        public void SendClosedWithBonusOrderData(IOrder order, IUser cashier)
        {
            TransactionRequest transaction = TransactionHelper.CreateTransactionForOrder(order);
            SendClosedOrderData(order, transaction, "Unable to send closed with bonus regular order data");
        }

        public void RefundTransaction(SentTransactionData sourceTransaction)
        {
            // The refund body is a default TransactionRefund; the transaction to refund is named
            // only by the id in the path.
            string content = JsonConvert.SerializeObject(new TransactionRefund());
            HttpResponseMessage responseMessage = _webClient.PostRequest(
                $"operations/{sourceTransaction.TransactionId}/refund", content);
            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to refund transaction", responseMessage, content, null);
            }
            _webClient.LogRequestInfo(_source, content, responseMessage);
        }

        /// <summary>
        /// The web error reaches the caller; the caller does not wait for the external data to be
        /// stored.
        /// </summary>
        private void SendClosedOrderData(IOrder order, TransactionRequest transaction, string errorMessage)
        {
            // A repeat send of an order id already recorded returns without any request. The id is
            // added only after a successful post, so an order whose post failed can be sent again.
            if (SentDataOrdersCache.Current.Contains(order.Id))
            {
                return;
            }

            string requestContent = JsonConvert.SerializeObject(transaction);
            HttpResponseMessage responseMessage = _webClient.PostRequest("operations", requestContent);
            if (!responseMessage.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException(errorMessage, responseMessage, requestContent, null);
            }

            _webClient.LogRequestInfo(_source, requestContent, responseMessage);

            string content = responseMessage.Content.ReadAsStringAsync().Result;
            TransactionResponse transactionResponse = JsonConvert.DeserializeObject<TransactionResponse>(content);
            // Recorded after the response is parsed, so a later call for the same order returns at
            // the check above.
            SentDataOrdersCache.Current.Add(order.Id);

            // The transaction id is stored on the order in the background so that a later refund
            // can reference it.
            _ = UdsExternalDataHelper.ExternalDataTryAdd(order, SentTransactionsCache.SentTransactionsKey,
                new SentTransactionData
                {
                    TransactionId = transactionResponse.TransactionId,
                    OrderId = order.Id,
                    OrderNumber = order.Number
                });
        }

        private string AddIgnorableParamIfSumNotZero(decimal ignorableProductsSum, string uri)
        {
            // Only a positive sum adds the parameter; zero or a negative sum leaves the uri
            // unchanged. The '&' prefix relies on the uri already carrying a query string; 150.25
            // appends &skipLoyaltyTotal=150.25.
            if (ignorableProductsSum > decimal.Zero)
            {
                return uri + $"&skipLoyaltyTotal={ignorableProductsSum.ToString(CultureInfo.InvariantCulture)}";
            }

            return uri;
        }
    }
}
