/*
 * Reads and writes the adapter configuration as indented JSON in adapter_config.json, in the
 * application's base directory. Loading deserializes the file and then runs two migrations in
 * order. The first fills AdapterHost and AdapterPort from BaseUrl when either is missing. The
 * second clears a NotificationServerBaseUrl that only repeats that host and port. Saving
 * pretty-prints the serializer's compact output before writing it, and both load and save wrap
 * file or serializer failures in a plain Exception whose message includes the cause.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AnalyzerGateway.MindrayBC2800Vet.Configuration
{
    public static class MindrayBC2800VetConfigurationManager
    {
        private static readonly string ConfigFileName = "adapter_config.json";
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        public static string GetConfigFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);
        }

        public static bool ConfigFileExists()
        {
            return File.Exists(GetConfigFilePath());
        }

        /// <summary>
        /// A missing file gives null rather than an exception, so callers see "no configuration"
        /// apart from a corrupt file, which throws.
        /// </summary>
        public static MindrayBC2800VetAdapterConfiguration LoadConfiguration()
        {
            string path = GetConfigFilePath();

            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                var config = Serializer.Deserialize<MindrayBC2800VetAdapterConfiguration>(json);
                // The BaseUrl migration has to run before MigrateNotificationBaseUrl, because that
                // check reads the AdapterHost and AdapterPort this step may have just filled.
                if (config != null && !string.IsNullOrEmpty(config.BaseUrl) &&
                    (string.IsNullOrEmpty(config.AdapterHost) || config.AdapterPort <= 0))
                {
                    MigrateFromBaseUrl(config);
                }
                if (config != null) MigrateNotificationBaseUrl(config);
                return config;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load configuration: {ex.Message}", ex);
            }
        }

        public static void SaveConfiguration(MindrayBC2800VetAdapterConfiguration config)
        {
            // This check sits outside the try, so a null config surfaces as ArgumentNullException
            // and is not wrapped like serialization and file errors.
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            try
            {
                string json = FormatJson(Serializer.Serialize(config));
                File.WriteAllText(GetConfigFilePath(), json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to save configuration: {ex.Message}", ex);
            }
        }

        public static void DeleteConfiguration()
        {
            string path = GetConfigFilePath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Overwrites both fields whenever it runs. For example, a BaseUrl with host H and port
        /// 2575 yields AdapterHost H and AdapterPort 2575. A URL without a port takes the scheme
        /// default, such as 80 for http, and a scheme with no default (Uri.Port is -1) falls back
        /// to 1080. An unparsable BaseUrl leaves both fields unchanged.
        /// </summary>
        private static void MigrateFromBaseUrl(MindrayBC2800VetAdapterConfiguration config)
        {
            try
            {
                var uri = new Uri(config.BaseUrl);
                config.AdapterHost = uri.Host;
                config.AdapterPort = uri.Port > 0 ? uri.Port : 1080;
            }
            catch
            {
            }
        }

        private static void MigrateNotificationBaseUrl(MindrayBC2800VetAdapterConfiguration config)
        {
            if (string.IsNullOrWhiteSpace(config.NotificationServerBaseUrl) || config.AdapterPort <= 0)
                return;

            string trimmed = config.NotificationServerBaseUrl.Trim().TrimEnd('/');
            string expected = $"http://{config.AdapterHost?.Trim()}:{config.AdapterPort}";
            if (string.Equals(trimmed, expected, StringComparison.OrdinalIgnoreCase))
                config.NotificationServerBaseUrl = null;
        }

        /// <summary>
        /// Re-indents compact JSON at two spaces per level and drops whitespace outside strings. It
        /// tracks whether it is inside a string, so braces, commas and colons in string values are
        /// copied unchanged. For example, {"a":1} becomes three lines: {, then "a": 1 indented two
        /// spaces, then }. An empty {} becomes { and } with an indented blank line between them.
        /// </summary>
        private static string FormatJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return json;

            var output = new StringBuilder(json.Length + 64);
            int indent = 0;
            bool inString = false;
            bool escape = false;

            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];

                // The character after a backslash is copied as is, so an escaped quote does not
                // end the string.
                if (escape)
                {
                    output.Append(ch);
                    escape = false;
                    continue;
                }

                if (inString)
                {
                    if (ch == '\\')
                        escape = true;
                    else if (ch == '"')
                        inString = false;

                    output.Append(ch);
                    continue;
                }

                switch (ch)
                {
                    case '"':
                        inString = true;
                        output.Append(ch);
                        break;
                    case '{':
                    case '[':
                        output.Append(ch);
                        output.AppendLine();
                        indent++;
                        output.Append(new string(' ', indent * 2));
                        break;
                    case '}':
                    case ']':
                        // A closing bracket goes on its own line one level further out than the
                        // content before it.
                        output.AppendLine();
                        indent--;
                        output.Append(new string(' ', indent * 2));
                        output.Append(ch);
                        break;
                    case ',':
                        output.Append(ch);
                        output.AppendLine();
                        output.Append(new string(' ', indent * 2));
                        break;
                    case ':':
                        // A space follows each key colon, and the whitespace the serializer may
                        // emit is removed in the default branch.
                        output.Append(": ");
                        break;
                    default:
                        if (!char.IsWhiteSpace(ch))
                            output.Append(ch);
                        break;
                }
            }

            return output.ToString();
        }
    }
}
