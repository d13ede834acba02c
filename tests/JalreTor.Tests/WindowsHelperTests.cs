/*
 * Checks that WindowsHelper.GetRunningCyveTorProcesses finds a process named CyveTor, using a copy
 * of /bin/sleep renamed to CyveTor.
 */
using System.Diagnostics;
using System.IO;
using JalreTor.Helpers;
using Xunit;

namespace JalreTor.Tests
{
    public class WindowsHelperTests
    {
        /// <summary>
        /// The check on which Repair and Import refuse to start.
        /// </summary>
        [Fact]
        public void GetRunningCyveTorProcesses_FindsARunningCyveTorProcess()
        {
            // No such process may be running before, or the second assertion would prove nothing.
            Assert.DoesNotContain("CyveTor", WindowsHelper.GetRunningCyveTorProcesses());

            string directory = Directory.CreateTempSubdirectory("JalreTor.Tests").FullName;
            string program = Path.Combine(directory, "CyveTor");
            File.Copy("/bin/sleep", program);
            // It sleeps 30 seconds and is killed in finally whether or not the assertion passes.
            using (Process process = Process.Start(program, "30"))
            {
                try
                {
                    Assert.Contains("CyveTor", WindowsHelper.GetRunningCyveTorProcesses());
                }
                finally
                {
                    process.Kill();
                }
            }
        }
    }
}
