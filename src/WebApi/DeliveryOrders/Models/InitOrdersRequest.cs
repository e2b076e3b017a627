using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Модель запроса на инициализацию заказов.
    /// </summary>
    public class InitOrdersRequest
    {
        /// <summary>
        /// Serialized as a list even when only one ID is sent.
        /// </summary>
        [JsonProperty("id")]
        public List<long> Id { get; set; }
    }
}
