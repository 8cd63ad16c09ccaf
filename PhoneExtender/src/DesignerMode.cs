/*
 * Process-wide flag, true until some code sets it, readable and writable from anywhere.
 */
namespace PhoneExtender
{
    public static class DesignerMode
    {
        private static bool designMode = true;

        public static bool DesignMode
        {
            get { return designMode; }
            set { designMode = value; }
        }

    }
}
