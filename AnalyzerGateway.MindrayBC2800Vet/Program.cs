using System;
using System.Windows.Forms;
using AnalyzerGateway.MindrayBC2800Vet.Configuration;

namespace AnalyzerGateway.MindrayBC2800Vet
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, so it stays ahead of building MainForm.
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm();
            // First-run settings left: no config file, so the main form is not run. A configuration
            // that could not be loaded leaves the form disposed: it is not run either.
            if (MindrayBC2800VetConfigurationManager.ConfigFileExists() && !mainForm.IsDisposed)
                Application.Run(mainForm);
        }
    }
}
