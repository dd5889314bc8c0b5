/*
 * Finds the user account that owns the parent of the running process, using WMI queries against
 * Win32_Process. GetOriginalUser takes the current process id and asks the Parent extension for
 * the process named by its ParentProcessId. It then calls GetOwner, which invokes the WMI GetOwner
 * method on that parent. Any exception, or the "NO OWNER" sentinel, becomes null for the caller.
 */
using System;
using System.Diagnostics;
using System.Management;

public static class ParentProcess
{
    public static int GetID(int processID) {
        return Process.GetProcessById(processID).Parent().Id;
    }

    public static string GetOriginalUser() {
        try {

            int currentID = Process.GetCurrentProcess().Id;
            int parentID = ParentProcess.GetID(currentID);
            string user = ParentProcess.GetOwner(parentID);
            if (user == "NO OWNER")
                return null;

            return user;
        }
        catch (Exception) {
            return null;
        }
    }

    public static string GetOwner(int processId) {
        string Query = "Select * From Win32_Process Where ProcessID = " + processId;
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Query))
        using (ManagementObjectCollection moc = searcher.Get()) {
            foreach (ManagementObject mo in moc) using (mo) {
                string[] OwnerInfo = new string[] { string.Empty };
                // GetOwner writes the user name into OwnerInfo[0]; a nonzero return code means the
                // owner couldn't be read, so the loop moves on to the next matching object.
                int RC = Convert.ToInt32(mo.InvokeMethod("GetOwner", OwnerInfo));
                if (RC != 0)
                    continue;
                return OwnerInfo[0];
            }
        }
        // This sentinel is returned when no process matches or every GetOwner call failed, and
        // GetOriginalUser turns it into null.
        return "NO OWNER";
    }
}

public static class ProcessExtensions
{
    /// <summary>
    /// Reads the parent's id from WMI's Win32_Process.ParentProcessId and returns that process.
    /// </summary>
    public static Process Parent(this Process process) {
        string Query = "Select ParentProcessId From Win32_Process Where ProcessID = " + process.Id;
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Query)) {
            foreach (ManagementObject mo in searcher.Get())
                return Process.GetProcessById(Convert.ToInt32(mo["ParentProcessId"]));
        }
        throw new ArgumentException("No process with id " + process.Id);
    }
}
