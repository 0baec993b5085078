/*
 * Drives the G-Sensor and map plugin windows through a pipe hub the way the host does, then checks
 * the scripts they log and the messages they send back. RunWindow makes sure the page file exists
 * and starts a PipeServer that records the plugin's pipe ID from its registration and queues every
 * other message. It also redirects Console into a ConsoleLog, runs the plugin entry and its two
 * window messages, and pumps until both registration and the "loaded" line arrive before calling
 * the test body. GSensorRecording fills the shared memory regions the G-Sensor window reads.
 * Afterwards RunWindow restores Console, unloads the plugin, stops the hub and removes only the
 * files it created.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp.WinForms;
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_IPC.Pipe;
using Xunit;

namespace MRPlayer2.Tests
{
    // The G-Sensor and map windows driven as the host drives them, a bare PipeServer as the hub;
    // a page click is the page's cbcsharp call on the stand-in browser
    [Collection("_PIPE_CMD_CENTER_")]
    public class SeekTests
    {
        /// <summary>
        /// Keeps the WinForms message loop running on the test thread while polling, since the
        /// windows and browser work through it; fails after 10 s naming what was awaited.
        /// </summary>
        private static void Pump(Func<bool> done, string what)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "no " + what + " within 10 s");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        // Runs the plugin window with a hub until the page is loaded, then test(form, browser, hub, clientID, received, log)
        private static void RunWindow(PluginBase.Plugin entry, string page, string name, Action<Form, ChromiumWebBrowser, PipeServer, int, BlockingCollection<string>, StringWriter> test)
        {
            string library = Path.Combine(Application.StartupPath, "Library");
            string file = Path.Combine(library, page, "index.html");
            // Records what was missing, so the finally removes only what this run created: the
            // whole Library folder, or just the page file.
            bool madeLibrary = !Directory.Exists(library), madePage = !File.Exists(file);
            if (madePage)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "<html></html>");
            }
            int id = 0;
            var received = new BlockingCollection<string>();
            var hub = new PipeServer();
            // Registration is recognised by the window's name in quotes; every other message goes
            // to received for the tests to take.
            hub.Start("_PIPE_CMD_CENTER_", 2, (status, message) =>
            {
                if (status == PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE && message.Contains("\"" + name + "\""))
                    id = (int)Plugin.SDK.HS_JSON.JSON.JsonStringToDynamicObject(message).pipeID;
                else if (status == PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE)
                    received.Add(message);
            });
            TextWriter console = Console.Out;
            var log = new ConsoleLog();
            // Synchronized so writes from other threads don't interleave inside the log that the
            // asserts search.
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                // as MRPlayer2's PluginManager: Execute, then window messages 1025 (load) and 1026 (shown) through WndProc
                entry.Execute();
                var form = (Form)Control.FromHandle(entry.WindowHandle);
                // WndProc is protected, so it is reached through reflection.
                MethodInfo wndProc = form.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
                foreach (int msg in new[] { 1025, 1026 })
                    wndProc.Invoke(form, new object[] { Message.Create(entry.WindowHandle, msg, IntPtr.Zero, IntPtr.Zero) });
                // id becomes non-zero on registration, and "loaded" appears once the page has
                // finished loading; both are needed before the test body runs.
                Pump(() => id != 0 && log.ToString().Contains("loaded"), "registration and page");
                test(form, form.Controls.OfType<ChromiumWebBrowser>().Single(), hub, id, received, log);
            }
            finally
            {
                Console.SetOut(console);
                entry.Unload();
                hub.Stop();
                if (madeLibrary)
                    Directory.Delete(library, true);
                else if (madePage)
                    File.Delete(file);
            }
        }

        // The player's shared state of a 60 s recording with two G-sensor samples, its text channel 0 and zh-TW settings
        private static void GSensorRecording()
        {
            var player = new ShareMemoryManager();
            // Sizes match those the plugins open with: 100 MiB, 10 MiB plus 1024, and 10 KiB, each
            // for 12 channels.
            player.Open(ShareMemoryManager.ShareMemoryName.AllText, 100 << 20, 12);
            player.Open(ShareMemoryManager.ShareMemoryName.RealTime, (10 << 20) + 1024, 12);
            player.Open(ShareMemoryManager.ShareMemoryName.Config, 10 << 10, 12);
            player.AllText.text(0, "{\"utc_sec\":\"1700000000\",\"g_sensor_x\":\"100\",\"g_sensor_y\":\"-250\",\"g_sensor_z\":\"980\"}");
            // The second row carries comma-separated lists; the asserts show only the first value
            // of each, 1200, 0 and 500, reaching the chart.
            player.AllText.text(1, "{\"utc_sec\":\"1700000002\",\"g_sensor_x\":\"1200,1180\",\"g_sensor_y\":\"0,1\",\"g_sensor_z\":\"500,2\",\"g_sensor_t\":\"1\"}");
            player.AllText.count = 2;
            player.RealTimeHeader.startTime = 1700000000;
            player.RealTimeHeader.endTime = 1700000060;
            // Start 1700000000 and end 1700000060 give the chart a 60 s span; the current
            // timestamp is 2 s in.
            player.RealTimeHeader.timestamp = 1700000002;
            player.RealTimeHeader.textChannel = 0;
            player.RealTimeData[0].text = "{\"utc_sec\":\"1700000002\",\"g_sensor_x\":\"12\",\"g_sensor_y\":\"-3\",\"g_sensor_z\":\"998\"}";
            // Switching the settings to zh-TW lets CMD_CFGRELOAD retitle the window.
            player.Config.json = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MRPlayer2.json")).Replace("\"en\"", "\"zh-TW\"");
        }

        [Fact]
        public void GSensorWindowDrawsTheSamplesFollowsPlaySeeksOnAClickAndStopsOnClose()
        {
            GSensorRecording();
            RunWindow(new Plugin.MRP2FGSensor.PluginEntry(), "G_RCDATA", "@GSensor", (form, browser, hub, id, received, log) =>
            {
                hub.SendMessage(id, "{\"cmd\":\"CMD_READ_TEXT\"}");
                Pump(() => log.ToString().Contains("DrawGSensor()"), "chart");
                hub.SendMessage(id, "{\"cmd\":\"CMD_START\"}");
                Pump(() => log.ToString().Contains("UpdateText("), "live text");
                hub.SendMessage(id, "{\"cmd\":\"CMD_STOP\"}");

                // the page's cbcsharp.mediaSearch(30): 30 s after the recording's start
                browser.CallJsObject("cbcsharp", "mediaSearch", 30);
                string search;
                Assert.True(received.TryTake(out search, 5000));
                // 30 s plus the start time 1700000000 gives 1700000030 in the CMD_SEARCH sent to
                // the hub.
                Assert.Equal("{\"cmd\":\"CMD_SEARCH\",\"timestamp\":1700000030}", search);

                hub.SendMessage(id, "{\"cmd\":\"CMD_CFGRELOAD\"}");
                Pump(() => form.Text == "重力感測器", "title in zh-TW");
                // Sets the translation back to the global language, so the zh-TW reload does not
                // carry into later tests.
                MelbeFen.TT.SetLanguage(MelbeFen.GlobalSetting.Language);

                string scripts = log.ToString();
                Assert.Contains("InitialGSensor(60)", scripts);
                // Values arrive in thousandths, so 100, -250 and 980 become 0.1, -0.25 and 0.98;
                // the first argument is seconds from the start, 0 here and 2 for the row at
                // 1700000002.
                Assert.Contains("SetGValueData(0,'1700000000',0.1,-0.25,0.98)", scripts);
                Assert.Contains("SetGValueData(2,'1700000002',1.2,0,0.5)", scripts);
                Assert.Contains("SetDuation(2)", scripts);
                // The live text passes the real-time row's values unscaled.
                Assert.Contains("UpdateText('12','-3','998')", scripts);

                // closed while playing: the updates end with the window
                Func<int> updates = () => System.Text.RegularExpressions.Regex.Matches(log.ToString(), "gsnsor update").Count;
                // Counts updates while stopped, so only updates from the restart below are
                // compared.
                int paused = updates();
                hub.SendMessage(id, "{\"cmd\":\"CMD_START\"}");
                // More than one new update shows the play loop is running before the close.
                Pump(() => updates() > paused + 1, "updates after the restart");
                form.Close();
                int closed = updates();
                // 1.5 s with no new update shows the loop ended with the window.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(closed, updates());
            });
        }

        [Fact]
        public void GSensorWindowClosedWhilePlayWaitsForTheChartLeavesNoWorker()
        {
            GSensorRecording();
            RunWindow(new Plugin.MRP2FGSensor.PluginEntry(), "G_RCDATA", "@GSensor", (form, browser, hub, id, received, log) =>
            {
                hub.SendMessage(id, "{\"cmd\":\"CMD_READ_TEXT\"}");
                hub.SendMessage(id, "{\"cmd\":\"CMD_START\"}");
                // Play started before the chart is drawn logs "Not Ready"; the window is closed at
                // that point.
                Pump(() => log.ToString().Contains("Not Ready"), "play waiting for the chart");
                form.Close();
                // The chart still finishes drawing after the close; the wait then checks that no
                // update loop starts from the pending play.
                Pump(() => log.ToString().Contains("DrawGSensor()"), "chart");
                System.Threading.Thread.Sleep(1500);
                Assert.DoesNotContain("gsnsor update", log.ToString());
            });
        }

        [Fact]
        public void MapClickSeeksToThePathPointsSecond()
        {
            RunWindow(new Plugin.MRP2Maps.PluginEntry(), "M_RCDATA", "@Maps", (form, browser, hub, id, received, log) =>
            {
                // the page's cbcsharp.mediaSearch(utc_sec) of the path point nearest the click
                browser.CallJsObject("cbcsharp", "mediaSearch", 1700000001);
                string search;
                Assert.True(received.TryTake(out search, 5000));
                Assert.Equal("{\"cmd\":\"CMD_SEARCH\",\"timestamp\":1700000001}", search);
            });
        }
    }
}
