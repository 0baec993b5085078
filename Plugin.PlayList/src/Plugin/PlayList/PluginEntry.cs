/*
 * Runs a Windows Forms window as a plugin. The constructor creates the form and gives its handle
 * to the base class. Incoming messages are shown on the form as "command:parameter". Execute shows
 * the form and sets its icon from an embedded resource. Unloading closes the form, and the close
 * handler then terminates the plugin.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using PluginBase;

namespace Plugin.PlayList
{
    public class PluginEntry : PluginBase.Plugin
    {
        private PluginForm mForm;

        //构造函数
        public PluginEntry()
        {
            mForm = new PluginForm();
            mForm.FormClosed += new FormClosedEventHandler(mForm_FormClosed);
            mForm.Tag = this;

            // Reading Handle makes the form create its window handle before it is ever shown.
            base.WindowHandle = mForm.Handle;

            base.OnReceiveMessageEvnet += new MessageHandler(ReceiveMessageHandle);
            base.OnUnload += new UnloadHandler(UnloadFunc);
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
            base.Terminate();
            // Clearing the field lets UnloadFunc skip a form that is already closed.
            mForm = null;
        }

        private string ReceiveMessageHandle(string command, string parameter)
        {
            this.mForm.SetText(command + ":" + parameter);
            // Every message gets an empty reply.
            return "";
        }

        public override void Execute()
        {
            base.Execute(); //基类执行
            mForm.Show();

            //设置图标
            Bitmap bitmap = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream(PluginName + ".Plugin.png"));
            mForm.Icon = Icon.FromHandle(bitmap.GetHicon());

        
        }



    }
}
