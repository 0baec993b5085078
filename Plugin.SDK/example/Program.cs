/*
 * Runs four demonstrations in order on the STA main thread: HTTP requests, the web browser
 * control, the media calls and the drawing calls. FreePort also serves Media and RtspServer for
 * picking loopback ports. Http starts a local echo listener on a background thread, sends three
 * requests through MRHttp one after another, each waiting for its Finish callback, and then closes
 * the pool.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Plugin.SDK.HS_Components.Browser;
using Plugin.SDK.HS_Http.Http;

namespace PluginSDK.Example
{
    // Calls each part of 013 Plugin.SDK that MRPlayer2 does not run, once, on input made here, and
    // prints what each call gives back.
    static class Program
    {
        /// <summary>
        /// STAThread is needed for the WinForms controls that WebBrowser and Draw create on this
        /// thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Http();
            WebBrowser();
            Media.Run();
            Draw.Run();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port, which is read and the
        /// listener stopped, so the caller binds that port itself afterwards.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // MRHttp: a pool of two workers against an HttpListener on 127.0.0.1 that answers with what it got
        static void Http()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Handles one request at a time and echoes back the method, the path with its query,
            // and the body, as UTF-8. After listener.Stop, GetContext throws HttpListenerException
            // and the loop ends because IsListening is false.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var c = listener.GetContext();
                        string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        // For example, a POST to /event whose body is b gets the answer "POST
                        // /event body=b".
                        byte[] reply = Encoding.UTF8.GetBytes(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " body=" + body);
                        c.Response.OutputStream.Write(reply, 0, reply.Length);
                        c.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                        // stopped
                    }
                }
            }) { IsBackground = true }.Start();

            var http = new MRHttp();
            http.Open(2);
            Console.WriteLine("MRHttp.Open(2): two workers; listener " + url);
            Request(http, MRHttp.METHOD.GET, url + "status", "ch=1&utc=1700000000");
            Request(http, MRHttp.METHOD.POST, url + "event", "name=G-Sensor&level=3");
            // A fresh port that nothing listens on, so this request reaches no server.
            Request(http, MRHttp.METHOD.GET, "http://127.0.0.1:" + FreePort() + "/closed", "");
            var closed = new ManualResetEvent(false);
            // Close takes a callback. The wait of up to 5 s reports whether that callback ran.
            http.Close(() => closed.Set());
            Console.WriteLine("MRHttp.Close: closed callback " + (closed.WaitOne(5000) ? "came" : "did not come"));
            listener.Stop();
        }

        // one request; waits for its Finish so the callbacks print in order
        static void Request(MRHttp http, MRHttp.METHOD method, string url, string param)
        {
            // Waited on after Connect, so the next request starts only after this one's callbacks
            // have run, or after 10 s.
            var finished = new ManualResetEvent(false);
            var setting = new MRHttp.HTTP_SETTING();
            setting.InitValue();
            setting.url = url;
            setting.method = method;
            setting.paramForString = param;
            setting.timeout = 3000;
            setting.callbackStart = () => Console.WriteLine("  Start");
            setting.callbackSuccess = (code, result) => Console.WriteLine("  Success " + code + ": " + result);
            // Only the first line of the error text is printed, trimmed.
            setting.callbackError = (code, result) => Console.WriteLine("  Error " + code + ": " + result.Split('\n')[0].Trim());
            setting.callbackFinish = () => { Console.WriteLine("  Finish"); finished.Set(); };
            Console.WriteLine("MRHttp.Connect(" + method + " " + url + " " + param + ")");
            int ret = http.Connect(setting);
            finished.WaitOne(10000);
            // Printed after the wait, so Connect's return value appears below the callback lines.
            Console.WriteLine("  Connect returned " + ret);
        }

        // MRWebBrowser is WinForms' WebBrowser (Internet Explorer on Windows): what Mono's answers
        static void WebBrowser()
        {
            string page = Path.Combine(Path.GetTempPath(), "mrp2_webbrowser.html");
            File.WriteAllText(page, "<html><script>function hello(a){return 'hello '+a;}</script><body>page</body></html>");
            // Any exception from creating or using the browser is caught and printed with its full
            // type name.
            try
            {
                var form = new Form();
                var web = new MRWebBrowser();
                form.Controls.Add(web);
                form.Show();
                Console.WriteLine("MRWebBrowser.Version = " + web.Version);
                // The page is passed as a file URI built from the temp path.
                Console.WriteLine("MRWebBrowser.Open(form, " + page + ") = " + web.Open(form, new Uri(page).AbsoluteUri));
                // DoEvents gives the control a chance to load the page before SendToJS calls
                // hello. Document shows whether a document is present.
                Application.DoEvents();
                Console.WriteLine("MRWebBrowser.SendToJS(hello, MRPlayer2) = " + web.SendToJS("hello", "MRPlayer2") + " (Document: " + (web.Document == null ? "none" : "loaded") + ")");
                form.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("MRWebBrowser: Mono answers " + ex.GetType().FullName + ": " + ex.Message);
            }
        }
    }
}
