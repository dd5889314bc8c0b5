using System;
using System.Collections.Generic;

namespace TimeStudioUpdater
{
    /// <summary>
    /// The update server's answer about the latest version, read with JavaScriptSerializer.
    /// </summary>
    class LatestInfo
    {
        public string version;
        public List<LatestFile> files;
    }

    /// <summary>
    /// A listed file: path relative to the installation folder, its MD5 and its size in megabytes,
    /// with the state that MultiFileDownloader keeps while it fetches it.
    /// </summary>
    class LatestFile
    {
        public string path;
        public string md5;
        public double Size;

        public FileStatus Status = FileStatus.Waiting;
        public int Progress;
        public long BytesReceived;
        public int FailCount;
        public DateTime StartDownload;
    }

    enum FileStatus
    {
        Waiting,
        Downloading,
        Completed,
        Skipped,
        Failed
    }
}
