/*
 * Runs a Windows Forms window as a plugin. The constructor creates the form, passes its handle to
 * the base class and hooks the message and unload events. Execute shows the form and sets its
 * icon. Messages appear on the form as "command:parameter". Unloading closes the form, and its
 * close handler calls Terminate.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

using PluginBase;

namespace Plugin.MRP2Maps
{
    public class PluginEntry : PluginBase.Plugin
    {
        private PluginForm mForm = null;

        public PluginEntry()
            : base()
        {
            this.mForm = new PluginForm();
            this.mForm.FormClosed += new FormClosedEventHandler(mForm_FormClosed);
            this.mForm.Tag = this;

            // Reading Handle creates the window handle before the form is first shown.
            this.WindowHandle = mForm.Handle;
            this.OnReceiveMessageEvnet += new MessageHandler(this.ReceiveMessageHandle);
            this.OnUnload += new UnloadHandler(this.UnloadFunc);
        }

        private void UnloadFunc(object sender, EventArgs e)
        {
            if (this.mForm != null)
            {
                this.mForm.Close();
            }
        }

        private void mForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Terminate();
            // Clearing the field makes a later unload skip Close.
            mForm = null;
        }

        private string ReceiveMessageHandle(string command, string parameter)
        {
            this.mForm.SetText(command + ":" + parameter);
            return "";
        }

        public override void Execute()
        {
            base.Execute();

            this.mForm.Show();

            // The resource name comes from PluginName, so a PluginName of "X" loads
            // "X.Plugin.png".
            System.Drawing.Bitmap _icon = new System.Drawing.Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(this.PluginName + ".Plugin.png"));
            this.mForm.Icon = System.Drawing.Icon.FromHandle(_icon.GetHicon());
        }

    }
}
