using System;
using System.Windows.Forms;

namespace MRPlayer2
{
    static class Program
    {
        /// <summary>
        /// The start of MRPlayer2: the main window with the video wall, which loads the plugins.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MRPlayerForm());
        }
    }
}
