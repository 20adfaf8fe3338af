using AnalyzerGateway.EasyRA.Constants;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.ClientNotifications.Configuration;
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AnalyzerGateway.EasyRA.Configuration
{
    /// <summary>
    /// Конфигурация адаптера EasyRA
    /// </summary>
    public class EasyRaConfiguration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        /// <summary>
        /// URL базового сервера для получения заявок
        /// </summary>
        public string ServerBaseUrl { get; set; } = "http://203.0.113.10:2233";

        /// <summary>
        /// Интервал опроса новых заявок (в секундах)
        /// </summary>
        public int PollingIntervalSeconds { get; set; } = EasyRaConstants.DEFAULT_POLLING_INTERVAL_SECONDS;

        /// <summary>
        /// Включить/выключить слежение за новыми заказами
        /// </summary>
        public bool NotificationsEnabled { get; set; } = true;

      /// <summary>
        /// Период времени слежения за новыми заказами (в секундах)
        /// </summary>
        public int NotificationsPollingIntervalSeconds { get; set; } = EasyRaConstants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;

     /// <summary>
        /// Таймаут простоя при отправке результата анализа (минуты). 8–30 мин, по умолчанию 10.
  /// </summary>
        public int ResultIdleTimeoutMinutes { get; set; } = EasyRaConstants.DEFAULT_RESULT_IDLE_TIMEOUT_MINUTES;

        /// <summary>
        /// Конструктор конфигурации EasyRA
        /// </summary>
    public EasyRaConfiguration()
     {
            // The constructor repeats the property initializers and sets inherited defaults; the
            // deserializer builds through this constructor, so any field missing from the JSON
            // keeps these values.
            BaudRate = 19200;
            DatabasePath = "data/easyra.db";
            AdapterHost = "203.0.113.10";
        AdapterPort = EasyRaConstants.DEFAULT_ADAPTER_PORT;
     
            ServerBaseUrl = "http://203.0.113.10:2233";
            PollingIntervalSeconds = EasyRaConstants.DEFAULT_POLLING_INTERVAL_SECONDS;
     LogRetentionDays = 90;
    
            // Инициализация новых свойств
            NotificationsEnabled = true;
            NotificationsPollingIntervalSeconds = EasyRaConstants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;
        ResultIdleTimeoutMinutes = EasyRaConstants.DEFAULT_RESULT_IDLE_TIMEOUT_MINUTES;
        }

        /// <summary>
     /// Таймаут простоя при отправке по API (8–30 мин, по умолчанию 10).
     /// </summary>
        public int GetResultIdleTimeoutMinutes()
        {
            // Out-of-range values fall back to 10 instead of being clamped; 7 gives 10, not 8. The
            // range 8 to 30 is inclusive.
            int v = ResultIdleTimeoutMinutes;
     if (v < EasyRaConstants.MIN_RESULT_IDLE_TIMEOUT_MINUTES || v > EasyRaConstants.MAX_RESULT_IDLE_TIMEOUT_MINUTES)
     return EasyRaConstants.DEFAULT_RESULT_IDLE_TIMEOUT_MINUTES;
            return v;
        }
    }

    /// <summary>
    /// Менеджер конфигурации для EasyRA
    /// </summary>
    public static class EasyRaConfigurationManager
    {
        private const string ConfigFileName = "easyra_config.json";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        /// <summary>
        /// Получает путь к файлу конфигурации
        /// </summary>
        public static string GetConfigFilePath()
        {
            // Located next to the executable, not the working directory, so the file is found
            // regardless of where the process starts.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        /// <summary>
        /// Проверяет, существует ли файл конфигурации
        /// </summary>
        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        /// <summary>
        /// Загружает конфигурацию из файла
        /// </summary>
  public static EasyRaConfiguration LoadConfiguration()
        {
          var configPath = GetConfigFilePath();
     if (!File.Exists(configPath))
        {
          // Both a missing file and an unreadable or malformed one return null; callers cannot
          // tell the two apart.
          return null;
            }

 try
            {
                var json = File.ReadAllText(configPath, Encoding.UTF8);
              return Serializer.Deserialize<EasyRaConfiguration>(json);
            }
            catch
            {
         return null;
            }
        }

      /// <summary>
    /// Сохраняет конфигурацию в файл
        /// </summary>
 public static void SaveConfiguration(EasyRaConfiguration config)
 {
            if (config == null)
   throw new ArgumentNullException(nameof(config));

     var configPath = GetConfigFilePath();
            var json = Serializer.Serialize(config);
        // Overwrites the whole file in place; a failure during the write can leave it partial,
        // which LoadConfiguration then reports as null.
        File.WriteAllText(configPath, json, Encoding.UTF8);
        }
    }
}
