using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LormeDor.Plugin.Front.UDS.Exceptions;

namespace LormeDor.Plugin.Front.UDS.WebApi
{
    public static class WebClientHelper
    {
        /// <summary>
        /// Always throws a WebException. When no error DTO is given, the response body is read
        /// synchronously and parsed; a body that is not JSON gives no service message.
        /// </summary>
        public static void ThrowWebException(string message, HttpResponseMessage response, string sourceData = null, ResponseErrorDto responseError = null)
        {
            if (responseError == null)
            {
                var contentString = response.Content.ReadAsStringAsync().Result;

                try
                {
                    var jObject = JObject.Parse(contentString);
                    responseError = JsonConvert.DeserializeObject<ResponseErrorDto>(contentString);
                }
                catch (JsonReaderException)
                {
                    // An empty body or a gateway's error page is not JSON.
                }
            }

            var finalMessageBuilder = new StringBuilder();
            finalMessageBuilder.AppendLine(message);

            // The service's message is appended only when the body deserialised to an error
            // object.
            if (responseError != null)
            {
                finalMessageBuilder.AppendLine($"Error message: '{responseError.Message}'");
            }

            throw new WebException(finalMessageBuilder.ToString());
        }
    }
}
