/*
 * Voucher request body holding a cashier, a receipt and a nonce. The nonce is a fresh Guid for
 * each instance, so every new request carries a different nonce.
 */
using System;
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models {
    public class VoucherRequest {
        public VoucherRequest( Cashier cashier, ReceiptBase receipt ) {
            Cashier = cashier;
            Receipt = receipt;
        }

        [JsonProperty( "nonce" )]
        public Guid Id { get; } = Guid.NewGuid();

        [JsonProperty( "cashier" )]
        public Cashier Cashier { get; set; }

        [JsonProperty( "receipt" )]
        public ReceiptBase Receipt { get; set; }
    }
}
