/*
 * Formats a DateTime for display in the current UI culture, with less detail the further it lies
 * from now. An earlier year gets short date and time, the past six days get the weekday and time,
 * and an earlier month gets short date and time. An earlier day this month gets month, day and
 * time, and anything else gets the time alone.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PhoneExtender.Conv
{
    public class DateTimeFormatConverter : IValueConverter
    {
        #region IValueConverter Members

        object IValueConverter.Convert(
            object value, 
            Type targetType, 
            object parameter, 
            CultureInfo culture)
        {
            // The culture supplied by the binding is ignored in favour of the current UI culture.
            culture = CultureInfo.CurrentUICulture;
            var nowDateTime = DateTime.Now;

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var dateValue = value as DateTime?;
            if (dateValue == null)
            {
                throw new ArgumentException("Invalid value passed to DateTimeFormatConverter");
            }

            var dt = dateValue.Value;

            if (dt.Year < nowDateTime.Year)
            {
                return dt.ToString("g", culture);
            }
            
            // True only for 1 to 6 days back within the same year: if now is day 100 and the value
            // is day 95, the difference is 5, so the result is the weekday name and time.
            var isDayOfYearAWeekOld = nowDateTime.DayOfYear - dt.DayOfYear < 7 && nowDateTime.DayOfYear - dt.DayOfYear > 0;
            if (isDayOfYearAWeekOld)
            {
                return dt.ToString("dddd", culture) + " " + dt.ToString("t", culture);
            }
            
            if (dt.Month < nowDateTime.Month)
            {
                return dt.ToString("g", culture);
            }

            if (dt.DayOfYear < nowDateTime.DayOfYear)
            {
                return dt.ToString("m", culture) + " " + dt.ToString("t", culture);
            }

            return dt.ToString("t", culture);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
