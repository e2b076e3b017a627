/*
 * Order body nested in UdsOrder and returned as UdsOrder in CompleteOrderResponse; it bundles
 * customer, delivery, items, payment method and purchase totals.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Модель объекта данных заказа UDS.
    /// </summary>
    public class Order
    {
        /// <summary>
        /// Typed as object, so any JSON value shape is kept as Newtonsoft deserializes it.
        /// </summary>
        [JsonProperty("comment")]
        public object Comment { get; set; }

        [JsonProperty("customer")]
        public Customer Customer { get; set; }

        [JsonProperty("delivery")]
        public Delivery Delivery { get; set; }

        /// <summary>
        /// An int, while the handler passes UDS order ids around as long.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("items")]
        public List<Item> Items { get; set; }

        [JsonProperty("onlinePayment")]
        public OnlinePayment OnlinePayment { get; set; }

        [JsonProperty("paymentMethod")]
        public PaymentMethod PaymentMethod { get; set; }

        [JsonProperty("purchase")]
        public Purchase Purchase { get; set; }

        /// <summary>
        /// The state is kept as a raw string, not an enum.
        /// </summary>
        [JsonProperty("state")]
        public string State { get; set; }
    }
}
