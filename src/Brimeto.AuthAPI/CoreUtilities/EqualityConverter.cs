/*
 * Yields true to a WPF multi-binding when every bound value equals the first by object.Equals;
 * converting back throws.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Brimeto.CoreUtilities
{
    /// <summary> True when all bound values are equal </summary>
    public class EqualityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An empty array gives true without reading values[0].
            return values.All(value => Equals(value, values[0]));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("EqualityConverter is one-way");
        }
    }
}
