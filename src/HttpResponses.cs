/*
 * Sends error responses with no body on an HttpListener context. Each method sets a status code
 * and reason phrase, forces HTTP/1.0 without keep-alive and sets a zero content length. It then
 * closes the response so the client gets it at once. The four methods differ only in status: 404,
 * 500, 501 and 503. After a call the response is finished, so callers must not set headers on it
 * or write to it.
 */
using System;
using System.Net;

namespace StreamTv2
{
    internal static class HttpResponses
    {
        #region Public Statics
        /// <summary>
        /// The finally block closes the response even when a setter throws, for example because
        /// headers were already sent. The exception is swallowed, so the caller never learns that
        /// the status may not have been applied.
        /// </summary>
        public static void NotFound(ref HttpListenerContext clientContext)
        {
            HttpListenerResponse clientResponse = clientContext.Response;

            try
            {
                clientResponse.StatusCode = (int)HttpStatusCode.NotFound;
                clientResponse.StatusDescription = "Not Found";
                clientResponse.ProtocolVersion = HttpVersion.Version10;
                clientResponse.KeepAlive = false;
                // A zero length followed by Close ends the response with an empty body.
                clientResponse.ContentLength64 = 0;
            }
            catch (Exception) { }
            finally
            {
                clientResponse.Close();
            }
        }

        public static void InternalServerError(ref HttpListenerContext clientContext)
        {
            HttpListenerResponse clientResponse = clientContext.Response;

            try
            {
                clientResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                clientResponse.StatusDescription = "Internal Server Error";
                clientResponse.ProtocolVersion = HttpVersion.Version10;
                clientResponse.KeepAlive = false;
                clientResponse.ContentLength64 = 0;
            }
            catch (Exception) { }
            finally
            {
                clientResponse.Close();
            }
        }

        public static void NotImplemented(ref HttpListenerContext clientContext)
        {
            HttpListenerResponse clientResponse = clientContext.Response;

            try
            {
                clientResponse.StatusCode = (int)HttpStatusCode.NotImplemented;
                clientResponse.StatusDescription = "Not Implemented";
                clientResponse.ProtocolVersion = HttpVersion.Version10;
                clientResponse.KeepAlive = false;
                clientResponse.ContentLength64 = 0;
            }
            catch (Exception) { }
            finally
            {
                clientResponse.Close();
            }
        }

        /// <summary>
        /// Answers 503 Service Unavailable and closes the response the same way as the other three
        /// methods.
        /// </summary>
        public static void ServerBusy(ref HttpListenerContext clientContext)
        {
            HttpListenerResponse clientResponse = clientContext.Response;

            try
            {
                clientResponse.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                clientResponse.StatusDescription = "Service Unavailable";
                clientResponse.ProtocolVersion = HttpVersion.Version10;
                clientResponse.KeepAlive = false;
                clientResponse.ContentLength64 = 0;
            }
            catch (Exception) { }
            finally
            {
                clientResponse.Close();
            }
        }
        #endregion
    }
}
