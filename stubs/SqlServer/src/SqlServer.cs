// Stand-in for Microsoft SQL Server (a database server Debian does not have), for MILAVIK.DB.
// Listens on 127.0.0.1:<port> and speaks just enough TDS 7.4 for a client to log in: it answers
// the pre-login with "encryption not supported", checks the LOGIN7 user name and password
// against its command line and answers with a login acknowledgement and DONE, or with error
// 18456 "Login failed" and DONE(error). Anything sent after the login is not answered.
// Usage: SqlServer.exe <port> <user> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, REPLY = 0x04;
        static string user, password;

        static void Main(string[] args)
        {
            user = args[1];
            password = args[2];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServer stand-in on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream s = client.GetStream();
                byte type;
                byte[] msg;
                try
                {
                    while ((msg = Read(s, out type)) != null)
                    {
                        if (type == PRELOGIN)
                            // options VERSION (14.0), ENCRYPTION (2: not supported), INSTOPT (0: ok), MARS (0: off)
                            Write(s, new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                                                  14, 0, 0, 0, 0, 0, 2, 0, 0 });
                        else if (type == LOGIN7)
                            Write(s, Login(msg));
                    }
                }
                catch (IOException)
                {
                    // the client reset the connection
                }
            }
        }

        // one message: the payloads of the packets up to the one marked end-of-message; null at the end of the stream
        static byte[] Read(Stream s, out byte type)
        {
            var msg = new MemoryStream();
            byte[] head = new byte[8];
            type = 0;
            do
            {
                if (!Fill(s, head))
                    return null;
                type = head[0];
                byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                if (!Fill(s, body))
                    return null;
                msg.Write(body, 0, body.Length);
            } while ((head[1] & 1) == 0);
            return msg.ToArray();
        }

        static bool Fill(Stream s, byte[] buf)
        {
            for (int n = 0, got; n < buf.Length; n += got)
                if ((got = s.Read(buf, n, buf.Length - n)) <= 0)
                    return false;
            return true;
        }

        static void Write(Stream s, byte[] payload)
        {
            int len = payload.Length + 8;
            s.Write(new byte[] { REPLY, 1, (byte)(len >> 8), (byte)len, 0, 0, 1, 0 }, 0, 8);
            s.Write(payload, 0, payload.Length);
        }

        // LOGIN7: user name at offset 40, password at 44 (offset, length in characters); the password's
        // bytes have their nibbles swapped and are XORed with 0xA5
        static byte[] Login(byte[] msg)
        {
            string name = Field(msg, 40), pwd;
            byte[] p = new byte[BitConverter.ToUInt16(msg, 46) * 2];
            for (int i = 0; i < p.Length; i++)
            {
                int b = msg[BitConverter.ToUInt16(msg, 44) + i] ^ 0xA5;
                p[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            pwd = Encoding.Unicode.GetString(p);
            var o = new BinaryWriter(new MemoryStream());
            if (name == user && pwd == password)
            {
                Console.WriteLine("login " + name + ": ok");
                byte[] prog = Encoding.Unicode.GetBytes("SqlServer stand-in");
                o.Write((byte)0xAD);                            // LOGINACK
                o.Write((ushort)(10 + prog.Length));
                o.Write((byte)1);                               // T-SQL
                o.Write(new byte[] { 0x74, 0, 0, 4 });          // TDS 7.4
                o.Write((byte)(prog.Length / 2));
                o.Write(prog);
                o.Write(new byte[] { 14, 0, 0, 0 });            // server version 14.0.0
                Done(o, 0);
            }
            else
            {
                Console.WriteLine("login " + name + ": wrong password");
                byte[] text = Encoding.Unicode.GetBytes("Login failed for user '" + name + "'.");
                o.Write((byte)0xAA);                            // ERROR
                o.Write((ushort)(14 + text.Length));
                o.Write(18456);
                o.Write((byte)1);                               // state
                o.Write((byte)14);                              // class
                o.Write((ushort)(text.Length / 2));
                o.Write(text);
                o.Write((byte)0);                               // server name
                o.Write((byte)0);                               // procedure name
                o.Write(1);                                     // line
                Done(o, 2);
            }
            return ((MemoryStream)o.BaseStream).ToArray();
        }

        static void Done(BinaryWriter o, ushort status)
        {
            o.Write((byte)0xFD);
            o.Write(status);
            o.Write((ushort)0);
            o.Write(0L);
        }

        static string Field(byte[] msg, int at)
        {
            return Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, at), BitConverter.ToUInt16(msg, at + 2) * 2);
        }
    }
}
