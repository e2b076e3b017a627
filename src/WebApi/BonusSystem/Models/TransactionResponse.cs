/*
 * Reads the transaction id from a response's id field.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models {
    public class TransactionResponse {
        [JsonProperty( "id" )]
        public ulong TransactionId { get; set; }
    }
}
