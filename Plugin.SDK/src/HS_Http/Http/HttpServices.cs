/*
 * Sends HTTP requests with HttpWebRequest and turns every outcome into a RESPONSE value instead of
 * an exception. POST, PUT and DELETE send the parameter string as a UTF-8 form body, while GET
 * appends it to the url. All four create the request, pick the certificate check for https urls,
 * send, and read the whole reply as text. Each call stores its request in a shared field so that
 * Abort, called from another thread, can cancel the call in progress. Certificate checking uses
 * sslCallback, set by the caller before each call, and the process-wide ServicePointManager
 * callback.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Plugin.SDK.HS_Http.Http
{
    class HttpServices
    {
        /// <summary>
        /// Outcome of one call. isSuccess is true only when GetResponse returned, and then code is
        /// the HTTP status and result is the response body. On failure, code is the status when the
        /// server answered with an error status and -1 otherwise, and result holds the exception
        /// text, not a body.
        /// </summary>
        public struct RESPONSE
        {
            public bool isSuccess;
            public Int32 code;
            public String result;
        };

        /// <summary>
        /// The request being built or sent. Every call replaces it, and it is kept after the call
        /// ends. Abort reads it to cancel an in-flight request, and it is null only before the
        /// first call or after Abort.
        /// </summary>
        HttpWebRequest request = null;
        /// <summary>
        /// The caller's certificate check for the next https call, which MRHttp sets per request.
        /// It is given to that request alone. When null, the call installs DefaultValidationResult
        /// as the global certificate check.
        /// </summary>
        public RemoteCertificateValidationCallback sslCallback = null;

        public HttpServices()
        {
            // DefaultConnectionLimit is a static ServicePointManager setting, so each new instance
            // sets it again for the whole process. It raises the per-host connection cap so
            // several instances can talk to one server at once, and it applies to service points
            // created after it is set.
            ServicePointManager.DefaultConnectionLimit = 50;
        }

        /// <summary>
        /// 釋放連線
        /// </summary>
        public void Abort()
        {
            // Aborting makes a GetRequestStream or GetResponse blocked in another thread fail, and
            // the method in progress turns that into a failed RESPONSE with code -1. Clearing the
            // field makes a second Abort do nothing.
            if (request != null)
            {
                request.Abort();
                request = null;
            }
        }

        /// <summary>
        /// POST
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param">({key}={value} &...)</param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public RESPONSE POST(String url, String param, Int32 requestTimeout)
        {
            // Any exception from creating, sending or reading ends in one of the two catch blocks,
            // so callers receive a RESPONSE rather than an exception.
            try
            {
                // A null or malformed url makes WebRequest.Create throw here, before any network
                // work, and the general catch reports it with code -1. For a non-HTTP scheme the
                // cast to HttpWebRequest fails instead, with the same result.
                request = (HttpWebRequest)WebRequest.Create(url);

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    // The assignment to the ServicePointManager callback stays in force for every
                    // later https request in the process whose own callback is null, including
                    // requests from other instances, until something assigns it again.
                    if (sslCallback == null)
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(DefaultValidationResult);
                    }

                    request = WebRequest.Create(url) as HttpWebRequest;
                    request.ProtocolVersion = HttpVersion.Version10;    // better compatability
                    // A null sslCallback leaves the request-level check empty, so the handshake
                    // falls back to the ServicePointManager callback. A non-null one overrides it
                    // for this request only.
                    request.ServerCertificateValidationCallback = sslCallback;
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                }

                // Timeout is in milliseconds and covers GetRequestStream and GetResponse. For
                // example, the MRHttp default of 6000 allows six seconds before a WebException
                // with status Timeout, which is reported with code -1.
                request.Timeout = requestTimeout;

                // ContentLength below is taken from these bytes and not from the string length:
                // "a=é" has 3 characters but encodes to 4 UTF-8 bytes. A null param makes GetBytes
                // throw, which lands in the general catch with code -1.
                byte[] bodyBytes = Encoding.UTF8.GetBytes(param);

                request.Method = "POST";
                // The body is declared as form data to match the key=value&... text that MRHttp
                // builds, and the text is sent as given, with no escaping added here.
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bodyBytes.Length;
                // KeepAlive false sends Connection: close, so every call opens a fresh connection
                // and none is reused between calls.
                request.KeepAlive = false; //關閉保持連線

                // Method, headers and ContentLength must be set before GetRequestStream, which
                // connects and sends them. Disposing the stream completes the body before
                // GetResponse is called.
                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                RESPONSE response;

                // GetResponse returns only for non-error statuses. A status of 400 or above
                // surfaces as a WebException with status ProtocolError and is handled in the catch
                // below.
                using (var httpResponse = request.GetResponse())
                {
                    var resp = (HttpWebResponse)httpResponse;

                    response.code = (Int32)resp.StatusCode;

                    // StreamReader decodes as UTF-8 unless the body starts with a byte order mark,
                    // and the charset in the Content-Type header is not consulted.
                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    response.result = reader.ReadToEnd();

                    reader.Close();
                }

                response.isSuccess = true;
                return response;
            }
            catch (WebException ex)
            {
                RESPONSE response;

                response.isSuccess = false;

                // ProtocolError means the server did reply, so ex.Response carries its status. For
                // example, a 404 becomes code 404 with isSuccess false.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    // The server's error body is not read, and the response is closed to free
                    // its connection. The result holds only the exception text.
                    response.code = (Int32)((HttpWebResponse)ex.Response).StatusCode;
                    response.result = ex.ToString();
                    ex.Response.Close();
                }
                else
                {
                    // Every other status has no HTTP reply, for example a timeout, a failed name
                    // lookup, a refused connection, a rejected certificate or a cancellation by
                    // Abort. All of these give -1.
                    response.code = -1;
                    response.result = ex.ToString();
                }

                return response;
            }
            catch (Exception ex)
            {
                // Failures outside WebException, such as invalid arguments or an I/O error while
                // reading, get the same -1 as network failures. Only the exception text in result
                // tells them apart.
                RESPONSE response;

                response.isSuccess = false;
                response.code = -1;
                response.result = ex.ToString();

                return response;
            }
        }

        /// <summary>
        /// GET
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param">({key}={value} &...)</param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public RESPONSE GET(String url, String param, Int32 requestTimeout)
        {
            try
            {
                String urlPath = url + "?" + param;

                request = (HttpWebRequest)WebRequest.Create(urlPath);

                // The scheme is tested on url rather than urlPath. Both begin the same way, so the
                // branch taken is the same.
                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    if (sslCallback == null)
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(DefaultValidationResult);
                    }

                    request = WebRequest.Create(urlPath) as HttpWebRequest;
                    request.ProtocolVersion = HttpVersion.Version10;    // better compatability
                    request.ServerCertificateValidationCallback = sslCallback;
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create(urlPath);
                }

                // GET sends no body, so unlike the other three methods it sets no ContentType or
                // ContentLength and opens no request stream. GetResponse sends the request
                // directly.
                request.Timeout = requestTimeout;
                request.Method = "GET";
                request.KeepAlive = false; //關閉保持連線

                RESPONSE response;

                using (var httpResponse = request.GetResponse())
                {
                    var resp = (HttpWebResponse)httpResponse;

                    response.code = (Int32)resp.StatusCode;

                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    response.result = reader.ReadToEnd();

                    reader.Close();
                }

                response.isSuccess = true;
                return response;
            }
            catch (WebException ex)
            {
                RESPONSE response;

                response.isSuccess = false;

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    response.code = (Int32)((HttpWebResponse)ex.Response).StatusCode;
                    response.result = ex.ToString();
                    ex.Response.Close();
                }
                else
                {
                    response.code = -1;
                    response.result = ex.ToString();
                }

                return response;
            }
            catch (Exception ex)
            {
                RESPONSE response;

                response.isSuccess = false;
                response.code = -1;
                response.result = ex.ToString();

                return response;
            }
        }

        /// <summary>
        /// PUT
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param">({key}={value} &...)</param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public RESPONSE PUT(String url, String param, Int32 requestTimeout)
        {
            // Same steps as POST with the PUT verb. The parameters again travel as a UTF-8 form
            // body.
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    if (sslCallback == null)
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(DefaultValidationResult);
                    }

                    request = WebRequest.Create(url) as HttpWebRequest;
                    request.ProtocolVersion = HttpVersion.Version10;    // better compatability
                    request.ServerCertificateValidationCallback = sslCallback;
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                }

                request.Timeout = requestTimeout;

                byte[] bodyBytes = Encoding.UTF8.GetBytes(param);

                request.Method = "PUT";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bodyBytes.Length;
                request.KeepAlive = false; //關閉保持連線

                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                RESPONSE response;

                using (var httpResponse = request.GetResponse())
                {
                    var resp = (HttpWebResponse)httpResponse;

                    response.code = (Int32)resp.StatusCode;

                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    response.result = reader.ReadToEnd();

                    reader.Close();
                }

                response.isSuccess = true;
                return response;
            }
            catch (WebException ex)
            {
                RESPONSE response;

                response.isSuccess = false;

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    response.code = (Int32)((HttpWebResponse)ex.Response).StatusCode;
                    response.result = ex.ToString();
                    ex.Response.Close();
                }
                else
                {
                    response.code = -1;
                    response.result = ex.ToString();
                }

                return response;
            }
            catch (Exception ex)
            {
                RESPONSE response;

                response.isSuccess = false;
                response.code = -1;
                response.result = ex.ToString();

                return response;
            }
        }

        /// <summary>
        /// DELETE
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param">({key}={value} &...)</param>
        /// <param name="requestTimeout"></param>
        /// <returns></returns>
        public RESPONSE DELETE(String url, String param, Int32 requestTimeout)
        {
            // Like POST and PUT, DELETE writes the parameters as a form body rather than the query
            // string, so they reach the server only through the body.
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);

                if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    if (sslCallback == null)
                    {
                        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(DefaultValidationResult);
                    }

                    request = WebRequest.Create(url) as HttpWebRequest;
                    request.ProtocolVersion = HttpVersion.Version10;    // better compatability
                    request.ServerCertificateValidationCallback = sslCallback;
                }
                else
                {
                    request = (HttpWebRequest)WebRequest.Create(url);
                }

                request.Timeout = requestTimeout;

                byte[] bodyBytes = Encoding.UTF8.GetBytes(param);

                request.Method = "DELETE";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bodyBytes.Length;
                request.KeepAlive = false; //關閉保持連線

                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                RESPONSE response;

                using (var httpResponse = request.GetResponse())
                {
                    var resp = (HttpWebResponse)httpResponse;

                    response.code = (Int32)resp.StatusCode;

                    StreamReader reader = new StreamReader(httpResponse.GetResponseStream());
                    response.result = reader.ReadToEnd();

                    reader.Close();
                }

                response.isSuccess = true;
                return response;
            }
            catch (WebException ex)
            {
                RESPONSE response;

                response.isSuccess = false;

                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    response.code = (Int32)((HttpWebResponse)ex.Response).StatusCode;
                    response.result = ex.ToString();
                    ex.Response.Close();
                }
                else
                {
                    response.code = -1;
                    response.result = ex.ToString();
                }

                return response;
            }
            catch (Exception ex)
            {
                RESPONSE response;

                response.isSuccess = false;
                response.code = -1;
                response.result = ex.ToString();

                return response;
            }
        }

        /// <summary>
        /// SSL callback 回函數
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private bool DefaultValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts a certificate only when no SslPolicyErrors flag is set. For example,
            // RemoteCertificateNameMismatch for a host that differs from the certificate rejects
            // it, and the call then fails with a WebException of status TrustFailure, reported as
            // code -1.
            return errors == SslPolicyErrors.None;
        }

    }
}
