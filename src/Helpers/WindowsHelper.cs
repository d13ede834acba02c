/*
 * Lists running processes whose name is exactly CyveTor or CyveTorClient, giving one entry per
 * matching process, so a name repeats when several instances run.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;

namespace JalreTor.Helpers
{
    public class WindowsHelper
    {
        private const string CyveTorTrackerProcessName = "CyveTor";
        private const string CyveTorClientProcessName = "CyveTorClient";

        public static string[] GetRunningCyveTorProcesses()
        {
            // Equals compares ordinally and case-sensitively, so differently cased process names
            // do not match.
            return Process.GetProcesses()
                .Where(p => p.ProcessName.Equals(CyveTorTrackerProcessName) || p.ProcessName.Equals(CyveTorClientProcessName))
                .Select(p => p.ProcessName)
                .ToArray();
        }
    }
}
