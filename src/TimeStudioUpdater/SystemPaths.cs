using System;
using System.IO;
using System.Management;
using System.Security.Principal;

namespace TimeStudioUpdater {
    class SystemPaths {
        public static string TimeStudio;
        public static string TimeStudioApplication;
        public static string StartMenu;
        public static string Startup;
        public static string InstallationLogs;

        // these 2 values are not directly correlated, just for us to check that the SystemPath class is initialized and correct
        static bool? NeededCorrection;
        static string CurrentUser;
        static string AdminUser;

        /// <summary>
        /// Must be called before SystemPaths class is used;
        /// </summary>
        public static void Initialize() {
            // Read before anything else. When elevated, this is the elevated account's profile
            // path.
            string originalLocalAppdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            //original user is "Admin"
            //username is the one system thinks is the current user
            AdminUser = Environment.UserName;
            string user = ParentProcess.GetOriginalUser();
            CurrentUser = user;
            NeededCorrection = false;

            // The comparison is ordinal and case-sensitive, so names differing only in case still
            // trigger the check.
            if (user != null && AdminUser != user) {
                // this installation is an updater, running on admin account
                // during WINDOWS INSTALLATION process, certain system paths might not exist for the other user

                string[] oldDirectories = originalLocalAppdata.Replace("/", "\\").Split('\\');
                // Segment 2 is the profile folder, e.g. C:\Users\Admin\AppData\Local splits into
                // [C:, Users, Admin, AppData, Local]. Swapping it gives
                // C:\Users\Other\AppData\Local.
                oldDirectories[2] = user;
                string tsPath = string.Join("\\", oldDirectories);
                // Only the ...\AppData folder must exist for the other user. Otherwise every path
                // stays on the elevated account.
                string actualLocalData = Directory.GetParent(tsPath).FullName;


                if (Directory.Exists(actualLocalData)) {
                    NeededCorrection = true;
                }
            }



            // These run after NeededCorrection is set, so CorrectPath does not throw here.
            StartMenu = CorrectPath(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            Startup = CorrectPath(Environment.GetFolderPath(Environment.SpecialFolder.Startup));

            //"C:\Users\Admin\AppData\Local"
            TimeStudio = CorrectPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Time Studio"));
            TimeStudioApplication = CorrectPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Time Studio", "Application"));
            InstallationLogs = CorrectPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Time Studio", "logging", "updater"));
        }

        /// <summary>
        /// Replaces the username in filename to the appropriate one
        /// </summary>
        public static string CorrectPath(string input) {
            // Null means Initialize has not run yet.
            if (!NeededCorrection.HasValue)
                throw new Exception("SystemPaths not initialized");

            if (NeededCorrection == false)
                return input;

            // Input needs at least three segments, or the index throws. Segment 2 is replaced
            // whatever the path points to.
            string[] dirs = input.Replace("/", "\\").Split('\\');
            dirs[2] = CurrentUser;
            return string.Join("\\", dirs);
        }
    }
}
