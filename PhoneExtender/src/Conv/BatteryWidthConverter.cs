/*
 * Turns a battery percentage bound in XAML into a bar width. It scales the maximum width passed as
 * the converter parameter and caps the result at that maximum; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PhoneExtender.Conv
{
    public class BatteryWidthConverter : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return 0;
            }

            var maxWidthString = parameter as string;
            var maxWidth = Convert.ToInt32(maxWidthString);
            var batteryPercent = (int) value;
            // The decimal cast keeps the fraction: 75 percent of a 40 maximum gives 30, whereas
            // integer division 75/100 would give 0.
            var batteryWidth = (int) ((decimal)batteryPercent/100*maxWidth);

            if (batteryWidth > maxWidth)
            {
                batteryWidth = maxWidth;
            }
 
            return (double)batteryWidth;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
