using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models {
    /// <summary>
    /// Participant identifier; TransactionHelper fills only the phone.
    /// </summary>
    public class Participants {
        [JsonProperty( "uid" )]
        public string Uid { get; set; }

        [JsonProperty( "phone" )]
        public string Phone { get; set; }
    }

    /// <summary>
    /// Code and participant are alternatives. TransactionHelper sets at most one of them for a
    /// non-delivery order, and null properties are still serialized unless the serializer settings
    /// say otherwise.
    /// </summary>
    public class TransactionRequest {
        /// <summary>
        /// Промокод участника, по которому было совершено покупка
        /// </summary>
        [JsonProperty( "code" )]
        public string Code { get; set; }

        /// <summary>
        /// идентификаторы участника
        /// </summary>
        [JsonProperty( "participant" )]
        public Participants Participant { get; set; }

        /// <summary>
        /// Ключ идемпотентности, может быть id заказа, или случайная строка,
        /// пример: <font color="#c7254e"><b>f235gq3t45y</b></font> 
        /// </summary>
        [JsonProperty( "nonce" )]
        public string Nonce { get; set; }

        [JsonProperty( "cashier" )]
        public Cashier Cashier { get; set; }

        [JsonProperty( "receipt" )]
        public Receipt Receipt { get; set; }

        /// <summary>
        /// Never set by TransactionHelper.
        /// </summary>
        [JsonProperty( "tags" )]
        public List<int> Tags { get; set; }
    }

    /// <summary>
    /// The POS user id is sent as the external cashier id.
    /// </summary>
    public class Cashier {
        public Cashier( Guid externalId, string name ) {
            ExternalId = externalId;
            Name = name;
        }

        [JsonProperty( "externalId" )]
        public Guid ExternalId { get; set; }

        [JsonProperty( "name" )]
        public string Name { get; set; }
    }

    /// <summary>
    /// Receipt fields shared by purchase and voucher requests.
    /// </summary>
    public class ReceiptBase {
        public ReceiptBase( int number, decimal total, decimal ignorableSum ) {
            Total = total;
            Number = number;
            // A zero sum becomes null so skipLoyaltyTotal carries no value; e.g. 0 becomes null,
            // 150 stays 150.
            IgnorableSum = ignorableSum == decimal.Zero ? null : (decimal?)ignorableSum;
        }
        /// <summary>
        /// Сумма чека для расчета
        /// </summary>
        [JsonProperty( "total" )]
        public decimal Total { get; set; }

        /// <summary>
        /// Номер чека в системе партнёра пример: <font color="#c7254e"><b>790</b></font>
        /// </summary>
        [JsonProperty( "number" )]
        public int Number { get; set; }

        /// <summary>
        /// Сумма, не учитываемая для начисления бонусов, например Итого - исключенные товары
        /// </summary>
        [JsonProperty( "skipLoyaltyTotal" )]
        public decimal? IgnorableSum { get; set; }
    }

    /// <summary>
    /// Cash is the amount after points. In TransactionHelper, points are 0 whenever the payment
    /// type check fails.
    /// </summary>
    public class Receipt : ReceiptBase {
        public Receipt( int number, decimal total, decimal cash, decimal points, decimal ignorableSum ) : base( number, total,
            ignorableSum ) {
            Cash = cash;
            Points = points;
        }
        /// <summary>
        /// Сумма, оплаченная участником, пример: <font color="#c7254e"><b>90</b></font>
        /// </summary>
        [JsonProperty( "cash" )]
        public decimal Cash { get; set; }

        /// <summary>
        /// Сумма списанных бонусов, пример: <font color="#c7254e"><b>10</b></font>
        /// </summary>
        [JsonProperty( "points" )]
        public decimal Points { get; set; }
    }
}
