using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MRPlayer2
{
    /// <summary>
    /// Loads the plugins from plugins\&lt;Name&gt;\&lt;Name&gt;.dll into this process (they share the SM_*
    /// regions with the player) and runs them: ControlCenter first, since its hub must listen
    /// before any client starts, then the window plugins.
    /// </summary>
    public class PluginManager
    {
        public static readonly string[] WindowPlugins = { "Plugin.PlayList", "Plugin.MRP2FGSensor", "Plugin.MRP2Maps", "Plugin.LocalPlayer" };

        private const int WM_USER = 0x0400;

        public dynamic ControlCenter { get; private set; }
        public List<PluginBase.Plugin> Plugins = new List<PluginBase.Plugin>();

        /// <summary>Creates the plugin's PluginEntry (an export dialog's entry shows it modally).</summary>
        public static object CreateEntry(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", name, name + ".dll");
            Assembly assembly = Assembly.LoadFrom(path);
            return Activator.CreateInstance(assembly.GetType(name + ".PluginEntry", true));
        }

        public void Start(List<IntPtr> screens)
        {
            ControlCenter = CreateEntry("Plugin.ControlCenter");
            ControlCenter.SetScreensHandle(screens);

            foreach (string name in WindowPlugins)
            {
                PluginBase.Plugin plugin = (PluginBase.Plugin)CreateEntry(name);
                plugin.Terminated += Plugin_Terminated;
                Plugins.Add(plugin);
                plugin.Execute();
                SendWindowMessage(plugin.WindowHandle, WM_USER + 1);    // load
                SendWindowMessage(plugin.WindowHandle, WM_USER + 2);    // shown
            }
        }

        /// <summary>Asks every plugin to unload (each closes its window and terminates), then closes
        /// ControlCenter's window (its entry has no unload), which stops the player and the hub.</summary>
        public void Unload()
        {
            foreach (PluginBase.Plugin plugin in Plugins.ToArray())
                plugin.Unload();
            foreach (Form form in new List<Form>(Application.OpenForms.Cast<Form>()))
                if (form.Tag == (object)ControlCenter)
                    form.Close();
        }

        private void Plugin_Terminated(object sender, EventArgs e)
        {
            Plugins.Remove((PluginBase.Plugin)sender);
        }

        /// <summary>Delivers a window message to the plugin's form through WinForms itself.</summary>
        private static void SendWindowMessage(IntPtr handle, int msg)
        {
            Control control = Control.FromHandle(handle);
            if (control == null)
                return;
            MethodInfo wndProc = control.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            wndProc.Invoke(control, new object[] { Message.Create(handle, msg, IntPtr.Zero, IntPtr.Zero) });
        }
    }
}
