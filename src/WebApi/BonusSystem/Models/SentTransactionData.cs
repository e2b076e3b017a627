/*
 * Records the order id, order number and transaction id of one sent transaction, with Created set
 * to local time when constructed.
 */
using System;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models {
    public class SentTransactionData {
        public SentTransactionData() {
            Created = DateTime.Now;
        }

        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public ulong TransactionId { get; set; }
        public DateTime Created { get; }
    }
}
