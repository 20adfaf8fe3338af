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
            if (Nx500iConfigurationManager.ConfigFileExists())
                Application.Run(mainForm);
        }
    }
}
