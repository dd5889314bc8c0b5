/*
 * Removes and creates Time Studio shortcuts in the Startup and Start Menu folders taken from
 * SystemPaths. Removal deletes any entry whose lower-cased name contains "time studio" or
 * "timestudio", and logs errors instead of throwing them. Creation builds .lnk files through the
 * Windows Script Host COM shell and lets errors reach the caller. The created name "Time
 * Studio.lnk" matches the removal filter, so a later removal deletes it again.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace TimeStudioUpdater.Src
{
    class StartMenuManager
    {
        public static void RemoveStartupLinks()
        {
            // Any exception, such as a missing folder or a locked file, stops the loop at that
            // point, so later matching entries stay in place and the error is only logged.
            try
            {
                foreach (var file in Directory.GetFiles(SystemPaths.Startup))
                {
                    // Example: "TimeStudio Logger.lnk" lower-cases to "timestudio logger.lnk" and
                    // matches, while "Time_Studio.lnk" matches neither pattern and is kept.
                    if (Path.GetFileName(file).ToLower().Contains("time studio") || Path.GetFileName(file).ToLower().Contains("timestudio"))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Add(new Exception("Error during RemoveStartupLinks", e).ToString());
            }
        }
        
        public static void RemoveStartMenuLinks()
        {
            try
            {
                foreach (var file in Directory.GetFiles(SystemPaths.StartMenu))
                {
                    if (Path.GetFileName(file).ToLower().Contains("time studio") || Path.GetFileName(file).ToLower().Contains("timestudio"))
                    {
                        File.Delete(file);
                    }
                }

                // Matching subfolders, such as a program group, are deleted recursively with all
                // their contents.
                foreach (var file in Directory.GetDirectories(SystemPaths.StartMenu))
                {
                    if (Path.GetFileName(file).ToLower().Contains("time studio") || Path.GetFileName(file).ToLower().Contains("timestudio"))
                    {
                        Directory.Delete(file, true);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Add(new Exception("Error during RemoveStartMenuLinks", e).ToString());
            }
        }

        public static void CreateStartupLink(InstallationInfo InstallationInfo)
        {
            string link = Path.Combine(SystemPaths.Startup, "Time Studio.lnk");

            Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")); //Windows Script Host Shell Object
            // If the shell object cannot be created, the exception is thrown before any try block,
            // so there is nothing to release.
            dynamic shell = Activator.CreateInstance(t);
            try
            {
                var lnk = shell.CreateShortcut(link);
                try
                {
                    lnk.TargetPath = Path.Combine(InstallationInfo.path, "TimeStudio.exe");
                    // The -tray argument is passed to TimeStudio.exe each time Windows runs this
                    // Startup shortcut at logon.
                    lnk.Arguments = "-tray";
                    lnk.Description = "Start Time Studio Logger in tray.";
                    // Nothing is written to disk until Save; setting properties only changes the
                    // COM object.
                    lnk.Save();
                }
                finally
                {
                    // The finally blocks release the COM objects even when a property setter or
                    // Save throws, freeing the shortcut before the shell that created it.
                    Marshal.FinalReleaseComObject(lnk);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        public static void CreateStartMenuLink(InstallationInfo InstallationInfo)
        {
            string link = Path.Combine(SystemPaths.StartMenu, "Time Studio.lnk");

            Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")); //Windows Script Host Shell Object
            dynamic shell = Activator.CreateInstance(t);
            try
            {
                var lnk = shell.CreateShortcut(link);
                try
                {
                    // Unlike the Startup link, this shortcut passes no arguments, so the program
                    // starts normally.
                    lnk.TargetPath = Path.Combine(InstallationInfo.path, "TimeStudio.exe");
                    lnk.Description = "Keep track of your time.";
                    lnk.Save();
                }
                finally
                {
                    Marshal.FinalReleaseComObject(lnk);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
