/*
 * WPF value converter that negates a bound bool for one-way bindings. Input that is not a bool,
 * including null, converts to true, and converting back always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace FlexNetWatcher
{
    public class GTReverseBoolConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is bool))
                return true;
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
