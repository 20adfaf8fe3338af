using System;
using System.Windows.Forms;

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
            Application.Run(new MainForm());
        }
    }
}
