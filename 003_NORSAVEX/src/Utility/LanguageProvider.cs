/*
 * Looks up localized strings in the WPF application resources through one shared instance, and
 * returns the key itself whenever the lookup fails.
 */
using System;
using System.Windows;

namespace NORSAVEX.Utility
{
    public class LanguageProvider
    {
        private readonly Type _excludedType = typeof(LanguageProvider);

        public static LanguageProvider Current { get; } = new LanguageProvider();

        private LanguageProvider() { }

        /// <summary>
        /// A missing key, a non-string resource or no current Application all throw; each case is
        /// logged and the key is returned.
        /// </summary>
        public string this[string key]
        {
            get
            {
                try
                {
                    // 根据 Key 查找资源 
                    return ((string)Application.Current.FindResource(key)) ?? key;
                }
                catch (Exception ex)
                {
                    LoggerHost.Current.Logger.Error($"fail to find a resource. Key: {key}.", ex);
                    return key;
                }
            }
        }
    }

}
