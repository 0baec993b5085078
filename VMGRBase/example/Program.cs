// VMGRBase (014) example: a dashboard window's DashboardController and MRP2ConfigController against
// ControlCenter's hub, in one process as MRPlayer2 runs them. The CefSharp stand-in prints each
// script the page is told ("[ChromiumWebBrowser] ..."); "->" lines are the messages through the hub.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MRPlayer2;
using MRPlayerLib2.ShareMemoryManager;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using VMGRBase.Common;
using VMGRBase.Controller;
using VMGRBase.Dashboard;

namespace VMGRBase.Example
{
    static class Program
    {
        static readonly BlockingCollection<string> calls = new BlockingCollection<string>();
        static dynamic hub;

        [STAThread]
        static void Main()
        {
            // the settings into SM_Config, as MRPlayerForm does
            var smm = new ShareMemoryManager();
            smm.Open(ShareMemoryManager.ShareMemoryName.RealTime, 0, 12);
            smm.Open(ShareMemoryManager.ShareMemoryName.Config, 0, 1);
            smm.Config.json = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MRPlayer2.json"));

            // the hub: ControlCenter's entry, created as PluginManager creates it (it shows its panel)
            object center = PluginManager.CreateEntry("Plugin.ControlCenter");
            hub = Application.OpenForms.Cast<Form>().Single(f => f.Tag == center);

            // the dashboard window: one MRBrowser on the D_RCDATA page, holding both controllers
            var form = new Form { Text = "Dashboard", Width = 400, Height = 300 };
            var cef = new CefController(form, VMGRType.Dashboard);
            var dashboard = new DashboardController(cef.Browser);
            var config = new MRP2ConfigController(cef.Browser);
            dashboard.onPlay = () => Called("@Dashboard onPlay");
            dashboard.onStop = () => Called("@Dashboard onStop");
            dashboard.onCfgRelaod = () =>
            {
                Called("@Dashboard onCfgRelaod");
                dashboard.SetLanguage(LanguageCode(dashboard.smmCF.Config.json));
                return null;
            };
            config.onStart = () => Called("@MRP2Config onStart");
            cef.onCefSharpReady = () =>
            {
                dashboard.InitialDashboard();
                Task.Run(() => Steps(form, dashboard, config));
            };
            form.Shown += (s, e) => cef.InitialCef();
            form.FormClosing += (s, e) =>
            {
                dashboard.DisposeDashboard();
                dashboard.Dispose();
                config.Dispose();
                cef.DisposeCef();
            };
            Application.Run(form);
            Clients(0);
            hub.Close();
        }

        static string LanguageCode(string json)
        {
            return new MRP2Configure(JSON.JsonStringToDynamicObject(json)).LanguageCode;
        }

        static object Called(string name)
        {
            calls.Add(name);
            return null;
        }

        // the hub's client list, once it holds n clients
        static void Clients(int n)
        {
            SpinWait.SpinUntil(() => ((string[])hub.Clients).Length == n, 5000);
            Console.WriteLine("hub: clients [" + string.Join(", ", ((string[])hub.Clients).OrderBy(c => c)) + "]");
        }

        // waits for the n calls the hub's message gives, and prints them
        static void Expect(int n)
        {
            var got = new List<string>();
            string call;
            while (got.Count < n && calls.TryTake(out call, 5000))
                got.Add(call);
            got.Sort();
            foreach (string c in got)
                Console.WriteLine("  hub -> " + c);
            if (got.Count < n)
                Console.WriteLine("  hub -> (only " + got.Count + " of " + n + " within 5 s)");
        }

        static void Steps(Form form, DashboardController dashboard, MRP2ConfigController config)
        {
            Clients(2);

            // the dashboard's data, as the window sends it
            dashboard.SetUnitKPH();
            dashboard.SetUnitMPH();
            dashboard.SetLanguage(LanguageCode(dashboard.smmCF.Config.json));
            dashboard.SetCarData("MR430", "1704168000", 8);
            dashboard.SetGPSData(87.5, 25.0330, 121.5654, 12.0, 48.3);
            dashboard.SetTriggerData(0, true);
            dashboard.SetTriggerData(1, false);
            dashboard.DrawDashboard();

            // a play list sends the start and stop of an hour of the DVR disk (none here: the player plays nothing)
            Environment.SetEnvironmentVariable("MRFS_DISK", null);
            var list = new PipeClient { PIPE_NAME = "@PlayList" };
            list.Start(".", "_PIPE_CMD_CENTER_", 1000, (s, m) => { });
            foreach (string cmd in new[] { "{\"cmd\":\"CMD_START\",\"type\":\"hdd\",\"file\":\"\",\"startTime\":1704168000,\"endTime\":1704171600}", "{\"cmd\":\"CMD_STOP\"}" })
            {
                Console.WriteLine("@PlayList -> hub: " + cmd);
                list.SendMessage(cmd);
                Expect(cmd.Contains("CMD_START") ? 2 : 1);
            }
            list.Stop();

            // the configuration window saves another language and tells the clients
            dynamic cfg = JSON.JsonStringToDynamicObject(config.smm.Config.json);
            cfg.LanguageCode = "zh-TW";
            config.smm.Config.json = cfg.ToString();
            Console.WriteLine("@MRP2Config -> hub: CMD_CFGRELOAD");
            config.SendCommandToCenter("CMD_CFGRELOAD");
            Expect(1);

            form.Invoke(new Action(form.Close));
        }
    }
}
