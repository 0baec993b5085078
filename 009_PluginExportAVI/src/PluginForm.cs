using System;
using System.Windows.Forms;

namespace Plugin.ExportAVI
{
    /// <summary>
    /// The AVI export dialog the entry opens; its title shows the messages it is given.
    /// </summary>
    public class PluginForm : Form
    {
        public PluginForm()
        {
            Text = "Export AVI";
        }

        public delegate void UpdateUIHandler(String text);

        /// <summary>
        /// Sets the title; callable from any thread.
        /// </summary>
        public void SetText(String text)
        {
            if (this.InvokeRequired)
            {
                UpdateUIHandler d = new UpdateUIHandler(SetText);
                Invoke(d, new object[] { text });
            }
            else
            {
                this.Text = text;
            }
        }
    }
}
