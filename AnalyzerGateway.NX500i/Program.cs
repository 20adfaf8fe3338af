using System;
using System.Windows.Forms;
using AnalyzerGateway.NX500i.Configuration;

namespace AnalyzerGateway.NX500i
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm();
            // Отмена первоначальной настройки: файла конфигурации нет — окно не показываем.
            // A configuration that could not be loaded leaves the form disposed: it is not shown either.
            if (Nx500iConfigurationManager.ConfigFileExists() && !mainForm.IsDisposed)
                Application.Run(mainForm);
        }
    }
}
