using System;
using System.Collections.Generic;

namespace TimeStudioUpdater.Src.Copied
{
    /// <summary>
    /// Lines about the machine the updater ran on, closing each log.
    /// </summary>
    class SystemInfo
    {
        public List<string> GetLines()
        {
            return new List<string>
            {
                "OS: " + Environment.OSVersion,
                "64-bit OS: " + Environment.Is64BitOperatingSystem,
                "64-bit process: " + Environment.Is64BitProcess,
                "CLR: " + Environment.Version,
                "Processors: " + Environment.ProcessorCount,
                "Machine: " + Environment.MachineName
            };
        }
    }
}
