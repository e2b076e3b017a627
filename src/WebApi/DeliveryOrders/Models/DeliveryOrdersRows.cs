using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Plugin.Front.UDS.WebApi.DeliveryOrders.Models
{
    /// <summary>
    /// Модель объекта данных обекта списка доставочных заказов UDS.
    /// </summary>
    public class DeliveryOrdersRows
    {
        /// <summary>
        /// Null if the response has no rows field.
        /// </summary>
        [JsonProperty("rows")]
        public List<UdsOrder> Rows { get; set; }
    }
}
