/*
 * Wraps a PluginForm as a plugin: messages are shown on the form as command:parameter, Execute
 * shows it with an embedded icon, and unloading closes it, which terminates the plugin.
 */
using System;
using PluginBase;
using VMGRBase;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;

namespace Plugin.LocalPlayer
{
    public class PluginEntry : PluginBase.Plugin
    {
        public PluginEntry()
        {
            mForm = new PluginForm();
            mForm.FormClosed += mForm_FormClosed;

            mForm.Tag = this;
            
            // Reading Handle forces the window handle to be created before the form is shown.
            WindowHandle = mForm.Handle;

            OnReceiveMessageEvnet += ReceiveMessageHandle;
            OnUnload += UnloadFunc;
        }

        private PluginForm mForm;

        private void UnloadFunc(object sender, EventArgs e)
        {
            if (mForm != null)
            {
                mForm.Close();
            }
        }

        private void mForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Terminate();

            // UnloadFunc checks this null, so unloading after the form has closed does nothing.
            mForm = null;
        }

        private string ReceiveMessageHandle(string command, string parameter)
        {
            mForm.SetText(command + ":" + parameter);
            return "";
        }

        public override void Execute()
        {
            base.Execute();
            mForm.Show();

            // The resource name is built from PluginName, so it must match the embedded file's
            // manifest name.
            Bitmap icon = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(PluginName + ".Plugin.png"));
            mForm.Icon = Icon.FromHandle(icon.GetHicon());
        }
    }
}
