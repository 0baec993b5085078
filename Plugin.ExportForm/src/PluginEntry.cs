/*
 * Shows a modal form as soon as an instance is built, clears the form reference when it closes,
 * and writes received command and parameter pairs to it as "command:parameter" text.
 */
using System;
using System.Windows.Forms;

namespace Plugin.ExportForm
{
    public class PluginEntry:MarshalByRefObject
    {
        PluginForm mForm;
        public PluginEntry()
        {
            mForm = new PluginForm();
            mForm.FormClosed+=mForm_FormClosed;
            mForm.Tag = this;
            // Blocks until the form closes, so the constructor returns only afterwards.
            mForm.ShowDialog();
        }

        private void UnloadFunc(object sender, EventArgs e)
        {
            if (mForm != null)
            {
                mForm.Close();
            }
        }

        void mForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            mForm = null;
        }

        string ReceiveMessageHandle(string command, string parameter)
        {
            mForm.SetText(command + ":" + parameter);
            return "";
        }
    }
}
