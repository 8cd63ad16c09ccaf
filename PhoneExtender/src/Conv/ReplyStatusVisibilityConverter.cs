/*
 * Decides whether a piece of reply UI shows for a message's sending status. The converter
 * parameter names one SendingStatus, and the result is Visible only when the bound status is that
 * one, otherwise Collapsed.
 */
namespace PhoneExtender.Conv
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;

    using PhoneExtender.Interfaces;

    /// <summary>
    ///  Converter that returns Visible if the passed in sendStatus matches a value based on the parameter
    /// </summary>
    [ValueConversion(typeof(SendingStatus), typeof(Visibility), ParameterType = typeof(string))]
    public class ReplyStatusVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be a string and the value a SendingStatus; a null parameter
            // matches no case and yields Collapsed.
            var parameterName = (string)parameter;
            var visibility = Visibility.Collapsed;
            var sendStatus = (SendingStatus)value;

            // Each entry pairs a parameter spelling with its status, and the spellings equal the
            // enum member names. A status with no entry here can never produce Visible.
            var visibilityCases = new[]
                       {
                           new  
                                { 
                                    Param = "NotSent",
                                    Status = SendingStatus.NotSent
                                },
                            new 
                                {
                                    Param = "Sending",
                                    Status = SendingStatus.Sending
                                },
                           new 
                                {
                                    Param = "FailedToSend",
                                    Status = SendingStatus.FailedToSend
                                },
                           new 
                                {
                                    Param = "FailedToSendNoService",
                                    Status = SendingStatus.FailedToSendNoService
                                },
                           new 
                                {
                                    Param = "FailedToSendRadioOff",
                                    Status = SendingStatus.FailedToSendRadioOff
                                },
                           new 
                                {
                                    Param = "FailedToSendTooLong",
                                    Status = SendingStatus.FailedToSendTooLong
                                },
                           new 
                                { 
                                    Param = "Sent",
                                    Status = SendingStatus.Sent
                                }
                       };

            // The names are distinct, so at most one entry can match. With parameter "Sending", a
            // Sending status gives Visible, while a Sent status finds nothing and stays Collapsed.
            var matchingCase = visibilityCases
                .SingleOrDefault(p => (p.Param == parameterName && p.Status == sendStatus));

            if (matchingCase != null)
            {
                visibility = Visibility.Visible;
            }

            return visibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way converter: a Visibility cannot be mapped back to a status.
            throw new NotSupportedException();
        }
    }
}
