/*
 * Exercises the plugin SDK wrappers directly: an HTTP worker pool against a local HttpListener and
 * a TLS server, SDL drawing and BMP snapshots, the RTSP and FFmpeg status callbacks, HTML loading
 * into the browser page, and an encode-then-decode round trip from the FFmpeg encoder to the media
 * SDK. Request is the shared HTTP helper: it fills one HTTP_SETTING whose callbacks append to a
 * list, and the finish callback signals an event. Each HTTP test waits on that event and then
 * compares the recorded callback order. Ports come from FreePort, so a test either binds that port
 * itself or relies on nothing listening there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Plugin.SDK.HS_Components.Browser;
using Plugin.SDK.HS_FFmpeg;
using Plugin.SDK.HS_Http.Http;
using Plugin.SDK.HS_MediaSDK;
using Plugin.SDK.HS_RTSP;
using Plugin.SDK.SDL2;
using Xunit;

namespace MRPlayer2.Tests
{
    // 013's calls that MRPlayer2 does not make: the HTTP pool, the encoder and the media SDK
    public class SdkTests
    {
        /// <summary>
        /// Binds to port 0 so the OS picks an unused loopback port, reads the port back and
        /// releases it, so a later listener can bind it or a connection to it finds nothing
        /// listening.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // Stopping before returning frees the port for the caller to bind.
            l.Stop();
            return port;
        }

        // the callbacks of one request, in order
        static List<string> Request(MRHttp http, MRHttp.METHOD method, string url, Dictionary<string, string> param, MRHttp.Callback_SSLCertificateValidation check = null)
        {
            var calls = new List<string>();
            // Only the finish callback sets this, so the wait below ends after the last callback
            // and the list is complete when returned.
            var finished = new ManualResetEvent(false);
            var setting = new MRHttp.HTTP_SETTING();
            setting.InitValue();
            setting.url = url;
            setting.method = method;
            setting.paramForDictionary = param;
            setting.timeout = 3000;
            setting.callbackStart = () => calls.Add("start");
            // Success entries join the status code and body with a space, e.g. "200 ok"; errors
            // record only the code, so a failed request reads "error -1".
            setting.callbackSuccess = (code, result) => calls.Add(code + " " + result);
            setting.callbackError = (code, result) => calls.Add("error " + code);
            setting.callbackFinish = () => { calls.Add("finish"); finished.Set(); };
            // Null leaves the request without a caller check; the HTTPS test uses that to see a
            // self-signed certificate refused.
            setting.CallbackSSLCertificateValidation = check;
            // Connect returns 0 once it accepts the request; the callbacks then arrive
            // asynchronously, hence the wait.
            Assert.Equal(0, http.Connect(setting));
            // A 10 s bound makes a lost finish callback fail the test instead of hanging it.
            Assert.True(finished.WaitOne(10000));
            return calls;
        }

        [Fact]
        public void HttpPoolReachesListenerAndReportsClosedPort()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly two requests, the GET and the POST; each reply echoes the method,
            // path with query and body, so the asserts see how the pool encoded the parameters.
            var served = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var c = listener.GetContext();
                    byte[] reply = Encoding.UTF8.GetBytes(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                    c.Response.OutputStream.Write(reply, 0, reply.Length);
                    c.Response.Close();
                }
            });
            served.Start();
            var http = new MRHttp();
            http.Open(2);

            // GET puts the dictionary into the query string in insertion order and sends no body,
            // hence the trailing space after the path.
            Assert.Equal(new[] { "start", "200 GET /status?ch=1&utc=5 ", "finish" },
                Request(http, MRHttp.METHOD.GET, url + "status", new Dictionary<string, string> { { "ch", "1" }, { "utc", "5" } }));
            // POST sends the same pairs as a form body and leaves the path bare.
            Assert.Equal(new[] { "start", "200 POST /event name=G&level=3", "finish" },
                Request(http, MRHttp.METHOD.POST, url + "event", new Dictionary<string, string> { { "name", "G" }, { "level", "3" } }));
            // A fresh FreePort has no listener, so the connection fails and the error callback
            // reports -1, still between start and finish.
            Assert.Equal(new[] { "start", "error -1", "finish" },
                Request(http, MRHttp.METHOD.GET, "http://127.0.0.1:" + FreePort() + "/", null));

            var closed = new ManualResetEvent(false);
            // Close takes a callback that runs once the pool has shut down; the event waits for
            // it.
            http.Close(() => closed.Set());
            Assert.True(closed.WaitOne(5000));
            // After Close, Connect refuses new work with -1 even for an unfilled setting.
            Assert.Equal(-1, http.Connect(new MRHttp.HTTP_SETTING()));
            // The server thread ends after its two GetContext calls, so Join returns once both
            // requests were served.
            served.Join();
            listener.Stop();
        }

        [Fact]
        public void HttpPoolWorkerOutlivesAThrowingCallback()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var http = new MRHttp();
            // One worker only, so the second request can run only if that same worker survived the
            // exception thrown by the first.
            http.Open(1);

            // a callback that throws ends its own request, not the worker
            var setting = new MRHttp.HTTP_SETTING();
            setting.InitValue();
            // Nothing listens on this port, so the first request would fail anyway; what matters
            // is the throw in its start callback.
            setting.url = url;
            setting.callbackStart = () => { throw new InvalidOperationException("callback"); };
            Assert.Equal(0, http.Connect(setting));
            // A full start, error -1, finish sequence on the single worker shows it kept serving
            // after the throw.
            Assert.Equal(new[] { "start", "error -1", "finish" }, Request(http, MRHttp.METHOD.GET, url, null));

            var closed = new ManualResetEvent(false);
            http.Close(() => closed.Set());
            Assert.True(closed.WaitOne(5000));
        }

        [Fact]
        public void HttpsCallerCertificateCheckHoldsForItsOwnRequestOnly()
        {
            // a self-signed certificate for 127.0.0.1
            string dir = RecordingMaker.TempDir("mrp2_tls_");
            foreach (string args in new[] { "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout k.pem -out c.pem",
                "pkcs12 -export -legacy -in c.pem -inkey k.pem -out c.pfx -passout pass:x" })
                using (var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
                {
                    // Draining stderr before WaitForExit keeps the child process from blocking on
                    // a full pipe.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
            var cert = new X509Certificate2(Path.Combine(dir, "c.pfx"), "x");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop ends when listener.Stop makes AcceptTcpClient throw; failures on one
            // connection, such as a client dropping the handshake after refusing the certificate,
            // are swallowed so the loop keeps accepting.
            new Thread(() =>
            {
                for (;;)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    try
                    {
                        using (client)
                        using (var ssl = new SslStream(client.GetStream()))
                        {
                            ssl.AuthenticateAsServer(cert);
                            var reader = new StreamReader(ssl);
                            // Reads header lines up to the blank line that ends them; no request
                            // body is read.
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }
                            // HTTP/1.0 with Content-Length 2 lets the client read exactly the body
                            // "ok" before the server closes the connection.
                            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok");
                            ssl.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            string url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            var http = new MRHttp();
            http.Open(1);

            // The caller's check accepts any certificate, so the self-signed server passes and
            // entry 1 of the callback list is the success entry.
            Assert.Equal("200 ok", Request(http, MRHttp.METHOD.GET, url, null, (sender, certificate, chain, errors) => true)[1]);
            // The next request on the same pool passes no check and the self-signed certificate is
            // refused, so the earlier acceptance did not carry over.
            Assert.Equal("error -1", Request(http, MRHttp.METHOD.GET, url, null)[1]);

            // A null callback: Close is not waited for here.
            http.Close(null);
            listener.Stop();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SdlDrawsABitmapWithItsAlphaOverWhatIsBehind()
        {
            // The form sits at the screen origin and is shown and pumped before SDL opens, so the
            // panel has a real handle and an on-screen position for the capture.
            var form = new Form { ClientSize = new Size(60, 60), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            form.Show();
            Application.DoEvents();
            var sdl = new DrawSDL();
            Assert.Equal(0, sdl.Open(panel.Handle));
            // A 40x40 bitmap cleared to alpha 128 red; drawn at 0,0 it covers the sampled point
            // 20,20.
            var half = new Bitmap(40, 40);
            using (var g = Graphics.FromImage(half))
                g.Clear(Color.FromArgb(128, 255, 0, 0));
            // Fills the window with the blue that the half-transparent red must blend with.
            sdl.DrawClear(0, 0, 255, 255);
            sdl.DrawImage(ref half, 0, 0);
            // DrawUpdate presents the frame; DoEvents then lets the window repaint before the
            // capture.
            sdl.DrawUpdate();
            Application.DoEvents();
            using (var b = new Bitmap(1, 1))
            {
                using (var g = Graphics.FromImage(b))
                    g.CopyFromScreen(panel.PointToScreen(new Point(20, 20)), Point.Empty, new Size(1, 1));
                // half red over blue
                Assert.InRange(b.GetPixel(0, 0).R, 100, 160);
                // Red at alpha 128/255 over blue gives about 128 in both R and B, so 100..160
                // allows for rounding; an opaque draw would give R 255 and B 0.
                Assert.InRange(b.GetPixel(0, 0).B, 100, 160);
            }
            sdl.DestroyWindow();
            form.Close();
        }

        [Fact]
        public void SdlSnapshotOf32BitPixelsKeepsTheirColours()
        {
            var sdl = new DrawSDL();
            // ARGB888 declares the frame as 32-bit pixels; no window is opened, so the snapshot
            // works from the buffer alone.
            Assert.Equal(0, sdl.setDrawImageColorFormat(DrawSDL.PIXEL_FMT_COLOR.PIXEL_ARGB888));
            // 4x2 pixels of 4 bytes each: 32 bytes.
            IntPtr frame = Marshal.AllocHGlobal(4 * 2 * 4);
            for (int i = 0; i < 4 * 2; i++)
                Marshal.WriteInt32(frame, i * 4, Color.FromArgb(255, 0xC0, 0x20, 0x10).ToArgb());
            string dir = RecordingMaker.TempDir("mrp2_snap_") + Path.DirectorySeparatorChar;
            // The directory goes in with a trailing separator; the last argument is the buffer
            // size, 4*2*4 = 32.
            sdl.SnapshotRGBToBMP(dir, "s.bmp", frame, 4, 2, 4 * 2 * 4);
            Marshal.FreeHGlobal(frame);
            Color c = Color.Empty;
            // The file may not be complete yet, so reads are retried for up to 5 s until a bitmap
            // loads.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    // Loading from a MemoryStream leaves the file unlocked, so the directory can
                    // be deleted afterwards.
                    using (var b = new Bitmap(new MemoryStream(File.ReadAllBytes(dir + "s.bmp"))))
                        c = b.GetPixel(1, 0);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }, 5000));
            // Comparing full ARGB values makes a swap of the red and blue channels fail.
            Assert.Equal(Color.FromArgb(255, 0xC0, 0x20, 0x10).ToArgb(), c.ToArgb());
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RtspStatusCallbackOutlivesACollection()
        {
            var rtsp = new MRRTSP();
            var status = new List<int>();
            Assert.Equal(0, rtsp.MRRTSP_SetCallbackRTSPStatus(s => { status.Add(s); return 0; }));
            // Forces full collections so the callback lambda, held by no local, survives only if
            // the wrapper keeps it reachable.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // Nothing listens on the fresh port, so the open fails with -1 and reports exactly one
            // ERR_OPEN_RTSP status through the callback.
            Assert.Equal(-1, rtsp.MRRTSP_OpenRTSP("rtsp://127.0.0.1:" + FreePort() + "/live", 0, 1000));
            Assert.Equal(new[] { (int)MRRTSP.RTSP_STATUS.ERR_OPEN_RTSP }, status);
            rtsp.Dispose();

            var ffmpeg = new MRFFmpeg();
            var ffStatus = new List<int>();
            Assert.Equal(0, ffmpeg.MRFFmpeg_SetCallbackRTSPStatus(s => ffStatus.Add(s)));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // Only a non-zero result is required here; the check is that the collected-over
            // callback still ran once.
            Assert.NotEqual(0, ffmpeg.MRFFmpeg_OpenRTSP("rtsp://127.0.0.1:" + FreePort() + "/live", 1000));
            Assert.Single(ffStatus);
            ffmpeg.Dispose();
        }

        [Fact]
        public void BrowserLoadsHtmlAloneUnderAValidAddress()
        {
            var browser = VMGRBaseTests.Page("D_RCDATA");
            Assert.Equal(0, browser.LoadHtml("<p>MR430</p>"));
            Application.DoEvents();
            Assert.Equal("<p>MR430</p>", browser.chromeBrowser.PageText);
            Assert.True(Uri.IsWellFormedUriString(browser.chromeBrowser.Address, UriKind.Absolute));
            browser.Close();
        }

        [Fact]
        public void EncodedFrameDecodesBackToItsSizeThroughMediaSdk()
        {
            const int w = 176, h = 144;
            var ffmpeg = new MRFFmpeg();
            Assert.Equal(0, ffmpeg.MRFFmpeg_OpenEncoder(w, h, 10));
            // w*h*3/2 is the size of a 4:2:0 frame: 176*144*3/2 = 38016 bytes.
            IntPtr picture = Marshal.AllocHGlobal(w * h * 3 / 2), encoded = IntPtr.Zero;
            Marshal.Copy(new byte[w * h * 3 / 2], 0, picture, w * h * 3 / 2);
            int n = ffmpeg.MRFFmpeg_EncodeFrame(picture, w * h * 3 / 2, ref encoded);
            // The encoder may hold a frame back and return 0; the delayed frame is then fetched
            // separately.
            if (n == 0)
                n = ffmpeg.MRFFmpeg_EncodeDelayFrame(ref encoded);
            Assert.True(n > 0);
            var frame = new byte[n];
            // The encoded bytes go into a managed array before CloseEncoder and Dispose, so
            // decoding no longer depends on the encoder.
            Marshal.Copy(encoded, frame, 0, n);
            ffmpeg.MRFFmpeg_CloseEncoder();
            ffmpeg.Dispose();
            Marshal.FreeHGlobal(picture);

            var sdk = new MRMediaSDK();
            Assert.Equal(0, sdk.MRMediaSDK_Init(1 << 16));
            Assert.Equal(0, sdk.MRMediaSDK_Open(false));
            Assert.Equal(0, sdk.MRMediaSDK_FillBuffer(frame, frame.Length));
            IntPtr output = IntPtr.Zero;
            int width = 0, height = 0;
            // A decoded frame returns its byte count, 38016 for 176x144, and reports its size
            // through the ref arguments.
            Assert.Equal(w * h * 3 / 2, sdk.MRMediaSDK_DecodeFrame(ref output, ref width, ref height, true));
            Assert.Equal(w, width);
            Assert.Equal(h, height);
            // The one buffered frame is used up, so a second decode returns 0.
            Assert.Equal(0, sdk.MRMediaSDK_DecodeFrame(ref output, ref width, ref height, true));
            sdk.Dispose();
        }
    }
}
