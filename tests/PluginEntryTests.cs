/*
 * Runs two plugin entries in this process the way a host would. The LocalPlayer entry is executed,
 * receives a host message from another thread, and is unloaded twice; Terminated must fire once.
 * For the map entry the test plays the player: it fills the AllText and RealTime shared memory,
 * serves the hub, and redirects Console into a ConsoleLog. It then checks the scripts the map
 * window logs after CMD_READ_TEXT and CMD_START.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using Xunit;

namespace MRPlayer2.Tests
{
    // 010/012 plugin entries driven as the host drives them (PluginBase members), on this thread's message loop
    [Collection("_PIPE_CMD_CENTER_")]
    public class PluginEntryTests
    {
        /// <summary>
        /// Allows up to 10 s before failing with "no &lt;what&gt; within 10 s".
        /// </summary>
        private static void Pump(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "no " + what + " within 10 s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void LocalPlayerShowsHostMessagesAndEndsOnUnload()
        {
            var entry = new Plugin.LocalPlayer.PluginEntry();
            int ended = 0;
            entry.Terminated += (s, e) => ended++;
            entry.Execute();
            // The window is found through the handle the entry exposes.
            var form = (Form)Control.FromHandle(entry.WindowHandle);
            Assert.True(form.Visible);
            Assert.NotNull(form.Icon);

            // a message from another thread reaches the title through the form's own thread
            string reply = null;
            // The reply is written by the host thread. Pump, rather than Join, keeps this thread's
            // message loop running while that thread waits for its reply.
            var host = new Thread(() => reply = entry.ReceiveMessage("CMD_OPEN", "avi"));
            host.Start();
            Pump(() => !host.IsAlive, "reply");
            Assert.Equal("", reply);
            // The title is the command and its argument joined with a colon.
            Assert.Equal("CMD_OPEN:avi", form.Text);

            // unload closes the window, closing tells the host the plugin ended; a second unload does nothing
            entry.Unload();
            Assert.True(form.IsDisposed);
            // Terminated is counted once for the window closed by Unload.
            Assert.Equal(1, ended);
            entry.Unload();
            Assert.Equal(1, ended);
        }

        [Fact]
        public void MapWindowDrawsThePathAndMovesTheCar()
        {
            // the player's side: two rows of the recording's text and the current text of channel 3
            var player = new ShareMemoryManager();
            // Sizes and the count 12 are passed to Open as given. Two rows are written to AllText,
            // and count is set to 2 so both are read.
            player.Open(ShareMemoryManager.ShareMemoryName.AllText, 100 * 1024 * 1024, 12);
            player.Open(ShareMemoryManager.ShareMemoryName.RealTime, 10 * 1024 * 1024 + 512 * 2, 12);
            player.AllText.text(0, "{\"utc_sec\":\"1700000000\",\"utc_ms\":\"0\",\"lon\":\"121.5654\",\"lat\":\"25.0330\"}");
            player.AllText.text(1, "{\"utc_sec\":\"1700000001\",\"utc_ms\":\"500\",\"g_sensor_x\":\"0.1\",\"lon\":\"121.5660\",\"lat\":\"25.0335\"}");
            player.AllText.count = 2;
            player.RealTimeHeader.textChannel = 3;
            player.RealTimeData[3].text = "{\"utc_sec\":\"1700000001\",\"lon\":\"121.566\",\"lat\":\"25.0335\",\"alt\":\"12\",\"speed\":\"40\",\"head\":\"90\"}";

            // the page the map window loads (Library\M_RCDATA\index.html beside the program: here the test host)
            string library = Path.Combine(Application.StartupPath, "Library");
            string page = Path.Combine(library, "M_RCDATA", "index.html");
            // Records whether the test creates the folder or the page, so cleanup removes only
            // what it made.
            bool madeLibrary = !Directory.Exists(library);
            bool madePage = !File.Exists(page);
            if (madePage)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(page));
                File.WriteAllText(page, "<html></html>");
            }

            // the hub: the map controller registers, then gets the player's commands
            int mapsID = 0;
            var hub = new PipeServer();
            hub.Start("_PIPE_CMD_CENTER_", 2, (status, message) =>
            {
                // The map controller's registration is recognised by "@Maps", and its pipeID is
                // kept to address commands.
                if (status == PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE && message.Contains("\"@Maps\""))
                    mapsID = (int)JSON.JsonStringToDynamicObject(message).pipeID;
            });
            TextWriter console = Console.Out;
            var log = new ConsoleLog();
            // Console output is captured because the scripts sent to the page are read from the
            // log.
            Console.SetOut(log);
            Plugin.MRP2Maps.PluginEntry entry = null;
            try
            {
                entry = new Plugin.MRP2Maps.PluginEntry();
                entry.Execute();
                // Waits both for registration and for the page's "loaded" line before sending
                // commands.
                Pump(() => mapsID != 0 && log.ToString().Contains("loaded"), "registration and page");
                hub.SendMessage(mapsID, "{\"cmd\":\"CMD_READ_TEXT\"}");
                Pump(() => log.ToString().Contains("DrawAllPath"), "path");
                hub.SendMessage(mapsID, "{\"cmd\":\"CMD_START\"}");
                Pump(() => log.ToString().Contains("setCarPosition"), "car position");
                hub.SendMessage(mapsID, "{\"cmd\":\"CMD_STOP\"}");
            }
            finally
            {
                Console.SetOut(console);
                if (entry != null)
                    entry.Unload();
                hub.Stop();
                if (madeLibrary)
                    Directory.Delete(library, true);
                else if (madePage)
                    File.Delete(page);
            }
            // Read after finally has restored Console, so the checks see the full log.
            string scripts = log.ToString();
            // Rows are joined with '@' as utc_sec|utc_ms|lon|lat. Row 0 gives
            // "1700000000|0|121.5654|25.0330"; row 1's g_sensor_x is left out.
            Assert.Contains("DrawAllPath('','1700000000|0|121.5654|25.0330@1700000001|500|121.5660|25.0335')", scripts);
            // From channel 3's text: lat before lon, then alt, speed and head, with numbers as
            // written in the text ("121.566").
            Assert.Contains("setCarPosition('','',25.0335,121.566,12,40,90)", scripts);
        }
    }
}
