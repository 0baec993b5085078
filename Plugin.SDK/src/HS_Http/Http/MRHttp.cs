/*
 * Runs HTTP requests in the background. Callers describe each request in an HTTP_SETTING, Connect
 * puts a copy on a shared queue, and worker threads started by Open take entries from it and send
 * them through their own HttpServices. For each request a worker builds the parameter string and
 * then reports through the setting's Start, Success or Error, and Finish callbacks on the worker's
 * thread. Close empties the queue, adds one stop entry per worker and aborts requests in flight,
 * and the last worker to exit runs the closed callback. The isFinish flag of the httpSetting field
 * and closedCount together hold the open state, and Open starts workers only once closedCount is
 * back to zero.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Plugin.SDK.HS_Queue;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Plugin.SDK.HS_Http.Http
{
    public class MRHttp
    {
        /// <summary>
        /// Picks which HttpServices call DoWorker makes. Only GET puts the parameters in the query
        /// string, and the other three send them as a form body.
        /// </summary>
        public enum METHOD
        {
            POST,
            GET,
            PUT,
            DELETE
        }

        /// <summary>
        /// Describes one request. It is a struct, so Connect queues a copy, and later edits to the
        /// caller's value do not change a queued request. A value made with new instead of
        /// InitValue has a null url and a timeout of 0, not the defaults below.
        /// </summary>
        public struct HTTP_SETTING
        {
            public Callback_Start callbackStart;
            public Callback_Success callbackSuccess;
            public Callback_Error callbackError;
            public Callback_Finish callbackFinish;
            public Callback_SSLCertificateValidation CallbackSSLCertificateValidation;
            public String url;
            public String paramForString;
            /// <summary>
            /// When non-null and non-empty, it replaces paramForString, as built by
            /// ParserParameter.
            /// </summary>
            public Dictionary<String, String> paramForDictionary;
            public METHOD method;
            /// <summary>
            /// Milliseconds, passed straight to HttpWebRequest.Timeout.
            /// </summary>
            public Int32 timeout;

            /// <summary>
            /// Marks a stop entry: a worker that takes one exits instead of sending it. The class's
            /// own httpSetting field also uses it as the closed flag.
            /// </summary>
            public Boolean isFinish;

            public void InitValue()
            {
                this.callbackStart = null;
                this.callbackSuccess = null;
                this.callbackError = null;
                this.callbackFinish = null;
                this.CallbackSSLCertificateValidation = null;
                this.url = "";
                this.paramForString = "";
                this.paramForDictionary = null;
                this.method = METHOD.GET;
                // 6000 ms gives each request six seconds.
                this.timeout = 6000;
                this.isFinish = false;
            }
        }

        public delegate void Callback_Start();

        public delegate void Callback_Success(Int32 code, String result);

        /// <summary>
        /// Success receives the status code and body. Error receives the status code, or -1 when no
        /// HTTP reply arrived, together with the exception text.
        /// </summary>
        public delegate void Callback_Error(Int32 code, String result);

        public delegate void Callback_Finish();

        /// <summary>
        /// Runs once, after the last worker has exited following Close.
        /// </summary>
        public delegate void Callback_Closed();

        /// <summary>
        /// Not a request. It holds the closed flag in isFinish and is the template for the stop
        /// entries that Close queues.
        /// </summary>
        private HTTP_SETTING httpSetting;

        /// <summary>
        /// Shared by Connect, Close and all workers, and both requests and stop entries travel
        /// through it. Close clears it before adding its stop entries, so no request is left ahead
        /// of them.
        /// </summary>
        private BlockingQueue<HTTP_SETTING> blockingQueue = new BlockingQueue<HTTP_SETTING>(30);

        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// One HttpServices per worker, in start order, so Close can abort each worker's request in
        /// flight. Close empties it.
        /// </summary>
        private List<HttpServices> httpServicesArray = new List<HttpServices>();

        private Callback_Closed callbackClosed;

        /// <summary>
        /// Number of workers still running. Open sets it to threadNum, each worker lowers it as it
        /// exits, and Open starts nothing while it is above zero.
        /// </summary>
        private Int32 closedCount;
        /// <summary>
        /// Worker count from the last Open, which is also the number of stop entries Close adds.
        /// </summary>
        private Int32 threadNum;

        /// <summary>
        /// Same signature as RemoteCertificateValidationCallback, so DoWorker can wrap it directly.
        /// Returning true accepts the server certificate.
        /// </summary>
        public delegate Boolean Callback_SSLCertificateValidation(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors);

        /// <summary>
        /// 初始化
        /// </summary>
        public MRHttp()
        {
            // Sets the defaults, so the closed flag starts false and Connect accepts requests even
            // before Open. Workers take them once Open starts.
            httpSetting.InitValue();
        }


        /// <summary>
        /// 開線程
        /// </summary>
        /// <param name="threadNum"></param>
        public void Open(Int32 threadNum = 1)
        {
            // The guard makes Open do nothing while any worker from an earlier Open is still
            // running, including the time between Close and the last worker's exit. For example,
            // Open(3) sets closedCount and threadNum to 3 and queues three pool work items, each
            // with its own HttpServices, while Open(0) starts none and leaves the class open.
            if (closedCount == 0)
            {
                // Clearing the flag lets Connect queue requests again after a completed Close.
                httpSetting.isFinish = false;

                closedCount = threadNum;

                this.threadNum = threadNum;

                for (Int32 i = 0; i < threadNum; i++)
                {
                    HttpServices httpServices = new HttpServices();

                    httpServicesArray.Add(httpServices);

                    ThreadPool.QueueUserWorkItem(DoWorker, httpServices);
                }
            }
        }


        /// <summary>
        /// 關線程
        /// </summary>
        public void Close(Callback_Closed closed)
        {
            // A second Close before the next Open returns here and keeps the first closed
            // callback.
            if (httpSetting.isFinish)
            {
                return;
            }

            // InitValue clears the callbacks and url, so the stop entries carry nothing a worker
            // could call.
            httpSetting.InitValue();
            httpSetting.isFinish = true;

            callbackClosed = closed;

            // Pending requests are dropped without any of their callbacks running. Only requests a
            // worker has already taken still complete.
            blockingQueue.Clear();

            for (int i = 0; i < threadNum; i++)
            {
                // Each worker exits after taking exactly one stop entry, so threadNum entries end
                // all of them. Aborting makes a worker that is waiting on a response fail at once,
                // report through that request's Error callback with code -1, and then reach its
                // stop entry.
                blockingQueue.Put(httpSetting);
                httpServicesArray[i].Abort(); //釋放連線
            }

            httpServicesArray.Clear();
        }

        /// <summary>
        /// 連線
        /// </summary>
        public Int32 Connect(HTTP_SETTING httpSetting)
        {
            // Once Close has run, and until the next Open, returns -1 without queuing. Otherwise
            // queues a copy of the setting and returns 0 before the request is sent.
            if (this.httpSetting.isFinish)
            {
                return -1;
            }
            blockingQueue.Put(httpSetting);
            return 0;
        }

        /// <summary>
        /// Loop run on a pool thread for one HttpServices. Each pass takes one entry and either
        /// exits on a stop entry or sends the request and reports the outcome through the callbacks
        /// of that copied setting.
        /// </summary>
        private void DoWorker(object _httpServices)
        {
            try
            {
                HttpServices httpServices = (HttpServices)_httpServices;

                // Marks the worker's thread as background, so it does not keep the process
                // running.
                Thread.CurrentThread.IsBackground = true;

                while (true)
                {
                    HTTP_SETTING httpSetting;

                    httpSetting = blockingQueue.Get();

                    if (httpSetting.isFinish)
                    {
                        break;
                    }

                    // The caller's certificate check is given to this request alone, so other
                    // workers' requests and this worker's later ones keep the default check.
                    httpServices.sslCallback = null;
                    // The caller's check is wrapped only for https urls, tested
                    // case-insensitively. For plain http it is ignored.
                    if (httpSetting.CallbackSSLCertificateValidation != null && httpSetting.url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                    {
                        httpServices.sslCallback = new RemoteCertificateValidationCallback(httpSetting.CallbackSSLCertificateValidation);
                    }

                    switch (httpSetting.method)
                    {
                        case METHOD.POST:
                            {
                                String paramServer = ParserParameter(httpSetting);

                                // Order for every request: parameters are built, then Start runs,
                                // then exactly one of Success or Error, then Finish. A throwing
                                // callback ends this request through the outer catch, and the
                                // worker goes on with the next one.
                                if (httpSetting.callbackStart != null)
                                {
                                    httpSetting.callbackStart();
                                }

                                // Network and HTTP failures come back inside the RESPONSE rather
                                // than as exceptions, so the Error callback handles them, not the
                                // outer catch.
                                HttpServices.RESPONSE result_POST = httpServices.POST(httpSetting.url, paramServer, httpSetting.timeout);

                                if (result_POST.isSuccess)
                                {
                                    if (httpSetting.callbackSuccess != null)
                                    {
                                        // The lock is on the delegate object, so calls through one
                                        // shared Success or Error delegate from several workers
                                        // run one at a time. Two delegates made separately, even
                                        // for the same method, lock different objects and can run
                                        // together, and Start and Finish are not locked at all.
                                        lock (httpSetting.callbackSuccess)
                                        {
                                            httpSetting.callbackSuccess(result_POST.code, result_POST.result);
                                        }
                                    }
                                }
                                else
                                {
                                    if (httpSetting.callbackError != null)
                                    {
                                        lock (httpSetting.callbackError)
                                        {
                                            httpSetting.callbackError(result_POST.code, result_POST.result);
                                        }
                                    }
                                }

                                if (httpSetting.callbackFinish != null)
                                {
                                    httpSetting.callbackFinish();
                                }

                                break;
                            }

                        // The GET, PUT and DELETE cases repeat the POST steps and differ only in
                        // the HttpServices call.
                        case METHOD.GET:
                            {
                                String paramServer = ParserParameter(httpSetting);

                                if (httpSetting.callbackStart != null)
                                {
                                    httpSetting.callbackStart();
                                }

                                HttpServices.RESPONSE result_GET = httpServices.GET(httpSetting.url, paramServer, httpSetting.timeout);

                                if (result_GET.isSuccess)
                                {
                                    if (httpSetting.callbackSuccess != null)
                                    {
                                        lock (httpSetting.callbackSuccess)
                                        {
                                            httpSetting.callbackSuccess(result_GET.code, result_GET.result);
                                        }
                                    }
                                }
                                else
                                {
                                    if (httpSetting.callbackError != null)
                                    {
                                        lock (httpSetting.callbackError)
                                        {
                                            httpSetting.callbackError(result_GET.code, result_GET.result);
                                        }
                                    }
                                }

                                if (httpSetting.callbackFinish != null)
                                {
                                    httpSetting.callbackFinish();
                                }

                                break;
                            }

                        case METHOD.PUT:
                            {
                                String paramServer = ParserParameter(httpSetting);

                                if (httpSetting.callbackStart != null)
                                {
                                    httpSetting.callbackStart();
                                }

                                HttpServices.RESPONSE result_PUT = httpServices.PUT(httpSetting.url, paramServer, httpSetting.timeout);

                                if (result_PUT.isSuccess)
                                {
                                    if (httpSetting.callbackSuccess != null)
                                    {
                                        lock (httpSetting.callbackSuccess)
                                        {
                                            httpSetting.callbackSuccess(result_PUT.code, result_PUT.result);
                                        }
                                    }
                                }
                                else
                                {
                                    if (httpSetting.callbackError != null)
                                    {
                                        lock (httpSetting.callbackError)
                                        {
                                            httpSetting.callbackError(result_PUT.code, result_PUT.result);
                                        }
                                    }
                                }

                                if (httpSetting.callbackFinish != null)
                                {
                                    httpSetting.callbackFinish();
                                }

                                break;
                            }


                        case METHOD.DELETE:
                            {
                                String paramServer = ParserParameter(httpSetting);

                                if (httpSetting.callbackStart != null)
                                {
                                    httpSetting.callbackStart();
                                }

                                HttpServices.RESPONSE result_DELETE = httpServices.DELETE(httpSetting.url, paramServer, httpSetting.timeout);

                                if (result_DELETE.isSuccess)
                                {
                                    if (httpSetting.callbackSuccess != null)
                                    {
                                        lock (httpSetting.callbackSuccess)
                                        {
                                            httpSetting.callbackSuccess(result_DELETE.code, result_DELETE.result);
                                        }
                                    }
                                }
                                else
                                {
                                    if (httpSetting.callbackError != null)
                                    {
                                        lock (httpSetting.callbackError)
                                        {
                                            httpSetting.callbackError(result_DELETE.code, result_DELETE.result);
                                        }
                                    }
                                }

                                if (httpSetting.callbackFinish != null)
                                {
                                    httpSetting.callbackFinish();
                                }

                                break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is only written to the console and is passed to no callback, so
                // the request that threw gets no Error or Finish call after that point.
                Console.WriteLine(ex.ToString());
                // The worker is not lost: it goes on as a new pool item, still counted as running,
                // so the queue is served and each stop entry still ends one worker.
                ThreadPool.QueueUserWorkItem(DoWorker, _httpServices);
                return;
            }

            //端連線
            // The closed callback runs on whichever worker exits last. It is reached only if Close
            // set it before that moment.
            if (Interlocked.Decrement(ref closedCount) == 0 && callbackClosed != null)
            {
                // Interlocked.Decrement lets exactly one exiting worker see zero, so the callback
                // runs once per Close even when workers exit at the same time.
                callbackClosed();
            }
        }

        /// <summary>
        /// Builds the parameter text. A non-empty dictionary wins over paramForString and is joined
        /// as key=value pairs separated by "&amp;", in the dictionary's enumeration order, with no
        /// escaping of keys or values. For example, {"a":"1","b":"2"} gives "a=1&amp;b=2&amp;" in
        /// the loop, and removing the trailing "&amp;" leaves "a=1&amp;b=2". With a null or empty
        /// dictionary, paramForString is returned unchanged, which is null for a setting made
        /// without InitValue.
        /// </summary>
        private String ParserParameter(HTTP_SETTING httpSetting)
        {
            String paramServer = "";

            if (httpSetting.paramForDictionary == null || httpSetting.paramForDictionary.Count == 0)
            {
                paramServer = httpSetting.paramForString;
            }
            else
            {
                foreach (String strKey in httpSetting.paramForDictionary.Keys)
                {
                    paramServer += strKey + "=" + httpSetting.paramForDictionary[strKey];
                    paramServer += "&";
                }
                // The dictionary has at least one entry here, so the text ends with the "&" being
                // removed.
                paramServer = paramServer.Remove(paramServer.Length - 1); //末尾&消除
            }

            return paramServer;
        }

    }
}
