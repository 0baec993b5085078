/*
 * Constructing this object shows the plugin form modally and stays blocked until it closes;
 * closing clears the form reference, and incoming command and parameter text is shown on the form.
 */
using System;
using System.Windows.Forms;

namespace Plugin.ExportAVI
{
    public class PluginEntry : MarshalByRefObject
    {
        /// <summary>
        /// 窗体
        /// </summary>
        private PluginForm mForm;

        /// <summary>
        /// 构造方法
        /// </summary>
        public PluginEntry()
        {
            mForm = new PluginForm();
            // The handler is attached before ShowDialog, which blocks until the form closes, so
            // the reference is still cleared at close.
            mForm.FormClosed += mForm_FormClosed;
            mForm.Tag = this;
            mForm.ShowDialog();
        }

        /// <summary>
        /// 卸载 可追加内容
        /// </summary>
        private void UnloadFunc(object sender, EventArgs e)
        {
            // The reference is null once the form has closed.
            if (mForm != null)
            {
                mForm.Close();
            }
        }

        /// <summary>
        /// 窗体关闭事件
        /// </summary>
        private void mForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            mForm = null;
        }

        /// <summary>
        /// 消息调用函数
        /// </summary>
        private string ReceiveMessageHandle(string command, string parameter)
        {
            // Command "play" with parameter "1" displays "play:1".
            mForm.SetText(command + ":" + parameter);
            return "";
        }
    }
}
