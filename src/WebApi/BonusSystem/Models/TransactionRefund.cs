/*
 * Refund body whose optional amount serializes as partialAmount.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models {
    public class TransactionRefund {
        [JsonProperty( "partialAmount" )]
        public decimal? Amount { get; set; }
    }
}
