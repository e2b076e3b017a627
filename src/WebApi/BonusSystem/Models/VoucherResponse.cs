using System;
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.WebApi.BonusSystem.Models {
    /// <summary>
    /// Voucher issued by the service with its QR data.
    /// </summary>
    public class VoucherResponse {
        /// <summary>
        /// Код ваучера пример: <font color="#c7254e"><b>006NLEQPB7</b></font>
        /// </summary>
        [JsonProperty( "code" )]
        public string Code { get; set; }

        /// <summary>
        /// Текст, содержащийся в QR коде, пример:
        /// <font color="#c7254e"><b>hiuumd://qr/HU0101006NLEQPB7CK27PG8IAJZ1EHDDS42YK9EH69147BD </b></font>
        /// </summary>
        [JsonProperty( "qrCodeText" )]
        public string QrCodeText { get; set; }

        /// <summary>
        /// Изображение QR кода в кодировке BASE64:
        /// <font color="#c7254e"><b>data:image/png;base64,iVBORw0KGgoAAAAN....ANUB</b></font>
        /// </summary>
        [JsonProperty( "qrCode128" )]
        public string QrCode128Image { get; set; }

        /// <summary>
        /// Изображение QR кода в кодировке BASE64:
        /// <font color="#c7254e"><b>data:image/png;base64,iVBORw0KGgoAAAAN....ANUB</b></font>
        ///</summary>
        [JsonProperty( "qrCode256" )]
        public string QrCode256Image { get; set; }

        /// <summary>
        /// Дата активности кода: <font color="#c7254e"><b>2019-11-05T14:55:13</b></font>
        /// </summary>
        [JsonProperty( "expiresIn" )]
        public DateTime Expires { get; set; }

        /// <summary>
        /// Points tied to the voucher; the value is 0 when the response omits it.
        /// </summary>
        [JsonProperty( "points" )]
        public decimal Points { get; set; }
    }
}
