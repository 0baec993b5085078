// MILAVIK's example: calls each public call of the library once, on input it makes itself, and prints
// what came back. DB logs in to the SQL Server stand-in (bin/SqlServer.exe), NET posts to an
// HttpListener of its own, UnmanagedResourceManager reads bin/Skin.dll (stubs/native/Skin.rc).
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using MILAVIK.Utility;

namespace MILAVIK.Example
{
    class Program
    {
        /// <summary>
        /// Two public properties of different types, so the converted table's printed columns show
        /// each name together with its type.
        /// </summary>
        public class Car
        {
            public string Plate { get; set; }
            public int Speed { get; set; }
        }

        static void Show(string call, object result)
        {
            // Strings are IEnumerable too, so they are excluded and printed whole. Other sequences
            // print as "[a, b]" from each element's ToString, so a dictionary's pairs show as
            // "[Name, car]", and lazy queries are enumerated here.
            string text = result is System.Collections.IEnumerable && !(result is string)
                ? "[" + string.Join(", ", ((System.Collections.IEnumerable)result).Cast<object>()) + "]" : Convert.ToString(result);
            // A null result prints "null". The characters \0, \r and \n become visible escapes so
            // each result stays on one line; for example, a CR LF between a and b prints as
            // a\r\nb.
            Console.WriteLine("  " + call + " -> " + (result == null ? "null" : text.Replace("\0", "\\0").Replace("\r", "\\r").Replace("\n", "\\n")));
        }

        static void Try(string call, Action action)
        {
            // Runs the action and prints "done". If it throws, it prints the exception type, the
            // class and method where it was thrown, and the message, so one failing call does not
            // end the run.
            try { action(); Show(call, "done"); }
            catch (Exception e) { Show(call, e.GetType().Name + " in " + e.TargetSite.DeclaringType.Name + "." + e.TargetSite.Name + ": " + e.Message); }
        }

        static int FreePort()
        {
            // Binding port 0 lets the system choose an unused loopback port. The listener stops at
            // once so the caller can bind that number itself, or leave it unbound as a port where
            // nothing listens.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// WinForms controls created below expect a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // bin is where SqlServer.exe, MILAVIK.dll and Skin.dll are looked for, and tmp holds
            // the files written below. CreateDirectory does nothing when the folder already
            // exists.
            string bin = AppDomain.CurrentDomain.BaseDirectory, tmp = Path.Combine(Path.GetTempPath(), "MILAVIK.Example");
            Directory.CreateDirectory(tmp);

            Console.WriteLine("CRYPTO");
            Show("HashPassword(\"pass\")", CRYPTO.HashPassword("pass"));
            Show("MD5_Encrypt(\"abc\")", CRYPTO.MD5_Encrypt("abc"));
            Show("SHA1_Encrypt(\"abc\")", CRYPTO.SHA1_Encrypt("abc"));
            Show("SHA256_Encrypt(\"abc\")", CRYPTO.SHA256_Encrypt("abc"));
            Show("SHA384_Encrypt(\"abc\")", CRYPTO.SHA384_Encrypt("abc"));
            Show("SHA512_Encrypt(\"abc\")", CRYPTO.SHA512_Encrypt("abc"));
            // The same text is encrypted twice, once through the overload without a mode and once
            // with ECB. Each decrypt passes the same mode its encryption used.
            byte[] cbc = CRYPTO.AES_Encrypt(Encoding.ASCII.GetBytes("plain data"), "key");
            byte[] ecb = CRYPTO.AES_Encrypt(Encoding.ASCII.GetBytes("plain data"), "key", CipherMode.ECB);
            Show("AES_Encrypt(\"plain data\", \"key\")", STRING.ToHexString(cbc));
            Show("AES_Decrypt(that, \"key\")", Encoding.ASCII.GetString(CRYPTO.AES_Decrypt(cbc, "key")));
            Show("AES_Encrypt(\"plain data\", \"key\", ECB)", STRING.ToHexString(ecb));
            Show("AES_Decrypt(that, \"key\", ECB)", Encoding.ASCII.GetString(CRYPTO.AES_Decrypt(ecb, "key", CipherMode.ECB)));
            string sealedText = CRYPTO.AES_EncryptBase64("VMS_SETTING|1|settings", "key", CipherMode.CBC);
            Show("AES_EncryptBase64(\"VMS_SETTING|1|settings\", \"key\", CBC)", sealedText);
            // The Base64 text is decrypted once without a mode and once with CBC, the mode it was
            // encrypted with.
            Show("AES_DecryptBase64(that, \"key\")", CRYPTO.AES_DecryptBase64(sealedText, "key"));
            Show("AES_DecryptBase64(that, \"key\", CBC)", CRYPTO.AES_DecryptBase64(sealedText, "key", CipherMode.CBC));

            Console.WriteLine("STRING, DATETIME, FILE, DEBUG");
            Show("GetToken(\"a|b|c\", '|', 1)", STRING.GetToken("a|b|c", '|', 1));
            byte[] bytes = STRING.StringToByteArray("MILAVIK");
            Show("StringToByteArray(\"MILAVIK\")", STRING.ToHexString(bytes));
            Show("ByteArrayToString(that)", STRING.ByteArrayToString(bytes));
            Show("HexStringToInt(\"FF\")", STRING.HexStringToInt("FF"));
            Show("IntToHexString(255)", STRING.IntToHexString(255));
            // Only the first four entries are printed; Take is lazy and is enumerated inside Show.
            Show("IntToBitArray(5) first 4", STRING.IntToBitArray(5).Take(4));
            Show("StringToStringList(\"a<NewLine>b\")", STRING.StringToStringList("a" + Environment.NewLine + "b"));
            // The doubled ";" shows how an empty item between separators is handled.
            Show("StringToStringList(\"a;b;;c\", \";\")", STRING.StringToStringList("a;b;;c", ";"));
            Show("KeyPairDataToDictionary(\"Name=car;Port=80\", \";\")", STRING.KeyPairDataToDictionary("Name=car;Port=80", ";"));
            Show("GetCurrentTimeStamp()", DATETIME.GetCurrentTimeStamp());
            string file = Path.Combine(tmp, "data.bin");
            FILE.WriteBinaryToFile(file, new byte[] { 1, 2, 3, 255 });
            // The four bytes are read back from the same file, so the hex shows whether the round
            // trip kept them.
            Show("WriteBinaryToFile(data.bin, 01 02 03 FF); ReadBinaryFormFile(data.bin)", STRING.ToHexString(FILE.ReadBinaryFormFile(file)));
            Show("__LINE__()", DEBUG.__LINE__());
            Show("__FUNCTION__()", DEBUG.__FUNCTION__());
            Show("__FILE__()", Path.GetFileName(DEBUG.__FILE__()));
            // A real throw gives the exception a stack trace for __LINE__ to read.
            try { throw new InvalidOperationException(); }
            catch (Exception e) { Show("__LINE__(exception)", DEBUG.__LINE__(e)); }

            Console.WriteLine("XML");
            var xml = new XML();
            // The document is built against a file path, printed and closed. A second XML instance
            // then opens the same path and loads it, showing what CloseXMLFile left on disk.
            // Attributes are given as name=value strings.
            xml.OpenXMLFile(Path.Combine(tmp, "cars.xml"));
            XmlElement root = xml.CreateRoot("Cars");
            XmlElement car = xml.CreateElement(root, "Car", "id=1", "plate=ABC-123");
            xml.CreateSubElement(car, "Speed", "80");
            Show("CreateRoot, CreateElement, CreateSubElement; GetXMLAsString()", xml.GetXMLAsString());
            xml.CloseXMLFile();
            var again = new XML();
            again.OpenXMLFile(Path.Combine(tmp, "cars.xml"));
            again.LoadXMLFile();
            Show("CloseXMLFile(); LoadXMLFile() again", again.GetXMLAsString());
            Show("LoadXMLString(\"<Cars><Car/></Cars>\") root", again.LoadXMLString("<Cars><Car/></Cars>").DocumentElement.Name);
            Show("KeyPairDataToXML(\"Car\", \"plate=ABC,speed=80;plate=XYZ,speed=60\", \";\")",
                XML.KeyPairDataToXML("Car", "plate=ABC,speed=80;plate=XYZ,speed=60", ";"));

            Console.WriteLine("CSHARP");
            // The form is shown so the list view, button and menu item are live controls while the
            // calls below change them.
            var form = new Form { Text = "MILAVIK.Example" };
            var lv = new ListView { View = View.Details, Dock = DockStyle.Fill };
            var button = new Button { Text = "button" };
            var menuItem = new ToolStripMenuItem("item");
            form.Controls.Add(lv);
            form.Controls.Add(button);
            form.Show();
            DataTable table = CSHARP.ConvertToDataTable(new List<Car> { new Car { Plate = "ABC-123", Speed = 80 }, new Car { Plate = "XYZ-9", Speed = 60 } });
            // Columns print as name:type, followed by each row's values joined by "/".
            Show("ConvertToDataTable(2 cars)", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + ":" + c.DataType.Name)
                .Concat(table.Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray))));
            // FillListView takes a DataSet and a table index, so the table is placed in one at
            // index 0.
            var ds = new DataSet();
            ds.Tables.Add(table);
            // The lambda is evaluated at each call, so each print shows the list view's headers
            // and rows as they are at that moment.
            Func<object> rows = () => lv.Columns.Cast<ColumnHeader>().Select(c => c.Text)
                .Concat(lv.Items.Cast<ListViewItem>().Select(i => string.Join("/", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
            CSHARP.FillListView(ds, lv, 0, false);
            Show("FillListView(ds, lv, 0, false)", rows());
            // One cell changes and the list is filled again with the last argument true, so the
            // second print shows what that flag does to rows already present.
            table.Rows[0]["Speed"] = 95;
            CSHARP.FillListView(ds, lv, 0, true);
            Show("Speed of ABC-123 set to 95; FillListView(ds, lv, 0, true)", rows());
            // A ToolStripMenuItem is not a Control, so these calls take a control and a menu item
            // in one argument list.
            CSHARP.SetEnabled(false, button, menuItem);
            Show("SetEnabled(false, button, menu item)", new[] { button.Enabled, menuItem.Enabled });
            CSHARP.SetProperty("Text", "renamed", button, menuItem);
            Show("SetProperty(\"Text\", \"renamed\", button, menu item)", new[] { button.Text, menuItem.Text });
            // Runs through Try so that a thrown exception is printed and the run goes on.
            Try("SetToolTipToControl(button, \"Title\", \"Message\", true)", () => CSHARP.SetToolTipToControl(button, "Title", "Message", true));
            form.Close();

            Console.WriteLine("NET");
            // port is used by the listener, while closed is never bound and serves the checks that
            // must find nothing.
            int port = FreePort(), closed = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // The background thread serves a single request: it reads the whole body, prints the
            // method, path and body, and replies "got N bytes", where N is the body's character
            // count. IsBackground keeps it from holding the process open.
            new Thread(() =>
            {
                HttpListenerContext ctx = http.GetContext();
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                Show("the listener got " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " with body", body);
                byte[] reply = Encoding.UTF8.GetBytes("got " + body.Length + " bytes");
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }) { IsBackground = true }.Start();
            Show("HttpPost(\"http://127.0.0.1:" + port + "/cars?plate=ABC&speed=80\")", NET.HttpPost("http://127.0.0.1:" + port + "/cars?plate=ABC&speed=80"));
            Show("CheckPort(\"127.0.0.1\", " + port + ") (the listener)", NET.CheckPort("127.0.0.1", port));
            // The unbound port is checked with 500 as the extra argument.
            Show("CheckPort(\"127.0.0.1\", " + closed + ", 500) (nothing listens)", NET.CheckPort("127.0.0.1", closed, 500));
            http.Stop();

            Console.WriteLine("DB (SQL Server stand-in: user sa, password secret)");
            int sqlPort = FreePort();
            // The server gets its port, user and password on the command line. The loop polls
            // every 100 ms with no limit, so a server that never listens keeps the run waiting
            // here.
            Process server = Process.Start(new ProcessStartInfo(Path.Combine(bin, "SqlServer.exe"), sqlPort + " sa secret") { UseShellExecute = false });
            while (!NET.CheckPort("127.0.0.1", sqlPort)) Thread.Sleep(100);
            // Set without and then with the port, so the two printed strings show what the port
            // adds.
            DB.SetDBConnectionString("127.0.0.1", "demo", "sa", "secret");
            Show("SetDBConnectionString(\"127.0.0.1\", \"demo\", \"sa\", \"secret\")", DB.GetDBConnectionString());
            DB.SetDBConnectionString("127.0.0.1", "demo", "sa", "secret", sqlPort);
            Show("SetDBConnectionString(..., " + sqlPort + ")", DB.GetDBConnectionString());
            Show("TestDB()", DB.TestDB());
            var conn = DB.ConnectDatabase();
            Show("ConnectDatabase()", conn == null ? null : conn.State + ", server " + conn.ServerVersion + ", database " + conn.Database);
            DB.DisconnectDatabase(conn);
            // State is read from the same connection object after disconnecting.
            Show("DisconnectDatabase(that)", conn.State);
            // Same settings but a wrong password, checked through the connection string just
            // built.
            DB.SetDBConnectionString("127.0.0.1", "demo", "sa", "wrong", sqlPort);
            Show("with password \"wrong\": IsSQLConnectionAvailable(GetDBConnectionString())", DB.IsSQLConnectionAvailable(DB.GetDBConnectionString()));
            // A full connection string aimed at the unbound port. Connect Timeout=1 makes each
            // attempt give up after one second.
            DB.SetDBConnectionString("Data Source=127.0.0.1," + closed + ";Initial Catalog=demo;User ID=sa;Password=secret;Connect Timeout=1");
            Show("SetDBConnectionString(\"Data Source=127.0.0.1," + closed + ";...;Connect Timeout=1\") (nothing listens); TestDB()", DB.TestDB());
            Show("ConnectDatabase()", DB.ConnectDatabase());
            // The server process is ended once the DB calls are done.
            server.Kill();

            Console.WriteLine("WIN32 (Mono's own registry)");
            const string run = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
            Registry.LocalMachine.CreateSubKey(run).Close();    // Windows has this key; Mono's registry starts empty
            // The value is written with true and then with false, and the Run value is read after
            // each write.
            WIN32.WriteAutoRunRegistry("MILAVIK.Example", true);
            Show("WriteAutoRunRegistry(\"MILAVIK.Example\", true); the Run value", Registry.LocalMachine.OpenSubKey(run).GetValue("MILAVIK.Example"));
            WIN32.WriteAutoRunRegistry("MILAVIK.Example", false);
            Show("WriteAutoRunRegistry(\"MILAVIK.Example\", false); the Run value", Registry.LocalMachine.OpenSubKey(run).GetValue("MILAVIK.Example"));
            Show("GetApplicationFileName()", WIN32.GetApplicationFileName());
            // Goes through Try in case it throws; the next call names MILAVIK.dll explicitly.
            Try("GetVersion()", () => WIN32.GetVersion());
            Show("GetVersion(MILAVIK.dll)", WIN32.GetVersion(Path.Combine(bin, "MILAVIK.dll")));
            Show("GetAssemblyVersion()", WIN32.GetAssemblyVersion());
            Show("GetGUID()", WIN32.GetGUID());

            Console.WriteLine("SERVICE (Mono has no Windows service manager)");
            // Each service call goes through Try, so a failure prints and the next call still
            // runs.
            Try("Start(\"MILAVIK.Example\")", () => SERVICE.Start("MILAVIK.Example"));
            Try("Stop(\"MILAVIK.Example\")", () => SERVICE.Stop("MILAVIK.Example"));
            Try("Uninstall(\"MILAVIK.Example\")", () => SERVICE.Uninstall("MILAVIK.Example"));

            Console.WriteLine("Utility");
            ConsoleManager console = ConsoleManager.Instance();
            // Comparing two calls by reference shows whether Instance returns one shared object.
            Show("ConsoleManager.Instance() twice gives one console", ReferenceEquals(console, ConsoleManager.Instance()));
            Console.WriteLine("  (this line goes through the console's writer)");
            // The Dispose method group is passed as Try's action.
            Try("ConsoleManager.Dispose()", console.Dispose);
            UnmanagedResourceManager.LoadResource(Path.Combine(bin, "Skin.dll"));
            // The image query is lazy and runs inside Show, so all four reads happen before
            // FreeResource. A missing image prints "null" and a found one prints width x height.
            Show("UnmanagedResourceManager.LoadResource(Skin.dll); GetImage(LOGO, play, STOP, NONE)", new[] { "LOGO", "play", "STOP", "NONE" }
                .Select(n => UnmanagedResourceManager.GetImage(n)).Select(i => i == null ? "null" : i.Width + "x" + i.Height));
            UnmanagedResourceManager.FreeResource();
            Show("FreeResource()", "done");
        }
    }
}
