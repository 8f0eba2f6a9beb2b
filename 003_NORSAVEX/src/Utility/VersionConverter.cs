/*
 * Shows an FWVersion or Version as its ToString text in one-way bindings. Any other value,
 * including null, gets the localized NotApplicable text, or the key itself if that resource is
 * missing; ConvertBack throws.
 */
using NORSAVEX.Model;
using System;
using System.Globalization;
using System.Windows.Data;

namespace NORSAVEX.Utility
{
    public class VersionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is FWVersion fwVersion)
            {

                return fwVersion?.ToString() ?? LanguageProvider.Current["NotApplicable"];
            }
            else if (value is Version version)
            {
                return version?.ToString() ?? LanguageProvider.Current["NotApplicable"];
            }

            return LanguageProvider.Current["NotApplicable"];
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
