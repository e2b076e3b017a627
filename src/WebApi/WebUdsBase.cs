/*
 * Holds the single HttpClient through which all bonus-system requests go, built once from the
 * plugin's configured URL, login and password. It exposes blocking GET, POST, PUT and DELETE
 * helpers, plus a logger that records the method, URI and both bodies. Each request carries Basic
 * credentials and an Accept-Language header taken from the terminal culture's two-letter code.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using LormeDor.Plugin.Front.UDS.Exceptions;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Plugin.Front.UDS.WebApi
{
    public class WebUdsBase
    {
        private static WebUdsBase _instance;

        private readonly PluginLogger _logger;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Field initializers run before the constructor body, so the culture is read once when the
        /// instance is built.
        /// </summary>
        private readonly string _currentLocalization = PluginContext.Operations.GetHostTerminalSettings().Culture
            .TwoLetterISOLanguageName;

        private WebUdsBase()
        {
            _logger = PluginLogger.Current;
            var businessEndpoint = UDSPlugin.UdsData.Url;
            // Without the trailing slash a relative endpoint would replace the last path segment:
            // with a base ending in /v2, "settings" would resolve in place of v2 instead of under
            // it.
            if (businessEndpoint.Last() != '/')
            {
                businessEndpoint += "/";
            }

            _httpClient = new HttpClient {BaseAddress = new Uri(businessEndpoint)};
            _httpClient.DefaultRequestHeaders.Authorization = GetAuthHeaderValue();
            _httpClient.DefaultRequestHeaders.AcceptLanguage.Add(
                new StringWithQualityHeaderValue(_currentLocalization)
            );
        }

        public static WebUdsBase Current => _instance ?? (_instance = new WebUdsBase());

        public void LogRequestInfo(string source, string requestBody, HttpResponseMessage responseMessage)
        {
            // Reads the body synchronously; callers may read it again afterwards because the
            // content is buffered.
            string responseContent = responseMessage.Content.ReadAsStringAsync().Result;
            this._logger.LogInfo(
                source,
                $"Request url: '{responseMessage.RequestMessage.Method} {responseMessage.RequestMessage.RequestUri}'. " +
                $"RequestContent: '{requestBody}'. " +
                $"ResponseContent: '{responseContent}'.");
        }


        public HttpResponseMessage DeleteRequest(string endpoint)
        { 
            return _httpClient.DeleteAsync(endpoint).Result;
        }

        public HttpResponseMessage GetRequest(string endpoint)
        {
            try
            {
                // Network failures surface from .Result as an AggregateException. A non-success
                // status code is not an exception and is returned normally.
                return _httpClient.GetAsync(endpoint).Result;
            }
            catch (AggregateException ex)
            {
                // Rethrown as a user-facing message with the inner exception kept as the cause;
                // the other request helpers do not wrap errors this way.
                throw new UserDefinedException("Сайт недоступен. Отмените пречек, если он был, и попробуйте снова", ex.InnerException);
            }
        }

        public HttpResponseMessage PostRequest(string endpoint, string jsonContent)
        {
            StringContent content = null;
            // Null or empty JSON sends a POST with no body at all.
            if (!string.IsNullOrEmpty(jsonContent))
            {
                content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            }

            return _httpClient.PostAsync(endpoint, content).Result;
        }

        public HttpResponseMessage PutRequest(string endpoint, string jsonContent)
        {
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
            return _httpClient.PutAsync(endpoint, content).Result;
        }

        private AuthenticationHeaderValue GetAuthHeaderValue()
        {
            // Login and password are joined with ':' and ASCII-encoded before Base64, as HTTP
            // Basic authentication expects.
            var base64Credentials = Convert
                .ToBase64String(Encoding.ASCII.GetBytes($"{UDSPlugin.UdsData.Login}:{UDSPlugin.UdsData.Password}"));
            return new AuthenticationHeaderValue("Basic", base64Credentials);
        }
    }
}
