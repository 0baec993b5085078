/*
 * Sends one HTTP request synchronously and returns the response body as a string. POST, PUT and
 * DELETE send param as a UTF-8 form-encoded body to url, while GET appends param to url as the
 * query string. Any exception is written to the console and replaced by a fixed error string, so
 * callers find out about a failure only by comparing the returned text.
 */
using System;
using System.IO;
using System.Net;

namespace Aldevel.WebAPI.Cmd
{
    /// <summary>
    /// Http Service utilitiy.
    /// </summary>
    public class HttpServices
    {
        public enum METHOD { POST, GET, PUT, DELETE };
        int retry = 0;
        /// <summary>
        /// Milliseconds, so 60000 is 60 seconds, set as each request's Timeout for getting the
        /// request stream and the response.
        /// </summary>
        int requestTimeout = 60000;
        /// <summary>
        /// Http Command handler
        /// </summary>
        public string SendHttpCommand(METHOD method, string url, string param)
        {
            try
            {
                // This setting is process-wide: each call resets the per-host connection limit for
                // every ServicePointManager-based request in the process, not only this one.
                ServicePointManager.DefaultConnectionLimit = 50;

                if (method == METHOD.POST)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = requestTimeout;
                    byte[] postArray = System.Text.Encoding.UTF8.GetBytes(param);
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    // The length must be the UTF-8 byte count, not the string length; for example
                    // "a=é" is 3 characters but 4 bytes.
                    request.ContentLength = postArray.Length;
                    using (Stream postStream = request.GetRequestStream())
                    {
                        postStream.Write(postArray, 0, postArray.Length);
                    }

                    // HttpWebResponse throws WebException for error status codes such as 404 or
                    // 500, so those replies end in the catch and their body is not returned.
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    String responseResult = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    return responseResult;
                }
                else if (method == METHOD.GET)
                {
                    // param is added unchanged, so it must already be URL-encoded; an empty param
                    // still leaves a trailing "?".
                    string uri = url + "?" + param;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Timeout = requestTimeout;
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    String responseResult = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    if (request != null)
                    {
                        request.Abort();
                    }
                    return responseResult;
                }
                else if (method == METHOD.PUT)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = requestTimeout;
                    byte[] postArray = System.Text.Encoding.UTF8.GetBytes(param);
                    request.Method = "PUT";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = postArray.Length;
                    using (Stream postStream = request.GetRequestStream())
                    {
                        postStream.Write(postArray, 0, postArray.Length);
                    }

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    String responseResult = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    return responseResult;
                }
                else if (method == METHOD.DELETE)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = requestTimeout;
                    byte[] postArray = System.Text.Encoding.UTF8.GetBytes(param);
                    request.Method = "DELETE";
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = postArray.Length;
                    using (Stream postStream = request.GetRequestStream())
                    {
                        postStream.Write(postArray, 0, postArray.Length);
                    }

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    String responseResult = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    return responseResult;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("SendHttpCommand()" + e.ToString());
                // Callers must check for this exact literal to detect any failure, including
                // timeouts and error status codes.
                return "something wrong";
            }
            // Reached only for a METHOD value outside the four handled, such as a cast integer
            // like (METHOD)7.
            return "";
        }
    }
}
