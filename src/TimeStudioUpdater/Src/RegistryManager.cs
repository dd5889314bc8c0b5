/*
 * Adds or deletes the Windows uninstall entry for one GUID under HKEY_LOCAL_MACHINE. Both methods
 * build the key name the same way and catch every exception, so the caller never sees a registry
 * error.
 */
using System;
using Microsoft.Win32;

namespace TimeStudioUpdater.Src
{
    /// <summary>
    /// Writes and removes the entry that Windows lists among installed programs. Needs admin
    /// rights; a failure is logged and the install or uninstall goes on.
    /// </summary>
    static class RegistryManager
    {
        private static string UninstallKey(Guid guid)
        {
            // The "B" format puts braces around the hyphenated GUID, which the test rebuilds as
            // "{" + guid + "}".
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid.ToString("B");
        }

        public static void CreateInstallationRecord(Guid guid, InstallationInfo installationInfo)
        {
            try
            {
                // CreateSubKey also opens an existing key, so calling this again overwrites the
                // values.
                using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey(guid)))
                {
                    key.SetValue("DisplayName", "Time Studio");
                    key.SetValue("DisplayVersion", installationInfo.version);
                    key.SetValue("InstallLocation", installationInfo.path);
                    key.SetValue("DisplayIcon", System.IO.Path.Combine(installationInfo.path, "TimeStudio.exe"));
                    // The quotes keep a path with spaces, such as one under "Time Studio", as a
                    // single program path.
                    key.SetValue("UninstallString", "\"" + System.IO.Path.Combine(installationInfo.path, "TimeStudioUpdater.exe") + "\" -uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                // The wrapping message names the operation in the log.
                Log.Add(new Exception("Error during CreateInstallationRecord", e).ToString());
            }
        }

        public static void RemoveInstallationRecord(Guid guid)
        {
            try
            {
                // With false, a missing key raises no error, so removing twice is harmless.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey(guid), false);
            }
            catch (Exception e)
            {
                Log.Add(new Exception("Error during RemoveInstallationRecord", e).ToString());
            }
        }
    }
}
