using Resto.Front.Api.SBPPlugin.Properties;

namespace Resto.Front.Api.SBPPlugin.Helpers
{
    /// <summary>
    /// Класс для получения секретных настроек плагина
    /// </summary>
    public static class SettingsSecretWrapper
    {
        /// <summary>
        /// Значение пина по умолчанию
        /// </summary>
        internal const string DefaultPin = "<DEFAULT_PIN>";

        /// <summary>
        /// Пин
        /// </summary>
        public static string Pin => WithDefault(Settings.Default.default_pin, DefaultPin);

        private static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
