using System;
using System.Windows.Forms;
using AnalyzerGateway.EasyRA.Configuration;

namespace AnalyzerGateway.EasyRA
{
    /// <summary>
    /// Главный класс приложения
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles must be enabled before any control is created, so these two calls stay
            // ahead of constructing the main form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var mainForm = new MainForm();
            // First-run settings cancelled: no config file, so the main form is not run.
            if (EasyRaConfigurationManager.ConfigFileExists())
                Application.Run(mainForm);
        }
    }
}
