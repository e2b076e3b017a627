/*
 * Reports an exception to the plugin log and shows an error message in the front UI under one
 * fixed title. A UserDefinedException is logged and shown with only its own message. Any other
 * exception is logged together with the exception object. It is then shown with the caller's
 * message, or a generic one, followed by the deepest inner message when the type is one of the
 * listed kinds.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Resto.Front.Api;

namespace LormeDor.Plugin.Front.UDS.Exceptions
{
    public static class ExceptionHandler
    {
        private const string _iikoTitle = "UDS Plugin";

        /// <summary>
        /// This passes an empty additional message, so the message shown falls back to the generic
        /// text.
        /// </summary>
        public static void Handle(string source, Exception sourceException)
        {
            Handle(source, sourceException, "");
        }

        public static void Handle(string source, Exception sourceException, string additionalMessage = "")
        {
            string innerException = string.Empty;

            // Only these five types fill in the inner message. For any other exception it stays
            // empty, so the text shown ends with a newline and nothing after it.
            switch (sourceException)
            {
                case WebException webException:
                    innerException = GetInnermostMessage(webException);
                    break;
                case SocketException socketException:
                    innerException = GetInnermostMessage(socketException);
                    break;
                case AggregateException aggregateException:
                    innerException = GetInnermostMessage(aggregateException);
                    break;
                case HttpRequestException httpRequestException:
                    innerException = GetInnermostMessage(httpRequestException);
                    break;
                case UserDefinedException userDefinedException:
                    innerException = GetInnermostMessage(userDefinedException);
                    break;
            }

            // This path logs and shows only the exception's own message and then returns, so no
            // generic text is added.
            if (sourceException is UserDefinedException)
            {
                PluginLogger.Current.LogError(source, sourceException.Message);
                PluginContext.Operations.AddErrorMessage(sourceException.Message, _iikoTitle);
                return;
            }

            PluginLogger.Current.LogError(source, additionalMessage, sourceException);

            // For example, an empty additional message and a WebException that wraps a
            // SocketException show the generic text, a newline, and then the socket message.
            string errorMessage = string.IsNullOrEmpty(additionalMessage) ? "Something went wrong" : additionalMessage;
            PluginContext.Operations.AddErrorMessage(errorMessage + "\n" + innerException, _iikoTitle);
        }

        /// <summary>
        /// Follows the InnerException chain recursively and returns the message of the last
        /// exception in it. An exception with no inner exception returns its own message.
        /// </summary>
        private static string GetInnermostMessage(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return GetInnermostMessage(ex.InnerException);
            }

            return ex.Message;
        }
    }
}
