using System;
using System.Windows.Forms;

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
            // A configuration that could not be loaded leaves the form disposed: it is not run.
            if (!mainForm.IsDisposed)
                Application.Run(mainForm);
        }
    }
}
