/*
 * Fetches the files of one version from the file server into a temp folder, several at a time. The
 * constructor marks as Skipped each file whose installed copy already has the listed MD5, then
 * starts background workers that share the Files list. Each worker claims a Waiting file under a
 * lock, downloads and hashes it, and records the outcome in that LatestFile's fields. Callers poll
 * IsDone, then read TooManyFailures or FilesByStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace TimeStudioUpdater
{
    /// <summary>
    /// Downloads the listed files of a version on several threads into the temp folder, skipping
    /// those already installed with the same MD5. It starts at once; poll IsDone.
    /// </summary>
    class MultiFileDownloader
    {
        /// <summary>
        /// Read only by the constructor, which starts the workers before an object initializer
        /// could change this value.
        /// </summary>
        public int ThreadCount = 4;
        public List<LatestFile> Files;

        private const int MaxFailCount = 3;
        private string fileServerPath;
        private string tempDownloadPath;
        private string version;

        /// <summary>
        /// One Failed file is enough: workers stop claiming files, and IsDone turns true even while
        /// others still wait.
        /// </summary>
        public bool TooManyFailures => Files.Any(x => x.Status == FileStatus.Failed);

        public MultiFileDownloader(LatestInfo latestInfo, string fileServerPath, string tempDownloadPath, string installationPath, object window)
        {
            Files = latestInfo.files;
            this.fileServerPath = fileServerPath;
            this.tempDownloadPath = tempDownloadPath;
            version = latestInfo.version;

            foreach (var file in Files)
            {
                var installedFile = Path.Combine(installationPath, file.path);
                if (File.Exists(installedFile) && FileManager.MD5FromFile(installedFile) == file.md5)
                {
                    file.Status = FileStatus.Skipped;
                    file.Progress = 100;
                }
            }

            for (int i = 0; i < ThreadCount; i++)
                new Thread(DownloadWaitingFiles) { IsBackground = true }.Start();
        }

        public bool IsDone()
        {
            // A file sent back to Waiting after a failed try keeps this false until it is retried.
            return TooManyFailures || !Files.Any(x => x.Status == FileStatus.Waiting || x.Status == FileStatus.Downloading);
        }

        public List<LatestFile> FilesByStatus(FileStatus status)
        {
            return Files.Where(x => x.Status == status).ToList();
        }

        private void DownloadWaitingFiles()
        {
            while (!TooManyFailures)
            {
                LatestFile file;
                // Claim and status change happen together under the lock, so two workers never
                // take the same Waiting file.
                lock (Files)
                {
                    file = Files.FirstOrDefault(x => x.Status == FileStatus.Waiting);
                    // A worker that finds no Waiting file ends, so a file that fails later and
                    // returns to Waiting is retried only by workers still running.
                    if (file == null) return;
                    file.Status = FileStatus.Downloading;
                }
                Download(file);
            }
        }

        private void Download(LatestFile file)
        {
            // fileServerPath must end with a slash: server.Url + "files/" with version 1.4.0 and
            // path lib\Data.dll gives server.Url + "files/1.4.0/lib/Data.dll".
            var url = fileServerPath + version + "/" + file.path.Replace('\\', '/');
            var target = Path.Combine(tempDownloadPath, file.path);
            file.StartDownload = DateTime.Now;
            file.Progress = 0;
            file.BytesReceived = 0;
            try
            {
                // Creates subfolders such as lib, so the temp folder mirrors the installation
                // layout.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var webClient = new WebClient())
                {
                    // forcefully disable proxy
                    webClient.Proxy = null;
                    webClient.DownloadProgressChanged += (sender, e) =>
                    {
                        file.Progress = e.ProgressPercentage;
                        file.BytesReceived = e.BytesReceived;
                    };
                    // Blocking on the task makes a failed transfer throw here, into the catch
                    // below.
                    webClient.DownloadFileTaskAsync(new Uri(url), target).GetAwaiter().GetResult();
                }
                // A wrong hash counts as a failed try, the same as a transfer error.
                if (FileManager.MD5FromFile(target) != file.md5)
                    throw new Exception("MD5 of the downloaded file differs from " + file.md5);
                file.Progress = 100;
                file.Status = FileStatus.Completed;
            }
            catch (Exception e)
            {
                file.FailCount++;
                Log.Add($"Download of '{file.path}' failed ({file.FailCount}/{MaxFailCount}): {e.Message}");
                // With MaxFailCount 3, the first two failures return the file to Waiting and the
                // third marks it Failed.
                file.Status = file.FailCount >= MaxFailCount ? FileStatus.Failed : FileStatus.Waiting;
            }
        }
    }
}
