/*
 * Formats phone numbers for display by stripping separators and regrouping the digits with dots.
 * Purely alphabetic strings come back unchanged, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace PhoneExtender.Conv
{
    public class PhoneNumberFormatConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var phoneNumber = value as string;
            if (phoneNumber == null)
            {
                throw new ArgumentException("Invalid value passed to PhoneNumberFormatConverter");
            }

            var splitChars = new[] { '.', '-', ' ', '(', ')', '+' };
            // Removing the separators leaves only digits and letters, e.g. "(425) 555-0100"
            // becomes "4255550100", which the ten-character branch turns into "425.555.0100".
            var strippedNumber = string.Concat(phoneNumber.Split(splitChars));

            // An empty string fails this test and passes through the later branches unchanged.
            var isAlpha = Regex.IsMatch(strippedNumber, "^[A-Za-z]+$");
            if (isAlpha)
            {
                // do not format non numbered strings!
                return phoneNumber;
            }

            if (strippedNumber.Length <= "8675551212".Length)
            {
                // a ten-digit number is formatted from its digits alone; a shorter one keeps its separators
                return Regex.Replace(strippedNumber.Length == "8675551212".Length ? strippedNumber : phoneNumber, @"(\d{3})(\d{3})(\d{4})$", "$1.$2.$3");
            }

            if (strippedNumber.Length >= "8675551212".Length + 1)
            {
                return Regex.Replace(strippedNumber, @"(\d{1})(\d{3})(\d{3})(\d{4})$", "$1.$2.$3.$4");
            }

            return strippedNumber;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
