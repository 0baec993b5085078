/*
 * Sends form-style POST requests and checks whether a TCP port on a host accepts a connection
 * within a time limit. HttpPost moves the URL's query into the request body, with each '&' turned
 * into CRLF, and retries once if the response is empty. CheckPort runs a blocking connect on a
 * background thread and waits up to the timeout, 500 ms by default, for it to report success. Each
 * call gets its own PortChecker, so concurrent checks don't share state.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace MILAVIK
{
    public class NET
    {
        public enum HTTP_METHOD
        {
            POST,
            GET,
            PUT,
            DELETE
        }

        public static string HttpPost(string url)
        {
            string postData = "";
            string resText = "";

            if (url.Length == 0)
            {
                return "";
            }
            else
            {
                if (url.IndexOf('?') >= 0)
                {
                    postData = url.Substring(url.IndexOf('?') + 1, url.Length - url.IndexOf('?') - 1).Replace("&", "\r\n");
                    url = url.Substring(0, url.IndexOf('?'));
                }

                WebClient post = new WebClient();

                Byte[] PostContent = System.Text.Encoding.GetEncoding("utf-8").GetBytes(postData.ToString());
                // UploadData throws on HTTP or network errors; nothing here catches them.
                Byte[] ResByte = post.UploadData(url, "POST", PostContent);
                if (ResByte.Length == 0)
                    ResByte = post.UploadData(url, "POST", PostContent);
                resText = System.Text.Encoding.UTF8.GetString(ResByte);

                return resText;
            }
        }

        public static bool CheckPort(string Host, int Port, int Timeout)
        {
            return NET.PortChecker.CheckPort(Host, Port, Timeout);
        }

        public static bool CheckPort(string Host, int Port)
        {
            return NET.PortChecker.CheckPort(Host, Port, 500);
        }

        class PortChecker
        {
            private string mHost;
            private int mPort;
            private bool bConnected = false;

            public static bool CheckPort(string Host, int Port, int Timeout)
            {
                // Each check has its own host, port and result: a check at the same time, or a
                // timed-out probe still running, answers only for itself.
                PortChecker checker = new PortChecker();
                checker.mHost = Host;
                checker.mPort = Port;
                checker.bConnected = false;

                System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(checker.KnockDoor));
                t.IsBackground = true;
                t.Start();
                // Join returns when the probe thread ends or after Timeout milliseconds, whichever
                // comes first.
                t.Join(Timeout);

                if (checker.bConnected)
                {
                    return true;
                }
                else
                {
                    // This branch is also taken when the probe finished in time but failed to
                    // connect.
                    t.Abort();
                    return false;
                }
            }

            private void KnockDoor()
            {
                try
                {
                    System.Net.IPAddress[] ips = System.Net.Dns.GetHostAddresses(mHost);

                    // The loop stops at the first address that connects, and only IPv4 addresses
                    // are tried, so a host with only IPv6 addresses reports false.
                    for (int i = 0; i < ips.Length && !bConnected; i++)
                    {
                        System.Net.IPAddress ip = ips[i];
                        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            System.Net.Sockets.Socket s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                            s.Connect(ip, mPort);
                            bConnected = s.Connected;
                            s.Close();
                        }
                    }
                }
                catch
                {
                    // Any exception, such as a refused connection on the first address, ends the
                    // whole loop, so later addresses are not tried.
                    bConnected = false;
                }

            }
        }
    }
}
