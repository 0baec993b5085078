using System;
using System.Windows.Forms;

namespace Plugin.LocalPlayer
{
    /// <summary>
    /// The local-player window the entry shows; its title shows the host's messages.
    /// </summary>
    public class PluginForm : Form
    {
        public PluginForm()
        {
            Text = "Local Player";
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
