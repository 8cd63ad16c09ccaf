/*
 * Turns launching at Windows logon on or off through a value under the current user's Run registry
 * key, which holds a quoted command line for this program. Enabling writes the executable's path
 * plus a /s switch, and disabling deletes the value. The check reports enabled only when the
 * stored command contains the current executable path.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

using PhoneExtender.Interfaces;

namespace PhoneExtender.Models
{
    public class AutoStartManager : IAutoStartManager
    {
        private const string KeyValueName = "TelePortExtender";
        private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run\";

        public void UpdateAutoStart(bool enabled)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
            {
                // A missing Run key makes both enabling and disabling do nothing.
                if (key != null)
                {
                    var value = key.GetValue(KeyValueName);
                    if (enabled)
                    {
                        // Set the application path
                        key.SetValue(KeyValueName, String.Format(@"""{0}"" /s", GetFullApplicationPath()));
                    }
                    else
                    {
                        // Remove the application path, only if it currently exists
                        if (value != null)
                        {
                            key.DeleteValue(KeyValueName);
                        }
                    }
                }
            }
        }

        public bool IsAutoStartEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, false))
            {
                if (key != null)
                {
                    var value = key.GetValue(KeyValueName);
                    if (value != null)
                    {
                        var valueStr = value as string;
                        if (!string.IsNullOrEmpty(valueStr))
                        {
                            var fullPath = GetFullApplicationPath();
                            // Upper-casing both sides ignores case differences in the path, and
                            // Contains tolerates the surrounding quotes and switch. An entry
                            // pointing at another copy of the program counts as disabled.
                            if(valueStr.ToUpper().Contains(fullPath.ToUpper()))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        private string GetFullApplicationPath()
        {
            var entryName = Assembly.GetEntryAssembly().GetName().Name;
            // The directory comes from the executing assembly's first module and the file name
            // from the entry assembly, e.g. dir\Lib.dll with entry name App gives dir\App.exe.
            var exeFullPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + @"\";
            return Path.Combine(exeFullPath, entryName + ".exe");
        }
    }
}
