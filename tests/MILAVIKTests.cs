using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows.Forms;
using MILAVIK;
using MILAVIK.Utility;
using Xunit;

namespace MRPlayer2.Tests
{
    // MILAVIK's calls as its example makes them
    public class MILAVIKTests
    {
        [Fact]
        public void AesBase64GivesTheTextBackWithoutItsZeroPadding()
        {
            // The trailing newline checks that decryption strips only the zero padding, not the
            // text's own ending.
            string text = "VMS_SETTING|1|settings" + Environment.NewLine;
            string back = CRYPTO.AES_DecryptBase64(CRYPTO.AES_EncryptBase64(text, "salt", CipherMode.CBC), "salt");
            Assert.Equal(text, back);
            // With another key the result differs from the text, and no exception is thrown.
            Assert.NotEqual(text, CRYPTO.AES_DecryptBase64(CRYPTO.AES_EncryptBase64(text, "salt", CipherMode.CBC), "other"));
            // Input that is not Base64 gives an empty string.
            Assert.Equal("", CRYPTO.AES_DecryptBase64("not base64!", "salt"));
        }

        [Fact]
        public void AuthorityLinesSplitIntoTokens()
        {
            string nl = Environment.NewLine;
            var lines = STRING.StringToStringList("A|1|a" + nl + "B||" + nl);
            Assert.Equal(new[] { "A|1|a", "B||" }, lines);   // the last line's break gives no line
            Assert.Equal("a", STRING.GetToken(lines[0], '|', 2));
            // An empty field between two bars is an empty token, and a null line also gives an
            // empty token.
            Assert.Equal("", STRING.GetToken(lines[1], '|', 1));
            Assert.Equal("", STRING.GetToken(null, '|', 0));
        }

        [Fact]
        public void BytesOfATextGiveTheTextBack()
        {
            string text = "Café 車隊";
            // Accented Latin and CJK characters must survive the round trip through bytes.
            Assert.Equal(text, STRING.ByteArrayToString(STRING.StringToByteArray(text)));
        }

        [Fact]
        public void XmlDocumentKeepsItsRootNameThroughTheFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "milavik_test.xml");
            var xml = new XML();
            xml.OpenXMLFile(file);
            // "plate=ABC-123" becomes an attribute of Car, as the expected XML shows.
            var car = xml.CreateElement(xml.CreateRoot("Cars"), "Car", "plate=ABC-123");
            xml.CreateSubElement(car, "Speed", "80");
            xml.CloseXMLFile();

            var back = new XML();
            back.OpenXMLFile(file);
            back.LoadXMLFile();
            // The document read back from the file must keep the root Cars.
            Assert.Equal("<Cars><Car plate=\"ABC-123\"><Speed>80</Speed></Car></Cars>", back.LoadXMLString(back.GetXMLAsString()).DocumentElement.OuterXml);
            File.Delete(file);
        }

        [Fact]
        public void XmlSubElementsStayInPlaceAndValuesAreEscaped()
        {
            var xml = new XML();
            var root = xml.CreateRoot("Cars");
            xml.CreateElement(root, "Car", "plate=A");
            // Speed must go under the second Car, not the first Car or the root.
            xml.CreateSubElement(xml.CreateElement(root, "Car", "plate=B"), "Speed", "80");
            Assert.Equal("<Cars><Car plate=\"A\" /><Car plate=\"B\"><Speed>80</Speed></Car></Cars>", xml.LoadXMLString(xml.GetXMLAsString()).DocumentElement.OuterXml);
            // "&" and "<" come back unchanged, so they were escaped in the XML text.
            Assert.Equal("R&D <1>", xml.LoadXMLString(XML.KeyPairDataToXML("Car", "team=R&D <1>", ";")).DocumentElement.InnerText);
        }

        [Fact]
        public void ListViewRowsUpdateByKeyAndColumnsKeepTheirNames()
        {
            var table = CSHARP.ConvertToDataTable(new List<Tuple<string, int>> { Tuple.Create("ABC", 80), Tuple.Create("XYZ", 60) });
            var ds = new DataSet();
            ds.Tables.Add(table);
            var lv = new ListView { View = View.Details };
            lv.Columns.Add("Item2", "km/h");   // a column of the table that the list already shows

            // The first fill adds the rows. The second, with true, updates each row whose key in
            // column 0 matches.
            CSHARP.FillListView(ds, lv, 0, false);
            table.Rows[1]["Item2"] = 95;
            CSHARP.FillListView(ds, lv, 0, true);
            // The existing column is reused in first place and its header text becomes the table's
            // column name, Item2. Item1 is appended after it.
            Assert.Equal(new[] { "Item2", "Item1" }, lv.Columns.Cast<ColumnHeader>().Select(c => c.Text));
            // XYZ shows 95 after the update and no row is duplicated.
            Assert.Equal(new[] { "ABC 80", "XYZ 95" }, lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text));
        }

        [Fact]
        public void ListViewRowsUpdateOnlyTheRowOfTheirWholeKey()
        {
            var table = CSHARP.ConvertToDataTable(new List<Tuple<string, int>> { Tuple.Create("10", 60) });
            var ds = new DataSet();
            ds.Tables.Add(table);
            var lv = new ListView { View = View.Details };
            CSHARP.FillListView(ds, lv, 0, true);
            table.Rows.Add("1", 10);
            // Key "1" is a prefix of "10", yet it must add a row rather than update row "10".
            CSHARP.FillListView(ds, lv, 0, true);
            Assert.Equal(new[] { "10 60", "1 10" }, lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text));
        }

        [Fact]
        public void CheckPortTellsAListeningPortFromAClosedOne()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True(NET.CheckPort("127.0.0.1", port));
            listener.Stop();
            // Once the listener stops, the port refuses connections. The 500 ms timeout bounds the
            // wait.
            Assert.False(NET.CheckPort("127.0.0.1", port, 500));
        }

        [Fact]
        public void CheckPortsAtOnceEachAnswerForTheirOwnPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0), gone = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            gone.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port, closed = ((IPEndPoint)gone.LocalEndpoint).Port;
            gone.Stop();
            var answers = new bool[40];
            // Calls for both ports run at once, and each answer must match its own port, so
            // concurrent calls must not mix their results.
            System.Threading.Tasks.Parallel.For(0, answers.Length, i => answers[i] = NET.CheckPort("127.0.0.1", i % 2 == 0 ? open : closed, 2000));
            listener.Stop();
            Assert.Equal(Enumerable.Range(0, answers.Length).Select(i => i % 2 == 0), answers);
        }

        [Fact]
        public void ImagesComeFromTheModulesResources()
        {
            UnmanagedResourceManager.LoadResource(Path.Combine(Path.GetDirectoryName(typeof(XML).Assembly.Location), "Skin.dll"));
            using (var play = UnmanagedResourceManager.GetImage("play"))
                Assert.Equal(new System.Drawing.Size(32, 8), play.Size);
            // An unknown name gives null.
            Assert.Null(UnmanagedResourceManager.GetImage("NONE"));
            UnmanagedResourceManager.FreeResource();
            // After FreeResource a lookup gives null rather than throwing.
            Assert.Null(UnmanagedResourceManager.GetImage("PLAY"));
        }
    }
}
