/*
 * Checks whether the process runs as a Windows administrator and, if it does not, lets the user
 * relaunch elevated, continue without elevation, or quit. Relaunching and quitting both request
 * application shutdown before AskAdminRights returns; continuing simply returns.
 */
using System;
using System.Windows;
using System.Diagnostics;

namespace TimeStudioUpdater.Src
{
    class AdminRights
    {
        public static bool IsAdmin()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            // The check uses the running process's token, so under UAC an administrator's
            // non-elevated process reports false.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        public static void AskAdminRights(Window mainWindow, bool uninstall = false)
        {
            if (IsAdmin())
                return;

            // The uninstall flag only changes wording, e.g. "To uninstall correctly" versus "To
            // install correctly".
            MessageBoxResult answer = MessageBox.Show("To "+(uninstall?"un":"")+"install correctly, run this exe with admin priviledges.", "Restart with admin rights?", MessageBoxButton.YesNo, MessageBoxImage.Asterisk);

            if (answer == MessageBoxResult.Yes)
            {
                Process process = new Process();
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = "TimeStudioUpdater.exe";
                // UseShellExecute must be true for the runas verb to raise the UAC elevation
                // prompt; the current command-line arguments are forwarded to the new instance.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.Arguments = string.Join(" ", Environment.GetCommandLineArgs());
                process.StartInfo.Verb = "runas";
                process.Start();
                // Shutdown goes through the window's dispatcher so it runs on the UI thread even
                // if this method is called from another thread.
                mainWindow.Dispatcher.Invoke(new Action(() => {
                    App.Current.Shutdown();
                }));
            }
            else
            {
                string message = "If you continue without admin privileges, the program will not be registered in the registry. In that case if you choose to uninstall, you have to do this manually by deleting the installation directory in %appdata%.";
                if (uninstall) message = "If you continue without admin priviledges, the uninstaller will not be able to cleanup the registry. ";
                MessageBoxResult answer2 = MessageBox.Show(message, "Continue without admin priviledges?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

                if (answer2 == MessageBoxResult.Yes)
                {
                    return;
                }
                else
                {
                    // Declining to continue ends the application the same way as after a relaunch.
                    mainWindow.Dispatcher.Invoke(new Action(() => {
                        App.Current.Shutdown();
                    }));
                }
            }
        }
    }
}
