/*
 * Serves each accepted connection on its own background thread: it parses RTSP requests, answers
 * with the matching CSeq, and on PLAY starts a second thread that writes RTP packets into the same
 * stream. Both threads write inside lock (s), so a reply and a packet never mix mid-message. The
 * frame list and fps are shared by all connections and only read. A connection's reader stops at
 * end of stream, on an IOException or after TEARDOWN, and its sender stops at the first exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PluginSDK.Example
{
    // The camera for the RTSP calls: a tiny RTSP server on 127.0.0.1 that streams the given H.264
    // frames (Annex B) in a loop at fps, as RTP over the RTSP connection (interleaved; other
    // transports are refused, so libavformat falls back to it), and prints the GET_PARAMETER and
    // SET_PARAMETER requests it gets.
    class RtspServer
    {
        readonly List<byte[]> frames;
        readonly int fps;
        /// <summary>
        /// Picked once by FreePort when the object is built. Both the listener and Url use it.
        /// </summary>
        public readonly int Port = Program.FreePort();
        public string Url { get { return "rtsp://127.0.0.1:" + Port + "/live"; } }

        public RtspServer(List<byte[]> frames, int fps)
        {
            this.frames = frames;
            this.fps = fps;
            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            // The accept loop never ends, but as a background thread it does not keep the process
            // alive.
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            Stream s = client.GetStream();
            try
            {
                while (true)
                {
                    int b = s.ReadByte();
                    if (b == '$')   // the client's RTCP: channel, length, data
                    {
                        s.ReadByte();
                        // Skips one channel byte, then reads a 16-bit big-endian length (bytes 01
                        // 2C give 300) and reads and drops that many bytes.
                        int len = s.ReadByte() << 8 | s.ReadByte();
                        ReadBytes(s, len);
                        continue;
                    }
                    // -1 means end of stream: the client closed the connection.
                    if (b < 0)
                        break;
                    var head = new StringBuilder(((char)b).ToString());
                    // Reads byte by byte up to the blank line that ends an RTSP head, leaving any
                    // body in the stream for ReadBytes.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                        head.Append((char)s.ReadByte());
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string method = lines[0].Split(' ')[0], cseq = Header(lines, "CSeq"), transport = Header(lines, "Transport");
                    // Content-Length defaults to 0 when it is missing, so a request without a body
                    // reads nothing more.
                    string body = Encoding.ASCII.GetString(ReadBytes(s, int.Parse(Header(lines, "Content-Length") ?? "0")));
                    string reply = "200 OK", extra = "", content = "";
                    if (method == "OPTIONS")
                        extra = "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER, SET_PARAMETER\r\n";
                    else if (method == "DESCRIBE")
                    {
                        // SDP for a single H.264 track: payload type 96 on a 90 kHz clock, with
                        // packetization mode 1, which allows the FU-A fragments Stream sends.
                        // a=control:track1 joined to Content-Base gives the URL that SETUP uses.
                        content = "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=MRPlayer2 example\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n"
                            + "m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1\r\na=control:track1\r\n";
                        extra = "Content-Base: " + Url + "/\r\nContent-Type: application/sdp\r\n";
                    }
                    else if (method == "SETUP")
                    {
                        // Only a TCP transport is accepted, interleaved on channels 0-1. Rtp sends
                        // on channel 0 because p[1] stays 0.
                        if (transport.Contains("TCP"))
                            extra = "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\nSession: 1\r\n";
                        else
                            reply = "461 Unsupported Transport";
                    }
                    else if (method == "GET_PARAMETER" || method == "SET_PARAMETER")
                        Console.WriteLine("  server: " + method + " " + body.Replace("\r\n", " ").Trim());
                    // Locked because a stream thread started by PLAY may be writing RTP to s at
                    // the same time.
                    lock (s)
                    {
                        // Content-Length counts chars, which equals bytes here because the SDP is
                        // ASCII.
                        byte[] r = Encoding.ASCII.GetBytes("RTSP/1.0 " + reply + "\r\nCSeq: " + cseq + "\r\n" + extra
                            + "Content-Length: " + content.Length + "\r\n\r\n" + content);
                        s.Write(r, 0, r.Length);
                    }
                    // The PLAY reply is written before the stream thread starts, so the client
                    // sees it ahead of any packet.
                    if (method == "PLAY")
                        new Thread(() => Stream(s)) { IsBackground = true }.Start();
                    if (method == "TEARDOWN")
                        break;
                }
            }
            catch (IOException)
            {
            }
            client.Close();
        }

        /// <summary>
        /// Matches "Name:" case-insensitively and returns the trimmed value, or null if no line
        /// matches.
        /// </summary>
        static string Header(string[] lines, string name)
        {
            foreach (string l in lines)
                if (l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return l.Substring(name.Length + 1).Trim();
            return null;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. A return of 0 or less becomes the
        /// IOException that Serve catches.
        /// </summary>
        static byte[] ReadBytes(Stream s, int n)
        {
            var buf = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(buf, got, n - got)) <= 0)
                    throw new IOException("closed");
            return buf;
        }

        // the frames in a loop until the connection ends: each NAL unit in one RTP packet, or in
        // FU-A fragments where it is longer than 1400 bytes
        void Stream(Stream s)
        {
            // seq wraps from 65535 to 0, as RTP sequence numbers do. ts advances by 90000 / fps
            // per frame, which is 3600 at 25 fps.
            ushort seq = 0;
            uint ts = 0;
            try
            {
                for (int i = 0; ; i++, ts += (uint)(90000 / fps))
                {
                    // i % Count loops over the frames forever, and every NAL unit of one access
                    // unit shares ts.
                    byte[] au = frames[i % frames.Count];
                    var nals = Nals(au);
                    for (int n = 0; n < nals.Count; n++)
                    {
                        int start = nals[n][0], len = nals[n][1];
                        // The marker bit goes on the last packet of the access unit.
                        bool last = n == nals.Count - 1;
                        if (len <= 1400)
                        {
                            Rtp(s, seq++, ts, last, au, start, len, null);
                            continue;
                        }
                        // FU-A fragments leave out the NAL header byte at start and cover bytes 1
                        // to len-1 in pieces of up to 1400. For example, len 3001 gives pieces at
                        // off 1, 1401 and 2801 of 1400, 1400 and 200 bytes.
                        for (int off = 1; off < len; off += 1400)
                        {
                            int part = Math.Min(1400, len - off);
                            bool end = off + part == len;
                            // The FU indicator keeps the NAL header's top three bits (0xE0) with
                            // type 28. The FU header sets S (0x80) on the first piece, E (0x40) on
                            // the last, and carries the NAL's own type (0x1F).
                            byte[] fu = { (byte)(au[start] & 0xE0 | 28), (byte)((off == 1 ? 0x80 : 0) | (end ? 0x40 : 0) | au[start] & 0x1F) };
                            Rtp(s, seq++, ts, last && end, au, start + off, part, fu);
                        }
                    }
                    // Sleeps 1000 / fps ms, which is 40 at 25 fps, after each frame, on top of the
                    // time spent sending.
                    Thread.Sleep(1000 / fps);
                }
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        // [start, length] of each NAL unit after its 00 00 01 start code
        static List<int[]> Nals(byte[] au)
        {
            // Records the index just past each 00 00 01. A 4-byte 00 00 00 01 code is matched on
            // its last three bytes.
            var starts = new List<int>();
            for (int i = 0; i + 2 < au.Length; i++)
                if (au[i] == 0 && au[i + 1] == 0 && au[i + 2] == 1)
                    starts.Add(i += 3);
            var nals = new List<int[]>();
            for (int n = 0; n < starts.Count; n++)
            {
                // A NAL unit ends 3 bytes before the next recorded start, where the next code's 00
                // 00 01 begins. The last NAL unit runs to the end of au.
                int end = n + 1 < starts.Count ? starts[n + 1] - 3 : au.Length;
                while (n + 1 < starts.Count && end > starts[n] && au[end - 1] == 0)
                    end--;      // the next 4-byte start code's leading zero
                nals.Add(new[] { starts[n], end - starts[n] });
            }
            return nals;
        }

        static void Rtp(Stream s, ushort seq, uint ts, bool marker, byte[] data, int start, int len, byte[] prefix)
        {
            // A packet is the 4-byte interleave header, the 12-byte RTP header, the optional FU
            // bytes, then the payload. size leaves out the 4-byte interleave header.
            int plen = prefix == null ? 0 : prefix.Length, size = 12 + plen + len;
            var p = new byte[4 + size];
            p[0] = (byte)'$';
            p[2] = (byte)(size >> 8);
            p[3] = (byte)size;
            // 0x80 is RTP version 2 with no padding, no extension and no CSRC.
            p[4] = 0x80;
            // Marker bit plus payload type 96, matching the SDP.
            p[5] = (byte)((marker ? 0x80 : 0) | 96);
            p[6] = (byte)(seq >> 8);
            p[7] = (byte)seq;
            for (int i = 0; i < 4; i++)
            {
                // The timestamp is written big-endian: ts 3600 gives 00 00 0E 10.
                p[8 + i] = (byte)(ts >> (24 - 8 * i));
                p[12 + i] = (byte)(0x4D525032 >> (24 - 8 * i));     // SSRC "MRP2"
            }
            if (prefix != null)
                Array.Copy(prefix, 0, p, 16, plen);
            Array.Copy(data, start, p, 16 + plen, len);
            // Same lock as Serve's replies, so each packet is written whole.
            lock (s)
                s.Write(p, 0, p.Length);
        }
    }
}
