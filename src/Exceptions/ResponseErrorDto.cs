/*
 * JSON error body with errorCode and message fields, mapped by Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace LormeDor.Plugin.Front.UDS.Exceptions
{
    public class ResponseErrorDto
    {
        #region [ Properties ]

        [JsonProperty("errorCode")]
        public string ErrorCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        #endregion [ Properties ]
    }
}
