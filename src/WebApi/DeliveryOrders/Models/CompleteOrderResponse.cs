/*
 * Response of the goods-orders complete call; OnDeliveryClosed treats it as a success only when
 * both transaction and order are present.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Модель ответа сервера со зтакрытием заказа.
    /// </summary>
    public class CompleteOrderResponse
    {
        [JsonProperty("transaction")]
        public Transaction Transaction { get; set; }

        [JsonProperty("order")]
        public Order UdsOrder { get; set; }
    }

    public class Transaction
    {
        /// <summary>
        /// Stays 0 when the field is absent, which the handler reads as failure.
        /// </summary>
        [JsonProperty("id")]
        public long TransactionId { get; set; }
    }
}
