/*
 * Two one-way binding converters: one maps a flag or number to Visibility, the other uses the
 * parameter as a translation key and fills its {0} with the bound value.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace Papa
{
    // Visible for true and for a count above zero.
    public class BoolToVisibility : IValueConverter
    {
        /// <summary>
        /// Non-bools go through Convert.ToInt32: any nonzero number, negative too, shows; null
        /// gives 0 and collapses; a non-numeric string throws.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language) =>
            (value is bool b ? b : System.Convert.ToInt32(value) != 0) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotImplementedException();
    }

    // The translated parameter, formatted with the value.
    public class TranslateParameter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language) =>
            string.Format(Aapp.Translate((string)parameter), value);

        public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotImplementedException();
    }
}
