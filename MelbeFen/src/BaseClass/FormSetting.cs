using System;
using System.Windows.Forms;

namespace MelbeFen.BaseClass
{
    /// <summary>
    /// 窗体设定
    /// </summary>
    public static class FormSetting
    {
        /// <summary>
        /// 将所有子控件的文字翻译 (TT.T), 递归; the table is the one of the form's plugin
        /// </summary>
        public static void ADD_TT_Recursive(Control f)
        {
            ADD_TT_Recursive(f, f.GetType().Assembly.GetName().Name);
        }

        static void ADD_TT_Recursive(Control f, string name)
        {
            foreach (Control c in f.Controls)
            {
                c.Text = TT.T(c.Text, name);
                ADD_TT_Recursive(c, name);
            }
        }
    }

    public static class ControlExtension
    {
        /// <summary>
        /// 在控件的线程上执行
        /// </summary>
        public static void InvokeIfRequired(this Control c, Action a)
        {
            if (c.InvokeRequired)
                c.Invoke(a);
            else
                a();
        }
    }
}
