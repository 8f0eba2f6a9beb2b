/*
 * WPF value converter that turns a TaskStatus into a brush for one-way bindings: Normal gives
 * black, Warming dark orange and Error red. Any other status, a null value or a value of another
 * type falls back to black. ConvertBack throws, so two-way bindings cannot use it.
 */
using NORSAVEX.ViewModel;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace NORSAVEX.Utility
{
    public class StatusConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var brush = Brushes.Black;
            if (value is TaskStatus status)
            {
                switch (status)
                {
                    case TaskStatus.Normal:
                        brush = Brushes.Black;
                        break;
                    case TaskStatus.Warming:
                        brush = Brushes.DarkOrange;
                        break;
                    case TaskStatus.Error:
                        brush = Brushes.Red;
                        break;
                    default:
                        break;
                }
            }

            return brush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
