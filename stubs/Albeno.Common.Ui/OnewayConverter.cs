// Replacement for the maker's UI library (Albeno.Common.Ui): a value converter that converts one way only.
using System;
using System.Globalization;
using System.Windows.Data;

namespace Albeno.Common.Ui
{
    public abstract class OnewayConverter : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
