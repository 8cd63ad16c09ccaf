/*
 * Builds a WPF BitmapImage from raw image bytes for binding. It returns null when the value is
 * null, is not a byte array or cannot be decoded, and logs decoding failures instead of throwing
 * them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

using AppsCommon.Logging;

namespace PhoneExtender.Conv
{
    public class ByteImageConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                var imageData = value as byte[];
                if (imageData != null)
                {
                    using (var stream = new MemoryStream(imageData))
                    {
                        try
                        {
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            // OnLoad makes EndInit read the whole stream, so the image stays
                            // usable after the using block disposes the MemoryStream on return.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = stream;
                            bmp.EndInit();
                            return bmp;
                        }
                        catch (Exception e)
                        {
                            // Invalid image data surfaces here, so the binding gets null instead
                            // of an exception.
                            Log.LogError(e, "Exception converting from byte array to Bitmap Image");
                            return null;
                        }
                    }
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
