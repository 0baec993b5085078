/*
 * Runs the dashboard, map and G-Sensor controllers against local pages and checks the script calls
 * they send, which are read from console lines that start with "[ChromiumWebBrowser] ".
 * ScriptsInGerman runs the calls under the de-DE culture with Console.Out redirected, then
 * restores both, so number formatting cannot leak into the scripts unnoticed. Page opens a page's
 * index.html from the Library folder beside the test binaries in a new Panel. The hub tests share
 * the "_PIPE_CMD_CENTER_" collection, and xUnit runs the tests of one collection one after
 * another. Each test disposes its controllers in finally, before any hub it started.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Plugin.ControlCenter;
using Plugin.SDK.HS_Components.Browser;
using Plugin.SDK.HS_IPC.Pipe;
using VMGRBase.Controller;
using VMGRBase.Dashboard;
using VMGRBase.GSensor;
using VMGRBase.Maps;
using Xunit;

namespace MRPlayer2.Tests
{
    // 014's dashboard and configuration controllers, as a dashboard window holds them, on the hub;
    // the map and G-Sensor controllers beside them
    [Collection("_PIPE_CMD_CENTER_")]
    public class VMGRBaseTests
    {
        [Fact]
        public void DashboardScriptsCarryTheValuesAndThePageDefinesThem()
        {
            var browser = Page("D_RCDATA");
            var dashboard = new DashboardController(browser);
            string[] calls;
            try
            {
                // a comma-decimal culture must not split the numbers
                calls = ScriptsInGerman(() =>
                {
                    dashboard.InitialDashboard();
                    dashboard.SetUnitKPH();
                    dashboard.SetUnitMPH();
                    dashboard.SetLanguage("en");
                    dashboard.SetCarData("MR430", "1704168000", 8);
                    dashboard.SetGPSData(87.5, 25.033, 121.5654, 12, 48.3);
                    dashboard.SetTriggerData(0, true);
                    dashboard.DrawDashboard();
                    dashboard.DisposeDashboard();
                });
            }
            finally
            {
                dashboard.Dispose();
            }
            // The lambda makes nine controller calls and nine script lines come back, so each call
            // sends exactly one script.
            Assert.Equal(9, calls.Length);
            // The car name is quoted but the second value is not, so it reaches the page as a
            // number.
            Assert.Contains("SetCarData('MR430',1704168000,8)", calls);
            // Under de-DE, 87.5 formatted by the current culture would read "87,5" and add a stray
            // argument; the dots show the values are formatted without the culture.
            Assert.Contains("SetGPSData(87.5,25.033,121.5654,12,48.3)", calls);

            // the page defines each function the controller calls
            Assert.NotNull(browser.chromeBrowser.PageText);
            foreach (string call in calls)
                Assert.Contains("function " + call.Substring(0, call.IndexOf('(') + 1), browser.chromeBrowser.PageText);
        }

        [Fact]
        public void ConfigReloadReachesTheDashboardThroughTheHub()
        {
            var hub = new PluginForm();
            var reloaded = new ManualResetEventSlim();
            var started = new ManualResetEventSlim();
            var dashboard = new DashboardController(null) { onCfgRelaod = () => { reloaded.Set(); return null; } };
            var config = new MRP2ConfigController(null) { onStart = () => { started.Set(); return null; } };
            try
            {
                // Waits up to five seconds until the hub lists exactly "@Dashboard" and
                // "@MRP2Config", sorted, so the command goes out only once both clients are known.
                Assert.True(SpinWait.SpinUntil(() => hub.Clients.OrderBy(c => c).SequenceEqual(new[] { "@Dashboard", "@MRP2Config" }), 5000));
                config.SendCommandToCenter("CMD_CFGRELOAD");
                Assert.True(reloaded.Wait(5000));
                // The reload reaches the dashboard's handler without firing the configuration
                // controller's onStart.
                Assert.False(started.IsSet);
            }
            finally
            {
                dashboard.Dispose();
                config.Dispose();
                hub.Dispose();
            }
        }

        // the page's browser, and the scripts the page is told while calls run under a comma-decimal culture
        internal static MRBrowser Page(string page)
        {
            var browser = new MRBrowser("");
            var panel = new Panel();
            browser.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library", page, "index.html"), panel);
            // The panel's control is created and pending messages are pumped before the browser is
            // handed back.
            panel.CreateControl();
            Application.DoEvents();
            return browser;
        }

        /// <summary>
        /// The caller's culture and console writer are captured first so the finally block can put
        /// them back even if a call throws.
        /// </summary>
        private static string[] ScriptsInGerman(Action calls)
        {
            var console = Console.Out;
            var culture = Thread.CurrentThread.CurrentCulture;
            var scripts = new StringWriter();
            try
            {
                // de-DE uses a comma as its decimal separator, which exposes any culture-dependent
                // number formatting.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Console.SetOut(scripts);
                calls();
            }
            finally
            {
                Console.SetOut(console);
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // The prefix "[ChromiumWebBrowser] " is 21 characters long, and Trim drops the
            // carriage return that remains after splitting on '\n'.
            return scripts.ToString().Split('\n').Where(l => l.StartsWith("[ChromiumWebBrowser] ")).Select(l => l.Substring(21).Trim()).ToArray();
        }

        [Fact]
        public void MapScriptsCarryJavaScriptBoolsAndNumbers()
        {
            var maps = new MapsController(Page("M_RCDATA"));
            string[] calls;
            try
            {
                calls = ScriptsInGerman(() =>
                {
                    maps.SetAutoZoom(true);
                    maps.SetAutoCenter(false);
                    maps.SetCarPosition(25.0335, 121.566, 12.5, 40, 90);
                    maps.ShowPath(25.0335, 121.566);
                });
            }
            finally
            {
                maps.Dispose();
            }
            // The booleans appear as JavaScript's lowercase true and false. setCarPosition starts
            // with two empty string arguments and showPath with one.
            Assert.Equal(new[] { "setAutoZoom(true)", "setAutoCenter(false)", "setCarPosition('','',25.0335,121.566,12.5,40,90)", "showPath('',25.0335,121.566)" }, calls);
        }

        [Fact]
        public void GSensorScriptsCarryTheRecordsValuesInG()
        {
            var gsensor = new GSensorController(Page("G_RCDATA"));
            // The expected first arguments, 0 and 2, equal each record's utc_sec minus this start
            // time, not the indexes 0 and 1 that are passed.
            gsensor.smmRT.RealTimeHeader.startTime = 1700000000;
            string[] calls;
            try
            {
                calls = ScriptsInGerman(() =>
                {
                    gsensor.SetGValueData(0, "{\"utc_sec\":\"1700000000\",\"g_sensor_x\":\"100\",\"g_sensor_y\":\"-250\",\"g_sensor_z\":\"980.5\"}");
                    // The axis values in this record are comma-separated lists, but only their
                    // first items appear in the output: 1200 becomes 1.2 and 500.5 becomes 0.5005.
                    gsensor.SetGValueData(1, "{\"utc_sec\":\"1700000002\",\"g_sensor_x\":\"1200,1180\",\"g_sensor_y\":\"0,1\",\"g_sensor_z\":\"500.5,2\",\"g_sensor_t\":\"1\"}");
                });
            }
            finally
            {
                gsensor.Dispose();
            }
            // Each axis is divided by 1000, so 100 becomes 0.1, -250 becomes -0.25 and 980.5
            // becomes 0.9805.
            Assert.Equal(new[] { "SetGValueData(0,'1700000000',0.1,-0.25,0.9805)", "SetGValueData(2,'1700000002',1.2,0,0.5005)" }, calls);
        }

        [Fact]
        public void ControllersSendNothingOnceTheHubHasGone()
        {
            int registered = 0;
            var hub = new PipeServer();
            hub.Start("_PIPE_CMD_CENTER_", 3, (status, message) =>
            {
                // Counts each incoming message that contains CMD_REGISTERED; each of the three
                // controllers below should send one.
                if (status == PipeServer.PIPE_STATUS.PIPE_GET_MESSAGE && message.Contains("CMD_REGISTERED"))
                    Interlocked.Increment(ref registered);
            });
            var console = Console.Out;
            var log = new ConsoleLog();
            // The pipe clients write from their own threads, so the log is wrapped in a
            // synchronized writer.
            Console.SetOut(TextWriter.Synchronized(log));
            var maps = new MapsController(null);
            var gsensor = new GSensorController(null);
            var dashboard = new DashboardController(null);
            try
            {
                Assert.True(SpinWait.SpinUntil(() => registered == 3, 5000));
                // each client reports the hub's end to its controller (PipeClient.Stop prints "Stop 3" after the callback)
                hub.Stop();
                // Three occurrences of "Stop 3" split the log into four parts, one occurrence for
                // each client that saw the hub end.
                Assert.True(SpinWait.SpinUntil(() => log.ToString().Split(new[] { "Stop 3" }, StringSplitOptions.None).Length == 4, 5000));
                // These sends run with no hub listening, and the test fails if any of them throws.
                maps.SendCommandToCenter("CMD_SEARCH");
                maps.SendCommandSearch(1700000001);
                gsensor.SendCommandToCenter("CMD_SEARCH");
                gsensor.SendCommandSearch(1700000001);
                gsensor.SearchTime("1700000001");
                dashboard.SendCommandToCenter("CMD_CFGRELOAD");
            }
            finally
            {
                Console.SetOut(console);
                maps.Dispose();
                gsensor.Dispose();
                dashboard.Dispose();
                // Stop is called again here so the hub also ends when an assertion fails before
                // the Stop in the try block.
                hub.Stop();
            }
        }
    }
}
