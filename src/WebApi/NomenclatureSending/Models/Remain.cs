/*
 * Nullable inStock count; a null amount is written as JSON null under default settings.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.NomenclatureSending.Models
{
    public class Remain
    {
        [JsonProperty("inStock")]
        public int? Amount { get; set; }
    }
}
