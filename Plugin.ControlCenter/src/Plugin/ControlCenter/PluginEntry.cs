/*
 * Hosts the control-center form for the plugin. Constructing an entry shows the form and tags it
 * with this entry. When the form closes, the reference is cleared, so UnloadFunc only closes a
 * live form. Deriving from MarshalByRefObject lets a host call the entry across an
 * application-domain boundary.
 */
using System;
using System.Collections.Generic;
using Plugin.SDK.HS_FileSystem;
using System.Windows.Forms;

namespace Plugin.ControlCenter
{
    public class PluginEntry : MarshalByRefObject
    {
        private PluginForm mForm;
        public PluginEntry()
        {
            this.mForm = new PluginForm();
            this.mForm.FormClosed += new FormClosedEventHandler(mForm_FormClosed);
            this.mForm.Tag = this;
            this.mForm.Show();
        }

        public void SetScreensHandle(List<IntPtr> screens)
        {
            mForm.SetScreensHandle(screens);
        }

        private void UnloadFunc(object sender, EventArgs e)
        {
            if (mForm != null)
            {
                mForm.Close();
            }
        }

        private void mForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            mForm = null;
        }

        private string ReceiveMessageHandle(string command, string parameter)
        {
            // Passes the pair to the form as "command:parameter" and always answers with an empty
            // string.
            mForm.SetText(command + ":" + parameter);
            return "";
        }
    }
}
