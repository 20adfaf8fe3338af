using System;
using System.Windows.Forms;

namespace AnalyzerGateway.C10
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and the tray icon require a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
