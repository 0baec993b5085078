using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MRPlayer2.Tests
{
    // P1: the main window starts the hub and the plugins, every pipe client registers, closing unloads them
    [Collection("_PIPE_CMD_CENTER_")]
    public class StartTests
    {
        private static void Pump(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 20000, "no " + what + " within 20 s");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void StartsRegistersEveryClientAndUnloadsOnClose()
        {
            var main = new MRPlayerForm();
            try
            {
                main.Show();
                Pump(() => main.Plugins.ControlCenter != null && main.Plugins.Plugins.Count == 4, "plugins");
                Form panel = Application.OpenForms.Cast<Form>().First(f => f.Tag == (object)main.Plugins.ControlCenter);

                // the play list and the G-Sensor and map controllers register with the hub
                Func<string[]> clients = () => (string[])panel.GetType().GetProperty("Clients").GetValue(panel);
                Pump(() => clients().Length == 3, "registrations");
                Assert.Contains("@PlayList", clients());

                main.Close();
                Pump(() => panel.IsDisposed && main.Plugins.Plugins.Count == 0, "unload");
            }
            finally
            {
                main.Close();
            }
        }
    }
}
