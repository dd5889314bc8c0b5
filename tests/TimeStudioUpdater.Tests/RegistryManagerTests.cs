/*
 * Writes and removes a real uninstall entry, then deletes a nested folder with
 * FileManager.TryDeleteFolder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using TimeStudioUpdater.Src;
using Xunit;

namespace TimeStudioUpdater.Tests
{
    public class RegistryManagerTests
    {
        [Fact]
        public void InstallationRecordIsWrittenAndRemoved()
        {
            var guid = Guid.NewGuid();
            // A Guid's default format has no braces, so adding them gives the same name as
            // ToString("B").
            var keyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + guid + "}";
            // The space in "Time Studio" tests the quoting in UninstallString.
            var installPath = Path.Combine(Path.GetTempPath(), "Time Studio", "Application");

            // Needs write access to HKLM: otherwise the error is only logged, key is null, and the
            // first GetValue throws.
            RegistryManager.CreateInstallationRecord(guid, new InstallationInfo { version = "1.4.0", path = installPath });
            using (var key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                Assert.Equal("1.4.0", key.GetValue("DisplayVersion"));
                Assert.Equal(installPath, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(installPath, "TimeStudioUpdater.exe") + "\" -uninstall", key.GetValue("UninstallString"));
            }

            RegistryManager.RemoveInstallationRecord(guid);
            // OpenSubKey returns null once the key is gone.
            Assert.Null(Registry.LocalMachine.OpenSubKey(keyName));
        }

        [Fact]
        public void UninstallDeletesTheWholeFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "tsu-uninstall-" + Guid.NewGuid().ToString("N"));
            // A config file at the top and a file two levels down check that deletion is
            // recursive.
            Directory.CreateDirectory(Path.Combine(folder, "Application", "lib"));
            File.WriteAllText(Path.Combine(folder, "installation.config"), "{}");
            File.WriteAllText(Path.Combine(folder, "Application", "lib", "Data.dll"), "data");

            Assert.True(FileManager.TryDeleteFolder(folder));
            Assert.False(Directory.Exists(folder));
        }
    }
}
