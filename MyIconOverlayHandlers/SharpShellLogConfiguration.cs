using System;
using Microsoft.Win32;

namespace MyIconOverlayHandlers
{
    /// <summary>
    /// Класс конфигурации доступа к лог-файла регистрации ошибок расширения Sharpshell в Windows Explorer.
    /// </summary>
    public class SharpShellLogConfiguration
    {
        private SharpShellLogConfiguration(int loggingMode, string logPath)
        {
            LoggingMode = loggingMode;
            LogPath = logPath;
        }

        /// <summary>
        /// Дополнительная отладочная информация в лог-файле. 0 - выключена, обычный режим работы.
        /// </summary>
        public int LoggingMode { get; }

        /// <summary>
        /// Имя лог-файла (путь к файлу).
        /// </summary>
        public string LogPath { get; }

        /// <summary>
        /// Получить объект конфигурации логирования из реестра Windows.
        /// </summary>
        /// <returns>SharpShellLogConfiguration</returns>
        public static SharpShellLogConfiguration GetSharpShellLogConfiguration()
        {
            // A missing key yields null rather than a default object, so every caller must check
            // for null.
            using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("Software\\SharpShell");
            if (registryKey == null)
            {
                return null;
            }

            // A missing value converts to 0, the normal mode, while a non-numeric value throws.
            int loggingMode = Convert.ToInt32(registryKey.GetValue("LoggingMode"));
            // A missing value becomes an empty string, not null.
            string logPath = Convert.ToString(registryKey.GetValue("LogPath"));

            return new SharpShellLogConfiguration(loggingMode, logPath);
        }
    }
}
