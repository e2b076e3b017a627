/*
 * Response of orders/processed; ProcessDeliveryOrders checks the order's id against Accepted to
 * decide whether to log success.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Модель ответа инициализации заказов.
    /// </summary>
    public class InitOrdersResponse
    {
        [JsonProperty("accepted")]
        public List<int> Accepted { get; set; }
    }
}
