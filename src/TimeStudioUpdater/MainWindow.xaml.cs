using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using TimeStudioUpdater.Src;
using System.Windows;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.Runtime.ConstrainedExecution;
using TimeStudioUpdater.Properties;

namespace TimeStudioUpdater
{
    public partial class MainWindow
    {
        public static string InstallationPath;
        public bool DoCreateShortcutsAndStartup;
        public static Guid UninstallGuid;
        public bool ExitHandled = false;
        public Timer SendLogsTimer;
        public Timer ShutdownTimer;
        public static VisibilityMode VisibilityMode;
        public static ActionType Action;
        public static bool Experimental;

        public MainWindow()
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionTrapper;

            SystemPaths.Initialize();
            InstallationPath = SystemPaths.TimeStudioApplication;

            // parse command line arguments
            VisibilityMode = VisibilityMode.Normal;
            if (Environment.GetCommandLineArgs().Contains("-tray")) VisibilityMode = VisibilityMode.Tray;
            if (Environment.GetCommandLineArgs().Contains("-semisilent")) VisibilityMode = VisibilityMode.Semisilent;
            Action = Environment.GetCommandLineArgs().Contains("-uninstall") ? ActionType.Uninstall : ActionType.Install;
            Experimental = Environment.GetCommandLineArgs().Contains("-experimental") || Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location).ToLower().Contains("experimental");

            // init logging
            Log.Add($"Updater started with Visibility={VisibilityMode}, Action={Action}, Experimental={Experimental}");

            // hide window if in semisilent mode
            if (VisibilityMode == VisibilityMode.Tray || VisibilityMode == VisibilityMode.Semisilent)
            {
                Application.Current.Dispatcher.Invoke(new Action(() => { this.Hide(); }));
            }

            // set title
            if (Action == ActionType.Uninstall) Title = "Time Studio Uninstaller";
            else
            {
                if (VisibilityMode == VisibilityMode.Normal)
                    Title = "Time Studio Installer";
                else
                    Title = "Time Studio Updater";
            }

            InitializeComponent();

            // Vars
            UninstallGuid = Guid.Parse("e73cecd4-45af-4944-bea0-f00584250c74");

            // regularly send logs to server
            SendLogsTimer = new Timer((e) =>
            {
                Log.Add("SendLogsTimer elapsed");
                Log.SendToServer(false);

            }, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));

            // shutdown app in case it's still running
            ShutdownTimer = new Timer((e) =>
            {
                Shutdown(new Exception("Updater was still running after 100 minutes"));

            }, null, TimeSpan.FromMinutes(100), TimeSpan.FromMinutes(100));

            // start
            if (Action == ActionType.Uninstall)
            {
                Uninstall();
                return;
            }
            if (VisibilityMode == VisibilityMode.Normal)
            {
                progressBar.Visibility = Visibility.Hidden;
                progressField.Visibility = Visibility.Hidden;
                statusField.Visibility = Visibility.Hidden;
                consoleBox.Visibility = Visibility.Hidden;
                infoField.Visibility = Visibility.Hidden;

                var infoText = "";
                infoText += "This installer will download the latest version of Time Studio and install it on your system." + Environment.NewLine + Environment.NewLine;
                infoText += $"Install location: AppData" + Environment.NewLine;
                infoText += $"Approximate download size: 400MB" + Environment.NewLine + Environment.NewLine;
                infoText += "It's still in beta, so expect issues. And please provide us with feedback. 🙏" + Environment.NewLine;
                InstallInfo.Content = infoText;
                return;
            }

            // install/update
            InstallOrUpdate();
        }

        private void Uninstall()
        {
            Log.Add($"Uninstall start");

            // hide buttons
            InstallButton.Visibility = Visibility.Hidden;
            InstallInfo.Visibility = Visibility.Hidden;

            // update user interface
            progressField.Content = "";
            statusField.Content = $"Uninstalling ...";
            consoleBox.Text = "Start uninstalling";


            var thread = new Thread(() =>
            {
                // find installation file
                var installationConfigFile = Path.Combine(SystemPaths.TimeStudio, "installation.config");
                Log.Add($"Looking for installation file '{installationConfigFile}'");
                Output("Looking for installation ...");
                if (!File.Exists(installationConfigFile))
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        statusField.Content = $"Cannot uninstall because no installation found";
                    }));
                    Output($"Cannot uninstall because no installation found");
                    Thread.Sleep(2000);
                    Dispatcher.Invoke(new Action(() => { Application.Current.Shutdown(); }));
                    return;
                }


                // close time studio if running
                Output($"Closing application if running ...");
                var calledConfigFilepath = Path.Combine(SystemPaths.TimeStudio, "called.config");
                File.WriteAllText(calledConfigFilepath, "exit");
                Thread.Sleep(2000);


                // delete links
                Output($"Removing start menu links ...");
                StartMenuManager.RemoveStartMenuLinks();
                StartMenuManager.RemoveStartupLinks();

                // remove from installation register
                Output($"Cleaning up registry ...");
                RegistryManager.RemoveInstallationRecord(UninstallGuid);

                // delete installation file and folder
                Output($"Removing installation files ...");
                File.Delete(installationConfigFile);
                FileManager.TryDeleteFolder(SystemPaths.TimeStudio);

                // delay
                Output($"Uninstall done!");
                Output($" --- Thank you for having used our software! ---");
                Dispatcher.Invoke(new Action(() =>
                {
                    statusField.Content = $"Uninstall done!";
                }));
                var feedbackFormUrl = "https://submit.jotform.com/YOUR_FORM_ID";
                try { Process.Start(feedbackFormUrl); }
                catch
                {
                    try { Process.Start(new ProcessStartInfo(feedbackFormUrl) { UseShellExecute = true }); }
                    catch (Exception) { }
                }
                Thread.Sleep(10000);
                
                // shutdown app
                ExitHandled = true;
                Shutdown();
            });
            thread.Start();
        }

        public void InstallOrUpdate()
        {
            // hide buttons
            InstallButton.Visibility = Visibility.Hidden;
            InstallInfo.Visibility = Visibility.Hidden;
            // show label and progressbar
            progressBar.Visibility = Visibility.Visible;
            progressField.Visibility = Visibility.Visible;
            statusField.Visibility = Visibility.Visible;
            consoleBox.Visibility = Visibility.Visible;
            infoField.Visibility = Visibility.Visible;

            Log.Add($"Install start");

            // update user interface
            statusField.Content = "Downloading to " + SystemPaths.TimeStudio;
            
            // ask for shortcuts and startup
            DoCreateShortcutsAndStartup = VisibilityMode != VisibilityMode.Tray && VisibilityMode != VisibilityMode.Semisilent;
            

            // init folders
            Directory.CreateDirectory(SystemPaths.TimeStudio);
            var tempDownloadPath = Path.Combine(SystemPaths.TimeStudio, "temp", "update " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));


            // get installation info
            progressField.Content = "";
            statusField.Content = $"Looking for newer versions ...";
            InstallationInfo installationInfo;
            var installationConfigFile = Path.Combine(SystemPaths.TimeStudio, "installation.config");
            if (File.Exists(installationConfigFile))
            {
                Log.Add("Installation file detected:");
                var installationInfoText = File.ReadAllText(installationConfigFile);
                Log.Add(installationInfoText);
                installationInfo = new JavaScriptSerializer().Deserialize<InstallationInfo>(installationInfoText);
                InstallationPath = installationInfo.path;
            }
            else
            {
                // ask permission to write in program files
                Log.Add($"No installation found -> clean install");
                if (!AdminRights.IsAdmin() && !Debugger.IsAttached && DoCreateShortcutsAndStartup)
                {
                    Log.Add("Ask admin rights");
                    AdminRights.AskAdminRights(this, false);
                }
                // init installation field
                installationInfo = new InstallationInfo();
                installationInfo.version = "0";
                installationInfo.path = InstallationPath;
            }


            // start install/update
            var thread = new Thread(async () =>
            {
                string mainExe = null;
                try
                {
                    var serverPathInfo = Settings.Default.UpdateServer;
                    if(Experimental) serverPathInfo += "&experimental=true";
                    Log.Add($"Experimental: {(Experimental ? "yes" : "no")}");
                    var webClientInfo = new WebClient();
                    // forcefully disable proxy
                    webClientInfo.Proxy = null;
                    Dispatcher.Invoke(new Action(() => { consoleBox.Text = $"Checking for latest {(Experimental ? "EXPERIMENTAL " : "" )}version at: " + serverPathInfo; }));
                    var latestInfoText = "";
                    try
                    {
                        latestInfoText = await webClientInfo.DownloadStringTaskAsync(serverPathInfo);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(1000);
                        latestInfoText = await webClientInfo.DownloadStringTaskAsync(serverPathInfo);
                    }
                    var latestInfo = new JavaScriptSerializer().Deserialize<LatestInfo>(latestInfoText);
                    Log.Add($"Latest version from server: {latestInfo.version}");


                    // if versions are the same, return
                    var dontInstall = false;
                    if(installationInfo.version.ToString() == latestInfo.version.ToString())
                    {
                        Dispatcher.Invoke(new Action(() => { consoleBox.Text = $"Latest version is already installed. Closing..."; }));
                        Log.Add($"Latest version is already installed. Closing...");
                        dontInstall = true;
                        if (VisibilityMode == VisibilityMode.Normal) Thread.Sleep(2000);
                        Dispatcher.Invoke(new Action(() => { Shutdown(null, false, Experimental); }));
                        return;
                    }


                    if (!dontInstall)
                    {
                        // inform user
                        Dispatcher.Invoke(new Action(() =>
                        {
                            statusField.Content = $"Downloading lastest version " + latestInfo.version.ToString();
                            Log.Add($"Downloading lastest version " + latestInfo.version.ToString());
                            progressBar.IsIndeterminate = false;
                        }));
                        Thread.Sleep(1000);

                        // every listed file must stay inside the installation and download folders
                        foreach (var file in latestInfo.files)
                        {
                            if (!IsInsideFolder(installationInfo.path, file.path) || !IsInsideFolder(tempDownloadPath, file.path))
                            {
                                throw new Exception($"Invalid file path in update manifest: '{file.path}'");
                            }
                        }

                        // download files
                        var fileServerPath = Settings.Default.FileServer;
                        var multiFileDownloader = new MultiFileDownloader(latestInfo, fileServerPath, tempDownloadPath, InstallationPath, this);
                        var totalFiles = latestInfo.files.Count;
                        var dateStartDownload = DateTime.Now;
                        long bytesDownloadedBefore = 0;
                        while (!multiFileDownloader.IsDone())
                        {
                            Thread.Sleep(500);

                            // build strings for viewing
                            var percentageDone = 100.0 * multiFileDownloader.Files.Sum(x => 1.0 * x.Size * Math.Min(x.Progress, 100) / 100) / multiFileDownloader.Files.Sum(x => x.Size);
                            var filesDownloadedCount = multiFileDownloader.FilesByStatus(FileStatus.Completed).Count;
                            var filesSkippedCount = multiFileDownloader.FilesByStatus(FileStatus.Skipped).Count;
                            var filesDownloadingString = string.Join(Environment.NewLine, multiFileDownloader.FilesByStatus(FileStatus.Downloading).Select(x => Path.GetFileName(x.path) + (x.Size > 10 ? " (this is a big one, give it a moment...)" : "") + " " + x.Progress + "%"));

                            // speed in kb/s
                            var bytesDownloaded = multiFileDownloader.Files.Sum(x => x.BytesReceived);
                            var bytesPerSecond = 1.0 * (bytesDownloaded - bytesDownloadedBefore) / (DateTime.Now - dateStartDownload).TotalSeconds;
                            dateStartDownload = DateTime.Now;
                            bytesDownloadedBefore = bytesDownloaded;

                            // update interface
                            Dispatcher.Invoke(new Action(() =>
                            {
                                progressBar.Value = percentageDone;
                                consoleBox.Text =
                                    $"progress: {percentageDone:0.0}%" +
                                    $"  |  completed files: {filesDownloadedCount + filesSkippedCount} / {totalFiles}" +
                                    $"  |  {Math.Round(bytesPerSecond/1000)}KB/s" +
                                    Environment.NewLine + Environment.NewLine + 
                                    Environment.NewLine + $"Downloading ({multiFileDownloader.ThreadCount} threads):" +
                                    Environment.NewLine + filesDownloadingString;
                                if (multiFileDownloader.TooManyFailures)
                                {
                                    var notDownloadedFiles = multiFileDownloader.FilesByStatus(FileStatus.Downloading).Select(x => " > " + Path.GetFileName(x.path) + " (downloading)").ToList();
                                    notDownloadedFiles.AddRange(multiFileDownloader.FilesByStatus(FileStatus.Failed).Select(x => " > " + Path.GetFileName(x.path)).ToList());
                                    consoleBox.Text = "Downloading failed. Could not download these files: " + Environment.NewLine + string.Join(Environment.NewLine, notDownloadedFiles);
                                }
                            }));
                        }

                        // too many failures?
                        if (multiFileDownloader.TooManyFailures)
                        {
                            var failedFiles = multiFileDownloader.FilesByStatus(FileStatus.Failed).Select(x => $" > " + Path.GetFileName(x.path) + " (failcount:" + x.FailCount + ")").ToList();
                            failedFiles.AddRange(multiFileDownloader.FilesByStatus(FileStatus.Downloading).Select(x => $" > {Path.GetFileName(x.path)} (downloading failcount:{x.FailCount} seconds:{(DateTime.Now - x.StartDownload).TotalSeconds})").ToList());
                            Log.Add($"Downloading failed. Could not download these files: {Environment.NewLine}" + string.Join(Environment.NewLine, failedFiles));
                            Thread.Sleep(5000);
                            Shutdown(new Exception("Multidownloader had too many failures"));
                            return;
                        }
                        Log.Add($"All files downloaded successfully");
                        Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; statusField.Content = $"Installing ..."; consoleBox.Text = ""; }));


                        // shutdown app
                        Log.Add($"Shutting down Time Studio application");
                        var calledConfigFilepath = Path.Combine(SystemPaths.TimeStudio, "called.config");
                        File.WriteAllText(calledConfigFilepath, "exit");

                        // restart time studio, also when the update fails from here on
                        mainExe = Path.Combine(installationInfo.path, "TimeStudio.exe");

                        // show ui again when in semi silent mode
                        if (Environment.GetCommandLineArgs().Contains("-semisilent"))
                        {
                            Log.Add($"Showing window because -semisilent");
                            Application.Current.Dispatcher.Invoke(new Action(() => { Show(); }));
                        }


                        
                        // wait for files to be safe //
                        Thread.Sleep(5000);

                        // check if really no files are locked
                        Log.Add($"Verifying if no files are locked");
                        List<string> lockedFiles = new List<string>();
                        foreach (var file in latestInfo.files)
                        {
                            if (file.Status == FileStatus.Skipped) continue;
                            var sourceFilepath = Path.Combine(installationInfo.path, file.path);
                            var fileExists = File.Exists(sourceFilepath);
                            var fileIsLocked = fileExists && FileManager.IsFileLocked(sourceFilepath);
                            if (fileIsLocked)
                            {
                                lockedFiles.Add(sourceFilepath);
                            }
                        }
                        // and do not count updater
                        lockedFiles.RemoveAll(f => Path.GetFileName(f).Contains("TimeStudioUpdater."));

                        // check if any locked files remaining
                        if (lockedFiles.Any())
                        {
                            Dispatcher.Invoke(new Action(() => {
                                statusField.Content = $"Cannot update because files are locked ...";
                            }));
                            Log.Add($"Cannot update because files are locked:");
                            lockedFiles.ForEach(f => { Log.Add($" > {f}"); });
                            Log.Add($"Restarting Time Studio anyways");
                            RestartTimeStudio(mainExe);
                            Thread.Sleep(2000);
                            Shutdown(new Exception("Cannot update because files are locked"));
                            return;
                        }

                        Log.Add($"No files locked");




                        // move files
                        foreach (var file in latestInfo.files)
                        {
                            if (file.Status == FileStatus.Skipped) continue;
                            var installTo = Path.Combine(installationInfo.path, file.path);
                            var tempFilepath = Path.Combine(tempDownloadPath, file.path);
                            try
                            {
                                if (Directory.Exists(Path.GetDirectoryName(installTo)) && File.Exists(installTo)) File.Delete(installTo);
                                Directory.CreateDirectory(Path.GetDirectoryName(installTo));
                                try
                                {
                                    File.Move(tempFilepath, installTo);
                                }
                                catch (Exception) // fallback for when Move doesn't work, usually not needed if lockedfiles is working
                                {
                                    Thread.Sleep(500);
                                    File.Copy(tempFilepath, installTo, true);
                                }
                            }
                            catch (Exception) // ignore errors from updater files because open for a while after running
                            {
                                if (!Path.GetFileName(installTo).Contains("TimeStudioUpdater."))
                                {
                                    Log.Add("Error: could not move file to: " + installTo);
                                    throw;
                                }
                            }
                        }
                        Log.Add($"All files moved successfully");


                        // update installation file
                        installationInfo.version = latestInfo.version;
                        installationInfo.dateLastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        if(installationInfo.dateInstalled == null) installationInfo.dateInstalled = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        File.WriteAllText(installationConfigFile, new JavaScriptSerializer().Serialize(installationInfo));
                        Log.Add($"Installation file updated");
                    }





                    // register and create links
                    if (DoCreateShortcutsAndStartup)
                    {
                        Log.Add($"Register for uninstallation");
                        RegistryManager.CreateInstallationRecord(UninstallGuid, installationInfo);
                        Log.Add($"Remove old startmenu and startup links");
                        TimeStudioUpdater.Src.StartMenuManager.RemoveStartupLinks();
                        TimeStudioUpdater.Src.StartMenuManager.RemoveStartMenuLinks();
                        Log.Add($"Create startup link");
                        TimeStudioUpdater.Src.StartMenuManager.CreateStartupLink(installationInfo);
                        Log.Add($"Create start menu link");
                        TimeStudioUpdater.Src.StartMenuManager.CreateStartMenuLink(installationInfo);
                    }

                    // finish
                    Dispatcher.Invoke(new Action(() => {
                        statusField.Content = $"Update Complete. Starting Time Studio ...";
                        Log.Add($"Restarting Time Studio");
                        RestartTimeStudio(mainExe);
                        // clean up temp directory
                        if(Directory.Exists(tempDownloadPath)) Directory.Delete(tempDownloadPath, true);
                        Log.Add($"Delete temp directory '{tempDownloadPath}'");
                        Thread.Sleep(2000);
                        Shutdown();
                    }));

                    

                }
                catch (Exception e)
                {
                    Dispatcher.Invoke(new Action(() => {
                        consoleBox.Text = e.ToString();
                    }));
                    Thread.Sleep(10000);
                    if (
                        mainExe != null && File.Exists(mainExe) && 
                        (Environment.GetCommandLineArgs().Contains("-tray") || Environment.GetCommandLineArgs().Contains("-semisilent"))
                    )
                    {
                        // restart app if fails
                        Dispatcher.Invoke(new Action(() => {
                            statusField.Content = $"Something went wrong. Restarting Time Studio...";
                            RestartTimeStudio(mainExe);
                            if (Directory.Exists(tempDownloadPath)) Directory.Delete(tempDownloadPath, true);
                        }));
                    }
                    Thread.Sleep(2000);
                    Shutdown(e);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static bool RestartTimeStudio(string mainExe)
        {
            if (mainExe == null) return false;
            if (!File.Exists(mainExe)) return false;
            Process process = new Process();
            process.StartInfo.FileName = mainExe;
            if (VisibilityMode == VisibilityMode.Tray) process.StartInfo.Arguments = "-tray";
            process.Start();
            return true;
        }

        static void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
#if !DEBUG
            try
            {
                Log.Add(e?.ExceptionObject?.ToString());
            }
            catch(Exception ex) { Log.Add(ex.ToString()); }

            try {
                Log.SendToServer(false);
            } catch (Exception) { }


            if (VisibilityMode == VisibilityMode.Normal)
            {
                var message = (e.ExceptionObject as Exception)?.Message ?? "Unknown error";
                var stacktrace = (e.ExceptionObject as Exception)?.StackTrace ?? "No stacktrace available";
                MessageBox.Show(message + Environment.NewLine + stacktrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            Environment.Exit(1);

#endif
        }

        public void Shutdown(Exception e = null, bool sendToServer = true, bool logToFile = true)
        {
            ExitHandled = true;
            if (sendToServer)
            {
                if (e == null)
                {
                    Log.Add($"Shutdown");
                    Log.SendToServer(true);
                } else
                {
                    Log.Add(e.ToString());
                    Log.SendToServer(false);
                }
            } else
            {
                if(logToFile) { Log.Add(e?.ToString() ?? "Shutdown"); Log.LogToFile(e == null); }
            }

            Dispatcher.Invoke(new Action(() => { Application.Current.Shutdown(); }));
            
        }

        private void Output(string line)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                consoleBox.Text += $"\n" + line;
            }));
            Log.Add(line);
        }

        private static bool IsInsideFolder(string baseFolder, string relativePath)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasWriteAccessToFolder(string folderPath)
        {
            try
            {
                // Attempt to get a list of security permissions from the folder. 
                // This will raise an exception if the path is read only or do not have access to view the permissions. 
                DirectorySecurity ds = Directory.GetAccessControl(folderPath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!ExitHandled)
            {
                Shutdown(new Exception("User closed window"));
            }
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            InstallOrUpdate();
        }
    }

    public enum VisibilityMode
    {
        Normal = 1,
        Tray = 0,
        Semisilent = 2
    }

    public enum ActionType
    {
        Install,
        Uninstall
    }
}
