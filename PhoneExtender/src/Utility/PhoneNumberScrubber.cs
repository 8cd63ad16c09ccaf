namespace PhoneExtender
{
    using System.Linq;

    /// <summary>
    /// Brings phone numbers into one form for comparing them
    /// </summary>
    public static class PhoneNumberScrubber
    {
        /// <summary>
        /// Keeps only the digits of a phone number; an address without digits is kept as it is (trimmed)
        /// </summary>
        /// <param name="phoneNumber">Phone number in any format</param>
        /// <returns>The digits of the number, empty for null</returns>
        public static string Scrub(string phoneNumber)
        {
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return string.Empty;
            }

            var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());
            return digits.Length > 0 ? digits : phoneNumber.Trim();
        }
    }
}
