/*
 * Keeps the C10 settings in one JSON file in the application's base directory and maps it to and
 * from C10Configuration with JavaScriptSerializer. Every method builds the path through
 * GetConfigFilePath. Load and save wrap any I/O or serialization failure in an exception, keeping
 * the original as InnerException.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AnalyzerGateway.C10.Configuration
{
    /// <summary>
    /// Менеджер для управления конфигурацией C10
    /// Отвечает за сохранение и загрузку конфигурации из файла
    /// </summary>
    public static class C10ConfigurationManager
    {
        private static readonly string ConfigFileName = "c10_config.json";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Получить путь к файлу конфигурации
        /// </summary>
        public static string GetConfigFilePath()
        {
            // BaseDirectory is the folder the application domain loads from, not the working
            // directory, so the file location does not depend on how the program was started.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        /// <summary>
        /// Проверить, существует ли файл конфигурации
        /// </summary>
        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        /// <summary>
        /// Загрузить конфигурацию из файла
        /// </summary>
        public static C10Configuration LoadConfiguration()
        {
            string configPath = GetConfigFilePath();

            if (!File.Exists(configPath))
            {
                // A missing file gives null rather than an exception. Callers must therefore tell
                // an absent configuration (null) apart from an unreadable one (exception).
                return null;
            }

            try
            {
                string json = File.ReadAllText(configPath, Encoding.UTF8);
                // Properties absent from the JSON keep the values C10Configuration sets when
                // constructed.
                return Serializer.Deserialize<C10Configuration>(json);
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка загрузки конфигурации: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Сохранить конфигурацию в файл
        /// </summary>
        public static void SaveConfiguration(C10Configuration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                // The whole file is replaced with the serialized public properties of config.
                string json = Serializer.Serialize(config);
                string configPath = GetConfigFilePath();
                File.WriteAllText(configPath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка сохранения конфигурации: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Удалить файл конфигурации
        /// </summary>
        public static void DeleteConfiguration()
        {
            string configPath = GetConfigFilePath();
            // Deleting when no file exists is a no-op, so this can be called repeatedly.
            if (File.Exists(configPath))
            {
                File.Delete(configPath);
            }
        }
    }
}
