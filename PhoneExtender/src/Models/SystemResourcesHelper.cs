/*
 * Gives the culture that resources should use and a fixed configuration name, both as static
 * properties.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Threading;
using System.Reflection;

namespace PhoneExtender.Models
{
    /// <summary> 
    /// Static helpers for the culture and configuration of the system. 
    /// </summary> 
    public class SystemResourcesHelper : ResourceManager
    {
        /// <summary> 
        /// Returns the current UI culture, or the assembly's neutral resources language if it has no name. <br /> 
        /// </summary> 
        public static CultureInfo SystemCulture
        {
            get
            {
                return GetUltimateFallbackCulture();
            }
        }

        public static string SystemConfiguration
        {
            get
            {
                // Always the same string, whatever the process or machine.
                return "x86";
            }
        }

        private static CultureInfo GetUltimateFallbackCulture()
        {
            var cultureInfo = Thread.CurrentThread.CurrentUICulture;
            
            // The invariant culture has an empty name, so in that case the assembly's declared
            // neutral language is used instead.
            if (String.IsNullOrEmpty(cultureInfo.Name))
                return GetNeutralResourcesLanguage(Assembly.GetExecutingAssembly());

            return cultureInfo;
        }
    }
}
