/*
 * One row of the list GetOrders returns: the creation date kept as a string, the row id and the
 * nested order.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Модель объекта данных доставочного заказа UDS.
    /// </summary>
    public class UdsOrder
    {
        [JsonProperty("date_created")]
        public string DateCreated { get; set; }

        /// <summary>
        /// The handler sends this Id, not Order.Id, to orders/processed.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("order")]
        public Order Order { get; set; }
    }
}
