/*
 * Runs MultiFileDownloader against LocalServer in a fresh temp folder for each test and checks
 * which files are downloaded, skipped or failed. It also checks FileManager.IsFileLocked against
 * an open stream.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace TimeStudioUpdater.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so every test gets
    /// and removes its own root.
    /// </summary>
    public class MultiFileDownloaderTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "tsu-download-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Hashes the bytes the server sends, so the listed md5 matches what arrives.
        /// </summary>
        private static string Md5(byte[] bytes)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return FileManager.ToHex(md5.ComputeHash(bytes), false);
        }

        /// <summary>
        /// Polls every 100 ms for up to 30 seconds, so a stuck download fails the test instead of
        /// hanging it.
        /// </summary>
        private static void WaitUntilDone(MultiFileDownloader downloader)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!downloader.IsDone() && DateTime.Now < deadline)
                Thread.Sleep(100);
            Assert.True(downloader.IsDone());
        }

        [Fact]
        public void DownloadsChangedFilesAndSkipsInstalledOnes()
        {
            // Keys are the request paths the downloader builds: "/files/" plus version plus the
            // relative path.
            var served = new Dictionary<string, byte[]>
            {
                ["/files/1.4.0/TimeStudio.exe"] = Encoding.UTF8.GetBytes("new main exe"),
                ["/files/1.4.0/lib/Data.dll"] = Encoding.UTF8.GetBytes("new data library"),
                ["/files/1.4.0/Readme.txt"] = Encoding.UTF8.GetBytes("unchanged readme"),
            };
            var requested = new ConcurrentBag<string>();
            var installPath = Path.Combine(root, "Application");
            var tempPath = Path.Combine(root, "temp");
            Directory.CreateDirectory(installPath);
            // Identical bytes give the installed Readme the listed MD5, so it should be skipped.
            File.WriteAllBytes(Path.Combine(installPath, "Readme.txt"), served["/files/1.4.0/Readme.txt"]);

            using (var server = new LocalServer(context =>
            {
                requested.Add(context.Request.Url.AbsolutePath);
                // An unlisted path throws in the handler, and LocalServer still closes the
                // response.
                var body = served[context.Request.Url.AbsolutePath];
                context.Response.OutputStream.Write(body, 0, body.Length);
            }))
            {
                // the update server's answer, read as MainWindow reads it
                var answer = "{\"version\":\"1.4.0\",\"files\":["
                    + string.Join(",", served.Select(x => $"{{\"path\":\"{x.Key.Substring("/files/1.4.0/".Length)}\",\"md5\":\"{Md5(x.Value)}\",\"size\":0.1}}"))
                    + "]}";
                // The Size assertion below checks that the lowercase size key reaches the Size
                // field.
                var latestInfo = new JavaScriptSerializer().Deserialize<LatestInfo>(answer);

                // The window argument is not read by the shown downloader code.
                var downloader = new MultiFileDownloader(latestInfo, server.Url + "files/", tempPath, installPath, null);
                WaitUntilDone(downloader);

                Assert.False(downloader.TooManyFailures);
                // Descending order puts TimeStudio.exe before lib/Data.dll, matching the expected
                // array.
                Assert.Equal(new[] { "TimeStudio.exe", "lib/Data.dll" }, downloader.FilesByStatus(FileStatus.Completed).Select(x => x.path).OrderByDescending(x => x));
                Assert.Equal(0.1, latestInfo.files[0].Size);
                Assert.Equal(served["/files/1.4.0/TimeStudio.exe"], File.ReadAllBytes(Path.Combine(tempPath, "TimeStudio.exe")));
                Assert.Equal(served["/files/1.4.0/lib/Data.dll"], File.ReadAllBytes(Path.Combine(tempPath, "lib", "Data.dll")));
                var skipped = Assert.Single(latestInfo.files, x => x.Status == FileStatus.Skipped);
                Assert.Equal("Readme.txt", skipped.path);
                // The skipped file was never requested from the server.
                Assert.DoesNotContain("/files/1.4.0/Readme.txt", requested);
            }
        }

        [Fact]
        public void FileThatCannotBeFetchedFailsAfterThreeTries()
        {
            // Every request gets 404, so each try fails in WebClient.
            using (var server = new LocalServer(context => context.Response.StatusCode = 404))
            {
                var latestInfo = new LatestInfo
                {
                    version = "1.4.0",
                    files = new List<LatestFile> { new LatestFile { path = "Missing.dll", md5 = "0123456789abcdef0123456789abcdef", Size = 1 } }
                };

                // The installation folder does not exist, so nothing is skipped and the file is
                // fetched.
                var downloader = new MultiFileDownloader(latestInfo, server.Url + "files/", Path.Combine(root, "temp"), Path.Combine(root, "Application"), null);
                WaitUntilDone(downloader);

                Assert.True(downloader.TooManyFailures);
                Assert.Equal(FileStatus.Failed, latestInfo.files[0].Status);
                // Exactly three tries, the downloader's MaxFailCount.
                Assert.Equal(3, latestInfo.files[0].FailCount);
            }
        }

        [Fact]
        public void FileIsLockedOnlyWhileAStreamHoldsIt()
        {
            Directory.CreateDirectory(root);
            var file = Path.Combine(root, "TimeStudio.exe");
            File.WriteAllText(file, "main exe");

            // FileShare.None keeps others out while the stream is open; after it is disposed, the
            // file is free again.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.True(FileManager.IsFileLocked(file));
            Assert.False(FileManager.IsFileLocked(file));
        }
    }
}
