using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZenvaDor.Library
{
    /// <summary>
    /// The "VisibilityToBoolean" converter the service page's status button binds: only Visible
    /// gives true, so a green row (TooltipVisible Hidden) shows no tooltip.
    /// </summary>
    public class VisibilityToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is Visibility v && v == Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? Visibility.Visible : Visibility.Hidden;
    }
}
