using System;
using System.Windows.Forms;
using AnalyzerGateway.C10.Configuration;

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
            var mainForm = new MainForm();
            // First-run settings cancelled: no config file, so the main form is not run. A configuration
            // that could not be loaded leaves the form disposed: it is not run either.
            if (C10ConfigurationManager.ConfigFileExists() && !mainForm.IsDisposed)
                Application.Run(mainForm);
        }
    }
}
