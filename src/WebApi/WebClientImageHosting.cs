/*
 * Uploads JPEG bytes with a PUT to a URL handed in by the caller. The upload goes through one
 * HttpClient, created with the single lazily built instance and reused for every call. The call
 * blocks on the result, and WebClientHelper turns a non-success status into a WebException.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace LormeDor.Plugin.Front.UDS.WebApi
{
    public class WebClientImageHosting
    {
        private readonly HttpClient _httpClient;

        private static WebClientImageHosting _instance;
        public static WebClientImageHosting Current => _instance ?? (_instance = new WebClientImageHosting());

        private WebClientImageHosting()
        {
            _httpClient = new HttpClient();
        }

        public void UploadImage(string url, byte[] image)
        {
            var imageContent = new ByteArrayContent(image);
            imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            var response = _httpClient.PutAsync(url, imageContent).Result;

            if (!response.IsSuccessStatusCode)
            {
                WebClientHelper.ThrowWebException("Unable to upload image.", response, string.Empty);
            }
        }
    }
}
