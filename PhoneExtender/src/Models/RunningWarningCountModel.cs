/*
 * Stores how many times the running warning has been shown, as a string setting in the settings
 * model that is resolved from the container.
 */
using System;
using PhoneExtender.Interfaces;
using AppsCommon.IoC;
using AppsCommon.Logging;

namespace PhoneExtender.Models
{
    /// <summary>
    /// Handles counts for running warning display
    /// </summary>
    public class RunningWarningCountModel
    {
        private ISettingsModel settings;

        public RunningWarningCountModel()
        {
            // The settings model must be registered with the container before this model is
            // constructed.
            settings = IoC.Resolve<ISettingsModel>();
        }

        /// <summary>
        /// Saves a number
        /// </summary>
        /// <param name="count">Count</param>
        public void SaveSettings(int count)
        {
            Log.LogInformation("Saving warning count " + count);

            settings.SaveSettings(SettingKey.RunningWarningCount, count.ToString());
        }

        /// <summary>
        /// Retrieves the count
        /// </summary>
        /// <returns>Number of warnings shown</returns>
        public int LoadSettings()
        {
            var count = settings.GetSetting(SettingKey.RunningWarningCount, string.Empty);

            var number = 0;

            // A missing or non-numeric value leaves the count at 0; for example, "abc" fails
            // TryParse and loads as 0.
            if (string.IsNullOrEmpty(count) || !Int32.TryParse(count, out number))
            {
                Log.LogInformation("Loading warning count: null, will use default");
                
            }
            else
            {
                Log.LogInformation("Loading warning count: " + count);
            }

            // A stored negative value such as "-3" parses but is clamped to 0.
            if (number < 0) { number = 0; }

            return number;
        }
    }
}
