/*
 * Checks that a report is sent to the report server and that its result depends on the server's
 * reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TimeStudioUpdater.Properties;
using Xunit;

namespace TimeStudioUpdater.Tests
{
    public class LogTests
    {
        [Fact]
        public void ReportIsUploadedToTheReportServer()
        {
            // The test later reads SystemPaths.InstallationLogs.
            SystemPaths.Initialize();
            Log.Add("Report test entry");
            string upload = null, query = null;
            // The handler reads this variable on each request, so changing it later alters the
            // next reply.
            string reply = "success";
            using (var server = new LocalServer(context =>
            {
                query = context.Request.Url.Query;
                using (var reader = new StreamReader(context.Request.InputStream))
                    upload = reader.ReadToEnd();
                var body = Encoding.ASCII.GetBytes(reply);
                context.Response.OutputStream.Write(body, 0, body.Length);
            }))
            {
                // Points the report setting at the local server for this process.
                Settings.Default["ReportServer"] = server.Url + "report";
                // One second earlier absorbs the file system's timestamp granularity.
                var startedAt = DateTime.Now.AddSeconds(-1);

                // The true flag should show up both in the query string and in the uploaded text.
                Assert.True(Log.SendToServer(true));
                Assert.Equal("?success=true", query);
                Assert.Contains("Success: YES", upload);
                Assert.Contains("Report test entry", upload);
                // Takes the newest installation log by write time.
                var logFile = new DirectoryInfo(SystemPaths.InstallationLogs).GetFiles("installation-*.log").OrderBy(f => f.LastWriteTime).Last();
                Assert.True(logFile.LastWriteTime >= startedAt);
                Assert.Contains("Report test entry", File.ReadAllText(logFile.FullName));

                // With the reply "error", SendToServer returns false.
                reply = "error";
                Assert.False(Log.SendToServer(false));
            }
        }
    }
}
